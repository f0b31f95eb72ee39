using Kernel;
using Model;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Tipo = Kernel.Logic_Historico_operacion.Tipo_historico_operacion;

namespace Tpv.Example
{
    /// <summary>
    /// Lo primero que hace el programa del TPV con el servidor del back-office (url): crea el núcleo, trae usuarios, campañas y
    /// productos, entra con un usuario de los traídos (login y contraseña de los argumentos; si no, ana/1234), muestra su nombre,
    /// busca un SKU (tercer argumento; si no, 000000100001) en la rejilla de productos como la pantalla de venta y la escribe.
    /// Después vende ese SKU y otro con el código de descuento BIENVENIDA10, cobra en efectivo con cambio, factura y escribe el
    /// ticket; y devuelve la segunda línea contra ese ticket. Los MessageBox del núcleo se cierran sin aceptarlos y se escriben.
    /// Con los dispositivos (pc_tactil): imprime el ticket de la venta, abre el cajón y muestra el total en el visor; cobra otra
    /// venta con tarjeta en el datáfono, que imprime sus recibos, e imprime su ticket. Las impresoras son ficheros .prn en la
    /// carpeta del programa (stubs/winspool); el visor es un pseudoterminal que el programa abre con el nombre visor
    /// (puerto_visor) y del que escribe al final lo que recibió. La caja: se abre con su recuento antes de las ventas, se retira
    /// efectivo una vez, se cierra con el recuento final y se arquea: escribe las cifras del día y la diferencia, imprime el
    /// comprobante del arqueo y lo deja en cola para el servidor.
    /// </summary>
    static class Program
    {
        static int Main(string[] _args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            Timer mensajes = new Timer { Interval = 100 };
            mensajes.Tick += (s, e) =>
            {
                foreach (Form caja in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Console.WriteLine("Mensaje: " + caja.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caja));
                    caja.Close();
                }
            };
            mensajes.Start();
            int visor = Visor();
            try
            {
                using (CsKernel kernel = new CsKernel())
                {
                    kernel.Logic_Usuario.UpdateUsuarios(null);
                    kernel.Logic_Campanya.UpdateCampanyas(null);
                    kernel.Logic_Producto.UpdateProductos(null, null, null, null);
                    Console.WriteLine("Traídos del servidor: " + kernel.Logic_Usuario.GetAllUsuarios().Count + " usuarios, campañas "
                        + string.Join(", ", kernel.Logic_Campanya.GetAllCampanyas().Select(c => c.Campanya_id + " " + c.Nombre)) + ", "
                        + CsProducto_datos.GetObjectBy("deleted_at", "IS NULL").Count() + " productos");

                    kernel.Logic_Usuario.ValidateUsuario(_args.Length > 0 ? _args[0] : "ana", _args.Length > 1 ? _args[1] : "1234");
                    Label usuario = new Label();
                    kernel.Logic_Usuario.LoadUsuarioName(usuario);
                    Console.WriteLine("Usuario: " + usuario.Text);

                    // la apertura de la caja con el cambio contado por billetes y monedas: 2 de 50, 2 de 20, 2 de 10, 4 de 5, 5 monedas
                    // de 2 y 10 de 1, 200 €; si ya está abierta (lo dice su mensaje), sigue con esa
                    Logic_Arqueo_caja caja = kernel.Logic_Arqueo_caja;
                    Logic_Historico_operacion historico = kernel.Logic_Historico_operacion;
                    string responsable = kernel.UserLogged.Name;
                    if (caja.ComprobacionesArqueo(Tipo.Abrir_caja))
                    {
                        int apertura = historico.GuardarHistoricoOperacionDetalle(Tipo.Abrir_caja, 0, 0, 0, 2, 2, 2, 4, 5, 10, 0, 0, 0, 0, 0, 0, 200);
                        historico.SetHistorico_operacion(Tipo.Abrir_caja, 200, responsable, apertura, "");
                        Console.WriteLine("Caja abierta: " + caja.GetEstadoAperturaCaja() + ", " + Euros(caja.GetAperturaCajaSaldoInicial()) + " (" + Recuento(historico, apertura) + ")");
                    }

                    string sku = _args.Length > 2 ? _args[2] : "000000100001";
                    DataGridView productos = new DataGridView { BindingContext = new BindingContext() };
                    if (!kernel.Logic_Producto.LoadDTGBySkuGarleto(productos, sku, null))
                        throw new Exception("No se encuentra el SKU " + sku + ".");
                    Console.WriteLine("SKU " + sku + ":");
                    Escribir(productos);
                    PictureBox imagen = new PictureBox();
                    kernel.Logic_Producto.LoadImageByProducto_datos_id(imagen, (string)((DataTable)productos.DataSource).Rows[0]["producto_datos_id"]);
                    Console.WriteLine("Imagen: " + imagen.Image.Width + "x" + imagen.Image.Height);

                    // la venta de ese SKU y otro, con el código de descuento, cobrada en efectivo con cambio, y su factura
                    Logic_Operacion_en_curso venta = new Logic_Operacion_en_curso(kernel);
                    venta.SetOperacion((int)Logic_Operacion.Tipo_operacion.Venta);
                    venta.SetOperacionDetalle(sku, 0);
                    int linea = venta.SetOperacionDetalle("000000300001", 0);
                    int descuento_id = kernel.Logic_Descuento.GetCodigoDescuento("BIENVENIDA10", venta.GetResumen_venta());
                    if (descuento_id != 0) venta.SetDescuentoOperacion(descuento_id, "BIENVENIDA10");
                    venta.SetPagoStrategy(Logic_Operacion.Metodo_Pago.Efectivo);
                    venta.Cobrar(venta.GetResumen_venta(), 100);
                    venta.SetFactura();
                    venta.SaveRemote_operacion();
                    Escribir("Venta", venta);
                    kernel.Logic_Print.PrintFactura(venta, false, false);
                    kernel.Logic_Print.OpenCashDrawer();
                    kernel.Logic_Visor.Clear();
                    kernel.Logic_Visor.WriteLine("TOTAL " + venta.GetPVP().ToString("0.00"));

                    // la devolución de la segunda línea contra su ticket: se devuelve en efectivo lo cobrado de más
                    Logic_Operacion_en_curso original = kernel.Logic_Operacion.LoadOperacionByTicket(Convert.ToInt32(kernel.Logic_Operacion.Format_devolucion(Ticket(venta))));
                    Logic_Operacion_en_curso devolucion = new Logic_Operacion_en_curso(kernel);
                    if (!original.CheckOperacionVinculada()) return 1;
                    devolucion.SetOperacion((int)Logic_Operacion.Tipo_operacion.Devolucion);
                    devolucion.VincularOperaciones(original);
                    devolucion.AnularOperacion_Detalle(devolucion.operacion_detalles.Single(d => d.Operacion_detalle_vinculada_id == linea).Id);
                    decimal a_devolver = devolucion.GetResumen_venta() - devolucion.GetTotal_cobrado_Operacion_vinculada(devolucion.operacion);
                    devolucion.SetPagoStrategy(Logic_Operacion.Metodo_Pago.Efectivo);
                    devolucion.Cobrar(a_devolver, a_devolver);
                    devolucion.SetFactura();
                    devolucion.SaveRemote_operacion();
                    Escribir("Devolución del ticket " + Ticket(original), devolucion);

                    // una retirada de efectivo de la caja
                    if (caja.ComprobacionesArqueo(Tipo.Retirada_o_ingreso_efectivo)
                        && historico.SetHistorico_operacion(Tipo.Retirada_o_ingreso_efectivo, -100, responsable, -1, "Ingreso en el banco"))
                        Console.WriteLine("Retirada de efectivo: " + Euros(-100) + " (Ingreso en el banco)");

                    // otra venta, cobrada con tarjeta en el datáfono (imprime las copias del comercio y del cliente), y su ticket
                    Logic_Operacion_en_curso con_tarjeta = new Logic_Operacion_en_curso(kernel);
                    con_tarjeta.SetOperacion((int)Logic_Operacion.Tipo_operacion.Venta);
                    con_tarjeta.SetOperacionDetalle("000000200003", 0);
                    con_tarjeta.SetPagoStrategy(Logic_Operacion.Metodo_Pago.Tarjeta);
                    if (!con_tarjeta.Cobrar(con_tarjeta.GetResumen_venta(), 0)) return 1;
                    con_tarjeta.SetFactura();
                    con_tarjeta.SaveRemote_operacion();
                    kernel.Logic_Print.PrintFactura(con_tarjeta, false, false);
                    Escribir("Venta con tarjeta", con_tarjeta);

                    // el cierre con el recuento final: 1 billete de 100, 1 de 50, 1 moneda de 2, 1 de 1, 1 de 0,50 y 2 de 0,20, 153,90 €
                    if (caja.ComprobacionesArqueo(Tipo.Cerrar_caja))
                    {
                        int cierre = historico.GuardarHistoricoOperacionDetalle(Tipo.Cerrar_caja, 0, 0, 1, 1, 0, 0, 0, 1, 1, 1, 2, 0, 0, 0, 0, 153.90m);
                        historico.SetHistorico_operacion(Tipo.Cerrar_caja, 153.90m, responsable, cierre, "");
                        Console.WriteLine("Caja cerrada: " + caja.GetEstadoCierreCaja() + ", " + Euros(caja.GetSaldoFinalArqueo()) + " (" + Recuento(historico, cierre) + ")");
                    }
                    if (!caja.ComprobacionesArqueo(Tipo.Arqueo_caja)) return 1;

                    // el arqueo: las cifras del día (las ventas y devoluciones en efectivo entre la apertura y el cierre), su diferencia con lo
                    // contado; quedan en la caja 100 € de cambio (2 billetes de 20, 2 de 10, 4 de 5 y 10 monedas de 2) y el resto se entrega
                    decimal[] cifras = { caja.GetAperturaCajaSaldoInicial(), caja.GetIngresosVentas(), caja.GetDevolucionesVentas(), caja.GetOtrosIngresos(),
                        caja.GetOtrosPagos(), caja.GetSaldoFinalTeorico(), caja.GetSaldoFinalArqueo(), caja.GetDiferencia() };
                    string[] nombres = { "Apertura de caja", "Ingresos por ventas", "Devoluciones", "Otros ingresos", "Otros pagos", "Saldo final teórico",
                        "Saldo final contado", "Diferencia" };
                    Console.WriteLine("Cifras del día:");
                    for (int i = 0; i < cifras.Length; i++)
                        Console.WriteLine("  " + (nombres[i] + ":").PadRight(21) + Euros(cifras[i]).PadLeft(10));
                    int reposicion = historico.GuardarHistoricoOperacionDetalle(Tipo.Arqueo_caja, 0, 0, 0, 0, 2, 2, 4, 10, 0, 0, 0, 0, 0, 0, 0, 100);
                    if (!caja.GuardarArqueoCaja(cifras[0], cifras[1], cifras[3], cifras[2], cifras[4], cifras[5], cifras[6], 100, cifras[6] - 100, reposicion)) return 1;
                    CsArqueo_Caja arqueo = CsArqueo_Caja.GetAll(null, "id").Last();
                    Console.WriteLine("Arqueo " + arqueo.Id + ": quedan en la caja " + Euros(arqueo.Reposicion_caja) + ", se entregan " + Euros(arqueo.Retirado)
                        + "; comprobante impreso; en cola para " + CsRemote_operations.GetAll(null, "id").Last().Url);
                }
                Console.WriteLine("Impresora ticket: " + new System.IO.FileInfo("ticket.prn").Length + " bytes en ticket.prn");
                byte[] leido = new byte[4096];
                int n = read(visor, leido, leido.Length);
                Console.WriteLine("Visor: " + string.Concat(leido.Take(Math.Max(n, 0)).Select(b => b < 32 ? "<" + b.ToString("X2") + ">" : ((char)b).ToString())));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int symlink(string target, string linkpath);
        [DllImport("libc")] static extern int read(int fd, byte[] buf, int count);

        /// <summary>
        /// El visor del cliente: un pseudoterminal (O_RDWR | O_NOCTTY | O_NONBLOCK) cuyo lado del puerto serie se llama visor en la
        /// carpeta del programa; devuelve el otro lado, el que lee lo que muestra.
        /// </summary>
        static int Visor()
        {
            int visor = posix_openpt(0x2 | 0x100 | 0x800);
            grantpt(visor);
            unlockpt(visor);
            System.IO.File.Delete("visor");
            symlink(Marshal.PtrToStringAnsi(ptsname(visor)), "visor");
            return visor;
        }

        static string Euros(decimal _importe)
        {
            return _importe.ToString("0.00") + " €";
        }

        /// <summary>
        /// Los billetes y monedas del recuento _detalle_id, los que hay.
        /// </summary>
        static string Recuento(Logic_Historico_operacion _historico, int _detalle_id)
        {
            int[] cantidades = { _historico.GetBillete500(_detalle_id), _historico.GetBillete200(_detalle_id), _historico.GetBillete100(_detalle_id),
                _historico.GetBillete50(_detalle_id), _historico.GetBillete20(_detalle_id), _historico.GetBillete10(_detalle_id), _historico.GetBillete5(_detalle_id),
                _historico.GetMoneda2(_detalle_id), _historico.GetMoneda1(_detalle_id), _historico.GetMoneda050(_detalle_id), _historico.GetMoneda020(_detalle_id),
                _historico.GetMoneda010(_detalle_id), _historico.GetMoneda005(_detalle_id), _historico.GetMoneda002(_detalle_id), _historico.GetMoneda001(_detalle_id) };
            string[] valores = { "500", "200", "100", "50", "20", "10", "5", "2", "1", "0,50", "0,20", "0,10", "0,05", "0,02", "0,01" };
            return string.Join(", ", Enumerable.Range(0, 15).Where(i => cantidades[i] > 0).Select(i => cantidades[i] + " x " + valores[i] + " €"));
        }

        static string Ticket(Logic_Operacion_en_curso _operacion)
        {
            return "5" + _operacion.GetTicketNum().ToString().PadLeft(11, '0');
        }

        /// <summary>
        /// El ticket de la operación: sus líneas (la rejilla de la pantalla de venta), total, cobrado y formas de pago.
        /// </summary>
        static void Escribir(string _titulo, Logic_Operacion_en_curso _operacion)
        {
            Console.WriteLine(_titulo + ": ticket " + Ticket(_operacion));
            DataGridView lineas = new DataGridView { BindingContext = new BindingContext() };
            _operacion.LoadDTG(lineas, -1);
            Escribir(lineas);
            Console.WriteLine("  Total: " + Euros(_operacion.GetPVP()) + (_operacion.operacion.Descuento_id != 0 ? " (" + _operacion.operacion.Descuento.Nombre + ")" : "")
                + ", cobrado: " + Euros(_operacion.GetTotal_cobrado()));
            DataGridView pagos = new DataGridView { BindingContext = new BindingContext() };
            _operacion.LoadDTGDetalleTransacciones(pagos);
            Escribir(pagos);
        }

        /// <summary>
        /// Las columnas visibles de la rejilla (sin las de iconos; con el estado de cada línea de venta) y sus filas.
        /// </summary>
        static void Escribir(DataGridView _rejilla)
        {
            DataGridViewColumn[] columnas = _rejilla.Columns.Cast<DataGridViewColumn>().Where(c => (c.Visible || c.Name == "estado") && c.ValueType != typeof(Image)).ToArray();
            Console.WriteLine("  " + string.Join(" | ", columnas.Select(c => c.Name)));
            foreach (DataRow fila in ((DataTable)_rejilla.DataSource).Rows)
                Console.WriteLine("  " + string.Join(" | ", columnas.Select(c => fila[c.Name])));
        }
    }
}
