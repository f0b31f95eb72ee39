/*
 * Keeps one point-of-sale operation in memory together with its lines, per-line tax breakdowns,
 * payments and invoice, and writes each change straight to its records through Save and Delete
 * calls. A caller starts the operation with SetOperacion or the loading constructor, adds lines by
 * product code or price barcode, applies line or whole-operation discounts, records payments
 * through SetTransaccion or the payment strategy, and builds the invoice with SetFactura before
 * sending the operation to a server or queueing it. The amount due is not stored: GetPVP and the
 * display loaders recompute it from the lines on each call and skip lines marked "Anulado".
 * Refunds are handled by linking a new operation to an original one with VincularOperaciones,
 * which copies the original's lines, and CheckMetodoPago then compares the refund method with the
 * original payments.
 */
using Log;
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Linq;
using Database;
using System.Windows.Forms;

namespace Kernel
{
    /// <summary>
    /// Each instance wraps one operation. The public lists below are the in-memory copies that
    /// every method reads and updates, so a record that is saved but never added to its list does
    /// not show up in totals, grids or the invoice.
    /// </summary>
    public class Logic_Operacion_en_curso
    {
        /// <summary>
        /// Supplies the logged user and the other logic services (products, discounts,
        /// communications, history, card terminal) that the methods below call into.
        /// </summary>
        CsKernel kernel;

        /// <summary>
        /// The fields marked JsonProperty are what SendOperacionToServer and SaveRemote_operacion
        /// serialize. The invoice fields marked JsonIgnore are left out of that payload.
        /// </summary>
        [JsonProperty]
        public CsOperacion operacion = new CsOperacion();

        [JsonProperty]
        public List<CsOperacion_detalle> operacion_detalles = new List<CsOperacion_detalle>();

        [JsonProperty]
        public List<CsTransaccion> transacciones = new List<CsTransaccion>();

        [JsonProperty]
        public List<CsTransaccion_has_operacion> transacciones_has_operacion = new List<CsTransaccion_has_operacion>();

        [JsonIgnore]
        public CsFactura factura = new CsFactura();

        [JsonIgnore]
        public List<CsFactura_detalle> factura_detalles = new List<CsFactura_detalle>();

        /// <summary>
        /// Holds the payment strategy. SetPagoStrategy must choose a method before Cobrar hands the
        /// charge to it.
        /// </summary>
        private Logic_PagoContext pagoContext = new Logic_PagoContext();
        
        /// <summary>
        /// Starts an empty operation. Nothing is saved until SetOperacion or the first
        /// SetOperacionDetalle runs.
        /// </summary>
        public Logic_Operacion_en_curso(CsKernel _kernel)
        {
            kernel = _kernel;
        }

        #region ctr

        /// <summary>
        /// Wraps an operation that was loaded together with its related records. The lists become
        /// the same instances as the operation's navigation collections, so later Add and Remove
        /// calls change both. transacciones is rebuilt from the join rows.
        /// </summary>
        public Logic_Operacion_en_curso(CsKernel _kernel, CsOperacion _operacion)
        {
            try
            {
                kernel = _kernel;

                if (_operacion != null)
                {
                    operacion = _operacion;

                    if (operacion.Operacion_detalles != null) operacion_detalles = operacion.Operacion_detalles;
                }

                // Also runs when _operacion is null. In that case it reads the default operation
                // created by the field initializer, and its collections are used only when they
                // are not null.
                if (operacion.Transacciones_has_operacion != null) transacciones_has_operacion = operacion.Transacciones_has_operacion;

                // Each join row contributes its Transaccion, so the payment list matches the join
                // list one to one and in the same order.
                foreach (CsTransaccion_has_operacion x in transacciones_has_operacion)
                {
                    transacciones.Add(x.Transaccion);
                }

                // The invoice and its lines are taken over only when the loaded operation already
                // has an invoice. Otherwise the fresh unsaved invoice stays.
                if (operacion.Factura != null)
                {
                    factura = operacion.Factura;

                    if (operacion.Factura.Factura_detalles != null) factura_detalles = operacion.Factura.Factura_detalles;
                }


            }
            catch (Exception e)
            {
                throw e;
            }
        }

        #endregion
        #region Set

        /// <summary>
        /// Inserta un objeto en la tabla [CsOperacion]
        /// </summary>
        /// <param name="_tipo_operacion_id">int. Id de la tabla [CsTipo_operacion]</param>
        public void SetOperacion(int _tipo_operacion_id)
        {
            try
            {
                // Both timestamps get the same creation moment. The user is set only when someone
                // is logged in; otherwise Usuario_id keeps the value the object already holds.
                operacion.Created_at = DateTime.Now;
                operacion.Updated_at = DateTime.Now;
                if (kernel.UserLogged != null) operacion.Usuario_id = kernel.UserLogged.Id;
                operacion.Tipo_operacion_id = _tipo_operacion_id;
                // Terminal_Tpv must be present in the app settings and must parse as an integer.
                // If not, the conversion throws and the catch below removes the operation.
                operacion.Terminal_id = Convert.ToInt32(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());

                operacion.Save();

            }
            catch (Exception ex)
            {
                // On any failure the operation record is deleted before the exception is rethrown,
                // so a half-set operation is not left behind.
                if (operacion != null) operacion.Delete();
                throw ex;
            }
        }

