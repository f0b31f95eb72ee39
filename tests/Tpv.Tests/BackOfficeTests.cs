/*
 * Runs the kernel's back-office jobs the way the terminal program does, against the stub server
 * and its data. It checks sign-in, session renewal, downloads of users, campaigns and products,
 * searches made on the server, the queue of remote operations, and start and stop notices. The
 * static constructor calls Preparar once, with the test database name, before any test here runs.
 * Each test then builds its own CsKernel in a using block. Settings changed through Ajuste are put
 * back in a finally block, so a failed assertion doesn't hand the next test another password, url
 * or flag. Servidor.Recibido holds what the stub received, keyed by call name.
 */
using Kernel;
using Model;
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static Tpv.Tests.ConBackOffice;

namespace Tpv.Tests
{
    /// <summary>
    /// Los trabajos del núcleo con el servidor del back-office, por CsKernel como el programa del TPV, contra stubs/BackOffice y sus
    /// datos (backoffice.json): la tienda tiene activas las campañas 4438 (Outlet: busca en local) y 15433 (Nice: busca en el servidor).
    /// </summary>
    public class BackOfficeTests
    {
        static BackOfficeTests()
        {
            Preparar("tpv_test_backoffice");
        }

        static BackgroundWorker Trabajador()
        {
            // The Update jobs take a BackgroundWorker; this one allows progress reports.
            return new BackgroundWorker { WorkerReportsProgress = true };
        }

        [Fact]
        public void Idu_entra_con_el_usuario_del_terminal_y_con_otra_contraseña_queda_vacio()
        {
            // The kernel signs in while it is built: with the terminal's settings Idu is set, and
            // with a wrong password it stays null or empty.
            using (CsKernel kernel = new CsKernel())
                Assert.False(string.IsNullOrEmpty(kernel.Idu));
            Ajuste("password", "otra");
            try
            {
                using (CsKernel kernel = new CsKernel())
                    Assert.True(string.IsNullOrEmpty(kernel.Idu));
            }
            finally
            {
                Ajuste("password", "tpv");
            }
        }

        [Fact]
        public void Sin_respuesta_del_servidor_el_error_queda_en_el_log_con_su_traza()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", "tpv.log"), url = ConfigurationManager.AppSettings["url"];
            // The log's current length is kept, so that only text written during this test is
            // searched afterward.
            int escrito = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            // Nothing listens on port 1 of loopback, so sign-in fails, Idu stays null, and the
            // trace logged must name CsCommunications.Enviar.
            Ajuste("url", "http://127.0.0.1:1/");
            try
            {
                using (CsKernel kernel = new CsKernel())
                    Assert.Null(kernel.Idu);
            }
            finally
            {
                Ajuste("url", url);
            }
            Assert.Contains("CsCommunications.Enviar", File.ReadAllText(log).Substring(escrito));
        }

        [Fact]
        public void Con_la_sesion_caducada_vuelve_a_entrar_y_repite_la_llamada()
        {
            using (CsKernel kernel = new CsKernel())
            {
                // The stub takes this session id as expired; the call signs in again, repeats
                // itself and still returns three campaigns, and Idu changes.
                kernel.Idu = "caducada";
                Assert.Equal(3, kernel.Logic_Communications.GetCampanyas().Count);
                Assert.NotEqual("caducada", kernel.Idu);
            }
        }

