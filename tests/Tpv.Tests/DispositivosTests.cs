using Kernel;
using Model;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using static Tpv.Tests.ConBackOffice;

namespace Tpv.Tests
{
    /// <summary>
    /// Los dispositivos del TPV con pc_tactil=true, como los usa su programa: la impresora de tickets y su cajón, el datáfono, el
    /// visor y la impresora de etiquetas. Las impresoras son ficheros (stubs/winspool) y el visor un pseudoterminal que la prueba
    /// lee (stubs/serial, precargado en las pruebas por Tpv.Tests.csproj); el datáfono autoriza hasta tpvpc_limite (100 €).
    /// </summary>
    public class DispositivosTests
    {
        /// <summary>
        /// A static constructor runs once, before the first test of the class. Every test here
        /// shares the "tpv_test_dispositivos" database, so a setting changed by one test must be
        /// put back before it ends.
        /// </summary>
        static DispositivosTests()
        {
            Preparar("tpv_test_dispositivos");
        }

        [Fact]
        public void El_ticket_su_copia_para_regalo_y_la_apertura_del_cajon_salen_por_la_impresora()
        {
            CsDescuento vale = new CsDescuento { Nombre = "Vale 10", Importe_fijo = 10 };
            vale.Save();
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vaquero, camiseta);
                venta.SetDescuentoOperacion(vale.Id, null);
                venta.SetPagoStrategy(Logic_Operacion.Metodo_Pago.Efectivo);
                Assert.True(venta.Cobrar(69.90m, 100));
                venta.SetFactura();
                string ticket = Ticket(venta);
                // This reads the printer file now so that it holds only the three jobs printed
                // below when it is read again.
                Impreso("ticket");

                Assert.True(kernel.Logic_Print.PrintFactura(venta, false, false));
                Assert.True(kernel.Logic_Print.PrintFactura(venta, false, true));
                Assert.True(kernel.Logic_Print.OpenCashDrawer());
                // The split is at ESC i, which ends each ticket. The drawer job has no ESC i, so
                // it is the third piece. StringSplitOptions.None keeps the count at exactly 3.
                string[] trabajos = Impreso("ticket").Split(new[] { "\u001Bi" }, StringSplitOptions.None);

                Assert.Equal(3, trabajos.Length);
                Assert.StartsWith("\u001B@\u001Ba1\u001B@", trabajos[0]);
                Assert.Contains(Linea("Vaquero 501", "59,95 Eur"), trabajos[0]);
                Assert.Contains(Linea("Camiseta Logo", "19,95 Eur"), trabajos[0]);
                Assert.Contains(Linea("", "Vale 10: -10,00 Eur"), trabajos[0]);
                Assert.Contains(Linea("", "TOTAL: 69,90 Eur"), trabajos[0]);
                // la base del vale de 10 € es 8,26 € y su IVA 1,74 €
                Assert.Contains("Base imponible: 57,78 Eur", trabajos[0]);
                // Base and IVA are added up line by line: 49.55 + 16.49 − 8.26 = 57.78, one cent
                // more than 69.90 / 1.21. The IVA is 10.40 + 3.46 − 1.74 = 12.12, and 57.78 +
                // 12.12 = 69.90.
                Assert.Contains("IVA 21,00%: 12,12 Eur", trabajos[0]);
                Assert.Contains(Linea("Efectivo:", "100,00 Eur"), trabajos[0]);
                // Change is 100.00 − 69.90 = 30.10.
                Assert.Contains(Linea("Cambio:", "30,10 Eur"), trabajos[0]);
                // The ticket number is printed as text and then inside the GS k barcode command,
                // which ends in NUL.
                Assert.Contains(ticket + "\n\u001D\u006B\u0002" + ticket + "\0", trabajos[0]);

