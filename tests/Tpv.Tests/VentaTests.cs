/*
 * Drives a sale through CsKernel and Logic_Operacion_en_curso the way the till does. It adds lines
 * by SKU or by price barcode and voids, reprices and deletes them. It takes cash and card payments
 * with change, applies VIP, code and automatic discounts, and issues the invoice. It queues the
 * sale for the server, returns lines against a ticket and searches the sales history. Setup,
 * building sales, paying and reading grids go through helpers imported statically from
 * ConBackOffice. Grid rows are compared as the named column texts joined by "|", with comma
 * decimals.
 */
using Kernel;
using Model;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Tpv.Tests.ConBackOffice;

namespace Tpv.Tests
{
    /// <summary>
    /// La venta en curso por CsKernel y Logic_Operacion_en_curso, como el programa del TPV: líneas, cobros, descuentos, factura,
    /// devoluciones e histórico. Los productos llegan del servidor del back-office (stubs/BackOffice) al venderlos; el esquema trae
    /// el descuento 4 (10 %, desde 50 €) y su código BIENVENIDA10, de un solo uso.
    /// </summary>
    public class VentaTests
    {
        static VentaTests()
        {
            // Runs once for the class, so every test shares this database. Rows a test adds for
            // itself, such as the automatic discount, must be removed afterwards.
            Preparar("tpv_test_venta");
        }

        [Fact]
        public void Una_venta_por_SKU_se_cobra_se_factura_y_queda_en_cola_para_el_servidor()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vaquero, camiseta);
                DataGridView lineas = Rejilla(), productos = Rejilla();
                Assert.True(venta.LoadDTG(lineas, -1));
                // The vaquero line shows 40 % off its list price, down to 59,95; the camiseta has
                // no discount.
                Assert.Equal(new[] { "Vaquero 501|T: 32, C: Azul|99,95€|40%|59,95€|Venta", "Camiseta Logo|T: L, C: Negro|19,95€|0%|19,95€|Venta" },
                    Filas(lineas, "Producto", "Atributos", "PVA", "Dto", "PVP", "estado"));
                // The pending amount is the sum of the line prices: 59.95 + 19.95 = 79.90.
                Assert.Equal(79.90m, venta.GetResumen_venta());

                // Paying the whole pending amount in cash moves all of it into the collected total
                // and leaves 0 pending.
                Assert.True(Cobrar(venta, Logic_Operacion.Metodo_Pago.Efectivo, venta.GetResumen_venta()));
                Assert.Equal(79.90m, venta.GetTotal_cobrado());
                Assert.Equal(0, venta.GetResumen_venta());

                // The customer name given here is what the invoice row stores as Nombre.
                Assert.True(venta.SetCliente_factura("Marta López", "12345678Z", "Calle Mayor 1", "28001"));
                venta.SetFactura();
                CsFactura factura = CsFactura.GetObjectBy("operacion_id", venta.GetOperacionId()).Single();
                Assert.NotEqual(0, venta.GetTicketNum());
                Assert.Equal(factura.Ticket_num, venta.GetTicketNum());
                Assert.Equal("Marta López", factura.Nombre);
                // 66.04 matches rounding each line's base at 21 % and then adding them: 59.95 /
                // 1.21 ≈ 49.55 plus 19.95 / 1.21 ≈ 16.49. Dividing the total instead, 79.90 / 1.21
                // ≈ 66.03, would be a cent short.
                Assert.Equal(66.04m, factura.Base_imponible);
                Assert.Equal(new[] { "Vaquero 501", "Camiseta Logo" }, factura.Factura_detalles.Select(d => d.Nombre));
                Assert.True(venta.LoadDTGDetalleProductos(productos));
                Assert.Equal(new[] { "000000100001|LV501|59,95", "000000300001|PJ200|19,95" }, Filas(productos, "Sku", "Matrícula", "PVP"));

