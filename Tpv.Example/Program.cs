using Kernel;
using System;
using System.Windows.Forms;

namespace Tpv.Example
{
    /// <summary>
    /// Lo primero que hace el programa del TPV: crea el núcleo, entra con un usuario (login y contraseña de los argumentos;
    /// si no, el usuario inicial tpv/tpv), muestra su nombre y cierra el núcleo.
    /// </summary>
    static class Program
    {
        static int Main(string[] _args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            try
            {
                using (CsKernel kernel = new CsKernel())
                {
                    kernel.Logic_Usuario.ValidateUsuario(_args.Length > 0 ? _args[0] : "tpv", _args.Length > 1 ? _args[1] : "tpv");
                    Label usuario = new Label();
                    kernel.Logic_Usuario.LoadUsuarioName(usuario);
                    Console.WriteLine("Usuario: " + usuario.Text);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