                Assert.Contains("FACTURA SIMPLIFICADA(COPIA PARA REGALO)", trabajos[1]);
                // The gift copy keeps each name padded to 47 columns but drops every price.
                Assert.Contains("Vaquero 501".PadRight(47), trabajos[1]);
                Assert.DoesNotContain("59,95", trabajos[1]);
                // Opening the drawer is a job of its own: a reset followed by the drawer command,
                // with no ticket text.
                Assert.Equal("\u001B@\u001Bp\0\u003C\u00F0", trabajos[2]);
            }
        }

        [Fact]
        public void Una_impresora_que_no_se_puede_abrir_no_queda_como_la_impresora_del_TPV()
        {
            // su carpeta no existe
            Ajuste("Printer", "desconectada/ticket");
            try
            {
                using (CsKernel kernel = new CsKernel())
                {
                    Logic_Print impresora = null;
                    // Reading the property shows the message and leaves impresora null, so a
                    // printer that cannot be opened is never handed back.
                    Assert.Equal(new[] { "Compruebe que la impresora esté conectada al TPV." }, Mensajes(() => impresora = kernel.Logic_Print));
                    Assert.Null(impresora);
                }
            }
            finally
            {
                // The setting is put back in finally because later tests in the class print to
                // "ticket".
                Ajuste("Printer", "ticket");
            }
        }

        [Fact]
        public void El_datafono_autoriza_un_pago_hasta_su_limite_con_los_dos_recibos_y_deniega_uno_mayor()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vaquero, camiseta);
                Impreso("ticket");
                // 59.95 + 19.95 = 79.90 is under the 100 € limit, so the payment is authorised.
                Assert.True(Cobrar(venta, Logic_Operacion.Metodo_Pago.Tarjeta, 79.90m));
                CsTransaccion pago = venta.transacciones.Single();
                Assert.Equal(0, venta.GetResumen_venta());
                Assert.Equal(79.90m, CsOperacion.GetObject(venta.GetOperacionId()).Single().Total_cobrado);
                Assert.Equal(2, pago.Metodo_pago_id);
                Assert.Equal(79.90m, pago.Importe);
                Assert.Equal("************0000", pago.TarjetaClienteRecibo);
                Assert.NotEmpty(pago.IdentificadorRTS);
                Assert.Contains("<importe>79.90</importe>", CsTransaccion.GetObject(pago.Id).Single().Respuesta);
                // Each receipt ends in ESC i, and RemoveEmptyEntries drops the empty piece after
                // the last one.
                string[] recibos = Impreso("ticket").Split(new[] { "\u001Bi" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, recibos.Length);
                Assert.Contains("Ejemplar para el Comercio", recibos[0]);
                Assert.Contains("FIRMA CLIENTE:", recibos[0]);
                Assert.Contains("Ejemplar para el Cliente", recibos[1]);
                Assert.All(recibos, r => Assert.Contains("COMERCIO: 999008881", r));
                Assert.All(recibos, r => Assert.Contains("79.90 EUR", r));

                Logic_Operacion_en_curso cara = Venta(kernel, vaquero, vestido, camiseta);
                bool cobrado = true;
                // 59.95 + 49.90 + 19.95 = 129.80 is over the limit.
                Assert.Equal(new[] { "La operación no ha sido autorizada: Disponible insuficiente" }, Mensajes(() => cobrado = Cobrar(cara, Logic_Operacion.Metodo_Pago.Tarjeta, 129.80m)));
                Assert.False(cobrado);
                // A denied payment leaves no transaction in memory or in the database, and the
                // whole amount is still owed.
                Assert.Empty(cara.transacciones);
                Assert.Equal(129.80m, cara.GetResumen_venta());
                Assert.Equal(0, CsOperacion.GetObject(cara.GetOperacionId()).Single().Total_cobrado);
                Assert.Empty(CsTransaccion_has_operacion.GetObjectBy("operacion_id", cara.GetOperacionId()));
                // A denial slip is printed even though nothing is charged.
                string denegada = Impreso("ticket");
                Assert.Contains("Aut: 116", denegada);
                Assert.Contains("129.80 EUR", denegada);
                Assert.Contains("DENEGADA", denegada);
            }
        }

        [Fact]
        public void Un_pago_con_tarjeta_autorizado_queda_cobrado_aunque_sus_recibos_no_se_impriman()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, camiseta);
                // Logic_Datafono is fetched before the printer setting is cleared, so only the
                // receipts meet the missing printer.
                Assert.NotNull(kernel.Logic_Datafono);
                // sin impresora de tickets en los ajustes
                Ajuste("Printer", null);
                try
                {
                    Assert.True(Cobrar(venta, Logic_Operacion.Metodo_Pago.Tarjeta, 19.95m));
                }
                finally
                {
                    Ajuste("Printer", "ticket");
                }
                Assert.NotEmpty(CsTransaccion.GetObject(venta.transacciones.Single().Id).Single().IdentificadorRTS);
                Assert.Equal(0, venta.GetResumen_venta());
            }
        }

        [Fact]
        public void La_devolucion_de_una_venta_con_tarjeta_se_abona_en_la_tarjeta_y_se_reimprimen_sus_recibos()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vaquero, camiseta);
                Assert.True(Cobrar(venta, Logic_Operacion.Metodo_Pago.Tarjeta, 79.90m));
                venta.SetFactura();
                Logic_Operacion_en_curso devolucion = Devolucion(kernel, venta, 1);
                Impreso("ticket");

                // A negative amount is a refund to the card, and it reuses the sale's RTS
                // identifier.
                Assert.True(Cobrar(devolucion, Logic_Operacion.Metodo_Pago.Tarjeta, -19.95m));
                CsTransaccion abono = devolucion.transacciones.Single();
                Assert.Equal(-19.95m, abono.Importe);
                Assert.Equal(-19.95m, devolucion.GetTotal_cobrado());
                Assert.Equal(venta.transacciones.Single().IdentificadorRTS, abono.IdentificadorRTS);

                devolucion.SetFactura();
                Assert.True(kernel.Logic_Print.PrintTransacciones(devolucion));
                string[] recibos = Impreso("ticket").Split(new[] { "\u001Bi" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, recibos.Length);
                Assert.Contains("Ejemplar para el Cliente", recibos[1]);
                Assert.All(recibos, r => Assert.Contains("19.95 EUR", r));
                Assert.All(recibos, r => Assert.Contains("Factura simplificada: " + devolucion.GetTicketNum(), r));
            }
        }

        /// <summary>
        /// These libc calls exist only on POSIX systems, and the visor test depends on them.
        /// </summary>
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int read(int fd, byte[] buf, int count);
        [DllImport("libc")] static extern int close(int fd);

        [Fact]
        public void El_visor_borra_la_pantalla_y_muestra_el_total()
        {
            // el visor: un pseudoterminal cuyo otro extremo lee la prueba, sin esperar (O_RDWR | O_NOCTTY | O_NONBLOCK)
            int visor = posix_openpt(0x2 | 0x100 | 0x800);
            // grantpt and unlockpt must succeed before the other end can be opened by name.
            Assert.True(visor >= 0 && grantpt(visor) == 0 && unlockpt(visor) == 0);
            // ptsname returns a pointer to a libc buffer, so the name is copied to a managed
            // string straight away.
            Ajuste("puerto_visor", Marshal.PtrToStringAnsi(ptsname(visor)));
            try
            {
                using (CsKernel kernel = new CsKernel())
                {
                    kernel.Logic_Visor.Clear();
                    kernel.Logic_Visor.WriteLine("TOTAL 79,90");
                    // el pseudoterminal entrega lo escrito poco después
                    string esperado = "\u001BI\u0016TOTAL 79,90\n\r", recibido = "";
                    byte[] leido = new byte[256];
                    // With O_NONBLOCK, read returns at once when nothing is waiting. The loop
                    // polls up to 100 times with 20 ms pauses (about 2 s) until the whole expected
                    // text has arrived.
                    for (int i = 0; i < 100 && recibido.Length < esperado.Length; i++)
                    {
                        int n = read(visor, leido, leido.Length);
                        if (n > 0) recibido += Encoding.ASCII.GetString(leido, 0, n);
                        else System.Threading.Thread.Sleep(20);
                    }
                    Assert.Equal(esperado, recibido);
                }
            }
            finally
            {
                // The setting is cleared before the pseudoterminal is closed, so the kernels of
                // later tests do not open a closed terminal.
                Ajuste("puerto_visor", "");
                close(visor);
            }
        }

        [Fact]
        public void Las_etiquetas_de_tienda_de_un_producto_salen_por_la_impresora_de_etiquetas()
        {
            using (CsKernel kernel = new CsKernel())
            {
                CsProducto_sku sku = kernel.Logic_Producto.GetAndSaveProducto_skuFromBack(vaquero).Single(s => s.Producto_sku == vaquero);
                Impreso("etiquetas");

                Assert.True(kernel.Logic_Producto.PrintEtiquetaTienda(sku.Producto_datos_id, vaquero, true, false, 2));
                // Each ZPL label ends in ^XZ. The last argument, 2, prints two copies, and they
                // must be identical.
                string[] etiquetas = Impreso("etiquetas").Split(new[] { "^XZ\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, etiquetas.Length);
                Assert.Equal(etiquetas[0], etiquetas[1]);
                // The reference line includes the Producto_datos Id that the database assigns, so
                // it is built from sku instead of being written out.
                Assert.Equal(new[] { "^XA^CI28", "^FO20,20^A0N,30,30^FDLevi's^FS", "^FO20,60^A0N,25,25^FDVaquero 501^FS", "^FO20,95^A0N,20,20^FDTalla: 32^FS",
                    "^FO20,125^A0N,20,20^FDColor: Azul^FS", "^FO20,155^A0N,20,20^FDRef. LV501  PV24  " + sku.Producto_datos.Id + "^FS",
                    "^FO20,185^A0N,50,50^FD59,95 EUR^FS", "^FO20,245^A0N,25,25^FDAntes: 99,95 EUR^FS", "^FO20,280^BY2^BCN,60,Y,N,N^FD" + vaquero + "^FS" },
                    etiquetas[0].Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }
    }
}
