/*
 * Builds receipts, card-terminal slips, cash-count reports and logo images as raw byte streams and
 * writes them to a Windows printer through the winspool API. Each printing entry point calls
 * Initialize, which opens the printer by name, starts a RAW document and page and stores the
 * handle in the shared hPrinter field. Every helper (PrintText, Bold, Feed, Allign, CutPaper and
 * the image methods) writes to that handle through SendToPrinter. A finally block then ends the
 * page and document, closes the handle and resets the field. Line layout depends on padding text
 * to the caracteres column count. The logo is turned into one of two raster formats, chosen by the
 * printer_model setting.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Configuration;
using System.Collections.Generic;
using System.Xml;
using Model;

namespace Kernel
{
    /// <summary>
    /// One instance holds one printer name and at most one open handle at a time. Each Initialize
    /// call overwrites hPrinter, and each entry point's finally clears it, so print jobs on one
    /// instance run one after another and never overlap.
    /// </summary>
    public class Logic_Print : IDisposable
    {
        // Structure and API declarions:  
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            /// <summary>
            /// Sequential layout with three ANSI string pointers matches the Win32 DOC_INFO_1
            /// structure that StartDocPrinterA expects at level 1.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            /// <summary>
            /// Initialize sets this to "RAW", so the spooler passes the escape bytes through
            /// unchanged. pOutputFile is left null, so output goes to the printer rather than to a
            /// file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        #region ********* API Definition ********* 

        /// <summary>
        /// Opens the printer by name with default settings (pd is IntPtr.Zero) and returns the
        /// handle through the out parameter. Initialize and CheckPrinterStatus treat a false result
        /// as "printer not available".
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]

        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

        /// <summary>
        /// Called in every entry point's finally block, in CheckPrinterStatus after a successful
        /// open, and in Dispose.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]

        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// The level argument is always 1 here, which is what tells the API to read the pointer as
        /// a DOCINFOA.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]

        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]

        private static extern bool EndDocPrinter(IntPtr hPrinter);

        /// <summary>
        /// StartPagePrinter is called once per job by Initialize. EndPagePrinter and EndDocPrinter
        /// run in the finally blocks, before ClosePrinter, in reverse order of the start calls.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]

        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]

        private static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// Takes a pointer to unmanaged memory rather than a managed array, which is why
        /// SendToPrinter copies its bytes into a CoTaskMem block first. dwWritten receives the
        /// number of bytes the spooler accepted.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]

        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError", SetLastError = false, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]

        private static extern Int32 GetLastError();

        #endregion

        #region ********* Definitions ********* 

        /// <summary>
        /// Characters per printed line. Left-aligned text is padded to this width, two-column rows
        /// are filled to exactly this width, and separator lines are this many dashes. For example,
        /// "TOTAL" with "12.00 Eur" (9 chars) pads "TOTAL" to 38 characters, giving a 47-character
        /// row.
        /// </summary>
        private int caracteres = 47;

        #endregion

        #region ********* Types Definition ********* 

        /// <summary>
        /// The numeric values are never sent to the printer. Underline picks the command bytes with
        /// a switch on the member.
        /// </summary>
        private enum UnderlineMode
        {
            On = 0,
            Off = 1
        }

        /// <summary>
        /// As with UnderlineMode, Bold maps each member to its own command bytes, so the numeric
        /// values carry no meaning on the wire.
        /// </summary>
        private enum BoldMode
        {
            On = 0,
            Off = 1
        }

        /// <summary>
        /// Allign and PrintText switch on the member. The byte that reaches the printer comes from
        /// the switch, not from the enum's value.
        /// </summary>
        private enum AlignTypus
        {
            Left = 0,
            Center = 1,
            Right = 2
        }

        private enum FontMode
        {
            A = 0,
            B = 1
        }

        /// <summary>
        /// Public so that callers of PrintRecibo can pick the copy. It changes the heading line and
        /// decides whether the PIN or signature block is printed. Only Copia_Comercio gets that
        /// block.
        /// </summary>
        public enum TipoRecibo
        {
            Copia_Comercio = 1,
            Copia_Cliente = 2
        }

        #endregion

        #region ********* Attributes ********* 

        /// <summary>
        /// Used for logging logo errors and for the operation and cash-history lookups done while
        /// printing.
        /// </summary>
        private CsKernel kernel;
        private String printerName;
        /// <summary>
        /// Shared by every helper. It is valid only between a successful OpenPrinter in Initialize
        /// or CheckPrinterStatus and the point where it is reset to IntPtr.Zero.
        /// </summary>
        private IntPtr hPrinter;
        /// <summary>
        /// Rebuilt by each Initialize call and passed to StartDocPrinter.
        /// </summary>
        private DOCINFOA di;

        #endregion

        #region ********* Constructor ********* 
        /// <summary>
        /// Only stores the kernel and printer name. No printer connection is opened until a
        /// printing method calls Initialize.
        /// </summary>
        public Logic_Print(CsKernel _kernel, String _printerName)
        {
            kernel = _kernel;
            printerName = _printerName;
        }
        #endregion

        #region ********* Private Methods ********* 

        private void PrintCabecera_Factura(Logic_Operacion_en_curso _operacion_en_curso, Boolean _factura, Boolean _regalo)
        {
            // Prints the receipt header and expects the print job to be open already. If PrintLogo
            // returns false, the Recibo_titulo setting is printed in bold in place of the logo. A
            // missing AppSettings key makes ToString throw, which aborts the header.
            try
            {
                //IMPRIME EL LOGOTIPO
                if (!PrintLogo())
                {
                    Bold(Logic_Print.BoldMode.On);
                    PrintText(ConfigurationSettings.AppSettings["Recibo_titulo"].ToString(), Logic_Print.AlignTypus.Center);
                    Bold(Logic_Print.BoldMode.Off);
                    Feed();
                }

                PrintText(ConfigurationSettings.AppSettings["Recibo_sociedad"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_direccion"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_poblacion"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_telefono"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_cif"].ToString(), Logic_Print.AlignTypus.Center);
                // The two commercial-register lines are printed only on a full invoice, not on a
                // simplified one.
                if (_factura)
                {
                    PrintText(ConfigurationSettings.AppSettings["Recibo_reg_merc1"].ToString(), Logic_Print.AlignTypus.Center);
                    PrintText(ConfigurationSettings.AppSettings["Recibo_reg_merc2"].ToString(), Logic_Print.AlignTypus.Center);
                }
                Feed();
                Bold(Logic_Print.BoldMode.On);
                // The title shows the invoice Id for a full invoice. Otherwise it is a simplified
                // invoice, with a gift-copy wording when _regalo is set.
                if (_factura)
                    PrintText("FACTURA: " + _operacion_en_curso.factura.Id, Logic_Print.AlignTypus.Center);
                else
                {
                    if (_regalo)
                        PrintText("FACTURA SIMPLIFICADA(COPIA PARA REGALO)", Logic_Print.AlignTypus.Center);
                    else
                        PrintText("FACTURA SIMPLIFICADA", Logic_Print.AlignTypus.Center);
                }
                Bold(Logic_Print.BoldMode.Off);
                Feed();

                // Two-column row: the store name on the left and the invoice's Updated_at time on
                // the right as two-digit hour and minute (9:05 prints as "09:05").
                PrintText("Tienda: " + ConfigurationSettings.AppSettings["Nombre_tienda"].ToString(),
                    _operacion_en_curso.factura.Updated_at.Hour.ToString("00") + ":" + _operacion_en_curso.factura.Updated_at.Minute.ToString("00"));

                // The date on the right comes from the operation's Updated_at, not the invoice's,
                // and is formatted as dd/MM/yyyy with zero padding.
                PrintText("Vendedor/a: " + _operacion_en_curso.operacion.Usuario.Name, _operacion_en_curso.operacion.Updated_at.Day.ToString("00")
                    + "/" + _operacion_en_curso.operacion.Updated_at.Month.ToString("00")
                    + "/" + _operacion_en_curso.operacion.Updated_at.Year.ToString("0000"));

                // Counts every detail entry, whatever its Estado, so cancelled and exchange lines
                // are included in the article count.
                PrintText("Num.Art.: " + _operacion_en_curso.operacion_detalles.Count.ToString(), Logic_Print.AlignTypus.Left);
                PrintText("".PadRight(caracteres, '-'), Logic_Print.AlignTypus.Left);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        private void PrintPie(Logic_Operacion_en_curso _operacion_en_curso, Boolean _factura, Boolean _regalo, decimal total)
        {
            // Prints the fixed footer texts and, for simplified invoices only, the ticket number
            // and barcode. The total passed in is PrintFactura's final pvp, after any
            // operation-level discount.
            try
            {
                PrintText("".PadRight(caracteres, '-'), Logic_Print.AlignTypus.Left);
                PrintText(ConfigurationSettings.AppSettings["Recibo_texto1"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_texto2"].ToString(), Logic_Print.AlignTypus.Center);
                Bold(Logic_Print.BoldMode.On);
                PrintText(ConfigurationSettings.AppSettings["Recibo_web"].ToString(), Logic_Print.AlignTypus.Center);
                Bold(Logic_Print.BoldMode.Off);
                Feed();
                PrintText(ConfigurationSettings.AppSettings["Recibo_texto3"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_texto4"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_texto5"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_devolucion"].ToString(), Logic_Print.AlignTypus.Center);
                PrintText(ConfigurationSettings.AppSettings["Recibo_devolucion2"].ToString(), Logic_Print.AlignTypus.Center);
                Feed();
                if (!_factura)
                {
                    // Ticket number: a leading "5" followed by Ticket_num left-padded with zeros
                    // to 11 digits. Ticket 1234 becomes "500000001234" (12 characters). PadLeft
                    // never truncates, so a number longer than 11 digits yields a longer string.
                    String num_ticket = "5" + _operacion_en_curso.factura.Ticket_num.ToString().PadLeft(11, '0');
                    PrintText(num_ticket, Logic_Print.AlignTypus.Center);
                    // The same string printed as text above is sent as barcode data, so the
                    // human-readable line and the barcode always match.
                    PrintBarcode(num_ticket);
                    Feed();
                    Feed();

                    //CALCULAR SI HAY AHORRO 
                    if (!_regalo && (_operacion_en_curso.GetPVPAnterior() - total) > 0)                    
                        PrintText("* Descuento promocional aplicado: ", "-" + (_operacion_en_curso.GetPVPAnterior() - total).ToString("0.00") + " Eur *");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        #endregion

        #region ********* Printer Methods ********* 

        //Instrucciones de normativa para impresora
        //http://support.citizen-europe.com/

        /// <summary>
        /// Imprime el logotipo del establecimiento en el ticket
        /// </summary>
        /// <returns></returns>
        public Boolean PrintLogo()
        {
            // Needs an open print job because it never calls Initialize itself. A false result
            // means the logo was rejected or could not be defined. An unreadable file or missing
            // Logo key throws from FromFile or ToString, and the exception is rethrown to the
            // caller.
            try
            {
                Boolean result = true;
                // Establece la alineacion de la imagen       
                Allign(Logic_Print.AlignTypus.Center);

                using (Bitmap imageTemp = System.Drawing.Image.FromFile("Images/" + ConfigurationSettings.AppSettings["Logo"].ToString()) as Bitmap)
                {
                    // Both raster paths work in blocks of 8 pixels. The PP6800 header divides
                    // width and height by 8, and ConvertBitmapToByteArray reads rows 8 at a time,
                    // so other sizes are rejected here and logged rather than read past the last
                    // row.
                    if (imageTemp.Width % 8 != 0 || imageTemp.Height % 8 != 0)
                    {
                        kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.Exception, new Exception("El formato del logo no es correcto, la altura y anchura no son multiplos de 8."));
                        return false;
                    }
                    else if(imageTemp.PixelFormat != System.Drawing.Imaging.PixelFormat.Format1bppIndexed)
                    {
                        kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.Exception, new Exception("La profundidad de pixel del logo no es correcto, debe ser 1bppIndexed."));
                        return false;
                    }

                    // Carga las imágenes
                    if (ConfigurationSettings.AppSettings["printer_model"].ToString() == "PP6800")
                        result = DefineImagePP6800(imageTemp);
                    else
                        result = DefineImagePP6900(imageTemp);
                    // The print command is sent only when the image bytes were written. A failed
                    // definition leaves result false, so no print command is sent.
                    if (result)
                        result = PrintImage();
                    //imprime la imagen
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Imprime una factura detallada
        /// </summary>
        /// <param name="_operacion_en_curso"></param>
        /// <returns></returns>
        public Boolean PrintFactura(Logic_Operacion_en_curso _operacion_en_curso, Boolean _factura, Boolean _regalo)
        {
            // Prints a full invoice (_factura), a simplified invoice, or a gift copy (_regalo)
            // that hides prices. The order is header, item lines grouped as sales, returns and new
            // items, then totals, payments, customer data and footer. Initialize failing returns
            // false, but the finally block still runs.
            try
            {
                if (!Initialize()) return false;

                #region CABECERA
                PrintCabecera_Factura(_operacion_en_curso, _factura, _regalo);

            #endregion

                #region CUERPO
                // sDate holds the day of the last date heading printed. base_imponible (tax base)
                // and pvp (price including tax) accumulate the totals from lines that count toward
                // the sale.
                DateTime sDate = DateTime.MinValue;
                decimal base_imponible = 0;
                decimal pvp = 0;

                // A date heading is printed only when a line's day is later than the previous
                // heading's day. Grouping therefore depends on the order left by this in-place
                // sort of the operation's own list.
                _operacion_en_curso.operacion_detalles.Sort(CsOperacion_detalle.Compare);

                List<CsOperacion_detalle> operaciones_venta = new List<CsOperacion_detalle>();
                List<CsOperacion_detalle> operaciones_anuladas = new List<CsOperacion_detalle>();
                List<CsOperacion_detalle> operaciones_cambio = new List<CsOperacion_detalle>();

                // Venta lines go to the sales list. Anulado lines go to both the sales list and
                // the returns list, so they print twice but are never added to the totals. Cambio
                // lines go to the new-items list, and any other state is skipped.
                foreach (CsOperacion_detalle operacion in _operacion_en_curso.operacion_detalles)
                {
                    switch (operacion.Estado)
                    {
                        case "Venta":
                            operaciones_venta.Add(operacion);
                            break;
                        case "Anulado":
                            operaciones_venta.Add(operacion);
                            operaciones_anuladas.Add(operacion); break;
                        case "Cambio":
                            operaciones_cambio.Add(operacion);
                            continue;
                        default:
                            continue;
                    }
                }

                foreach (CsOperacion_detalle operacion in operaciones_venta)
                {
                    // Date headings appear only for operation types numbered above Venta. A plain
                    // sale prints its lines without them.
                    if (_operacion_en_curso.operacion.Tipo_operacion_id > (int)Logic_Operacion.Tipo_operacion.Venta)
                    {
                        // On the first line sDate is DateTime.MinValue, so the difference is
                        // positive and a heading is always printed. Lines dated the 3rd, 3rd and
                        // 5th give headings for the 3rd and the 5th only.
                        TimeSpan dif = operacion.Created_at.Date.Subtract(sDate.Date);

                        if (dif.Days > 0)//Si el día es anterior al día de la operación en curso
                        {
                            sDate = operacion.Created_at;
                            // For a line linked to an earlier detail, the heading also shows the
                            // ticket number of the oldest detail in that chain, as returned by
                            // GetOldestOperacionDetalle.
                            if (operacion.OperacionDetalleVinculada != null)
                            {
                                PrintText("------- " + sDate.ToShortDateString() + " Anterior: " + kernel.Logic_Operacion.GetOldestOperacionDetalle(operacion).Operacion.Ticket_num + " -------", Logic_Print.AlignTypus.Center);
                            }
                            else
                                PrintText("-------------- " + sDate.ToShortDateString() + " --------------", Logic_Print.AlignTypus.Center);
                        }
                    }

                    // The identity line is "brand - sku - reference" when the whole product chain
                    // is present. Otherwise it is the raw Producto_sku, and if both are missing no
                    // identity line is printed.
                    if (operacion.ProductoSku != null && operacion.ProductoSku.Producto_datos != null && operacion.ProductoSku.Producto_datos.ProductoAtributos != null
                        && operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto != null)
                        PrintText(operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Marca + " - " + operacion.ProductoSku.Producto_sku + " - "
                            + operacion.ProductoSku.Producto_datos.Ref_garleto, Logic_Print.AlignTypus.Left);
                    else if (operacion.Producto_sku != null)
                        PrintText(operacion.Producto_sku, Logic_Print.AlignTypus.Left);

                    // Names longer than 30 characters are cut to 30 and get "..." appended (33
                    // characters). Lines without product data print the fixed fallback name.
                    String nombre = "Producto Outlet";
                    if (operacion.ProductoSku != null && operacion.ProductoSku.Producto_datos != null && operacion.ProductoSku.Producto_datos.ProductoAtributos != null
                        && operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto != null)
                    {
                        if (operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre.Length > 30)
                            nombre = operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre.Substring(0, 30) + "...";
                        else
                            nombre = operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre;
                    }

                    if (!_regalo)
                    {
                        // The original Precio_venta is always shown. When a line discount exists,
                        // a second row shows Descuento_precio_venta minus Precio_venta, rounded to
                        // cents: price 40.00 and discounted 32.00 print "-8.00 Eur".
                        PrintText(nombre, operacion.Precio_venta.ToString("0.00") + " Eur");
                        if (operacion.Descuento_id != 0)
                        {
                            // Cancelled lines still appear in the sales block but are excluded
                            // from both totals. Discounted lines add the discounted base and price
                            // instead of the undiscounted ones.
                            if (operacion.Estado != "Anulado")
                            {
                                base_imponible += operacion.Operacion_desglose_iva.Base_imponible_descuento;
                                pvp += operacion.Descuento_precio_venta;
                            }
                            PrintText("", operacion.Descuento.Nombre + ": " + Math.Round(operacion.Descuento_precio_venta - operacion.Precio_venta, 2, MidpointRounding.AwayFromZero).ToString("0.00") + " Eur");
                        }
                        else
                        {
                            if (operacion.Estado != "Anulado")
                            {
                                base_imponible += operacion.Operacion_desglose_iva.Base_imponible;
                                pvp += operacion.Precio_venta;
                            }
                        }
                    }
                    else
                        PrintText(nombre, Logic_Print.AlignTypus.Left);
                }


                // Resetting the tracked day makes the returns section start with its own heading,
                // even when its first day matches the last sales heading.
                sDate = DateTime.MinValue;
                //Imprimimos productos anulados
                foreach (CsOperacion_detalle operacion in operaciones_anuladas)
                {
                    // The returns heading follows the same later-day rule as the sales loop. It
                    // shows the oldest linked ticket number when a linked detail exists.
                    TimeSpan dif = operacion.Created_at.Date.Subtract(sDate.Date);

                    if (dif.Days > 0)//Si el día es anterior al día de la operación en curso
                    {
                        sDate = operacion.Created_at;
                        if (operacion.OperacionDetalleVinculada != null)
                        {
                            PrintText("----- " + sDate.ToShortDateString() + " Devoluciones: " + kernel.Logic_Operacion.GetOldestOperacionDetalle(operacion).Operacion.Ticket_num + " -----", Logic_Print.AlignTypus.Center);
                        }
                        else
                            PrintText("----------- Devoluciones -----------", Logic_Print.AlignTypus.Center);
                    }

                    if (operacion.ProductoSku != null && operacion.ProductoSku.Producto_datos != null && operacion.ProductoSku.Producto_datos.ProductoAtributos != null
                        && operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto != null)
                        PrintText(operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Marca + " - " + operacion.ProductoSku.Producto_sku + " - "
                            + operacion.ProductoSku.Producto_datos.Ref_garleto, Logic_Print.AlignTypus.Left);
                    else if (operacion.Producto_sku != null)
                        PrintText(operacion.Producto_sku, Logic_Print.AlignTypus.Left);

                    String nombre = "Producto Outlet";
                    if (operacion.ProductoSku != null && operacion.ProductoSku.Producto_datos != null && operacion.ProductoSku.Producto_datos.ProductoAtributos != null
                        && operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto != null)
                    {
                        if (operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre.Length > 30)
                            nombre = operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre.Substring(0, 30) + "...";
                        else
                            nombre = operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre;
                    }

                    // Returned items print as negative amounts, using the discounted price when
                    // the line had a discount. They were already kept out of the totals in the
                    // sales loop.
                    if (!_regalo)
                    {
                        if (operacion.Descuento_id != 0)
                            PrintText(nombre, "-" + operacion.Descuento_precio_venta.ToString("0.00") + " Eur");
                        else
                            PrintText(nombre, "-" + operacion.Precio_venta.ToString("0.00") + " Eur");
                    }
                    else
                        PrintText(nombre, Logic_Print.AlignTypus.Left);
                   
                }

                //Imprimimos productos nuevos
                if (operaciones_cambio.Count > 0)
                    PrintText("----------------- Nuevos -----------------", Logic_Print.AlignTypus.Center);

                // New items from an exchange get no date headings. Every one of them is added to
                // the totals, because only Cambio entries reach this list.
                foreach (CsOperacion_detalle operacion in operaciones_cambio)
                {
                    sDate = operacion.Updated_at;

                    if (operacion.ProductoSku != null && operacion.ProductoSku.Producto_datos != null && operacion.ProductoSku.Producto_datos.ProductoAtributos != null
                        && operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto != null)
                        PrintText(operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Marca + " - " + operacion.ProductoSku.Producto_sku + " - "
                            + operacion.ProductoSku.Producto_datos.Ref_garleto, Logic_Print.AlignTypus.Left);
                    else if (operacion.Producto_sku != null)
                        PrintText(operacion.Producto_sku, Logic_Print.AlignTypus.Left);

                    String nombre = "Producto Outlet";
                    if (operacion.ProductoSku != null && operacion.ProductoSku.Producto_datos != null && operacion.ProductoSku.Producto_datos.ProductoAtributos != null
                        && operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto != null)
                    {
                        if (operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre.Length > 30)
                            nombre = operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre.Substring(0, 30) + "...";
                        else
                            nombre = operacion.ProductoSku.Producto_datos.ProductoAtributos.Producto.Nombre;
                    }

                    if (!_regalo)
                    {
                        PrintText(nombre, operacion.Precio_venta.ToString("0.00") + " Eur");
                        if (operacion.Descuento_id != 0)
                        {
                            // Same rule as in the sales loop: a discounted line contributes its
                            // discounted base and price and prints the discount difference below
                            // its price.
                            base_imponible += operacion.Operacion_desglose_iva.Base_imponible_descuento;
                            pvp += operacion.Descuento_precio_venta;
                            PrintText("", operacion.Descuento.Nombre + ": " + Math.Round(operacion.Descuento_precio_venta - operacion.Precio_venta, 2, MidpointRounding.AwayFromZero).ToString("0.00") + " Eur");
                        }
                        else
                        {
                            base_imponible += operacion.Operacion_desglose_iva.Base_imponible;
                            pvp += operacion.Precio_venta;
                        }
                    }
                    else
                        PrintText(nombre, Logic_Print.AlignTypus.Left);

                }
                #endregion

                #region PIE

                // Gift copies skip all amounts and print only the payment method names further
                // down.
                if (!_regalo)
                {
                    PrintText("".PadRight(caracteres, '-'), Logic_Print.AlignTypus.Left);

                    //PRECIO FINAL DESGLOSE
                    if (_operacion_en_curso.operacion.Descuento_id != 0)
                    {
                        // Operation-level discount. A percentage takes priority: base 100.00 at
                        // 10% gives 10.00, and VAT at an iva_defecto of 21 adds 2.10. Otherwise a
                        // fixed amount includes tax: 12.10 / 1.21 = 10.00 base, and the VAT is the
                        // remaining 2.10. If both are zero, nothing is subtracted.
                        decimal base_imponible_descuento = 0;
                        decimal iva_descuento = 0;
                        if (_operacion_en_curso.operacion.Descuento.Descuento != 0)
                        {
                            base_imponible_descuento = Math.Round(base_imponible * _operacion_en_curso.operacion.Descuento.Descuento / 100, 2, MidpointRounding.AwayFromZero);
                            iva_descuento = Math.Round(base_imponible_descuento * Convert.ToDecimal(ConfigurationSettings.AppSettings["iva_defecto"]) / 100, 2, MidpointRounding.AwayFromZero);
                        }
                        else if (_operacion_en_curso.operacion.Descuento.Importe_fijo != 0)
                        {
                            base_imponible_descuento = Math.Round(_operacion_en_curso.operacion.Descuento.Importe_fijo / (1 + Convert.ToDecimal(ConfigurationSettings.AppSettings["iva_defecto"]) / 100), 2, MidpointRounding.AwayFromZero);
                            iva_descuento = _operacion_en_curso.operacion.Descuento.Importe_fijo - base_imponible_descuento;
                        }
                        // The base loses only the discount's base, while pvp loses base plus VAT,
                        // so the VAT shown later (pvp minus base) shrinks by the discount's VAT.
                        base_imponible -= base_imponible_descuento;
                        pvp -=(base_imponible_descuento + iva_descuento);
                        PrintText("", _operacion_en_curso.operacion.Descuento.Nombre + ": -" + Math.Round(base_imponible_descuento + iva_descuento, 2, MidpointRounding.AwayFromZero) + " Eur");
                    }

                    Bold(Logic_Print.BoldMode.On);
                    // pvp and base_imponible are printed with decimal's default ToString, using
                    // the current culture and the value's own scale. The other amounts use "0.00".
                    PrintText("", "TOTAL: " + pvp + " Eur" );
                    Bold(Logic_Print.BoldMode.Off);
                    PrintText("Base imponible: " + base_imponible + " Eur", Logic_Print.AlignTypus.Left);
                    // VAT is not recomputed from the rate. It is the difference pvp minus base:
                    // 121.00 and 100.00 print 21.00, labelled with the configured default rate.
                    PrintText("IVA " + Convert.ToDecimal(ConfigurationSettings.AppSettings["iva_defecto"]).ToString("0.00") + "%: " + (pvp - base_imponible).ToString("0.00") + " Eur", Logic_Print.AlignTypus.Left);

                    // For an operation linked to an earlier one, the earlier purchase's total is
                    // rebuilt through a new Logic_Operacion_en_curso. The label is chosen by the
                    // sign of Total_cobrado. A negative amount prints with its minus sign under "A
                    // devolver".
                    if (_operacion_en_curso.operacion.Operacion_vinculada_id != 0)
                    {
                        PrintText("".PadRight(caracteres, '-'), Logic_Print.AlignTypus.Left);

                        Logic_Operacion_en_curso operacion_anterior = new Logic_Operacion_en_curso(kernel, _operacion_en_curso.operacion.Operacion_vinculada);
                        PrintText("", "Compra Anterior: " + operacion_anterior.GetPVP().ToString("0.00") + " Eur");
                        Bold(Logic_Print.BoldMode.On);
                        if (_operacion_en_curso.operacion.Total_cobrado >= 0)
                            PrintText("", "A pagar: " + _operacion_en_curso.operacion.Total_cobrado + " Eur");
                        else
                            PrintText("", "A devolver: " + _operacion_en_curso.operacion.Total_cobrado + " Eur");
                        Bold(Logic_Print.BoldMode.Off);
                    }

                    // Cash shows the amount handed over and, if positive, the change. Card shows
                    // the masked card text from the transaction and the order number. External
                    // terminal shows the amount. Any other method id prints nothing.
                    if (_operacion_en_curso.transacciones.Count > 0)
                    {
                        PrintText("".PadRight(caracteres, '-'), Logic_Print.AlignTypus.Left);
                        PrintText("Forma de Pago:", Logic_Print.AlignTypus.Left);
                        foreach(CsTransaccion transaccion in _operacion_en_curso.transacciones)
                        {
                            switch(transaccion.Metodo_pago_id)
                            {
                                case (int)Logic_Operacion.Metodo_Pago.Efectivo:
                                    PrintText("Efectivo:", transaccion.Efectivo.ToString("0.00") + " Eur");
                                    if (transaccion.Cambio > 0)
                                        PrintText("Cambio:", transaccion.Cambio.ToString("0.00") + " Eur");
                                    break;
                                case (int)Logic_Operacion.Metodo_Pago.Tarjeta:
                                    PrintText("Tarjeta: " + transaccion.TarjetaClienteRecibo, transaccion.Importe.ToString("0.00") + " Eur");
                                    PrintText("Pedido: " + transaccion.Pedido, Logic_Print.AlignTypus.Left);
                                    break;
                                case (int)Logic_Operacion.Metodo_Pago.TPV_Externo:
                                    PrintText("TPV Externo:", transaccion.Importe.ToString("0.00") + " Eur");
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // The gift copy lists only the method names, with no amounts.
                    if (_operacion_en_curso.transacciones.Count > 0)
                    {
                        PrintText("".PadRight(caracteres, '-'), Logic_Print.AlignTypus.Left);
                        PrintText("Forma de Pago:", Logic_Print.AlignTypus.Left);
                        foreach (CsTransaccion transaccion in _operacion_en_curso.transacciones)
                        {
                            switch (transaccion.Metodo_pago_id)
                            {
                                case (int)Logic_Operacion.Metodo_Pago.Efectivo:
                                    PrintText("Efectivo.", Logic_Print.AlignTypus.Left);
                                    break;
                                case (int)Logic_Operacion.Metodo_Pago.Tarjeta:
                                    PrintText("Tarjeta.", Logic_Print.AlignTypus.Left);
                                    break;
                                case (int)Logic_Operacion.Metodo_Pago.TPV_Externo:
                                    PrintText("TPV Externo.", Logic_Print.AlignTypus.Left);
                                    break;
                            }
                        }
                    }
                }

                // On a full invoice, each customer field is printed only when it is neither null
                // nor empty.
                if (_factura)
                {
                    PrintText("".PadRight(caracteres, '-'), Logic_Print.AlignTypus.Left);
                    //factura
                    if (_operacion_en_curso.factura.Nif != null && _operacion_en_curso.factura.Nif != "")
                        PrintText("NIF: " + _operacion_en_curso.factura.Nif, Logic_Print.AlignTypus.Left);
                    if (_operacion_en_curso.factura.Nombre != null && _operacion_en_curso.factura.Nombre != "")
                        PrintText("Nombre: " + _operacion_en_curso.factura.Nombre, Logic_Print.AlignTypus.Left);
                    if (_operacion_en_curso.factura.Direccion != null && _operacion_en_curso.factura.Direccion != "")
                        PrintText("Direccion: " + _operacion_en_curso.factura.Direccion, Logic_Print.AlignTypus.Left);
                    if (_operacion_en_curso.factura.Cp != null && _operacion_en_curso.factura.Cp != "")
                        PrintText("Codigo Postal: " + _operacion_en_curso.factura.Cp, Logic_Print.AlignTypus.Left);
                }
                // Passing the final pvp lets the footer compare it against GetPVPAnterior() to
                // print any promotional saving.
                PrintPie(_operacion_en_curso,_factura, _regalo, pvp);

                Feed();
                CutPaper();
                #endregion
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs after success, after an early false from Initialize, and after an
                // exception. It ends the page and document, closes the handle and clears the field
                // so Dispose and later calls see IntPtr.Zero.
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);
                ClosePrinter(hPrinter);
                hPrinter = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Imprime los tickets de pin pad de las transacciones
        /// </summary>
        /// <param name="_operacion_en_curso"></param>
        /// <returns></returns>
        public Boolean PrintTransacciones(Logic_Operacion_en_curso _operacion_en_curso)
        {
            // Never opens the printer itself. Each PrintRecibo call opens and closes its own job,
            // so every card transaction produces two separate jobs: merchant copy, then customer
            // copy. If no transaction qualifies, a warning box is shown and false is returned.
            try
            {
                Boolean entra = false;
                foreach (CsTransaccion transaccion in _operacion_en_curso.transacciones)
                {
                    // Only card payments with a non-empty masked card text and a stored terminal
                    // response are printed.
                    if (transaccion.Metodo_pago_id == (int)Logic_Operacion.Metodo_Pago.Tarjeta && transaccion.TarjetaClienteRecibo != "" && transaccion.Respuesta != null)
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        // A null XmlResolver stops LoadXml from fetching external DTDs or
                        // entities. Malformed XML throws, and slips already printed for earlier
                        // transactions stay printed.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.LoadXml(transaccion.Respuesta);
                        PrintRecibo(xmlDoc, TipoRecibo.Copia_Comercio, _operacion_en_curso.GetTicketNum());
                        PrintRecibo(xmlDoc, TipoRecibo.Copia_Cliente, _operacion_en_curso.GetTicketNum());
                        entra = true;
                    }
                }

                if (!entra)
                {
                    MessageBox.Show("No hay ningún ticket de pin pad para imprimir en esta operación.", ConfigurationSettings.AppSettings["Title"].ToString(),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Imprime el recibo de pin pad.
        /// </summary>
        /// <param name="_respuestaXml"></param>
        /// <param name="_tiporecibo"></param>
        /// <returns></returns>
        public Boolean PrintRecibo(XmlDocument _respuestaXml, TipoRecibo _tiporecibo, int _numTicket)
        {
            // Prints a card-terminal slip from the response XML. Each field takes the inner text
            // of the first element with that tag name, or an empty string when the tag is absent.
            // The ticket number is supplied by the caller.
            try
            {
                if (!Initialize()) return false;

                Bold(Logic_Print.BoldMode.On);
                PrintText("SERVIRED", Logic_Print.AlignTypus.Center);
                Feed();
                if (_tiporecibo == TipoRecibo.Copia_Comercio)
                    PrintText("Ejemplar para el Comercio", Logic_Print.AlignTypus.Center);
                else
                    PrintText("Ejemplar para el Cliente", Logic_Print.AlignTypus.Center);
                Bold(Logic_Print.BoldMode.Off);
                Feed();

                PrintText(ConfigurationSettings.AppSettings["Nombre_comercio"].ToString(), Logic_Print.AlignTypus.Left);
                String comercio = "";
                if(_respuestaXml.GetElementsByTagName("comercio").Count > 0)
                    comercio = _respuestaXml.GetElementsByTagName("comercio")[0].InnerText;
                PrintText("COMERCIO: " + comercio, Logic_Print.AlignTypus.Left);

                String terminal = "";
                if (_respuestaXml.GetElementsByTagName("terminal").Count > 0)
                    terminal = _respuestaXml.GetElementsByTagName("terminal")[0].InnerText;
                PrintText("Terminal: " + terminal, Logic_Print.AlignTypus.Left);
                Feed();

                String etiquetaApp = "";
                if (_respuestaXml.GetElementsByTagName("etiquetaApp").Count > 0)
                    etiquetaApp = _respuestaXml.GetElementsByTagName("etiquetaApp")[0].InnerText;
                PrintText(etiquetaApp, Logic_Print.AlignTypus.Left);
                Feed();

                Bold(Logic_Print.BoldMode.On);
                String tarjetClienteRecibo = "";
                if (_respuestaXml.GetElementsByTagName("tarjetaClienteRecibo").Count > 0)
                    tarjetClienteRecibo = _respuestaXml.GetElementsByTagName("tarjetaClienteRecibo")[0].InnerText;
                PrintText(tarjetClienteRecibo, Logic_Print.AlignTypus.Center);
                Bold(Logic_Print.BoldMode.Off);
                Feed();

                String titularTarjeta = "";
                if (_respuestaXml.GetElementsByTagName("titularTarjeta").Count > 0)
                    titularTarjeta = _respuestaXml.GetElementsByTagName("titularTarjeta")[0].InnerText;
                PrintText(titularTarjeta, Logic_Print.AlignTypus.Left);
                Feed();

                Bold(Logic_Print.BoldMode.On);
                PrintText("VENTA", Logic_Print.AlignTypus.Left);
                Bold(Logic_Print.BoldMode.Off);
                Feed();

                String codigoRespuesta = "";
                if (_respuestaXml.GetElementsByTagName("codigoRespuesta").Count > 0)
                    codigoRespuesta = _respuestaXml.GetElementsByTagName("codigoRespuesta")[0].InnerText;

                String tipoTasaAplicada = "";
                if (_respuestaXml.GetElementsByTagName("tipoTasaAplicada").Count > 0)
                    tipoTasaAplicada = _respuestaXml.GetElementsByTagName("tipoTasaAplicada")[0].InnerText;

                String pedido = "";
                if (_respuestaXml.GetElementsByTagName("pedido").Count > 0)
                    pedido = _respuestaXml.GetElementsByTagName("pedido")[0].InnerText;
                // Two-column row: authorisation code and rate type on the left, order number on
                // the right.
                PrintText("Aut: " + codigoRespuesta + " " + tipoTasaAplicada, "Pedido: " + pedido);

                String fechaOperacion = "";
                if (_respuestaXml.GetElementsByTagName("fechaOperacion").Count > 0)
                    fechaOperacion = _respuestaXml.GetElementsByTagName("fechaOperacion")[0].InnerText;
                PrintText("Fecha: " + fechaOperacion, Logic_Print.AlignTypus.Left);
                Feed();

                String idapp = "";
                if (_respuestaXml.GetElementsByTagName("idapp").Count > 0)
                    idapp = _respuestaXml.GetElementsByTagName("idapp")[0].InnerText;
                PrintText("Aplicacion: " + idapp, Logic_Print.AlignTypus.Left);

                String conttrans = "";
                if (_respuestaXml.GetElementsByTagName("conttrans").Count > 0)
                    conttrans = _respuestaXml.GetElementsByTagName("conttrans")[0].InnerText;
                PrintText("N.Trans: " + conttrans, Logic_Print.AlignTypus.Left);

                String codrespauto = "";
                if (_respuestaXml.GetElementsByTagName("codrespauto").Count > 0)
                    codrespauto = _respuestaXml.GetElementsByTagName("codrespauto")[0].InnerText;
                PrintText("Resp: " + codrespauto, Logic_Print.AlignTypus.Left);

                String resverificacion = "";
                if (_respuestaXml.GetElementsByTagName("resverificacion").Count > 0)
                    resverificacion = _respuestaXml.GetElementsByTagName("resverificacion")[0].InnerText;
                PrintText("TVR: " + resverificacion, Logic_Print.AlignTypus.Left);

                PrintText("Factura simplificada: " + _numTicket, Logic_Print.AlignTypus.Left);

                Bold(Logic_Print.BoldMode.On);
                String importe = "";
                if (_respuestaXml.GetElementsByTagName("importe").Count > 0)
                    importe = _respuestaXml.GetElementsByTagName("importe")[0].InnerText;
                PrintText(importe + " EUR", Logic_Print.AlignTypus.Center);
                Bold(Logic_Print.BoldMode.Off);

                Feed();
                // Only the merchant copy gets this block. Contactless: if operContactLess is true,
                // the first autenticadoPorPin text is printed when present. Otherwise, if there
                // are at least two autenticadoPorPin elements and the first is true, the second's
                // text is printed. In all remaining cases a blank signature box is drawn.
                if (_tiporecibo == TipoRecibo.Copia_Comercio)
                {
                    // Convert.ToBoolean accepts only "true" or "false" in any letter case. Any
                    // other text throws FormatException, and the finally block still closes the
                    // job.
                    if (_respuestaXml.GetElementsByTagName("operContactLess").Count > 0 && Convert.ToBoolean(_respuestaXml.GetElementsByTagName("operContactLess")[0].InnerText))
                    {                       
                            if (_respuestaXml.GetElementsByTagName("autenticadoPorPin").Count > 0)    //valor es true o false              
                            {
                                String byPin = _respuestaXml.GetElementsByTagName("autenticadoPorPin")[0].InnerText;
                                PrintText(byPin, Logic_Print.AlignTypus.Center);
                            }
                    }
                    else
                    {
                        if (_respuestaXml.GetElementsByTagName("autenticadoPorPin").Count > 1 && Convert.ToBoolean(_respuestaXml.GetElementsByTagName("autenticadoPorPin")[0].InnerText))    //valor es true o false              
                        {
                            String byPin = _respuestaXml.GetElementsByTagName("autenticadoPorPin")[1].InnerText;
                            PrintText(byPin, Logic_Print.AlignTypus.Center);
                        }
                        else
                        {
                            // The dashed lines with four feeds between them leave blank space for
                            // the customer's signature.
                            PrintText("FIRMA CLIENTE:", Logic_Print.AlignTypus.Center);
                            PrintText("-------------------", Logic_Print.AlignTypus.Center);
                            Feed();
                            Feed();
                            Feed();
                            Feed();
                            PrintText("-------------------", Logic_Print.AlignTypus.Center);
                            Feed();
                        }
                    }
                }                
                CutPaper();
                return true;
            }

            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);
                ClosePrinter(hPrinter);
                hPrinter = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Imprime el recibo de pin pad cuando hay una operacion denegada.
        /// </summary>
        /// <param name="_respuestaXml"></param>
        /// <returns></returns>
        public Boolean PrintOperacionDenagada(XmlDocument _respuestaXml)
        {
            // Prints a declined-payment slip. It has the same header and fields as PrintRecibo but
            // no copy label or PIN block. It then lists a series of Val-prefixed response tags,
            // each printed with its tag name minus the "Val" prefix, followed by the amount and
            // the declined notice.
            try
            {
                if (!Initialize()) return false;

                Bold(Logic_Print.BoldMode.On);
                PrintText("SERVIRED", Logic_Print.AlignTypus.Center);
                Bold(Logic_Print.BoldMode.Off);
                Feed();

                PrintText(ConfigurationSettings.AppSettings["Nombre_comercio"].ToString(), Logic_Print.AlignTypus.Left);
                String comercio = "";
                if (_respuestaXml.GetElementsByTagName("comercio").Count > 0)
                    comercio = _respuestaXml.GetElementsByTagName("comercio")[0].InnerText;
                PrintText("COMERCIO: " + comercio, Logic_Print.AlignTypus.Left);

                String terminal = "";
                if (_respuestaXml.GetElementsByTagName("terminal").Count > 0)
                    terminal = _respuestaXml.GetElementsByTagName("terminal")[0].InnerText;
                PrintText("Terminal: " + terminal, Logic_Print.AlignTypus.Left);
                Feed();

                String etiquetaApp = "";
                if (_respuestaXml.GetElementsByTagName("etiquetaApp").Count > 0)
                    etiquetaApp = _respuestaXml.GetElementsByTagName("etiquetaApp")[0].InnerText;
                PrintText(etiquetaApp, Logic_Print.AlignTypus.Left);
                Feed();

                Bold(Logic_Print.BoldMode.On);
                String tarjetClienteRecibo = "";
                if (_respuestaXml.GetElementsByTagName("tarjetaClienteRecibo").Count > 0)
                    tarjetClienteRecibo = _respuestaXml.GetElementsByTagName("tarjetaClienteRecibo")[0].InnerText;
                PrintText(tarjetClienteRecibo, Logic_Print.AlignTypus.Center);
                Bold(Logic_Print.BoldMode.Off);
                Feed();

                String titularTarjeta = "";
                if (_respuestaXml.GetElementsByTagName("titularTarjeta").Count > 0)
                    titularTarjeta = _respuestaXml.GetElementsByTagName("titularTarjeta")[0].InnerText;
                PrintText(titularTarjeta, Logic_Print.AlignTypus.Left);
                Feed();

                Bold(Logic_Print.BoldMode.On);
                PrintText("VENTA", Logic_Print.AlignTypus.Left);
                Bold(Logic_Print.BoldMode.Off);
                Feed();

                String codigoRespuesta = "";
                if (_respuestaXml.GetElementsByTagName("codigoRespuesta").Count > 0)
                    codigoRespuesta = _respuestaXml.GetElementsByTagName("codigoRespuesta")[0].InnerText;

                String tipoTasaAplicada = "";
                if (_respuestaXml.GetElementsByTagName("tipoTasaAplicada").Count > 0)
                    tipoTasaAplicada = _respuestaXml.GetElementsByTagName("tipoTasaAplicada")[0].InnerText;

                String pedido = "";
                if (_respuestaXml.GetElementsByTagName("pedido").Count > 0)
                    pedido = _respuestaXml.GetElementsByTagName("pedido")[0].InnerText;
                PrintText("Aut: " + codigoRespuesta + " " + tipoTasaAplicada, "Pedido: " + pedido);

                String fechaOperacion = "";
                if (_respuestaXml.GetElementsByTagName("fechaOperacion").Count > 0)
                    fechaOperacion = _respuestaXml.GetElementsByTagName("fechaOperacion")[0].InnerText;
                PrintText("Fecha: " + fechaOperacion, Logic_Print.AlignTypus.Left);
                Feed();

                String idapp = "";
                if (_respuestaXml.GetElementsByTagName("idapp").Count > 0)
                    idapp = _respuestaXml.GetElementsByTagName("idapp")[0].InnerText;
                PrintText("Aplicacion: " + idapp, Logic_Print.AlignTypus.Left);

                String conttrans = "";
                if (_respuestaXml.GetElementsByTagName("conttrans").Count > 0)
                    conttrans = _respuestaXml.GetElementsByTagName("conttrans")[0].InnerText;
                PrintText("N.Trans: " + conttrans, Logic_Print.AlignTypus.Left);

                String codrespauto = "";
                if (_respuestaXml.GetElementsByTagName("codrespauto").Count > 0)
                    codrespauto = _respuestaXml.GetElementsByTagName("codrespauto")[0].InnerText;
                PrintText("Resp: " + codrespauto, Logic_Print.AlignTypus.Left);

                String resverificacion = "";
                if (_respuestaXml.GetElementsByTagName("resverificacion").Count > 0)
                    resverificacion = _respuestaXml.GetElementsByTagName("resverificacion")[0].InnerText;
                PrintText("TVR: " + resverificacion, Logic_Print.AlignTypus.Left);

                // Each tag falls back to an empty value when missing, so the labels always print
                // even if the response lacks the field.
                String Val5F20 = "";
                if (_respuestaXml.GetElementsByTagName("Val5F20").Count > 0)
                    Val5F20 = _respuestaXml.GetElementsByTagName("Val5F20")[0].InnerText;
                PrintText("5F20: " + Val5F20, Logic_Print.AlignTypus.Left);

                String Val5F25 = "";
                if (_respuestaXml.GetElementsByTagName("Val5F25").Count > 0)
                    Val5F25 = _respuestaXml.GetElementsByTagName("Val5F25")[0].InnerText;
                PrintText("5F25: " + Val5F25, Logic_Print.AlignTypus.Left);

                String Val5F2A = "";
                if (_respuestaXml.GetElementsByTagName("Val5F2A").Count > 0)
                    Val5F2A = _respuestaXml.GetElementsByTagName("Val5F2A")[0].InnerText;
                PrintText("5F2A: " + Val5F2A, Logic_Print.AlignTypus.Left);

                String Val82 = "";
                if (_respuestaXml.GetElementsByTagName("Val82").Count > 0)
                    Val82 = _respuestaXml.GetElementsByTagName("Val82")[0].InnerText;
                PrintText("82: " + Val82, Logic_Print.AlignTypus.Left);

                String Val9A = "";
                if (_respuestaXml.GetElementsByTagName("Val9A").Count > 0)
                    Val9A = _respuestaXml.GetElementsByTagName("Val9A")[0].InnerText;
                PrintText("9A: " + Val9A, Logic_Print.AlignTypus.Left);

                String Val9C = "";
                if (_respuestaXml.GetElementsByTagName("Val9C").Count > 0)
                    Val9C = _respuestaXml.GetElementsByTagName("Val9C")[0].InnerText;
                PrintText("9C: " + Val9C, Logic_Print.AlignTypus.Left);

                String Val9F10 = "";
                if (_respuestaXml.GetElementsByTagName("Val9F10").Count > 0)
                    Val9F10 = _respuestaXml.GetElementsByTagName("Val9F10")[0].InnerText;
                PrintText("9F10: " + Val9F10, Logic_Print.AlignTypus.Left);

                String Val9F1A = "";
                if (_respuestaXml.GetElementsByTagName("Val9F1A").Count > 0)
                    Val9F1A = _respuestaXml.GetElementsByTagName("Val9F1A")[0].InnerText;
                PrintText("9F1A: " + Val9F1A, Logic_Print.AlignTypus.Left);

                String Val9F17 = "";
                if (_respuestaXml.GetElementsByTagName("Val9F17").Count > 0)
                    Val9F17 = _respuestaXml.GetElementsByTagName("Val9F17")[0].InnerText;
                PrintText("9F17: " + Val9F17, Logic_Print.AlignTypus.Left);

                String Val9F26 = "";
                if (_respuestaXml.GetElementsByTagName("Val9F26").Count > 0)
                    Val9F26 = _respuestaXml.GetElementsByTagName("Val9F26")[0].InnerText;
                PrintText("9F26: " + Val9F26, Logic_Print.AlignTypus.Left);

                String Val9F27 = "";
                if (_respuestaXml.GetElementsByTagName("Val9F27").Count > 0)
                    Val9F27 = _respuestaXml.GetElementsByTagName("Val9F27")[0].InnerText;
                PrintText("9F27: " + Val9F27, Logic_Print.AlignTypus.Left);

                String Val9F33 = "";
                if (_respuestaXml.GetElementsByTagName("Val9F33").Count > 0)
                    Val9F33 = _respuestaXml.GetElementsByTagName("Val9F33")[0].InnerText;
                PrintText("9F33: " + Val9F33, Logic_Print.AlignTypus.Left);

                String Val9F40 = "";
                if (_respuestaXml.GetElementsByTagName("Val9F40").Count > 0)
                    Val9F40 = _respuestaXml.GetElementsByTagName("Val9F40")[0].InnerText;
                PrintText("9F40: " + Val9F40, Logic_Print.AlignTypus.Left);

                String Val9F34 = "";
                if (_respuestaXml.GetElementsByTagName("Val9F34").Count > 0)
                    Val9F34 = _respuestaXml.GetElementsByTagName("Val9F34")[0].InnerText;
                PrintText("9F34: " + Val9F34, Logic_Print.AlignTypus.Left);

                String Val9F37 = "";
                if (_respuestaXml.GetElementsByTagName("Val9F37").Count > 0)
                    Val9F37 = _respuestaXml.GetElementsByTagName("Val9F37")[0].InnerText;
                PrintText("9F37: " + Val9F37, Logic_Print.AlignTypus.Left);

                Bold(Logic_Print.BoldMode.On);
                String importe = "";
                if (_respuestaXml.GetElementsByTagName("importe").Count > 0)
                    importe = _respuestaXml.GetElementsByTagName("importe")[0].InnerText;
                PrintText(importe + " EUR", Logic_Print.AlignTypus.Center);
                // The ASCII encoding in PrintText turns the accented letter into '?', so this line
                // prints "OPERACI?N DENEGADA".
                PrintText("OPERACIÓN DENEGADA", Logic_Print.AlignTypus.Center);
                Bold(Logic_Print.BoldMode.Off);
                CutPaper();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);
                ClosePrinter(hPrinter);
                hPrinter = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Envia los comandos recibidos a la impresora
        /// </summary>
        /// <param name="commands"></param>
        /// <returns></returns>
        private Boolean SendToPrinter(Byte[] commands)
        {
            // Requires the handle opened by Initialize. The managed array is copied into CoTaskMem
            // because WritePrinter needs a raw pointer, and the block is freed right after the
            // call. The return value is WritePrinter's success flag.
            try
            {
                Int32 dwError = 0, dwWritten = 0;
                Boolean bSuccess = false;

                int dwCount = commands.Length;

                IntPtr pBytes = Marshal.AllocCoTaskMem(dwCount);
                Marshal.Copy(commands, 0, pBytes, dwCount);


                bSuccess = WritePrinter(hPrinter, pBytes, commands.Length, out dwWritten);
                Marshal.FreeCoTaskMem(pBytes);
                if (bSuccess == false)
                {
                    dwError = GetLastError();
                }
                return bSuccess;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Imprime el texto especificado con su alineación.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="align"></param>
        /// <returns></returns>
        private Boolean PrintText(String text, AlignTypus align)
        {
            // Left pads the text to the full line width. Right pads to caracteres minus 2, so
            // "abc" becomes 42 spaces plus "abc". Center sends the text unpadded and leaves
            // centering to the printer's alignment command. Text longer than the width is never
            // cut.
            try
            {
                switch (align)
                {
                    case AlignTypus.Left:
                        Allign(AlignTypus.Left);
                        text = text.PadRight(caracteres, ' ');
                        break;
                    case AlignTypus.Right:
                        Allign(AlignTypus.Right);
                        text = text.PadLeft(caracteres - 2, ' ');
                        break;
                    case AlignTypus.Center:
                        Allign(AlignTypus.Center);                        
                        break;
                }

                PrintText(text);
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Every string is encoded as ASCII, where any character outside it becomes '?', and is
        /// followed by a Feed. Each call therefore ends the current printed line.
        /// </summary>
        private Boolean PrintText(String text)
        {
            try
            {
                ASCIIEncoding encoding = new ASCIIEncoding();
                SendToPrinter(encoding.GetBytes(text));
                Feed();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Imprime un texto en dos columnas
        /// </summary>
        /// <param name="text1"></param>
        /// <param name="text2"></param>
        /// <returns></returns>
        private Boolean PrintText(String text1, String text2)
        {
            // The right-hand text is appended after padding the left text to caracteres minus its
            // length, so the row ends at the last column. A right text longer than caracteres
            // makes PadRight throw. A long left text pushes the row past the width.
            try
            {
                Allign(AlignTypus.Left);
                String text = text1.PadRight(caracteres - text2.Length, ' ') + text2;
                PrintText(text);
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Abrir cajón de dinero
        /// </summary>
        /// <returns></returns>
        public Boolean OpenCashDrawer()
        {
            // Opens its own job, sends the five-byte drawer command and closes the job in finally.
            // The result is whatever SendToPrinter returns.
            try
            {
                Initialize();
                Byte[] bytes = { 0x1b, 0x70, 0x00, 0x3c, 0xf0 };
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);
                ClosePrinter(hPrinter);
                hPrinter = IntPtr.Zero;
            }

        }

        /// <summary>
        /// Corte de papel
        /// </summary>
        /// <returns></returns>
        private Boolean CutPaper()
        {
            // Every receipt-printing method ends with this cut, just before returning true.
            try
            {
                Byte[] bytes = { 0x1B, 0x69 };
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Salto de linea
        /// </summary>
        /// <returns></returns>
        private Boolean Feed()
        {
            // PrintText(String) calls this after every string, so explicit Feed calls elsewhere
            // add blank lines.
            try
            {
                Byte[] bytes = { 0x0A };
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Tabulador horizontal
        /// </summary>
        /// <returns></returns>
        private Boolean HorizontalTab()
        {
            try
            {
                Byte[] bytes = { 0x09 };
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Modo subrayado
        /// </summary>
        /// <param name="_mode"></param>
        /// <returns></returns>
        private Boolean Underline(UnderlineMode _mode)
        {
            // An enum value outside the two cases leaves the array empty, and a zero-length write
            // is sent.
            try
            {
                Byte[] bytes = new Byte[0];
                switch (_mode)
                {
                    case UnderlineMode.Off:
                        bytes = new Byte[] { 0x1B, (Byte)'-', (Byte)'0' };
                        break;
                    case UnderlineMode.On:
                        bytes = new Byte[] { 0x1B, (Byte)'-', (Byte)'2' };
                        break;
                }
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Modo en negrita
        /// </summary>
        /// <param name="_mode"></param>
        /// <returns></returns>
        private Boolean Bold(BoldMode _mode)
        {
            // The bold mode stays in effect for all later text until changed. That is why every
            // caller pairs On with Off around the lines it emphasises.
            try
            {
                Byte[] bytes = new Byte[0];
                switch (_mode)
                {
                    case BoldMode.Off:
                        bytes = new Byte[] { 0x1B, (Byte)'E', (Byte)'0' };
                        break;
                    case BoldMode.On:
                        bytes = new Byte[] { 0x1B, (Byte)'E', (Byte)'1' };
                        break;
                }
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;

            }
        }

        /// <summary>
        /// Tipo de letra
        /// </summary>
        /// <param name="_mode"></param>
        /// <returns></returns>
        private Boolean Font(FontMode _mode)
        {
            // Like Bold, the selected font persists on the printer until another font command is
            // sent.
            try
            {
                Byte[] bytes = new Byte[0];
                switch (_mode)
                {
                    case FontMode.A:
                        bytes = new Byte[] { 0x1B, 0x4D, (Byte)'0' };
                        break;
                    case FontMode.B:
                        bytes = new Byte[] { 0x1B, 0x4D, (Byte)'1' };
                        break;
                }
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Retorno de carro
        /// </summary>
        /// <returns></returns>
        private Boolean CarriageReturn()
        {
            try
            {
                Byte[] bytes = { 0x0D };
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Inicializar la impresora
        /// </summary>
        /// <returns></returns>
        private Boolean Initialize()
        {
            // The required order is open, start document, start page, then send the two-byte
            // reset. If any step fails the method returns false. The handle may already be open at
            // that point and is left for the caller's finally block to close.
            try
            {

                hPrinter = new IntPtr(0);
                // The field is reset first, so a failed open leaves it at zero instead of holding
                // a handle from an earlier job.
                if (!OpenPrinter(this.printerName, out hPrinter, IntPtr.Zero)) return false;

                di = new DOCINFOA();
                di.pDocName = "Ticket";
                di.pDataType = "RAW";

                if (StartDocPrinter(hPrinter, 1, di))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        Byte[] bytes = new Byte[] { 0x1B, 0x40 };
                        return SendToPrinter(bytes);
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
        /// Alinear "lo que viene"
        /// </summary>
        /// <param name="_typus"></param>
        /// <returns></returns>
        private Boolean Allign(AlignTypus _typus)
        {
            // Sets alignment for the following text. PrintText sends this before every aligned
            // line, so each line carries its own alignment.
            try
            {
                Byte[] bytes = new Byte[0];
                switch (_typus)
                {
                    case AlignTypus.Left:
                        bytes = new Byte[] { 0x1B, 0x61, (0x30) };
                        break;
                    case AlignTypus.Center:
                        bytes = new Byte[] { 0x1B, 0x61, (0x31) };
                        break;
                    case AlignTypus.Right:
                        bytes = new Byte[] { 0x1B, 0x61, (0x32) };
                        break;
                }

                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Imprime un codigo de barras
        /// </summary>
        /// <param name="_barcode"></param>
        /// <returns></returns>
        private Boolean PrintBarcode(String _barcode)
        {
            // Sends the three-byte header, the ASCII digits and one terminating zero byte. The
            // footer's 12-character ticket number makes a 16-byte command.
            try
            {
                Byte[] value = StringToBytes(_barcode);
                Byte[] header = new Byte[] { 29, 107, 2 };

                Byte[] footer = (new Byte[] { 0 });

                Byte[] result = new Byte[header.Length + value.Length + footer.Length];

                System.Buffer.BlockCopy(header, 0, result, 0, header.Length);

                System.Buffer.BlockCopy(value, 0, result, header.Length, value.Length);

                System.Buffer.BlockCopy(footer, 0, result, header.Length + value.Length, footer.Length);

                return SendToPrinter(result);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public void Dispose()
        {
            // Closes whatever hPrinter holds. After any entry point's finally that is IntPtr.Zero,
            // so the close just returns false. Exceptions are logged, not thrown.
            try
            {
                ClosePrinter(hPrinter);
            }
            catch (Exception ex)
            {
                kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.Error, ex);
            }

        }

        /// <summary>
        /// Convierte una cadena a un array de bytes.
        /// </summary>
        /// <param name="cadena"></param>
        /// <returns></returns>
        private Byte[] StringToBytes(String cadena)
        {
            // Uses the same ASCII conversion as PrintText, so barcode digits are encoded exactly
            // like printed text.
            ASCIIEncoding encoding = new ASCIIEncoding();
            return encoding.GetBytes(cadena);
        }

        /// <summary>
        /// Comprueba si la impresora está conectada
        /// </summary>
        /// <param name="showMessage"></param>
        /// <returns></returns>
        public Boolean CheckPrinterStatus(Boolean showMessage)
        {
            // Probes the printer only when the pc_tactil setting exists and parses as true.
            // Otherwise it returns false without touching the printer. A failed open or close, or
            // a non-boolean setting, optionally shows the connection message and returns false.
            Boolean result = false;
            try
            {
                //Controlamos si es táctil y se debe comprobar la impresora
                if (ConfigurationSettings.AppSettings["pc_tactil"] != null && Convert.ToBoolean(ConfigurationSettings.AppSettings["pc_tactil"].ToString()))
                {
                    hPrinter = new IntPtr(0);
                    if (!OpenPrinter(this.printerName, out hPrinter, IntPtr.Zero))
                    {
                        //Imprimimos error
                        if (showMessage)
                            MessageBox.Show("Compruebe que la impresora esté conectada al TPV.", "Información Impresora");
                    }
                    else if (!ClosePrinter(hPrinter))
                    {
                        //Imprimimos error
                        if (showMessage)
                            MessageBox.Show("Compruebe que la impresora esté conectada al TPV.", "Información Impresora");
                    }
                    else result = true;
                    // The handle is cleared whichever way the probe ended, so a later Dispose does
                    // not close it a second time.
                    hPrinter = IntPtr.Zero;
                }

                return result;
            }
            catch
            {
                //Imprimimos error
                if (showMessage)
                    MessageBox.Show("Compruebe que la impresora esté conectada al TPV.", "Información Impresora");
                return result;
            }
        }

        /// <summary>
        /// Imprime un logotipo
        /// </summary>
        /// <returns></returns>
        private Boolean PrintImage()
        {
            try
            {
                // Sent by PrintLogo only after one of the Define methods has written the image
                // data successfully.
                Byte[] bytes = new Byte[] { 0x1D, 0x2F, 3 };
                return SendToPrinter(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Convierte una imagen en un array de bytes para la impresora PP6900
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        private Boolean DefineImagePP6900(Bitmap image)
        {
            // Any exception while building or sending the bytes becomes false, which makes
            // PrintLogo's caller print the text title instead of the logo.
            try
            {
                Byte[] bytes = GetLogoPP6900(image);
                return SendToPrinter(bytes);
            }
            catch
            {
                return false;
            }
        }

        private Byte[] GetLogoPP6900(Bitmap image)
        {
            // Sends the image in horizontal bands 24 dots tall, one bit-image command per band
            // followed by a line feed. Line spacing is set to 24 first so bands touch, and
            // restored at the end. BinaryWriter writes each char below 0x80 as a single byte,
            // which holds for every char written here.
            BitmapData data = GetBitmapData(image);
            BitArray dots = data.Dots;
            // BitConverter returns the int's bytes in machine order, which is little-endian on
            // Windows, so width[0] is the low byte. A 512-dot width gives 0x00 then 0x02.
            Byte[] width = BitConverter.GetBytes(data.Width);
            int offset = 0;
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);

            writer.Write((char)0x1B);
            writer.Write('@');
            writer.Write((char)0x1B);
            writer.Write('3');
            writer.Write((byte)24);

            while (offset < data.Height)
            {

                writer.Write((char)0x1B);
                writer.Write('*');         // bit-image mode
                writer.Write((byte)33);    // 24-dot double-density
                writer.Write(width[0]);    // width low byte
                writer.Write(width[1]);    // width high byte

                for (int x = 0; x < data.Width; ++x)
                {
                    for (int k = 0; k < 3; ++k)
                    {
                        byte slice = 0;
                        for (int b = 0; b < 8; ++b)
                        {
                            // offset is always a multiple of 24, so y equals offset + 8k + b: byte
                            // k of a column covers rows offset+8k to offset+8k+7, with the top row
                            // in the most significant bit.
                            int y = (((offset / 8) + k) * 8) + b;
                            int i = (y * data.Width) + x;
                            bool v = false;
                            // The last band can extend past the image. For 512 by 100 dots, rows
                            // 100 to 119 give indices of 51200 or more and print white.
                            if (i < dots.Length)
                            {
                                v = dots[i];
                            }
                            slice |= (byte)((v ? 1 : 0) << 7 - b);
                        }

                        writer.Write(slice);
                    }
                }
                offset += 24;
                writer.Write((char)0x0A);
            }
            // Restore the line spacing to the default of 30 dots.
            writer.Write((char)0x1B);
            writer.Write('3');
            writer.Write((byte)30);

            writer.Flush();

            return stream.ToArray();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        private BitmapData GetBitmapData(Bitmap bitmap)
        {
            // Scales the bitmap to 512 dots wide by nearest-pixel sampling and thresholds it into
            // a row-major bit array where true means black. A 256 by 128 logo gives factor 2 and a
            // 512 by 256 dot grid.
            const int threshold = 127;
            int index = 0;
            // The using block disposes the bitmap passed in, so the caller's image is unusable
            // once this returns.
            using (Bitmap srcBitmap = bitmap)
            {
                double resizeWidth = 512;
                double factor = resizeWidth / bitmap.Width;

                // create a bitmap matrix that will store our dot matrix
                int height = (int)(bitmap.Height * factor);
                int width = (int)(bitmap.Width * factor);
                int dotPixelsLength = width * height;

                // create a bitarry that can hold the pixels needed
                BitArray bitArry = new BitArray(dotPixelsLength);

                // loop to build up the bitarry based on the color of the pixel
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int resizedX = (int)(x / factor);
                        int resizedY = (int)(y / factor);

                        // Each output dot samples the source pixel at its position divided by the
                        // factor. With factor 2, dots 0 and 1 both read source column 0.
                        System.Drawing.Color color = bitmap.GetPixel(resizedX, resizedY);

                        // calculates the grayscale
                        int grayScale = (int)(((color.R * 0.3) + (color.G * 0.59)
                                               + (color.B * 0.11)));

                        // if the grayscale is less than the threshold, turn the pixel
                        // black
                        bitArry[index] = (grayScale < threshold);
                        index++;
                    }
                }

                // Height and Width are recomputed with the same truncation as above, so they match
                // the bit array's length of width times height.
                return new BitmapData()
                {
                    Dots = bitArry,
                    Height = (int)(bitmap.Height * factor),
                    Width = (int)(bitmap.Width * factor)
                };
            }
        }

        /// <summary>
        /// Convierte una imagen en un array de bytes para la impresora PP6800
        /// </summary>
        /// <param name="image"></param>
        /// <returns></returns>
        private Boolean DefineImagePP6800(Bitmap image)
        {
            try
            {
                // The header holds the width and height in 8-pixel units, each as one byte. A 384
                // by 64 image gives 48 and 8. A dimension above 2040 pixels makes Byte.Parse
                // overflow, and the catch returns false.
                byte[] logoArray_inicio_8_8 = ConvertBitmapToByteArray(image);

                //pisted de impresion: http://support.citizen-europe.com/english/manual/select_command_ref.html

                //1D 2A XH XL YH YL [D1...DK]   XL(low)  XH(high)    YL(low)    YH(high)
                //XH-XL    anchura
                //YH-YL    altura

                Byte[] header = new Byte[] { 0x1D, 0x2A, Byte.Parse(Math.Ceiling(image.Width / 8.0).ToString(), NumberStyles.Integer), 
                                                Byte.Parse(Math.Ceiling(image.Height / 8.0).ToString(), NumberStyles.Integer)};

                Byte[] result = new Byte[header.Length + logoArray_inicio_8_8.Length];

                System.Buffer.BlockCopy(header, 0, result, 0, header.Length);

                System.Buffer.BlockCopy(logoArray_inicio_8_8, 0, result, header.Length, logoArray_inicio_8_8.Length);

                return SendToPrinter(result);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Función que pasa de un array de bits a un array de bytes
        /// </summary>
        /// <param name="bits"></param>
        /// <returns></returns>
        private Byte[] BitArrayToByteArray(BitArray bits)
        {
            try
            {
                // BitArray.CopyTo places bit 0 in the least significant bit of the first byte.
                // Since ConvertBitmapToByteArray stores row i+7 first and row i last, each byte
                // ends with its top pixel in the most significant bit.
                Byte[] bytes = new byte[Convert.ToInt32(Math.Ceiling(bits.Length / 8.0))];
                bits.CopyTo(bytes, 0);
                return bytes;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        /// <summary>
        /// Función que convierte el bitmap en el formato necesario para la impresora PP6800
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        private Byte[] ConvertBitmapToByteArray(Bitmap bitmap)
        {
            // Walks columns left to right, and within each column takes blocks of 8 rows. A pixel
            // with brightness below 0.5 is black. A 384 by 64 image yields 24576 bits, or 3072
            // bytes. A height that is not a multiple of 8 would read past the last row, which
            // PrintLogo prevents.
            BitArray bitArry = new BitArray(bitmap.Height * bitmap.Width);

            int bytes = bitmap.Width;
            int bits = bitmap.Height;

            int index = 0;
            bool is_black = false;
            int p = 0;
            int i = 0;
            int j = 3;
            try
            {
                //Las imagenes se recorren por columnas en bloques verticales de 8px
                for (p = 0; p < bytes; p += 1)
                {
                    for (i = 0; i < bits; i += 8)
                    {
                        for (j = 7; j >= 0; j--)
                        {
                            if (bitmap.GetPixel(p, i + j).GetBrightness() >= 0.5)
                                is_black = false;
                            else
                                is_black = true;
                            bitArry[index] = is_black;
                            index++;
                        }
                    }
                }
                //Pasamos el array de bits a bytes
                return BitArrayToByteArray(bitArry);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Imprime el comprobante de arqueo de caja
        /// </summary>
        /// <param name="_datos_arqueo_caja"></param>
        /// <returns></returns>
        public Boolean ImprimirComprobanteArqueoCaja(Print.IComprobanteArqueoCaja _datos_arqueo_caja)
        {
            // Prints the cash-count report. Both history lookups run before the printer is opened.
            // The logo result is ignored, so there is no text fallback here. Dates use DateTime's
            // default, culture-dependent ToString.
            try
            {              
                // Obtiene los datos de las operaciones de caja
                CsHistorico_operacion actualizacion_apertura = kernel.Logic_Historico_operacion.GetHistoricoOperacionByArqueoCajaId(_datos_arqueo_caja.Id, Logic_Historico_operacion.Tipo_historico_operacion.Abrir_caja);
                CsHistorico_operacion actualizacion_cierre = kernel.Logic_Historico_operacion.GetHistoricoOperacionByArqueoCajaId(_datos_arqueo_caja.Id, Logic_Historico_operacion.Tipo_historico_operacion.Cerrar_caja);              

                if (!Initialize()) return false;

                PrintLogo();
                PrintText("Fecha: " + _datos_arqueo_caja.Created_at.ToString(), Logic_Print.AlignTypus.Center);
                Feed();
                PrintText("Fecha Apertura de Caja: " + actualizacion_apertura.Created_at.ToString(), Logic_Print.AlignTypus.Left);
                PrintText("Fecha Cierre de Caja: " + actualizacion_cierre.Created_at.ToString(), Logic_Print.AlignTypus.Left);
                PrintText("Responsable Apertura Caja: " + _datos_arqueo_caja.Responsable_apertura, Logic_Print.AlignTypus.Left);
                PrintText("Responsable Cierre Caja: " + _datos_arqueo_caja.Responsable_cierre, Logic_Print.AlignTypus.Left);
                PrintText("Terminal: " + _datos_arqueo_caja.Terminal.ToString(), Logic_Print.AlignTypus.Left);
                Feed();
                PrintText("Apertura Caja:", _datos_arqueo_caja.Saldo_inicial.ToString("0.00") + " Eur");
                PrintText("Ingresos Ventas:", _datos_arqueo_caja.Ingresos_ventas.ToString("0.00") + " Eur");
                PrintText("Otros Ingresos:", _datos_arqueo_caja.Ingresos_otros.ToString("0.00") + " Eur");
                PrintText("Devoluciones Ventas:", _datos_arqueo_caja.Devoluciones_ventas.ToString("0.00") + " Eur");
                PrintText("Otros Pagos:", _datos_arqueo_caja.Pagos_otros.ToString("0.00") + " Eur");
                PrintText("Saldo Final teorico:", _datos_arqueo_caja.Saldo_final_teorico.ToString("0.00") + " Eur");
                PrintText("Cierre Caja:", _datos_arqueo_caja.Saldo_final_real.ToString("0.00") + " Eur");
                PrintText("Diferencia:", _datos_arqueo_caja.Total_arqueo.ToString("0.00") + " Eur");
                PrintText("Reposicion Cambio:", _datos_arqueo_caja.Reposicion_caja.ToString("0.00") + " Eur");
                PrintText("Ingreso/entrega a oficina:", _datos_arqueo_caja.Retirado.ToString("0.00") + " Eur");
                // An observation block is printed only when its text is not empty. The text is
                // left-aligned on one PrintText call, with no wrapping to the line width.
                if(actualizacion_apertura.Observaciones != "")
                {
                    Feed();
                    PrintText("Observaciones Apertura de Caja:",Logic_Print.AlignTypus.Left);
                    PrintText(actualizacion_apertura.Observaciones,Logic_Print.AlignTypus.Left);
                }

                if (actualizacion_cierre.Observaciones != "")
                {
                    Feed();
                    PrintText("Observaciones Cierre de Caja:", Logic_Print.AlignTypus.Left);
                    PrintText(actualizacion_cierre.Observaciones, Logic_Print.AlignTypus.Left);
                }

                Feed();
                Feed();
                CutPaper();

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                EndPagePrinter(hPrinter);
                EndDocPrinter(hPrinter);
                ClosePrinter(hPrinter);
                hPrinter = IntPtr.Zero;
            }
        }

        #endregion

        /// <summary>
        /// Carries the row-major dots from GetBitmapData together with the scaled width and height,
        /// which GetLogoPP6900 uses to index them as y times Width plus x.
        /// </summary>
        private class BitmapData
        {
            public BitArray Dots
            {
                get;
                set;
            }

            public int Height
            {
                get;
                set;
            }

            public int Width
            {
                get;
                set;
            }
        }
    }
}
