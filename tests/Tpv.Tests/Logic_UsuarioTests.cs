/*
 * Exercises login through the kernel's Logic_Usuario against one database shared by the whole
 * class. A correct password sets UserLogged. A wrong password or an unknown login throws a plain
 * Exception whose message tells the two cases apart, and UserLogged stays null. Each test opens
 * and disposes its own CsKernel. The test that deletes every user puts them back in a finally
 * block, so the other tests still find the seeded tpv user.
 */
using Database;
using Kernel;
using Model;
using System;
using System.Linq;
using Xunit;

namespace Tpv.Tests
{
    /// <summary>
    /// Entrada de un usuario por CsKernel, como el programa del TPV; el usuario inicial del esquema es tpv/tpv.
    /// </summary>
    public class Logic_UsuarioTests
    {
        static Logic_UsuarioTests()
        {
            // The static constructor runs once, before the first test, so every test here shares
            // whatever BaseDeDatos.Crear sets up under this name.
            BaseDeDatos.Crear("tpv_test_usuario");
        }

        [Fact]
        public void ValidateUsuario_con_su_contraseña_entra_el_usuario()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Assert.True(kernel.Logic_Usuario.ValidateUsuario("tpv", "tpv"));
                Assert.Equal("Usuario TPV", kernel.UserLogged.Name);
            }
        }

        [Fact]
        public void ValidateUsuario_con_otra_contraseña_no_entra()
        {
            using (CsKernel kernel = new CsKernel())
            {
                // Assert.Throws needs the exact type Exception, not a subclass. Only the message
                // text separates a wrong password from an unknown login.
                Assert.Equal("Contraseña incorrecta.", Assert.Throws<Exception>(() => kernel.Logic_Usuario.ValidateUsuario("tpv", "otra")).Message);
                Assert.Null(kernel.UserLogged);
            }
        }

        [Fact]
        public void ValidateUsuario_con_un_login_que_no_existe_no_entra()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Assert.Equal("No existe el usuario introducido.", Assert.Throws<Exception>(() => kernel.Logic_Usuario.ValidateUsuario("nadie", "tpv")).Message);
                Assert.Null(kernel.UserLogged);
            }
        }

        [Fact]
        public void ValidateUsuario_sin_usuarios_en_local_no_entra()
        {
            using (CsKernel kernel = new CsKernel())
            {
                // The list is materialized before deleting so the same objects can be saved back
                // in the finally block.
                var usuarios = TPVRepo.Record<CsUsuario>.GetAll().ToList();
                usuarios.ForEach(u => u.Delete());
                try
                {
                    // With no users stored, even the seeded login is reported as unknown rather
                    // than as a wrong password.
                    Assert.Equal("No existe el usuario introducido.", Assert.Throws<Exception>(() => kernel.Logic_Usuario.ValidateUsuario("tpv", "otra")).Message);
                    Assert.Null(kernel.UserLogged);
                }
                finally
                {
                    // Restores the deleted users even when an assert fails, because the other
                    // tests share this database and log in as tpv.
                    kernel.Logic_Usuario.SaveUsuarios(usuarios, null);
                }
            }
        }

        [Fact]
        public void SaveUsuario_da_de_alta_el_usuario_del_servidor_y_despues_lo_actualiza()
        {
            using (CsKernel kernel = new CsKernel())
            {
                // el Id que trae del servidor no es el local: Copy lo deja, Save inserta y después actualiza esa fila
                kernel.Logic_Usuario.SaveUsuario(new CsUsuario { Id = 50, Usuario_id = 7, Login = "ana", Password = Logic_Utils.MD5EncodePassword("uno"), Name = "Ana" });
                // Same Usuario_id with a new password and name: this call must update the row
                // stored by the first call, not add a second one.
                kernel.Logic_Usuario.SaveUsuario(new CsUsuario { Id = 50, Usuario_id = 7, Login = "ana", Password = Logic_Utils.MD5EncodePassword("dos"), Name = "Ana María" });

                // Single proves there is one row for Usuario_id 7, and its local Id is not the 50
                // that came from the server.
                Assert.NotEqual(50, TPVRepo.Record<CsUsuario>.GetObjectBy("usuario_id", 7).Single().Id);
                // Logging in with the second password proves the update reached the stored hash as
                // well as the name.
                Assert.True(kernel.Logic_Usuario.ValidateUsuario("ana", "dos"));
                Assert.Equal("Ana María", kernel.UserLogged.Name);
            }
        }
    }
}