                // Queues the sale: the stored row holds the configured base url plus tpv/venta and
                // a JSON body with one operacion_detalles entry per line.
                Assert.True(venta.SaveRemote_operacion());
                CsRemote_operations envio = CsRemote_operations.GetObjectBy("operacion_id", venta.GetOperacionId()).Single();
                Assert.Equal(System.Configuration.ConfigurationManager.AppSettings["url"] + "tpv/venta", envio.Url);
                Assert.Equal(2, JObject.Parse(envio.Post)["operacion_detalles"].Count());
            }
        }

        [Fact]
        public void Un_codigo_de_barras_que_empieza_por_7_lleva_el_precio_y_su_base_es_la_del_IVA_por_defecto()
        {
            using (CsKernel kernel = new CsKernel())
            {
                // A 13-digit code starting with 7 adds a line whose price, 123.45, is taken from
                // the code itself.
                CsOperacion_detalle linea = Venta(kernel, "7000000123456").operacion_detalles.Single();
                Assert.Equal(123.45m, linea.Precio_venta);
                // With the default VAT the base is 123.45 / 1.21 ≈ 102.02 and the tax is the rest,
                // 123.45 − 102.02 = 21.43.
                Assert.Equal(102.02m, linea.Operacion_desglose_iva.Base_imponible);
                Assert.Equal(21.43m, linea.Operacion_desglose_iva.Total_impuesto);
            }
        }

        [Fact]
        public void Las_lineas_se_anulan_se_recuperan_cambian_de_precio_y_se_borran_y_la_venta_se_cancela()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vaquero, camiseta);
                int vaquero_id = venta.operacion_detalles[0].Id, camiseta_id = venta.operacion_detalles[1].Id;
                Label articulos = new Label();

                // Voiding keeps the row but marks it Anulado, which takes it out of the item count
                // and the price; only the 19.95 camiseta is left.
                Assert.True(venta.AnularOperacion_Detalle(vaquero_id));
                venta.LoadNum_productos(articulos);
                Assert.Equal("Anulado", CsOperacion_detalle.GetObject(vaquero_id).Single().Estado);
                Assert.Equal("1", articulos.Text);
                Assert.Equal(19.95m, venta.GetPVP());
                // Recovering sets the line back to Venta, and the total returns to 59.95 + 19.95 =
                // 79.90.
                Assert.True(venta.RecuperarOperacion_Detalle(vaquero_id));
                Assert.Equal("Venta", CsOperacion_detalle.GetObject(vaquero_id).Single().Estado);
                Assert.Equal(79.90m, venta.GetPVP());

                // A new price of 15 for the camiseta gives 59.95 + 15 = 74.95, and its discounted
                // base becomes 15 / 1.21 ≈ 12.40.
                Assert.True(venta.RecalcularPVP(camiseta_id, 15));
                Assert.Equal(74.95m, venta.GetPVP());
                Assert.Equal(12.40m, CsOperacion_desglose_iva.GetObject(venta.operacion_detalles[1].Operacion_desglose_iva_id).Single().Base_imponible_descuento);
                // Unlike voiding, deleting removes the row from the database and its price from
                // the sale.
                Assert.True(venta.DeleteOperacion_Detalle(camiseta_id));
                Assert.Empty(CsOperacion_detalle.GetObject(camiseta_id));
                Assert.Equal(59.95m, venta.GetPVP());

                int operacion_id = venta.GetOperacionId();
                // Cancelling the sale removes the operation and every line still attached to it.
                venta.Delete();
                Assert.Empty(CsOperacion.GetObject(operacion_id));
                Assert.Empty(CsOperacion_detalle.GetObjectBy("operacion_id", operacion_id));
            }
        }

        [Fact]
        public void Se_cobra_parte_en_efectivo_con_cambio_y_el_resto_en_el_TPV_externo_y_cada_cobro_queda_en_el_historico_de_caja()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vaquero);
                // The strategy is set before each Cobrar and decides which payment method the
                // transaction records.
                venta.SetPagoStrategy(Logic_Operacion.Metodo_Pago.Efectivo);
                // 40 charged from 50 handed over gives 10 in change and leaves 59.95 − 40 = 19.95
                // pending.
                Assert.True(venta.Cobrar(40, 50));
                Assert.Equal(19.95m, venta.GetResumen_venta());
                venta.SetPagoStrategy(Logic_Operacion.Metodo_Pago.TPV_Externo);
                // The external terminal takes the rest with nothing handed over; its row shows the
                // amount in the Efectivo column and 0 change.
                Assert.True(venta.Cobrar(venta.GetResumen_venta(), 0));
                Assert.Equal(0, venta.GetResumen_venta());

                DataGridView pagos = Rejilla();
                Assert.True(venta.LoadDTGDetalleTransacciones(pagos));
                Assert.Equal(new[] { "Efectivo|40,00|50,00|10,00", "TPV Externo|19,95|19,95|0,00" }, Filas(pagos, "Método Pago", "Importe", "Efectivo", "Cambio"));
                // Each payment writes one history row of type 1 with its amount and method id: 1
                // for cash, 3 for the external terminal.
                Assert.Equal(new[] { "1|40,00|1", "1|19,95|3" }, venta.transacciones.Select(t => CsHistorico_operacion.GetObjectBy("transaccion_id", t.Id).Single())
                    .Select(h => h.Tipo + "|" + h.Importe + "|" + h.Metodo_pago_id));
            }
        }

        [Fact]
        public void En_efectivo_por_debajo_del_importe_se_cobra_lo_entregado_sin_cambio()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, camiseta);
                venta.SetPagoStrategy(Logic_Operacion.Metodo_Pago.Efectivo);
                // Only 10 is handed over against 19.95 pending, so just the 10 is charged, with no
                // change, and 9.95 stays pending.
                Assert.True(venta.Cobrar(venta.GetResumen_venta(), 10));
                CsTransaccion pago = venta.transacciones.Single();
                Assert.Equal(new[] { 10m, 10m, 0m }, new[] { pago.Importe, pago.Efectivo, pago.Cambio });
                Assert.Equal(9.95m, venta.GetResumen_venta());
            }
        }

        [Fact]
        public void Un_cobro_que_no_se_puede_guardar_deja_lo_cobrado_como_estaba()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, camiseta);
                // A first cash payment of 10 sets the amounts that the failing payment below must
                // leave untouched.
                Assert.True(Cobrar(venta, Logic_Operacion.Metodo_Pago.Efectivo, 10));
                // más de lo que cabe en la columna importe: la transacción no se guarda
                venta.SetPagoStrategy(Logic_Operacion.Metodo_Pago.TPV_Externo);
                // The exception escapes Cobrar. Both the total held in memory and the stored
                // operation total must still read 10 afterwards.
                Assert.ThrowsAny<Exception>(() => venta.Cobrar(10000000000m, 0));
                Assert.Equal(10m, venta.GetTotal_cobrado());
                Assert.Equal(10m, CsOperacion.GetObject(venta.GetOperacionId()).Single().Total_cobrado);
            }
        }

        [Fact]
        public void Con_tarjeta_VIP_y_codigo_de_descuento_la_venta_se_rebaja_y_al_facturar_el_codigo_queda_usado()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel);
                // The VIP card and the maximum discount are set before any line is added, so lines
                // are priced with the card applied.
                venta.SetTarjeta_vip("VIP0001");
                venta.SetDescuento_maximo(15);
                int camiseta_id = venta.SetOperacionDetalle(camiseta, 0);
                venta.SetOperacionDetalle(vestido, 0);
                DataGridView aplicados = Rejilla();
                // Only the camiseta loses 15 %: 19.95 × 0.85 ≈ 16.96. The vestido keeps 49.90, so
                // the total is 16.96 + 49.90 = 66.86.
                Assert.Equal(16.96m, venta.operacion_detalles[0].Descuento_precio_venta);
                Assert.Equal(66.86m, venta.GetPVP());
                Assert.True(kernel.Logic_Descuento.LoadDTGAplicados(aplicados, venta, camiseta_id));
                Assert.Equal(new[] { "Tarjeta VIP" }, Filas(aplicados, "Nombre"));
                // Removing the VIP discount restores 19.95 + 49.90 = 69.85. The line is left with
                // no discounts, so the next grid load reports false.
                Assert.True(venta.DeleteDescuentoTarjetaVIP());
                Assert.Equal(69.85m, venta.GetPVP());
                Assert.False(kernel.Logic_Descuento.LoadDTGAplicados(aplicados, venta, camiseta_id));

                // The code is checked against the pending amount, 69.85, which passes discount 4's
                // 50 minimum.
                int descuento_id = kernel.Logic_Descuento.GetCodigoDescuento("BIENVENIDA10", venta.GetResumen_venta());
                Assert.Equal(4, descuento_id);
                Assert.True(venta.SetDescuentoOperacion(descuento_id, "BIENVENIDA10"));
                // 10 % off the whole sale: 69.85 × 0.9 = 62.865, shown as 62.87.
                Assert.Equal(62.87m, venta.GetPVP());
                Assert.True(kernel.Logic_Descuento.LoadDTGAplicados(aplicados, venta));
                Assert.Equal(new[] { "Bienvenida 10%|10,00%" }, Filas(aplicados, "Nombre", "Descuento"));

                // Invoicing marks the single-use code as used. A later lookup shows a message and
                // returns 0, even with an amount well above the minimum.
                venta.SetFactura();
                Assert.True(CsCodigo_descuento.GetObjectBy("codigo_descuento", "BIENVENIDA10").Single().Uso);
                Assert.Equal(new[] { "El código de descuento ya está usado." }, Mensajes(() => descuento_id = kernel.Logic_Descuento.GetCodigoDescuento("BIENVENIDA10", 100)));
                Assert.Equal(0, descuento_id);
            }
        }

        [Fact]
        public void Un_descuento_en_un_producto_sin_precio_anterior_se_calcula_sobre_su_precio()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vestido);
                CsOperacion_detalle linea = venta.operacion_detalles.Single();
                // With no previous price, discount 4's 10 % is taken from the line price: 49.90 ×
                // 0.9 = 44.91.
                linea.Producto_datos.Precio_anterior = 0;
                Assert.True(venta.SetDescuentoOperacionDetalleByDescuentoId(4, linea.Id, null));
                Assert.Equal(44.91m, linea.Descuento_precio_venta);
            }
        }

        [Fact]
        public void Un_descuento_no_se_aplica_por_debajo_de_su_importe_minimo_y_uno_automatico_se_aplica_desde_el()
        {
            // Automatic 20 % discount valid only today and from 60 up. It is deleted in finally so
            // it cannot reach the other tests in the shared database.
            CsDescuento automatico = new CsDescuento { Nombre = "Rebajas", Descuento = 20, Automatico = true, Aut_Importe_minimo = 60, Aut_Fecha_inicial = DateTime.Today, Aut_Fecha_final = DateTime.Today };
            automatico.Save();
            try
            {
                using (CsKernel kernel = new CsKernel())
                {
                    Logic_Operacion_en_curso venta = Venta(kernel, vaquero);
                    bool aplicable = true;
                    // 49.90 is under discount 4's minimum of 50, so the check shows that minimum,
                    // returns false and leaves the sale's discount unset.
                    Assert.Equal(new[] { "El importe mínimo para aplicar este descuento es:  50,00 €" }, Mensajes(() => aplicable = kernel.Logic_Descuento.CheckDescuento(4, 49.90m)));
                    Assert.False(aplicable);
                    Assert.Equal(0, venta.operacion.Descuento_id);

                    // Adding the camiseta raises the sale to 59.95 + 19.95 = 79.90, past the 60
                    // minimum. The automatic discount is then announced and applied: 79.90 × 0.8 =
                    // 63.92.
                    Assert.Equal(new[] { "Se aplicará el descuento automático: Rebajas" }, Mensajes(() => venta.SetOperacionDetalle(camiseta, 0)));
                    Assert.Equal(63.92m, venta.GetPVP());
                }
            }
            finally
            {
                automatico.Delete();
            }
        }

        [Fact]
        public void Una_linea_se_devuelve_contra_el_ticket_de_la_venta_y_se_abona_en_efectivo()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vaquero, camiseta);
                Assert.True(Cobrar(venta, Logic_Operacion.Metodo_Pago.Efectivo, venta.GetResumen_venta()));
                venta.SetFactura();

                // The ticket text goes through Format_devolucion and is parsed as an int to find
                // the original sale, as the return screen does.
                Logic_Operacion_en_curso original = kernel.Logic_Operacion.LoadOperacionByTicket(Convert.ToInt32(kernel.Logic_Operacion.Format_devolucion(Ticket(venta))));
                Assert.Equal(venta.GetOperacionId(), original.GetOperacionId());
                Assert.True(original.CheckOperacionVinculada());
                Logic_Operacion_en_curso devolucion = new Logic_Operacion_en_curso(kernel);
                devolucion.SetOperacion((int)Logic_Operacion.Tipo_operacion.Devolucion);
                // Linking brings the original lines into the return, marked Anterior. Index 1 is
                // the camiseta, whose oldest line is traced back to the sale.
                Assert.True(devolucion.VincularOperaciones(original));
                CsOperacion_detalle devuelta = devolucion.operacion_detalles[1];
                Assert.True(devuelta.Anterior);
                Assert.Equal(venta.operacion_detalles[1].Id, kernel.Logic_Operacion.GetOldestOperacionDetalle(devuelta).Id);
                Assert.True(devolucion.AnularOperacion_Detalle(devuelta.Id));

                // With the camiseta voided, the return is worth 59.95. Minus the 79.90 collected
                // on the original sale, that leaves −19.95 to pay back.
                decimal a_devolver = devolucion.GetResumen_venta() - devolucion.GetTotal_cobrado_Operacion_vinculada(devolucion.operacion);
                Assert.Equal(-19.95m, a_devolver);
                // A negative cash payment hands the money back, and the collected total of the
                // return goes below zero.
                Assert.True(Cobrar(devolucion, Logic_Operacion.Metodo_Pago.Efectivo, a_devolver));
                devolucion.SetFactura();
                Assert.Equal(-19.95m, devolucion.GetTotal_cobrado());
                // The return's invoice points at the original invoice through
                // Factura_vinculada_id.
                Assert.Equal(original.factura.Id, CsFactura.GetObjectBy("operacion_id", devolucion.GetOperacionId()).Single().Factura_vinculada_id);
                // Once a return exists, checking the same ticket again asks whether to go on.
                Assert.Equal(new[] { "Ya existe una devolución vinculada a este ticket de compra. ¿Desea continuar con la devolución?" }, Mensajes(() => original.CheckOperacionVinculada()));
            }
        }

        [Fact]
        public void Abonar_en_efectivo_una_venta_cobrada_con_tarjeta_se_pregunta_antes()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, camiseta);
                // el cobro que apunta el datáfono al autorizarlo
                venta.SetTransaccion((int)Logic_Operacion.Metodo_Pago.Tarjeta, venta.GetResumen_venta());
                venta.SetFactura();
                Logic_Operacion_en_curso devolucion = Devolucion(kernel, venta, 0);

                bool cobrado = true;
                Assert.Equal(new[] { "La operación original fué realizada con tarjeta, ¿Desea continuar con la devolución en efectivo?" },
                    Mensajes(() => cobrado = Cobrar(devolucion, Logic_Operacion.Metodo_Pago.Efectivo, -19.95m)));
                Assert.False(cobrado);
                Assert.Empty(devolucion.transacciones);
            }
        }

        [Fact]
        public void El_historico_de_ventas_busca_por_ticket_por_SKU_y_por_dia()
        {
            using (CsKernel kernel = new CsKernel())
            {
                Logic_Operacion_en_curso venta = Venta(kernel, vestido, camiseta);
                Assert.True(Cobrar(venta, Logic_Operacion.Metodo_Pago.Efectivo, venta.GetResumen_venta()));
                venta.SetFactura();
                string ticket = Ticket(venta);
                DataGridView historico = Rejilla();

                // Searching by the ticket text gives one row for the sale: 49.90 + 19.95 = 69.85
                // over 2 items. The same sale is then found by the vestido SKU and with no search
                // text under both flag settings.
                Assert.True(kernel.Logic_Operacion.LoadDTG(historico, ticket, true, false, DateTime.Today));
                Assert.Equal(new[] { "Venta|" + ticket + "|69,85|2" }, Filas(historico, "Tipo", "Ticket", "Total (€)", "Nº Art."));
                Assert.True(kernel.Logic_Operacion.LoadDTG(historico, vestido, true, false, DateTime.Today));
                Assert.Contains(ticket, Filas(historico, "Ticket"));
                Assert.True(kernel.Logic_Operacion.LoadDTG(historico, null, true, true, DateTime.Today));
                Assert.Contains(ticket, Filas(historico, "Ticket"));
                Assert.True(kernel.Logic_Operacion.LoadDTG(historico, null, false, true, DateTime.Today));
                Assert.Contains(ticket, Filas(historico, "Ticket"));
                // There are no sales on the day before, so the load reports false.
                Assert.False(kernel.Logic_Operacion.LoadDTG(historico, null, true, true, DateTime.Today.AddDays(-1)));
            }
        }

        [Fact]
        public void El_historico_de_ventas_busca_un_SKU_que_empieza_por_5()
        {
            // A product SKU starting with 5 and a sale that holds it, stored directly without
            // going through the kernel.
            new CsProducto_sku { Producto_sku = "512345678901" }.Save();
            CsOperacion operacion = new CsOperacion { Ticket_num = 777, Created_at = DateTime.Now };
            operacion.Save();
            new CsOperacion_detalle { Operacion_id = operacion.Id, Producto_sku = "512345678901" }.Save();
            using (CsKernel kernel = new CsKernel())
            {
                DataGridView historico = Rejilla();
                Assert.True(kernel.Logic_Operacion.LoadDTG(historico, "512345678901", true, false, DateTime.Today));
                // The search finds the sale by that SKU; its ticket 777 is shown in the grid as
                // 500000000777.
                Assert.Equal(new[] { "500000000777" }, Filas(historico, "Ticket"));
            }
        }
    }
}
