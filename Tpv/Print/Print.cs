/*
 * Two read-only data contracts and a label printer. Logic_Print_Etiquetas builds one ZPL label per
 * call, encodes it as UTF-8 and hands the bytes untouched to the Windows spooler. The spooler
 * steps run in order: open printer, start a RAW document, start page, write, end page, end
 * document, then close the handle in finally.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Print
{
    /// <summary>
    /// Datos de una etiqueta de tienda.
    /// </summary>
    public interface ILabelTienda
    {
        string Id { get; set; }
        string Marca { get; set; }
        string Nombre_producto { get; set; }
        string Precio_actual { get; set; }
        string Precio_anterior { get; set; }
        string Ref_garleto { get; set; }
        string Sku { get; set; }
        string Atributo1_concepto { get; set; }
        string Atributo1_valor { get; set; }
        string Atributo2_concepto { get; set; }
        string Atributo2_valor { get; set; }
        string Atributo3_concepto { get; set; }
        string Atributo3_valor { get; set; }
        string Atributo4_concepto { get; set; }
        string Atributo4_valor { get; set; }
        string Temporada { get; set; }
    }

    /// <summary>
    /// Datos del comprobante impreso de un arqueo de caja.
    /// </summary>
    public interface IComprobanteArqueoCaja
    {
        int Id { get; }
        DateTime Created_at { get; }
        string Responsable_apertura { get; }
        string Responsable_cierre { get; }
        int Terminal { get; }
        decimal Saldo_inicial { get; }
        decimal Ingresos_ventas { get; }
        decimal Ingresos_otros { get; }
        decimal Devoluciones_ventas { get; }
        decimal Pagos_otros { get; }
        decimal Saldo_final_teorico { get; }
        decimal Saldo_final_real { get; }
        decimal Total_arqueo { get; }
        decimal Reposicion_caja { get; }
        decimal Retirado { get; }
    }

    /// <summary>
    /// Impresora de etiquetas de tienda (ajuste printer_etiquetas, una impresora de la cola de Windows). Cada etiqueta es un
    /// trabajo RAW en ZPL, el lenguaje de las impresoras de etiquetas Zebra, en su forma más simple: un campo de texto por
    /// línea (marca, nombre, atributos, referencia y temporada, precio, el precio anterior si se pide) y el SKU en código de barras.
    /// </summary>
    public class Logic_Print_Etiquetas
    {
        /// <summary>
        /// Mirrors Win32 DOC_INFO_1A: three ANSI string pointers in this order, which
        /// StartDocPrinterA reads as level 1, so the fields must keep their order and types.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)] public string pDocName;
            /// <summary>
            /// Left null, which sends the output to the printer's port rather than to a file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)] public string pDataType;
        }

        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);
        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOCINFOA di);
        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, Int32 dwCount, out Int32 dwWritten);

        /// <summary>
        /// The only state: each PrintLabelsTienda call opens and closes its own handle, so nothing
        /// is held between labels.
        /// </summary>
        private string printerName;

        public Logic_Print_Etiquetas(string _printer)
        {
            printerName = _printer;
        }

        public void PrintLabelsTienda(ILabelTienda _label, bool _precio_anterior, bool _precio_anterior_is_precio_actual)
        {
            // ^XA opens the label and ^CI28 selects UTF-8, matching the Encoding.UTF8 bytes sent
            // below so accented text prints correctly.
            StringBuilder zpl = new StringBuilder("^XA^CI28\n");
            int y = 20;
            // Each field goes at x 20 and the current y, with font 0 at height and width alto; y
            // then moves down by alto + 10. Example: Marca at y 20, height 30, leaves y at 60;
            // Nombre_producto at 60, height 25, leaves 95.
            Action<int, string> campo = (alto, texto) =>
            {
                zpl.Append("^FO20," + y + "^A0N," + alto + "," + alto + "^FD" + texto + "^FS\n");
                y += alto + 10;
            };
            campo(30, _label.Marca);
            campo(25, _label.Nombre_producto);
            string[,] atributos = { { _label.Atributo1_concepto, _label.Atributo1_valor }, { _label.Atributo2_concepto, _label.Atributo2_valor },
                { _label.Atributo3_concepto, _label.Atributo3_valor }, { _label.Atributo4_concepto, _label.Atributo4_valor } };
            // Attribute pairs with a null or empty value are skipped, so the following lines move
            // up.
            for (int i = 0; i < 4; i++)
                if (!string.IsNullOrEmpty(atributos[i, 1])) campo(20, atributos[i, 0] + ": " + atributos[i, 1]);
            campo(20, "Ref. " + _label.Ref_garleto + "  " + _label.Temporada + "  " + _label.Id);
            // With _precio_anterior_is_precio_actual, the large price is Precio_anterior and no
            // "Antes" line follows. Otherwise the large price is Precio_actual, with
            // Precio_anterior beneath it only when _precio_anterior is true.
            campo(50, (_precio_anterior_is_precio_actual ? _label.Precio_anterior : _label.Precio_actual) + " EUR");
            if (_precio_anterior && !_precio_anterior_is_precio_actual) campo(25, "Antes: " + _label.Precio_anterior + " EUR");
            // Code 128 barcode of the SKU at the final y: ^BY2 sets the module width, 60 dots
            // high, with the human-readable line below it; ^XZ closes the label.
            zpl.Append("^FO20," + y + "^BY2^BCN,60,Y,N,N^FD" + _label.Sku + "^FS\n^XZ\n");

            // dwCount is the byte length, which exceeds the character count once UTF-8 needs
            // multi-byte characters.
            byte[] bytes = Encoding.UTF8.GetBytes(zpl.ToString());
            IntPtr hPrinter;
            int escritos = 0;
            // A failed open throws before the try, so ClosePrinter runs only on an opened handle.
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                throw new Exception("No se puede abrir la impresora de etiquetas " + printerName + ".");
            try
            {
                // The || chain short-circuits: the first call that returns false stops it and
                // throws, and finally still closes the handle.
                if (!StartDocPrinter(hPrinter, 1, new DOCINFOA { pDocName = "Etiqueta", pDataType = "RAW" }) || !StartPagePrinter(hPrinter)
                    || !WritePrinter(hPrinter, bytes, bytes.Length, out escritos) || !EndPagePrinter(hPrinter) || !EndDocPrinter(hPrinter))
                    throw new Exception("No se ha podido imprimir la etiqueta en " + printerName + ".");
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
        }
    }
}