        /// <summary>
        /// Inserta un objeto en la tabla [CsOperacion_detalle] para usuarios de venta
        /// </summary>
        /// <param name="_producto_sku">string. En caso de buscar por codigo de producto hay que rellenar con ceros (12 digitos). En caso de buscar por codigo de barras hay que enviar el codigo completo</param>
        public int SetOperacionDetalle(string _producto_sku, int _operacion_detalle_vinculada_id)
        {
            try
            {
                // Sales lines are always created with the state "Venta". The linked id is passed
                // through unchanged, and 0 means no linked line.
                return SetOperacionDetalle(_producto_sku, "Venta", _operacion_detalle_vinculada_id);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Inserta un objeto en la tabla [CsOperacion_detalle]
        /// </summary>
        /// <param name="_producto_sku">string. En caso de buscar por codigo de producto hay que rellenar con ceros (12 digitos). En caso de buscar por codigo de barras hay que enviar el codigo completo</param>
        public int SetOperacionDetalle(string _producto_sku, string _estado, int _operacion_detalle_vinculada_id)
        {
            // Declared outside the try so the catch can delete whichever of the two records had
            // already been created.
            CsOperacion_detalle operacion_detalle = null;
            CsOperacion_desglose_iva desglose = null;

            try
            {
                bool LocalbdProduct = false;
                CsProducto_sku productSku;

                #region CheckBarCode

                // Codes of 12 or more characters that begin with 7 are price barcodes. No product
                // lookup is made; the price is read from the digits. Example: "700000001250" keeps
                // the 11 characters after the 7, "00000001250". The first nine, "000000012", and
                // the last two, "50", become "000000012,50", which is 12.50. A thirteenth
                // character is dropped by the Substring.
                if (_producto_sku.Length >= 12 && _producto_sku.StartsWith("7") == true)
                {
                    #region Datos Barcode

                    _producto_sku = _producto_sku.Substring(1, 11);

                    productSku = new CsProducto_sku();

                    productSku.Producto_datos = new CsProducto_datos();
                    // The comma is read as the decimal point only under a culture that uses it,
                    // and this parse depends on that.
                    productSku.Producto_datos.Precio_venta = Convert.ToDecimal(_producto_sku.Substring(0, 9) + "," + _producto_sku.Substring(_producto_sku.Length - 2, 2));
                    // The tax rate comes from the iva_defecto setting. When no tax type has that
                    // rate, Tipo_iva_venta_id keeps its default value.
                    var ivaList = TPVRepo.Record<CsTipo_iva>.GetObjectBy("tipo_iva", Convert.ToDecimal(ConfigurationSettings.AppSettings["iva_defecto"])).ToList();
                    if (ivaList.Count > 0)
                    {
                        productSku.Producto_datos.Tipo_iva_venta_id = ivaList[0].Id;
                    }

                    #endregion
                }
                else
                {
                    // Product codes are left-padded with zeros to 12 characters before the lookup,
                    // so "1234" is searched as "000000001234".
                    string producto_sku = _producto_sku.PadLeft(12, '0');

                    List<CsProducto_sku> pSkuList = new List<CsProducto_sku>();

                    // A failure to reach the back office is only logged. The code then falls back
                    // to the local search below.
                    try
                    {
                        pSkuList = kernel.Logic_Producto.GetAndSaveProducto_skuFromBack(producto_sku);
                    }
                    catch (Exception ex)
                    {
                        kernel.Logic_Log.WriteLog(csLog.LogTypus.ERROR, new Exception("Error obteniendo sku del back: " + producto_sku, ex));
                    }

                    // The local list is consulted only when the back office returned nothing, or
                    // when the call failed and left the empty list in place.
                    if (pSkuList.Count == 0)
                    {
                        pSkuList = kernel.Logic_Producto.GetAvailableProducto_sku(producto_sku);
                    }

                    // When neither source knows the code, the user is told and 0 is returned
                    // instead of a line id. Nothing has been saved at that point.
                    if (pSkuList == null || pSkuList.Count() == 0)
                    {
                        MessageBox.Show("No existe el producto introducido.", ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        return 0;
                    }

                    // When several SKUs share the code, only the first match is used.
                    productSku = pSkuList[0];

                    // Marks that the product came from the database. Only such lines can receive
                    // the VIP card discount below; price-barcode lines never do.
                    LocalbdProduct = true;

                }

                #endregion

                // The operation is saved first so that it has an Id to put into Operacion_id of
                // the new line.
                operacion.Save();

                operacion_detalle = new CsOperacion_detalle();
                operacion_detalle.Producto_sku_id = productSku.Producto_sku_id;
                operacion_detalle.Producto_sku = productSku.Producto_sku;
                operacion_detalle.Producto_datos_id = productSku.Producto_datos.Producto_datos_id;
                operacion_detalle.Precio_venta = productSku.Producto_datos.Precio_venta;
                operacion_detalle.Operacion_id = operacion.Id;
                operacion_detalle.Created_at = DateTime.Now;
                operacion_detalle.Updated_at = DateTime.Now;
                operacion_detalle.Estado = _estado;
                operacion_detalle.Anterior = false;
                // 0 means no linked line, so the field keeps its default in that case.
                if (_operacion_detalle_vinculada_id != 0) operacion_detalle.Operacion_detalle_vinculada_id = _operacion_detalle_vinculada_id;

                // The price is split into taxable base and tax at the sale tax rate, each rounded
                // to cents away from zero. Example: 12.10 at 21 gives a base of 12.10 / 1.21 =
                // 10.00 and a tax of 2.10. The tax is taken as the difference, so base and tax
                // always add up to the price.
                desglose = new CsOperacion_desglose_iva();
                desglose.Tipo_iva_id = productSku.Producto_datos.Tipo_iva_venta_id;
                desglose.Base_imponible = Math.Round(productSku.Producto_datos.Precio_venta / (1 + productSku.Producto_datos.Tipo_iva_venta.Tipo_iva / 100), 2, MidpointRounding.AwayFromZero);
                desglose.Total_impuesto = Math.Round(productSku.Producto_datos.Precio_venta - desglose.Base_imponible, 2, MidpointRounding.AwayFromZero);
                // The breakdown is saved before the line so that its Id can be stored on the line.
                desglose.Save();

                operacion_detalle.Operacion_desglose_iva_id = desglose.Id;

                operacion_detalle.Save();

                // The line is added to the list only after both saves succeed. The catch removes
                // it again if a later step fails.
                operacion_detalles.Add(operacion_detalle);

                // The VIP card discount is applied automatically only when all three hold: the
                // product allows it, the operation carries a non-empty card, and the product came
                // from the database. The discount's percentage is replaced by the operation's
                // maximum discount.
                if (productSku.Producto_datos.TarjetaVIP == true && operacion.Tarjeta_vip != null && operacion.Tarjeta_vip != "" && LocalbdProduct)
                {
                    CsDescuento descuentoTarjetaVIP = kernel.Logic_Descuento.GetDescuentoTarjetaVIP();
                    if (descuentoTarjetaVIP != null) descuentoTarjetaVIP.Descuento = operacion.Descuento_maximo;

                    if (descuentoTarjetaVIP != null)
                    {
                        SetDescuentoOperacionDetalle(descuentoTarjetaVIP, operacion_detalle.Id, null);
                    }
                }

                // Automatic discounts are re-evaluated over the whole operation after every added
                // line.
                kernel.Logic_Descuento.CheckDescuentosAutomaticos(this);

                return operacion_detalle.Id;
            }
            catch (Exception ex)
            {
                // Any failure after the line exists removes it from the list and deletes it
                // together with its tax breakdown. This includes failures in the discount steps
                // above, so a line that was already saved is undone as well.
                if (operacion_detalle != null)
                {
                    operacion_detalles.Remove(operacion_detalle);
                    operacion_detalle.Delete();
                }

                if (desglose != null) desglose.Delete();

                throw ex;
            }

        }

        /// <summary>
        /// Desasocia un descuento de un producto
        /// </summary>
        public bool DeleteDescuentoOperacion_detalle(int _operacion_detalle_id)
        {
            try
            {
                // Clears the discount from every line whose Id matches. The discounted base and
                // tax go back to 0, Descuento_id to 0 and the code to null, so GetPVP and the
                // invoice fall back to Precio_venta. Returns true even when no line matched.
                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Id == _operacion_detalle_id)
                    {
                        operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento = 0;
                        operacion_detalle.Operacion_desglose_iva.Total_impuesto_descuento = 0;
                        operacion_detalle.Operacion_desglose_iva.Save();

                        operacion_detalle.Descuento_id = 0;
                        operacion_detalle.Descuento_precio_venta = 0;
                        operacion_detalle.Updated_at = DateTime.Now;
                        operacion_detalle.Codigo_descuento = null;

                        operacion_detalle.Save();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        public bool SetDescuentoOperacionDetalleByDescuentoId(int _descuento_id, int _operacion_detalle_id, string _codigo_descuento)
        {
            try
            {
                bool resultado = false;
                CsDescuento descuento = null;

                // Looks the discount up by id. Returns false when no record has that id; otherwise
                // returns the result of SetDescuentoOperacionDetalle.
                List<CsDescuento> descuents = TPVRepo.Record<CsDescuento>.GetObjectBy("id", _descuento_id).ToList();

                if (descuents.Count > 0) descuento = descuents[0];
                else return false;

                if (descuento != null)
                {
                    resultado = SetDescuentoOperacionDetalle(descuento, _operacion_detalle_id, _codigo_descuento);
                }

                return resultado;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Asocia un descuento a un producto
        /// </summary>
        /// <param name="_descuento">Descuento a aplicar</param>
        /// <param name="_operacion_detalle_id">Id del producto</param>
        public bool SetDescuentoOperacionDetalle(CsDescuento _descuento, int _operacion_detalle_id, string _codigo_descuento)
        {
            try
            {

                // Returns false only for a null discount. Otherwise it returns true, whether or
                // not a line matched and whether or not the user declined.
                if (_descuento != null)
                {
                    foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                    {
                        if (operacion_detalle.Id == _operacion_detalle_id)
                        {
                            bool continuar = true;

                            #region Check descuento ya insertado en el producto
                            // A line holds one discount at a time. A different discount replaces
                            // the current one only after the user agrees; the same discount is
                            // refused with a message. An accepted replacement goes straight to
                            // applying and skips the price-history and cost checks in the else
                            // branch.
                            if (operacion_detalle.Descuento_id != 0)
                            {
                                if (operacion_detalle.Descuento_id != _descuento.Id)
                                {
                                    if (MessageBox.Show("El producto ya tiene aplicado un descuento, ¿desea cambiar el descuento: " + operacion_detalle.Descuento.Nombre + " por el nuevo descuento?",
                                        ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                                    {
                                        DeleteDescuentoOperacion_detalle(operacion_detalle.Id);
                                    }
                                    else continuar = false;
                                }
                                else
                                {
                                    MessageBox.Show("El producto ya tiene aplicado el descuento seleccionado", ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK,
                                       MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                                    continuar = false;
                                }
                            }
                            #endregion
                            else
                            {
                                #region Comprueba descuentos anteriores

                                // Both checks need product data, so a line without it skips them
                                // and gets the discount directly.
                                if (operacion_detalle.Producto_datos != null)
                                {
                                    // PVPAnterior is the percentage already taken off the previous
                                    // price. descuentoActual is the percentage the new discount
                                    // takes off the current price. Example: a previous price of 50
                                    // and a sale price of 40 give 20. A 10% discount gives 10, and
                                    // 20 >= 10 refuses it. A fixed 15 off gives 37.5, so it
                                    // proceeds. With no previous price, PVPAnterior is 0, and only
                                    // a discount that takes nothing off is refused.
                                    decimal PVPAnterior = 0;
                                    if (operacion_detalle.Producto_datos.Precio_anterior != 0)
                                        PVPAnterior = Math.Round(100 - (operacion_detalle.Precio_venta / operacion_detalle.Producto_datos.Precio_anterior) * 100, 2, MidpointRounding.AwayFromZero);

                                    decimal descuentoActual = 0;

                                    // A percentage wins over a fixed amount: Importe_fijo is used
                                    // only when Descuento is 0. Precio_venta must be nonzero here,
                                    // because decimal division by zero throws.
                                    if (_descuento.Descuento != 0)
                                        descuentoActual = Math.Round(100 - ((operacion_detalle.Producto_datos.Precio_venta - ((operacion_detalle.Producto_datos.Precio_venta * _descuento.Descuento) / 100)) / operacion_detalle.Producto_datos.Precio_venta) * 100, 2, MidpointRounding.AwayFromZero);
                                    else
                                        descuentoActual = Math.Round(100 - ((operacion_detalle.Producto_datos.Precio_venta - _descuento.Importe_fijo) / operacion_detalle.Producto_datos.Precio_venta) * 100, 2, MidpointRounding.AwayFromZero);


                                    if (PVPAnterior >= descuentoActual)
                                    {
                                        MessageBox.Show("El producto '" + operacion_detalle.Producto_datos.ProductoAtributos.Producto.Nombre + "' ya tiene aplicado en el PVP un descuento mayor que el descuento que está intentando aplicar: '" + _descuento.Nombre + "'.",
                                            ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

                                        continuar = false;
                                    }
                                    else
                                    {
                                        // descuentoActual is reused for the discounted price
                                        // itself, which must not fall below a known cost. Example:
                                        // 40 minus a fixed 15 is 25, which is refused when
                                        // Precio_coste is 30. A cost of 0 turns this check off.
                                        descuentoActual = 0;

                                        if (_descuento.Descuento != 0)
                                            descuentoActual = Math.Round(operacion_detalle.Producto_datos.Precio_venta - ((operacion_detalle.Producto_datos.Precio_venta * _descuento.Descuento) / 100), 2, MidpointRounding.AwayFromZero);
                                        else
                                            descuentoActual = Math.Round(operacion_detalle.Producto_datos.Precio_venta - _descuento.Importe_fijo, 2, MidpointRounding.AwayFromZero);


                                        if (operacion_detalle.Producto_datos.Precio_coste != 0 && descuentoActual < operacion_detalle.Producto_datos.Precio_coste)
                                        {
                                            MessageBox.Show("El producto '" + operacion_detalle.Producto_datos.ProductoAtributos.Producto.Nombre + "' no puede tener aplicción este descuento porque es mas bajo que el precio de coste.",
                                            ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

                                            continuar = false;
                                        }

                                    }

                                }
                                #endregion
                            }

                            // The new price is taken off the previous price when there is one,
                            // else off the line's sale price. Example: a previous price of 50
                            // gives 45 with 10% and 35 with a fixed 15. With no previous price, a
                            // sale price of 40 with 10% gives 36. When Descuento and Importe_fijo
                            // are both 0, the discounted price is left as it was.
                            if (continuar)
                            {
                                if (_descuento.Descuento != 0)
                                {
                                    if (operacion_detalle.Producto_datos != null && operacion_detalle.Producto_datos.Precio_anterior != 0)
                                    {
                                        operacion_detalle.Descuento_precio_venta = Math.Round(operacion_detalle.Producto_datos.Precio_anterior - ((operacion_detalle.Producto_datos.Precio_anterior * _descuento.Descuento) / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        operacion_detalle.Descuento_precio_venta = Math.Round(operacion_detalle.Precio_venta - ((operacion_detalle.Precio_venta * _descuento.Descuento) / 100), 2, MidpointRounding.AwayFromZero);
                                    }
                                }
                                else if (_descuento.Importe_fijo != 0)
                                {
                                    if (operacion_detalle.Producto_datos != null && operacion_detalle.Producto_datos.Precio_anterior != 0)
                                    {
                                        operacion_detalle.Descuento_precio_venta = Math.Round(operacion_detalle.Producto_datos.Precio_anterior - _descuento.Importe_fijo, 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        operacion_detalle.Descuento_precio_venta = Math.Round(operacion_detalle.Precio_venta - _descuento.Importe_fijo, 2, MidpointRounding.AwayFromZero);
                                    }
                                }

                                // The discounted price is split into base and tax in the same way
                                // as the original price. The rate is the product's sale tax rate
                                // or, without product data, the iva_defecto setting. Example:
                                // 36.30 at 21 gives 30.00 and 6.30.
                                if (operacion_detalle.Producto_datos != null)
                                {
                                    operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento = Math.Round(operacion_detalle.Descuento_precio_venta / (1 + operacion_detalle.Producto_datos.Tipo_iva_venta.Tipo_iva / 100), 2, MidpointRounding.AwayFromZero);
                                }
                                else
                                {
                                    operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento = Math.Round(operacion_detalle.Descuento_precio_venta / (1 + Convert.ToDecimal(ConfigurationSettings.AppSettings["iva_defecto"]) / 100), 2, MidpointRounding.AwayFromZero);
                                }
                                operacion_detalle.Operacion_desglose_iva.Total_impuesto_descuento = Math.Round(operacion_detalle.Descuento_precio_venta - operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento, 2, MidpointRounding.AwayFromZero);
                                // The breakdown is saved before the line. The line is updated in
                                // place, so the list and the grids see the new price at once.
                                operacion_detalle.Operacion_desglose_iva.Save();

                                operacion_detalle.Descuento_id = _descuento.Id;
                                operacion_detalle.Updated_at = DateTime.Now;
                                operacion_detalle.Codigo_descuento = _codigo_descuento;

                                operacion_detalle.Save();
                            }

                        }
                    }

                    return true;
                }
                else
                    return false;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool SetDescuentoTarjetaVIP()
        {
            try
            {

                // Applies the VIP card discount to every line in the list, including lines marked
                // "Anulado", with the operation's maximum discount as the percentage. Each call
                // may show the dialogs of SetDescuentoOperacionDetalle. Returns false only when no
                // VIP discount is configured.
                bool resultado = true;

                CsDescuento descuentoTarjetaVIP = kernel.Logic_Descuento.GetDescuentoTarjetaVIP();
                if (descuentoTarjetaVIP != null) descuentoTarjetaVIP.Descuento = operacion.Descuento_maximo;

                if (descuentoTarjetaVIP != null)
                {
                    foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                    {
                        SetDescuentoOperacionDetalle(descuentoTarjetaVIP, operacion_detalle.Id, null);
                    }
                }
                else
                    resultado = false;

                return resultado;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool DeleteDescuentoTarjetaVIP()
        {
            try
            {

                // Clears the discount of every line, whichever discount it was, not only the VIP
                // one. Always returns true.
                bool resultado = true;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    DeleteDescuentoOperacion_detalle(operacion_detalle.Id);
                }

                return resultado;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Asocia un descuento a una operación
        /// </summary>
        /// <param name="_descuento_id">Id del descuento</param>
        public bool SetDescuentoOperacion(int _descuento_id, string _codigo_descuento)
        {
            try
            {
                // The whole-operation discount is stored on the operation itself, and GetPVP
                // applies it to the sum of the lines. Only the id and the code are stored here;
                // the discount's amounts are read through operacion.Descuento when totals are
                // computed.
                bool continuar = true;

                #region Check descuento ya insertado en la operacion actual
                // Same one-discount rule as for lines: replacing asks the user, and repeating the
                // same discount is refused. True is returned even when nothing changed.
                if (operacion.Descuento_id != 0)
                {
                    if (operacion.Descuento_id != _descuento_id)
                    {
                        if (MessageBox.Show("La operación ya tiene aplicado un descuento, ¿desea cambiar el descuento: " + operacion.Descuento.Nombre + " por el nuevo descuento?",
                            ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        {
                            DeleteDescuentoOperacion();
                        }
                        else continuar = false;
                    }
                    else
                    {
                        MessageBox.Show("La operación ya tiene aplicado el descuento seleccionado", ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK,
                           MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                        continuar = false;
                    }
                }
                #endregion

                if (continuar)
                {
                    operacion.Descuento_id = _descuento_id;
                    operacion.Codigo_descuento = _codigo_descuento;
                    operacion.Updated_at = DateTime.Now;

                    operacion.Save();
                }


                return true;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Desasocia un descuento a una operación
        /// </summary>
        public bool DeleteDescuentoOperacion()
        {
            try
            {
                // Resetting Descuento_id to 0 is what makes GetPVP stop applying the operation
                // discount.
                operacion.Descuento_id = 0;
                operacion.Codigo_descuento = null;
                operacion.Updated_at = DateTime.Now;

                operacion.Save();

                return true;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Inserta un objeto en la tabla [CsTransaccion] y [CsTransaccion_has_operacion]
        /// </summary>
        /// <param name="_metodo_pago_id">Obligatorio. int. Id de la tabla [CsMetodo_pago] 1 = Efectivo, 2 = Tarjeta</param>
        public CsTransaccion SetTransaccion(int _metodo_pago_id, decimal _importe)
        {
            try
            {

                // Delegates with no cash amount, so the payment's Efectivo equals its Importe and
                // no change is computed.
                return SetTransaccion(_metodo_pago_id, _importe, 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Inserta un objeto en la tabla [CsTransaccion] y [CsTransaccion_has_operacion]
        /// </summary>
        /// <param name="_metodo_pago_id">Obligatorio. int. Id de la tabla [CsMetodo_pago] 1 = Efectivo, 2 = Tarjeta</param>
        public CsTransaccion SetTransaccion(int _metodo_pago_id, decimal _importe, decimal _efectivo)
        {
            CsTransaccion transaccion = null;
            CsTransaccion_has_operacion transaccion_has_operacion = null;
            // The collected total is remembered before anything changes, so the catch can restore
            // it.
            decimal total_cobrado = operacion.Total_cobrado;

            try
            {
                transaccion = new CsTransaccion();
                transaccion.Importe = _importe;
                transaccion.Metodo_pago_id = _metodo_pago_id;
                transaccion.Created_at = DateTime.Now;
                transaccion.Updated_at = DateTime.Now;
                // With a cash amount, the change is what exceeds the amount due: 50 given against
                // 20 leaves 30. Giving less than the amount records no change. Without a cash
                // amount, Efectivo mirrors Importe.
                if (_efectivo != 0)
                {
                    transaccion.Efectivo = _efectivo;
                    if (_efectivo >= _importe) transaccion.Cambio = _efectivo - _importe;
                    else transaccion.Cambio = 0;
                }
                else transaccion.Efectivo = _importe;
                // The payment is saved before the join row, which needs the payment's Id.
                transaccion.Save();

                transacciones.Add(transaccion);

                transaccion_has_operacion = new CsTransaccion_has_operacion();
                transaccion_has_operacion.Importe = _importe;
                transaccion_has_operacion.Operacion_id = operacion.Id;
                transaccion_has_operacion.Transaccion_id = transaccion.Id;
                transaccion_has_operacion.Save();

                transacciones_has_operacion.Add(transaccion_has_operacion);


                // Only what was actually covered counts as collected. That is the full amount when
                // the cash reached it, otherwise the cash given. Example: 15 in cash against 20
                // adds 15.
                if (transaccion.Efectivo >= transaccion.Importe) operacion.Total_cobrado += transaccion.Importe;
                else operacion.Total_cobrado += transaccion.Efectivo;

                operacion.Updated_at = DateTime.Now;

                operacion.Save();

                // A history entry of type Venta is written for every payment. A failure there also
                // undoes the payment.
                kernel.Logic_Historico_operacion.SetHistorico_operacion(Logic_Historico_operacion.Tipo_historico_operacion.Venta, transaccion.Id);

                return transaccion;
            }
            catch (Exception ex)
            {
                // Restores the collected total, deletes whichever records were created and removes
                // them from both lists before rethrowing.
                operacion.Total_cobrado = total_cobrado;

                operacion.Save();

                if (transaccion != null) transaccion.Delete();
                if (transaccion_has_operacion != null) transaccion_has_operacion.Delete();
                transacciones.Remove(transaccion);
                transacciones_has_operacion.Remove(transaccion_has_operacion);

                throw ex;
            }
        }

        /// <summary>
        /// Guarda los datos del cliente en la tabla [CsFactura]
        /// </summary>
        /// <param name="_nombre">Nombre de cliente</param>
        /// <param name="_nif">Nif del cliente</param>
        /// <param name="_direccion">Direccion del cliente</param>
        public bool SetCliente_factura(string _nombre, string _nif, string _direccion, string _cp)
        {
            try
            {
                // Saves the customer's invoice data at once. Returns false only when there is no
                // invoice object.
                if (factura != null)
                {
                    factura.Direccion = _direccion;
                    factura.Nif = _nif;
                    factura.Nombre = _nombre;
                    factura.Cp = _cp;
                    factura.Updated_at = DateTime.Now;

                    factura.Save();

                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public void SetFactura()
        {
            CsFactura_detalle factura_detalle = null;

            try
            {

                // The invoice header is saved first so its Id can be stored on each invoice line.
                // It takes the operation's collected total, not GetPVP.
                factura.Operacion_id = operacion.Id;
                factura.Total_cobrado = operacion.Total_cobrado;
                factura.Created_at = DateTime.Now;
                factura.Updated_at = DateTime.Now;
                factura.Save();


                // Sum of the taxable bases of the invoice lines actually added. It is written to
                // the header after the loop.
                decimal base_imponible = 0;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    // Lines marked "Anulado" get no invoice line.
                    if (operacion_detalle.Estado != "Anulado")
                    {
                        factura_detalle = new CsFactura_detalle();
                        // Name, brand and attributes are copied only when the product data and its
                        // attributes exist. Otherwise they stay empty.
                        if (operacion_detalle.Producto_datos != null)
                        {
                            if (operacion_detalle.Producto_datos.ProductoAtributos != null)
                            {
                                factura_detalle.Atributos = operacion_detalle.Producto_datos.ProductoAtributos.Atributo_nombre_1;
                                factura_detalle.Marca = operacion_detalle.Producto_datos.ProductoAtributos.Producto.Marca;
                                factura_detalle.Nombre = operacion_detalle.Producto_datos.ProductoAtributos.Producto.Nombre;
                            }
                        }

                        factura_detalle.Created_at = DateTime.Now;
                        factura_detalle.Factura_id = factura.Id;
                        // Discounted lines are invoiced at their discounted price and base; all
                        // others at the original ones.
                        if (operacion_detalle.Descuento_id == 0)
                        {
                            factura_detalle.Base_imponible = operacion_detalle.Operacion_desglose_iva.Base_imponible;
                            factura_detalle.Precio_venta = operacion_detalle.Precio_venta;
                        }
                        else
                        {
                            factura_detalle.Base_imponible = operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento;
                            factura_detalle.Precio_venta = operacion_detalle.Descuento_precio_venta;
                        }

                        factura_detalle.Tipo_iva_id = operacion_detalle.Operacion_desglose_iva.Tipo_iva_id;
                        // The type is read from the line's Operacion navigation property, not from
                        // the in-memory operation.
                        factura_detalle.Tipo_operacion_id = operacion_detalle.Operacion.Tipo_operacion_id;
                        factura_detalle.Updated_at = DateTime.Now;

                        //Validación de venta repetida
                        if (!factura_detalles.Contains(factura_detalle))
                        {
                            factura_detalle.Save();

                            factura_detalles.Add(factura_detalle);

                            base_imponible += factura_detalle.Base_imponible;
                        }

                        // The line's code is marked as used even when its invoice line was skipped
                        // by the check above.
                        if (operacion_detalle.Codigo_descuento != null) SaveCodigoDescuento(operacion_detalle.CodigoDescuento);
                    }

                }

                // The header is saved a second time now that the base total is known.
                factura.Base_imponible = base_imponible;

                factura.Save();


                operacion.Updated_at = DateTime.Now;
                // The operation takes the ticket number that the invoice holds after its saves.
                operacion.Ticket_num = factura.Ticket_num;
                operacion.Save();


                // The operation-level code, if any, is marked as used only after the invoice is
                // complete.
                if (operacion.Codigo_descuento != null) SaveCodigoDescuento(operacion.CodigoDescuento);

            }
            catch (Exception ex)
            {
                // On failure, the invoice and every invoice line in the list are deleted before
                // rethrowing.
                if (factura != null) factura.Delete();
                foreach (CsFactura_detalle factura_det in factura_detalles)
                {
                    factura_det.Delete();
                }

                throw ex;
            }
        }

        private void SaveCodigoDescuento(CsCodigo_descuento codigo_descuento)
        {
            try
            {
                // Only single-use codes are marked with the use and its time. Reusable codes are
                // not touched.
                if (codigo_descuento.Unico_uso)
                {
                    codigo_descuento.Uso = true;
                    codigo_descuento.Fecha_uso = DateTime.Now;

                    codigo_descuento.Save();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void LoadPVP(Control _control_pvp)
        {
            try
            {
                // Shows the amount due with two decimals in the current culture's format, followed
                // by the euro sign.
                _control_pvp.Text = GetPVP().ToString("#0.00") + " €";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void LoadNum_productos(Control _control)
        {
            try
            {
                // Counts only the lines not marked "Anulado", so the displayed count can be lower
                // than the list size.
                int n = 0;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Estado != "Anulado") n++;
                }

                _control.Text = n.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void LoadTotal_cobrado(Control _control_total_cobrado)
        {
            try
            {
                _control_total_cobrado.Text = operacion.Total_cobrado.ToString("#0.00") + " €";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void LoadResumen_venta(Control _control_resumen_venta)
        {
            try
            {
                // Shows what is still owed: the amount due minus the amount collected, rounded to
                // cents. It is negative when more was collected than is due.
                _control_resumen_venta.Text = Math.Round(GetPVP() - GetTotal_cobrado(), 2, MidpointRounding.AwayFromZero).ToString("#0.00") + " €";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void LoadTarjetaVIP(PictureBox _btTarjetaVIP)
        {
            try
            {
                // The previous image is disposed only after the new one has been assigned, so the
                // box never holds a disposed image. A null or empty card shows the scan image.
                Image anterior = _btTarjetaVIP.Image;
                if (operacion.Tarjeta_vip == "" || operacion.Tarjeta_vip == null)
                    _btTarjetaVIP.Image = Image.FromFile("Images/Scan.png");
                else
                    _btTarjetaVIP.Image = Image.FromFile("Images/Tarjeta_vip.png");
                if (anterior != null) anterior.Dispose();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Get

        public decimal GetPVP()
        {
            try
            {
                // Sums the lines not marked "Anulado", using the discounted price for lines that
                // have a discount. Example: a line of 10, a line of 20 discounted to 15, and an
                // annulled line of 5 sum to 25.
                decimal pvp = 0;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Estado != "Anulado")
                    {
                        if (operacion_detalle.Descuento_id == 0)
                            pvp += operacion_detalle.Precio_venta;
                        else
                            pvp += operacion_detalle.Descuento_precio_venta;
                    }
                }

                // The operation discount is applied to that sum, with the percentage taking
                // precedence and the fixed amount used only when the percentage is 0. Example: 10%
                // of 25 leaves 22.50, and a fixed 5 leaves 20.
                if (operacion.Descuento_id != 0)
                {
                    if (operacion.Descuento.Descuento != 0)
                        pvp = pvp - ((pvp * operacion.Descuento.Descuento) / 100);
                    else if (operacion.Descuento.Importe_fijo != 0)
                        pvp = pvp - operacion.Descuento.Importe_fijo;
                }

                return Math.Round(pvp, 2, MidpointRounding.AwayFromZero);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public decimal GetTotal_cobrado_Operacion_vinculada(CsOperacion _operacion)
        {
            try
            {
                decimal ToDevolver = 0;
                // Returns the collected total of the operation linked to the given one, or 0 when
                // it has none. Only one level of link is followed.
                if (_operacion.Operacion_vinculada != null)
                {
                    ToDevolver += _operacion.Operacion_vinculada.Total_cobrado;
                }
                return Math.Round(ToDevolver, 2, MidpointRounding.AwayFromZero);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public decimal GetTotal_cobrado()
        {
            try
            {

                return Math.Round(operacion.Total_cobrado, 2, MidpointRounding.AwayFromZero);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public decimal GetResumen_venta()
        {
            try
            {

                // Same value that LoadResumen_venta displays: amount due minus amount collected.
                return Math.Round(GetPVP() - GetTotal_cobrado(), 2, MidpointRounding.AwayFromZero);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Logic_Operacion.Tipo_operacion GetTipo_operacion()
        {
            try
            {

                // Casts the stored id straight to the enum. Ids with no named member still convert
                // without error.
                return (Logic_Operacion.Tipo_operacion)operacion.Tipo_operacion_id;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetOperacionDetalleVinculada(int _operacion_detalle_id)
        {
            try
            {
                // Returns the linked line id of the matching line, or 0 when no line matches or
                // the line has no link. If ids repeat, the last match wins.
                int ToDevolver = 0;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Id == _operacion_detalle_id)
                    {
                        ToDevolver = operacion_detalle.Operacion_detalle_vinculada_id;
                    }
                }

                return ToDevolver;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public CsTransaccion_has_operacion GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago _metodo_pago_id, decimal _importe)
        {
            try
            {
                // Searches the payments of the linked original operation for one with the given
                // method whose amount covers the absolute value of _importe, so a refund of -30
                // matches a payment of 30 or more. The first match wins. Without a match, the
                // search repeats on the original's own linked operation, going back along the
                // chain until an operation has no link, which gives null. This operation's own
                // payments are never searched.
                if (operacion.Operacion_vinculada_id != 0)
                {
                    foreach (CsTransaccion_has_operacion x in operacion.Operacion_vinculada.Transacciones_has_operacion)
                    {

                        if (x.Transaccion.Metodo_pago_id == Convert.ToInt32(_metodo_pago_id))
                        {

                            if ((x.Transaccion.Importe - Math.Abs(_importe)) >= 0) return x;
                        }

                    }

                    // A temporary wrapper around the linked operation runs the same search one
                    // level further back.
                    return new Logic_Operacion_en_curso(kernel, operacion.Operacion_vinculada).GetTransaccionByMetodoPago(_metodo_pago_id, _importe);
                }

                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Delete

        public void Delete(bool _reintentar = true)
        {
            try
            {
                // Deletes the operation and all its related records, resetting each field to a
                // fresh empty value as soon as that group is done.
                if (operacion != null) operacion.Delete();
                operacion = new CsOperacion();

                foreach (CsOperacion_detalle x in operacion_detalles)
                {
                    // Tax breakdowns are deleted before their lines, and history entries before
                    // their payments.
                    if (x.Operacion_desglose_iva != null) x.Operacion_desglose_iva.Delete();
                    x.Delete();
                }
                operacion_detalles = new List<CsOperacion_detalle>();

                foreach (CsTransaccion x in transacciones)
                {
                    if (x.Historico_operacion != null) x.Historico_operacion.Delete();
                    x.Delete();
                }
                transacciones = new List<CsTransaccion>();

                foreach (CsTransaccion_has_operacion x in transacciones_has_operacion)
                {
                    x.Delete();
                }
                transacciones_has_operacion = new List<CsTransaccion_has_operacion>();

                if (factura != null) factura.Delete();
                factura = new CsFactura();

                foreach (CsFactura_detalle x in factura_detalles)
                {
                    x.Delete();
                }
                factura_detalles = new List<CsFactura_detalle>();


            }
            catch (Exception ex)
            {
                // One retry is allowed when CheckError recognises the error and repairs it. The
                // retry passes false, so a second failure is rethrown. Groups finished before the
                // failure already hold fresh empty values, so the retry only works through what
                // remains.
                if (_reintentar && CheckError(ex)) Delete(false);
                else throw ex;
            }
        }

        public bool DeleteOperacion_Detalle(int _operacion_detalle_ToDelete)
        {
            try
            {
                // Finds the last line with that id, deletes it and its tax breakdown, removes it
                // from the list and then re-evaluates automatic discounts. Unlike
                // AnularOperacion_Detalle, the line is gone rather than kept as "Anulado". An
                // unknown id shows a message and returns false.
                CsOperacion_detalle x = null;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Id == _operacion_detalle_ToDelete)
                    {
                        x = operacion_detalle;
                    }
                }

                if (x != null)
                {
                    x.Delete();
                    operacion_detalles.Remove(x);

                    // The breakdown is reached through the line after the line itself has been
                    // deleted, so the in-memory object must still carry it.
                    x.Operacion_desglose_iva.Delete();

                    kernel.Logic_Descuento.CheckDescuentosAutomaticos(this);

                    return true;
                }
                else
                {
                    MessageBox.Show("No existe el producto introducido en la venta actual.", ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool DeleteTransaccion(int _transaccion_id)
        {
            try
            {
                // Reverses one payment with the same rule SetTransaccion used to add it: the
                // amount when the cash covered it, else the cash given. So 15 in cash against 20
                // takes 15 off.
                CsTransaccion_has_operacion x = null;
                CsTransaccion y = null;

                foreach (CsTransaccion_has_operacion transaccion_has_operacion in transacciones_has_operacion)
                {
                    if (transaccion_has_operacion.Transaccion_id == _transaccion_id)
                    {
                        x = transaccion_has_operacion;
                    }
                }

                foreach (CsTransaccion transaccion in transacciones)
                {
                    if (transaccion.Id == _transaccion_id)
                    {
                        y = transaccion;
                    }
                }

                if (y != null)
                {
                    if (y.Efectivo >= y.Importe) operacion.Total_cobrado -= y.Importe;
                    else operacion.Total_cobrado -= y.Efectivo;

                    // The total is saved before the records are deleted. An unknown id changes
                    // nothing and still returns true.
                    operacion.Save();

                    transacciones_has_operacion.Remove(x);

                    transacciones.Remove(y);

                    x.Delete();
                    y.Delete();
                }


                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool AnularOperacion_Detalle(int _operacion_detalle_id)
        {
            try
            {
                // Marks the line "Anulado" instead of deleting it. The line stays listed, with a
                // tick image in the grid, but is left out of totals, counts and the invoice.
                // RecuperarOperacion_Detalle undoes this.
                CsOperacion_detalle x = null;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Id == _operacion_detalle_id)
                    {
                        x = operacion_detalle;
                    }
                }

                if (x != null)
                {
                    x.Estado = "Anulado";
                    // Clearing Anterior lets the line count in GetPVPAnterior once it is back in
                    // sale, even if it was copied from an original operation.
                    x.Anterior = false;
                    x.Updated_at = DateTime.Now;

                    x.Save();

                    kernel.Logic_Descuento.CheckDescuentosAutomaticos(this);

                    return true;
                }
                else
                {
                    MessageBox.Show("No existe el producto introducido en la venta actual.", ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool RecuperarOperacion_Detalle(int _operacion_detalle_id)
        {
            try
            {
                // Sets the line back to "Venta" whatever state it held before, then re-evaluates
                // automatic discounts. An unknown id shows a message and returns false.
                CsOperacion_detalle x = null;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Id == _operacion_detalle_id)
                    {
                        x = operacion_detalle;
                    }
                }

                if (x != null)
                {
                    x.Estado = "Venta";
                    x.Anterior = false;
                    x.Updated_at = DateTime.Now;

                    x.Save();

                    kernel.Logic_Descuento.CheckDescuentosAutomaticos(this);

                    return true;
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("No existe el producto introducido en la venta actual.", ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool RecalcularPVP(int _operacion_detalle_id, decimal _nuevo_precio)
        {
            try
            {
                // Overrides a line's price by storing it as a discounted price. Descuento_id gets
                // the fixed value 3; because it is nonzero, GetPVP, the grid and the invoice use
                // the new price. Always returns true, also when no line matched.
                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Id == _operacion_detalle_id)
                    {
                        operacion_detalle.Descuento_id = 3;
                        operacion_detalle.Descuento_precio_venta = _nuevo_precio;
                        operacion_detalle.Save();

                        // Example: a new price of 24.20 at 21 gives a base of 20.00 and a tax of
                        // 4.20. The line is saved before its breakdown.
                        if (operacion_detalle.Producto_datos != null)
                            operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento = Math.Round(_nuevo_precio / (1 + operacion_detalle.Producto_datos.Tipo_iva_venta.Tipo_iva / 100), 2, MidpointRounding.AwayFromZero);
                        else
                            operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento = Math.Round(_nuevo_precio / (1 + Convert.ToDecimal(ConfigurationSettings.AppSettings["iva_defecto"]) / 100), 2, MidpointRounding.AwayFromZero);

                        operacion_detalle.Operacion_desglose_iva.Total_impuesto_descuento = Math.Round(_nuevo_precio - operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento, 2, MidpointRounding.AwayFromZero);
                        operacion_detalle.Operacion_desglose_iva.Save();

                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Load DataGrid

        public bool LoadDTG(DataGridView _dtg, int _operacion_detalle_id)
        {
            try
            {
                // Rebuilds the sale grid from scratch on every call, with one row per line,
                // annulled lines included. Hidden columns carry each row's line id and state.
                DataTable dtbl = new DataTable();

                dtbl.Columns.Add("Sku Id");
                dtbl.Columns.Add("Producto_datos_id");
                dtbl.Columns.Add("Marca");
                dtbl.Columns.Add("Producto");
                dtbl.Columns.Add("Atributos");
                dtbl.Columns.Add("PVA");
                dtbl.Columns.Add("Dto");
                dtbl.Columns.Add("PVP");
                dtbl.Columns.Add("X", typeof(Image));
                dtbl.Columns.Add("operacion_detalle_id");
                dtbl.Columns.Add("estado");
                dtbl.Columns.Add("D", typeof(Image));

                object[] row;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    // Twelve cells, in the same order as the columns added above.
                    row = new object[12];
                    // Lines without a SKU object are shown as "Producto Outlet", followed by the
                    // stored code when there is one.
                    if (operacion_detalle.ProductoSku != null)
                    {
                        row[0] = operacion_detalle.ProductoSku.Producto_sku_id;
                        row[1] = operacion_detalle.ProductoSku.Producto_datos_id;
                        if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos != null)
                        {
                            row[2] = operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Producto.Marca;
                            row[3] = operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre;

                            // Attributes are shortened to the first letter of the name plus the
                            // value, joined by commas. Example: "Talla" with "M" and "Color" with
                            // "Rojo" give "T: M, C: Rojo". A pair missing its name or its value is
                            // skipped.
                            string atributos = "";

                            if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_1 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_1 != ""
                                && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_1 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_1 != "")
                                atributos += operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_1.Substring(0, 1) + ": " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_1;

                            if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_2 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_2 != ""
                                && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_2 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_2 != "")
                                atributos += ", " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_2.Substring(0, 1) + ": " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_2;

                            if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_3 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_3 != ""
                                && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_3 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_3 != "")
                                atributos += ", " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_3.Substring(0, 1) + ": " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_3;

                            if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_4 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_4 != ""
                                && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_4 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_4 != "")
                                atributos += ", " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_4.Substring(0, 1) + ": " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_4;

                            row[4] = atributos;
                        }

                    }
                    else
                    {
                        row[3] = "Producto Outlet";
                        if (operacion_detalle.Producto_sku != null && operacion_detalle.Producto_sku != "")
                            row[3] += " (" + operacion_detalle.Producto_sku + ")";
                    }

                    // PVA and Dto appear only when a previous price exists; Dto is the
                    // whole-percent saving on that price. Example: a previous price of 50 and a
                    // price of 35 give 100 - 70 = 30%. Math.Round without a mode rounds halves to
                    // even, so 62.5 becomes 62.
                    if (operacion_detalle.Producto_datos != null && operacion_detalle.Producto_datos.Precio_anterior != 0)
                    {
                        row[5] = operacion_detalle.Producto_datos.Precio_anterior + "€";
                        if (operacion_detalle.Descuento_id == 0)
                            row[6] = (100 - (int)Math.Round((operacion_detalle.Precio_venta / operacion_detalle.Producto_datos.Precio_anterior) * 100)) + "%";
                        else
                            row[6] = (100 - (int)Math.Round((operacion_detalle.Descuento_precio_venta / operacion_detalle.Producto_datos.Precio_anterior) * 100)) + "%";
                    }

                    if (operacion_detalle.Descuento_id == 0)
                        row[7] = operacion_detalle.Precio_venta + "€";
                    else
                        row[7] = operacion_detalle.Descuento_precio_venta + "€";

                    // The X column shows a delete image for active lines and a tick for annulled
                    // ones. The D column shows whether a discount is active, with a separate image
                    // for annulled lines. The files are loaded from the relative Images folder.
                    Image x = null;

                    if (operacion_detalle.Estado != "Anulado")
                        x = Image.FromFile("Images/borrar.gif");
                    else
                        x = Image.FromFile("Images/tick.png");

                    row[8] = x;
                    row[9] = operacion_detalle.Id;
                    row[10] = operacion_detalle.Estado;

                    Image y = null;
                    if (operacion_detalle.Estado != "Anulado")
                    {
                        if (operacion_detalle.Descuento_id == 0)
                            y = Image.FromFile("Images/descuento.gif");
                        else

                            y = Image.FromFile("Images/descuento_active.gif");
                    }
                    else
                        y = Image.FromFile("Images/descuento.png");

                    row[11] = y;

                    dtbl.Rows.Add(row);
                }

                _dtg.DataSource = dtbl;
                _dtg.Columns["Sku Id"].Visible = false;
                _dtg.Columns["Producto_datos_id"].Visible = false;
                _dtg.Columns["Marca"].ReadOnly = true;
                _dtg.Columns["Marca"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Producto"].ReadOnly = true;
                _dtg.Columns["Atributos"].ReadOnly = true;
                _dtg.Columns["PVA"].ReadOnly = true;
                _dtg.Columns["PVA"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Dto"].ReadOnly = true;
                _dtg.Columns["Dto"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["PVP"].ReadOnly = true;
                _dtg.Columns["PVP"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["X"].ReadOnly = true;
                _dtg.Columns["X"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["D"].ReadOnly = true;
                _dtg.Columns["D"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["operacion_detalle_id"].Visible = false;
                _dtg.Columns["estado"].Visible = false;

                // -1 selects the last row; any other value selects the row with that line id. In
                // both cases the grid is then scrolled so the last row is in view.
                if (_operacion_detalle_id != -1)
                {
                    foreach (DataGridViewRow dtrow in _dtg.Rows)
                    {
                        if (dtrow.Cells["operacion_detalle_id"].Value.ToString() != "") if (Convert.ToInt32(dtrow.Cells["operacion_detalle_id"].Value) == _operacion_detalle_id) dtrow.Selected = true;
                    }
                }
                else if (_dtg.Rows.Count > 0) _dtg.Rows[_dtg.Rows.Count - 1].Selected = true;

                if (_dtg.Rows.Count > 0) _dtg.FirstDisplayedScrollingRowIndex = _dtg.Rows.Count - 1;

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public bool LoadDTGDetalleTransacciones(DataGridView _dtg)
        {
            try
            {
                // Read-only grid of the payments, one row per entry in transacciones. The method
                // name is shown empty when a payment has no method object.
                DataTable dtbl = new DataTable();

                dtbl.Columns.Add("Método Pago");
                dtbl.Columns.Add("Importe");
                dtbl.Columns.Add("Efectivo");
                dtbl.Columns.Add("Cambio");
                dtbl.Columns.Add("Pin Pad");
                dtbl.Columns.Add("Nº Tarjeta");
                dtbl.Columns.Add("Pedido");

                object[] row;

                foreach (CsTransaccion transaccion in transacciones)
                {
                    row = new object[7];

                    if (transaccion.Metodo_pago != null) row[0] = transaccion.Metodo_pago.Nombre;
                    else row[0] = "";
                    row[1] = transaccion.Importe;
                    row[2] = transaccion.Efectivo;
                    row[3] = transaccion.Cambio;
                    row[4] = transaccion.Terminal;
                    row[5] = transaccion.TarjetaClienteRecibo;
                    row[6] = transaccion.Pedido;

                    dtbl.Rows.Add(row);
                }

                _dtg.DataSource = dtbl;
                _dtg.Columns["Método Pago"].ReadOnly = true;
                _dtg.Columns["Método Pago"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Importe"].ReadOnly = true;
                _dtg.Columns["Importe"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Efectivo"].ReadOnly = true;
                _dtg.Columns["Efectivo"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Cambio"].ReadOnly = true;
                _dtg.Columns["Cambio"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Pin Pad"].ReadOnly = true;
                _dtg.Columns["Pin Pad"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Nº Tarjeta"].ReadOnly = true;
                _dtg.Columns["Nº Tarjeta"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Pedido"].ReadOnly = true;
                // Pedido fills the remaining width, and the grid is left with nothing selected.
                _dtg.Columns["Pedido"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

                _dtg.ClearSelection();

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }


        public bool LoadDTGDetalleProductos(DataGridView _dtg)
        {
            try
            {
                // Read-only summary of all lines, annulled lines included, with "---" where a line
                // lacks the data. PVP shows the original Precio_venta even for discounted lines,
                // and the Estado column is hidden.
                DataTable dtbl = new DataTable();

                dtbl.Columns.Add("Marca");
                dtbl.Columns.Add("Sku");
                dtbl.Columns.Add("Matrícula");
                dtbl.Columns.Add("Nombre");
                dtbl.Columns.Add("Atributos");
                dtbl.Columns.Add("PVP");
                dtbl.Columns.Add("Estado");

                object[] row;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    row = new object[7];

                    if (operacion_detalle.Producto_datos != null && operacion_detalle.Producto_datos.ProductoAtributos != null && operacion_detalle.Producto_datos.ProductoAtributos.Producto != null)
                    {
                        row[0] = operacion_detalle.Producto_datos.ProductoAtributos.Producto.Marca;

                    }
                    else
                        row[0] = "---";

                    if (operacion_detalle.Producto_sku != null)
                        row[1] = operacion_detalle.Producto_sku;
                    else
                        row[1] = "---";

                    if (operacion_detalle.Producto_datos != null)
                        row[2] = operacion_detalle.Producto_datos.Ref_garleto;
                    else
                        row[2] = "---";

                    // Without full product data the name is shown as "Producto Outlet".
                    if (operacion_detalle.Producto_datos != null && operacion_detalle.Producto_datos.ProductoAtributos != null && operacion_detalle.Producto_datos.ProductoAtributos.Producto != null)
                    {
                        row[3] = operacion_detalle.Producto_datos.ProductoAtributos.Producto.Nombre;

                    }
                    else
                        row[3] = "Producto Outlet";

                    string atributos = "";
                    // Attributes use the same first-letter abbreviation as the sale grid, but read
                    // through the SKU object rather than Producto_datos.
                    if (operacion_detalle.ProductoSku != null && operacion_detalle.ProductoSku.Producto_datos != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos != null)
                    {
                        if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_1 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_1 != ""
                            && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_1 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_1 != "")
                            atributos += operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_1.Substring(0, 1) + ": " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_1;

                        if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_2 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_2 != ""
                            && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_2 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_2 != "")
                            atributos += ", " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_2.Substring(0, 1) + ": " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_2;

                        if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_3 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_3 != ""
                            && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_3 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_3 != "")
                            atributos += ", " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_3.Substring(0, 1) + ": " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_3;

                        if (operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_4 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_4 != ""
                            && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_4 != null && operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_4 != "")
                            atributos += ", " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_nombre_4.Substring(0, 1) + ": " + operacion_detalle.ProductoSku.Producto_datos.ProductoAtributos.Atributo_valor_4;


                    }
                    else
                        atributos = "---";

                    row[4] = atributos;

                    row[5] = operacion_detalle.Precio_venta;

                    row[6] = operacion_detalle.Estado;

                    dtbl.Rows.Add(row);
                }

                _dtg.DataSource = dtbl;
                _dtg.Columns["Marca"].ReadOnly = true;
                _dtg.Columns["Marca"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Sku"].ReadOnly = true;
                _dtg.Columns["Sku"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Matrícula"].ReadOnly = true;
                _dtg.Columns["Matrícula"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Nombre"].ReadOnly = true;
                _dtg.Columns["Nombre"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                _dtg.Columns["Atributos"].ReadOnly = true;
                _dtg.Columns["Atributos"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["PVP"].ReadOnly = true;
                _dtg.Columns["PVP"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtg.Columns["Estado"].Visible = false;

                _dtg.ClearSelection();

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        #endregion

        #region Servidor

        /// <summary>
        /// Envía el request al servidor
        /// </summary>
        public bool SendOperacionToServer()
        {
            try
            {
                // The whole object is serialized. Json.NET writes the public JsonProperty fields
                // (operation, lines, payments and join rows), leaves out the JsonIgnore invoice
                // fields, and by default also leaves out the private fields. The communications
                // service does the sending, and its result is returned.
                string serialized_object = JsonConvert.SerializeObject(this, Formatting.Indented);

                return kernel.Logic_Communications.SendOperacionToServer(serialized_object);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Guarda la operación actual en la tabla [CsRemote_operations] para su envío posterior con métodos asincronos.
        /// </summary>
        public bool SaveRemote_operacion()
        {
            try
            {
                // The same JSON is stored as a pending record with Done false and Retries 0.
                string serialized_object = JsonConvert.SerializeObject(this, Formatting.Indented);


                CsRemote_operations operacion_remota = new CsRemote_operations();
                operacion_remota.Created_at = DateTime.Now;
                operacion_remota.Done = false;
                operacion_remota.Operacion_id = operacion.Id;
                // The address is the url setting with "tpv/venta" appended directly, so the
                // setting needs its trailing slash.
                operacion_remota.Url = ConfigurationSettings.AppSettings["url"].ToString() + "tpv/venta";
                operacion_remota.Post = serialized_object;
                operacion_remota.Retries = 0;
                operacion_remota.Terminal = Convert.ToInt32(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());

                operacion_remota.Save();

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        #endregion

        public bool VincularOperaciones(Logic_Operacion_en_curso _operacion_en_curso_original)
        {
            try
            {
                // Links this operation to an original one and copies the original's discount,
                // back-office user, VIP card and maximum discount, so later discount and refund
                // checks see the original's terms.
                operacion.Operacion_vinculada_id = _operacion_en_curso_original.operacion.Id;
                operacion.Descuento_id = _operacion_en_curso_original.operacion.Descuento_id;
                operacion.Codigo_descuento = _operacion_en_curso_original.operacion.Codigo_descuento;
                operacion.Terminal_id = Convert.ToInt32(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                operacion.Usuario_back_id = _operacion_en_curso_original.operacion.Usuario_back_id;
                operacion.Tarjeta_vip = _operacion_en_curso_original.operacion.Tarjeta_vip;
                operacion.Descuento_maximo = _operacion_en_curso_original.operacion.Descuento_maximo;

                // Saved before the lines are copied, so each copy can take this operation's Id.
                operacion.Save();

                // The invoice records the original invoice's id.
                factura.Factura_vinculada_id = _operacion_en_curso_original.factura.Id;

                factura.Save();

                // Existing entries are only dropped from the list; their records are not deleted
                // here.
                operacion_detalles.Clear();
                foreach (CsOperacion_detalle operacion_detalle in _operacion_en_curso_original.operacion_detalles)
                {
                    // Each original line becomes a new line in this operation. Its state is set to
                    // "Venta" unless it was annulled, and it keeps the same product, prices and
                    // discount. It takes the original line's Id as its link and has Anterior set,
                    // which keeps it out of GetPVPAnterior.
                    CsOperacion_detalle det = new CsOperacion_detalle();

                    det.Created_at = operacion_detalle.Created_at;
                    det.Updated_at = operacion_detalle.Updated_at;
                    if (operacion_detalle.Estado != "Anulado") det.Estado = "Venta"; else det.Estado = "Anulado";
                    det.Operacion_id = operacion.Id;
                    det.Producto_datos_id = operacion_detalle.Producto_datos_id;
                    det.Producto_sku_id = operacion_detalle.Producto_sku_id;
                    det.Producto_sku = operacion_detalle.Producto_sku;
                    det.Operacion_desglose_iva_id = operacion_detalle.Operacion_desglose_iva_id;
                    det.Precio_venta = operacion_detalle.Precio_venta;
                    det.Operacion_detalle_vinculada_id = operacion_detalle.Id;
                    det.Descuento_id = operacion_detalle.Descuento_id;
                    det.Descuento_precio_venta = operacion_detalle.Descuento_precio_venta;
                    det.Codigo_descuento = operacion_detalle.Codigo_descuento;
                    det.Anterior = true;

                    // The tax breakdown is copied into a new record, so changes to the copy leave
                    // the original's untouched. The Id assigned just above is replaced by the new
                    // one.
                    CsOperacion_desglose_iva desg = new CsOperacion_desglose_iva();
                    desg.Tipo_iva_id = operacion_detalle.Operacion_desglose_iva.Tipo_iva_id;
                    desg.Base_imponible = operacion_detalle.Operacion_desglose_iva.Base_imponible;
                    desg.Total_impuesto = operacion_detalle.Operacion_desglose_iva.Total_impuesto;
                    desg.Base_imponible_descuento = operacion_detalle.Operacion_desglose_iva.Base_imponible_descuento;
                    desg.Total_impuesto_descuento = operacion_detalle.Operacion_desglose_iva.Total_impuesto_descuento;
                    desg.Save();

                    det.Operacion_desglose_iva_id = desg.Id;

                    det.Save();

                    operacion_detalles.Add(det);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #region Check

        public bool CheckOperacion_detalle(int _operacion_detalle_id)
        {
            try
            {
                // True when a line with that id is linked to a line of an original operation.
                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Id == _operacion_detalle_id)
                    {
                        if (operacion_detalle.Operacion_detalle_vinculada_id != 0) return true;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Comprueba que no exista un pago en efectivo
        /// </summary>
        public void CheckMetodoPagoEfectivo()
        {
            try
            {
                // Only informs: it shows one message per cash payment already recorded. Nothing is
                // blocked or returned.
                foreach (CsTransaccion transaccion in transacciones)
                {
                    if (transaccion.Metodo_pago_id == Convert.ToInt32(Logic_Operacion.Metodo_Pago.Efectivo))
                    {
                        MessageBox.Show("Ya existe un pago en efectivo de: " + transaccion.Importe.ToString("0.00") + " €", ConfigurationSettings.AppSettings["Title"].ToString(),
                        MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool CheckMetodoPago(Logic_Operacion.Metodo_Pago _metodo_pago, decimal _importe)
        {
            try
            {
                bool resultado = true;
                CsTransaccion_has_operacion t = null;

                // Only negative amounts, that is refunds, are checked; any charge returns true.
                // Each refund method is compared with the payments of the original operations that
                // GetTransaccionByMetodoPago finds.
                if (_importe < 0)
                {
                    switch (_metodo_pago)
                    {
                        // Cash refunds are allowed, but they ask for confirmation when the
                        // original used a card or the external terminal. The user's answer becomes
                        // the result.
                        case Logic_Operacion.Metodo_Pago.Efectivo:
                            t = GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago.Tarjeta, _importe);
                            if (t != null)
                            {
                                if (MessageBox.Show("La operación original fué realizada con tarjeta, ¿Desea continuar con la devolución en efectivo?", ConfigurationSettings.AppSettings["Title"].ToString(),
                                MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes) return true;
                                else return false;
                            }

                            t = GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago.TPV_Externo, _importe);
                            if (t != null)
                            {
                                if (MessageBox.Show("La operación original fué realizada con el TPV Externo, ¿Desea continuar con la devolución en efectivo?", ConfigurationSettings.AppSettings["Title"].ToString(),
                                MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1) == DialogResult.Yes) return true;
                                else return false;
                            }
                            break;

                        // Card refunds pass when a card payment covers the amount. Otherwise, a
                        // covering cash or external-terminal payment blocks them.
                        case Logic_Operacion.Metodo_Pago.Tarjeta:
                            t = GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago.Tarjeta, _importe);
                            if (t == null)
                            {
                                t = GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago.Efectivo, _importe);
                                if (t != null)
                                {
                                    MessageBox.Show("La operación original fué realizada en efectivo. No se puede realizar la devolución con tarjeta.", ConfigurationSettings.AppSettings["Title"].ToString(),
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                                    return false;
                                }

                                t = GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago.TPV_Externo, _importe);
                                if (t != null)
                                {
                                    MessageBox.Show("La operación original fué realizada con el TPV Externo. No se puede realizar la devolución con tarjeta.", ConfigurationSettings.AppSettings["Title"].ToString(),
                                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                                    return false;
                                }
                            }
                            break;

                        // External-terminal refunds are blocked by any covering card or cash
                        // payment, whether or not an external-terminal payment also exists.
                        case Logic_Operacion.Metodo_Pago.TPV_Externo:
                            t = GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago.Tarjeta, _importe);
                            if (t != null)
                            {
                                MessageBox.Show("La operación original fué realizada con tarjeta. No se puede realizar la devolución con el TPV Externo.", ConfigurationSettings.AppSettings["Title"].ToString(),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                                return false;
                            }
                            t = GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago.Efectivo, _importe);
                            if (t != null)
                            {
                                MessageBox.Show("La operación original fué realizada en efectivo. No se puede realizar la devolución con el TPV Externo.", ConfigurationSettings.AppSettings["Title"].ToString(),
                                MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                                return false;
                            }
                            break;
                    }
                }

                // Also true when no original payment matched at all.
                return resultado;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool CheckProducto_sku(string _producto_sku)
        {
            try
            {
                // Exact, case-sensitive match against the stored codes of all lines, annulled
                // lines included.
                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Producto_sku == _producto_sku) return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool CheckOperacionVinculada()
        {
            try
            {
                // Queries the records for operations already linked to this one. The user may
                // continue past both warnings; false means they answered No.
                List<CsOperacion> Ops = TPVRepo.Record<CsOperacion>.GetObjectBy("operacion_vinculada_id", operacion.Id).ToList();

                if (Ops != null && Ops.Count > 0)
                {
                    if (MessageBox.Show("Ya existe una devolución vinculada a este ticket de compra. ¿Desea continuar con la devolución?", ConfigurationSettings.AppSettings["Title"].ToString(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No)
                        return false;
                }

                // Age is measured from Updated_at, not from creation, and TimeSpan.Days counts
                // whole days only. So 15 days and 20 hours does not warn, while 16 days does.
                TimeSpan ts = DateTime.Now - operacion.Updated_at;
                if (ts.Days > 15)
                {
                    if (MessageBox.Show("Han pasado más de 15 días desde el día de la compra. ¿Desea continuar con la devolución?", ConfigurationSettings.AppSettings["Title"].ToString(),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.No)
                        return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region Logic_Transaccion

        /// <summary>
        /// Realiza una operación de cobro o devolución con PinPad, dependiendo de la configuración
        /// </summary>
        public bool RealizarOperacionPinPad(Logic_Datafono.TipoOperacionPinPad _tipo_operacion_pinpad, decimal _importe)
        {
            try
            {
                // The card terminal service receives this object along with the amount, and its
                // result is returned unchanged.
                return kernel.Logic_Datafono.RealizarOperacionPinPad(_tipo_operacion_pinpad, _importe, this);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Inserta la transacción de cobro o devolución en efectivo
        /// </summary>
        public bool RealizarOperacionEfectivo(decimal _importe, decimal _efectivo)
        {
            try
            {

                // The recorded amount is capped at the cash given. Example: 30 due with 20 given
                // records 20 with no change; 30 due with 50 given records 30 with 20 change. Both
                // values are rounded to cents away from zero.
                decimal importe = _importe;
                if (_efectivo < _importe) importe = _efectivo;

                SetTransaccion((int)Logic_Operacion.Metodo_Pago.Efectivo, Math.Round(importe, 2, MidpointRounding.AwayFromZero), Math.Round(_efectivo, 2, MidpointRounding.AwayFromZero));

                return true;


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }



        /// <summary>
        /// Inserta la transacción de cobro o devolución con datafono externo
        /// </summary>
        public bool RealizarOperacionTPVExterno(decimal _importe)
        {
            try
            {

                // Recorded with no cash amount, so Efectivo equals the rounded amount and the
                // whole amount counts as collected.
                SetTransaccion((int)Logic_Operacion.Metodo_Pago.TPV_Externo, Math.Round(_importe, 2, MidpointRounding.AwayFromZero));

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion


        public void SetPagoStrategy(Logic_Operacion.Metodo_Pago _metodo_pago)
        {
            try
            {
                // Must be called before Cobrar, which uses the strategy chosen here.
                pagoContext.SetStrategy(_metodo_pago);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool Cobrar(decimal importe, decimal efectivo)
        {
            try
            {
                // The context receives this object together with both amounts.
                return pagoContext.Cobrar(this, importe, efectivo);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool HasTarjetaVIP()
        {
            try
            {
                // Same test as the VIP checks elsewhere: both null and empty mean no card.
                if (operacion.Tarjeta_vip != null && operacion.Tarjeta_vip != "") return true;

                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string GetNombreFactura()
        {
            try
            {
                // These getters return "" for an empty value or a missing invoice. A null value is
                // returned as null.
                if (factura != null && factura.Nombre != "") return factura.Nombre;

                return "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string GetDireccionFactura()
        {
            try
            {
                if (factura != null && factura.Direccion != "") return factura.Direccion;

                return "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string GetNifFactura()
        {
            try
            {
                if (factura != null && factura.Nif != "") return factura.Nif;

                return "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string GetCpFactura()
        {
            try
            {
                if (factura != null && factura.Cp != "") return factura.Cp;

                return "";
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetTicketNum()
        {
            try
            {
                // Returns 0 until a ticket number has been set, which SetFactura does.
                if (operacion != null && operacion.Ticket_num != 0) return operacion.Ticket_num;

                return 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetOperacionId()
        {
            try
            {
                // Returns 0 while the operation has not been saved.
                if (operacion != null && operacion.Id != 0) return operacion.Id;

                return 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public decimal GetPVPAnterior()
        {
            try
            {
                // Sums the previous prices of lines that are not annulled and not copied from an
                // original operation. Lines without product data add their sale price instead, and
                // a product with no previous price adds 0. Example: previous prices of 50 and 30
                // plus a price-barcode line of 12.50 give 92.50.
                decimal Pva = 0;

                foreach (CsOperacion_detalle operacion_detalle in operacion_detalles)
                {
                    if (operacion_detalle.Estado != "Anulado" && operacion_detalle.Anterior == false)
                    {
                        if (operacion_detalle.Producto_datos != null)
                            Pva += operacion_detalle.Producto_datos.Precio_anterior;
                        else
                            Pva += operacion_detalle.Precio_venta;
                    }
                }

                return Math.Round(Pva, 2, MidpointRounding.AwayFromZero);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void SetUsuario_back_id(int _usuario_back_id)
        {
            try
            {
                // Each of these setters saves the operation immediately.
                operacion.Usuario_back_id = _usuario_back_id;
                operacion.Save();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void SetTarjeta_vip(string _tarjeta_vip)
        {
            try
            {
                operacion.Tarjeta_vip = _tarjeta_vip;
                operacion.Save();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void SetDescuento_maximo(decimal _descuento_maximo)
        {
            try
            {
                operacion.Descuento_maximo = _descuento_maximo;
                operacion.Save();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private bool CheckError(Exception ex)
        {
            try
            {
                // Recognises two errors by their message text. A closed connection resets the
                // repository instance and allows the retry.
                if (ex.Message.Contains("Connection must be valid and open"))
                {
                    TPVRepo.ResetInstance();
                    return true;
                }

                // Identification errors re-validate the terminal with the configured user and
                // password. The retry happens only if that validation succeeds; any other error
                // returns false.
                if (ex.Message.Contains("idu_empty") || ex.Message.Contains("idu_error"))
                {
                    return kernel.Logic_Communications.ValidateTPV(ConfigurationSettings.AppSettings["user"].ToString(), ConfigurationSettings.AppSettings["password"].ToString());
                }

                return false;
            }
            catch (Exception ex2)
            {
                throw ex2;
            }
        }

    }
}