        [Fact]
        public void UpdateUsuarios_trae_los_usuarios_con_sus_roles_y_entra_uno_de_ellos()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Assert.True(kernel.Logic_Usuario.UpdateUsuarios(Trabajador()));
                Assert.True(kernel.Logic_Usuario.ValidateUsuario("ana", "1234"));
                Assert.Equal("Ana García", kernel.UserLogged.Name);
                string mensaje;
                // With no password given, the logged user's roles decide, and this user may give
                // discounts.
                Assert.True(kernel.Logic_Usuario.CheckUsuarioRol(Logic_Usuario.Rol.Descuento, out mensaje));
                // por contraseña (la de Luis): su grupo no hace descuentos ni cambia precios, pero él tiene el rol de cambiar precios
                Assert.False(kernel.Logic_Usuario.CheckUsuarioRol("5678", Logic_Usuario.Rol.Descuento, out mensaje));
                Assert.Equal("No tiene permiso para realizar esta acción.", mensaje);
                Assert.True(kernel.Logic_Usuario.CheckUsuarioRol("5678", Logic_Usuario.Rol.Cambiar_precio, out mensaje));
            }
        }

        [Fact]
        public void UpdateCampanyas_guarda_las_campañas_activas_y_LoadCampanyas_las_ofrece()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Assert.True(kernel.Logic_Campanya.UpdateCampanyas(Trabajador()));
                // Only the active campaigns are stored; LoadCampanyas fills the combo in the same
                // order and selects the first, 4438.
                Assert.Equal(new[] { "Outlet Sant Just", "Nice & Crazy Sant Just" }, kernel.Logic_Campanya.GetAllCampanyas().Select(c => c.Nombre));
                var campanyas = Combo();
                Assert.True(kernel.Logic_Campanya.LoadCampanyas(campanyas));
                Assert.Equal(new[] { "Outlet Sant Just", "Nice & Crazy Sant Just" }, Textos(campanyas));
                Assert.Equal("4438", campanyas.SelectedValue);
            }
        }

        [Fact]
        public void UpdateProductos_trae_el_catalogo_de_las_campañas_activas_y_da_de_baja_lo_que_ya_no_esta()
        {
            // This product record isn't in the server's catalogue, so the update must mark it
            // deleted and keep the row.
            new CsProducto_datos { Producto_datos_id = "RETIRADO" }.Save();
            using (CsKernel kernel = new CsKernel())
            {
                // Campaigns are downloaded first, without a worker, and the product download then
                // uses them.
                kernel.Logic_Campanya.UpdateCampanyas(null);
                Assert.True(kernel.Logic_Producto.UpdateProductos(Trabajador(), null, null, null));
            }
            Assert.NotNull(CsProducto_datos.GetObjectBy("producto_datos_id", "RETIRADO").Single().Deleted_at);
            CsProducto_datos[] activos = CsProducto_datos.GetObjectBy("deleted_at", "IS NULL").ToArray();
            // Exactly five product records stay active, compared after sorting by id.
            Assert.Equal(new[] { "PD1", "PD2", "PD3", "PD4", "PD5" }, activos.Select(d => d.Producto_datos_id).OrderBy(d => d));
            CsProducto_datos vaquero = activos.First(d => d.Producto_datos_id == "PD1");
            Assert.Equal("Vaquero 501", vaquero.ProductoAtributos.Producto.Nombre);
            Assert.Equal(new[] { "000000100001", "000000100002", "000000100003" }, vaquero.ProductoSku.Select(s => s.Producto_sku));
            Assert.Equal(21, vaquero.Tipo_iva_venta.Tipo_iva);
        }

        [Fact]
        public void En_una_campaña_Nice_temporadas_marcas_atributos_y_productos_se_buscan_en_el_servidor()
        {
            CsCampanya nice = new CsCampanya { Campanya_id = "15433" };
            using (CsKernel kernel = new CsKernel())
            {
                var temporadas = Combo();
                var marcas = Combo();
                var tallas = Combo();
                var productos = Rejilla();
                // Each combo filters the next: season index 1, then brand index 1 within it, then
                // size index 2, M, within both. Index 0 is the "Todas" or blank entry.
                Assert.True(kernel.Logic_Producto.LoadTemporadasNice(temporadas));
                Assert.Equal(new[] { "Todas", "Primavera-Verano 2024", "Otoño-Invierno 2024" }, Textos(temporadas));
                Assert.True(kernel.Logic_Producto.LoadMarcas(marcas, nice, temporadas.Items[1]));
                Assert.Equal(new[] { "", "Desigual" }, Textos(marcas));
                Assert.True(kernel.Logic_Producto.LoadAtributo(tallas, nice, marcas.Items[1], null, "atributo_valor_1", temporadas.Items[1]));
                Assert.Equal(new[] { "", "S", "M" }, Textos(tallas));
                Assert.True(kernel.Logic_Producto.LoadDTGNice(productos, "", nice, marcas.Items[1], tallas.Items[2], null, null, temporadas.Items[1]));
                // One row is left, with prices written with a decimal comma and a euro sign and
                // the campaign id last.
                Assert.Equal(new[] { "PD3|DS100|Desigual|Vestido Flores|T: M, C: Rojo|69,90€|29%|49,90€|1|1|M|Rojo|15433" }, Filas(productos));
            }
        }

        [Fact]
        public void En_una_campaña_Outlet_un_sku_se_trae_del_servidor_y_se_busca_en_local()
        {
            using (CsKernel kernel = new CsKernel())
            {
                // The sku is fetched from the server and saved, so the later local search for the
                // same sku finds PD2 in campaign 4438.
                Assert.Equal("PD2", kernel.Logic_Producto.GetAndSaveProducto_skuFromBack("000000100004").Single().Producto_datos_id);
                var productos = Rejilla();
                var marcas = Combo();
                Assert.True(kernel.Logic_Producto.LoadDTGBySkuGarleto(productos, "000000100004", null));
                Assert.Contains("PD2|LV501|Levi's|Vaquero 501|T: 34, C: Azul|99,95€|40%|59,95€|1|0|34|Azul|4438", Filas(productos));
                Assert.True(kernel.Logic_Producto.LoadMarcas(marcas, new CsCampanya { Campanya_id = "4438" }, null));
                Assert.Equal(new[] { "", "Levi's" }, Textos(marcas));
            }
        }

        [Fact]
        public void Sin_almacen_en_los_ajustes_un_sku_y_una_tarjeta_VIP_se_buscan_en_el_servidor()
        {
            // The setting is removed, so both the sku and the VIP card lookups go to the server;
            // it is set back to 1 afterward.
            Ajuste("inventario_almacen_id", null);
            try
            {
                using (CsKernel kernel = new CsKernel())
                {
                    Assert.Equal("PD2", kernel.Logic_Producto.GetAndSaveProducto_skuFromBack("000000100004").Single().Producto_datos_id);
                    Assert.True(kernel.Logic_TarjetaVIP.LoadDTGTarjetasVIP(Rejilla(), "VIP0001", null, null));
                }
            }
            finally
            {
                Ajuste("inventario_almacen_id", "1");
            }
        }

        [Fact]
        public void LoadDTGTarjetasVIP_busca_la_tarjeta_en_el_servidor()
        {
            using (CsKernel kernel = new CsKernel())
            {
                var tarjetas = Rejilla();
                // Searched by the third argument, a phone number, with no card code given; the
                // stub returns one card.
                Assert.True(kernel.Logic_TarjetaVIP.LoadDTGTarjetasVIP(tarjetas, null, "600111222", null));
                Assert.Equal(new[] { "Marta López|VIP0001|15%|501" }, Filas(tarjetas));
            }
        }

        [Fact]
        public void Remote_operations_envia_lo_pendiente_y_cuenta_un_intento_de_lo_que_el_servidor_no_toma()
        {
            CsArqueo_Caja arqueo = new CsArqueo_Caja { Terminal = 1, Saldo_inicial = 150, Created_at = DateTime.Now };
            arqueo.Save();
            using (CsKernel kernel = new CsKernel())
                kernel.Logic_Arqueo_caja.SaveRemote_operacion(arqueo);
            // A second operation posts a body that isn't JSON to the sale endpoint, so the server
            // refuses it.
            CsRemote_operations rechazada = new CsRemote_operations { Url = ConfigurationManager.AppSettings["url"] + "tpv/venta", Post = "no es JSON" };
            rechazada.Save();
            // The flag lets the next kernel send the queue while it runs.
            Ajuste("remote_operations", "true");
            try
            {
                using (CsKernel kernel = new CsKernel())
                {
                    Stopwatch reloj = Stopwatch.StartNew();
                    // Waits up to ten seconds for the refused operation's Retries to leave 0, the
                    // sign that the sending pass reached it, before the kernel is disposed.
                    while (CsRemote_operations.GetObject(rechazada.Id).Single().Retries == 0 && reloj.ElapsedMilliseconds < 10000)
                        Thread.Sleep(100);
                }
            }
            finally
            {
                Ajuste("remote_operations", "false");
            }
            // The cash count was taken and arrived with its opening balance, while the refused
            // operation stays not done with one try counted.
            Assert.True(CsRemote_operations.GetObjectBy("operacion_id", arqueo.Id).Single().Done);
            Assert.Equal(150, (decimal)Servidor.Recibido["addArqueoCaja"].Single()["Saldo_inicial"]);
            CsRemote_operations rechazada_db = CsRemote_operations.GetObject(rechazada.Id).Single();
            Assert.False(rechazada_db.Done);
            Assert.Equal(1, rechazada_db.Retries);
        }

        [Fact]
        public void Aviso_Server_avisa_al_servidor_de_que_el_terminal_arranca_y_para()
        {
            Ajuste("aviso_server", "true");
            try
            {
                using (CsKernel kernel = new CsKernel())
                    Assert.Equal("{\"Terminal\":1,\"Estado\":\"up\"}", Servidor.Recibido["aviso"].Last().ToString(Newtonsoft.Json.Formatting.None));
            }
            finally
            {
                Ajuste("aviso_server", "false");
            }
            Assert.Equal("down", (string)Servidor.Recibido["aviso"].Last()["Estado"]);
        }

        [Fact]
        public void CheckStatus_hace_ping_al_servidor_del_ajuste_url()
        {
            bool estado = false;
            // CheckStatus is static and pings the url setting; Mensajes collects the messages
            // shown while it runs, and exactly one is expected.
            Assert.Equal(new[] { "Ping realizado correctamente" }, Mensajes(() => estado = Logic_Communications.CheckStatus()));
            Assert.True(estado);
        }
    }
}
