using BackOffice;
using Kernel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Tpv.Tests
{
    /// <summary>
    /// El servidor del back-office (stubs/BackOffice) con sus datos, en un puerto libre de 127.0.0.1 al que apunta el ajuste url;
    /// y lo que las pruebas usan para hablar con el núcleo como lo hace su programa: ajustes, rejillas, combos y MessageBox.
    /// </summary>
    static class ConBackOffice
    {
        public static readonly ServidorBackOffice Servidor = Arrancar();

        // de sus datos: Vaquero 501, 59,95 € (antes 99,95 €); Vestido Flores, 49,90 €; Camiseta Logo, 19,95 €, con descuento de tarjeta VIP
        public const string vaquero = "000000100001", vestido = "000000200003", camiseta = "000000300001";

        static ServidorBackOffice Arrancar()
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Ajuste("url", "http://127.0.0.1:" + puerto + "/");
            return new ServidorBackOffice(puerto, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backoffice.json"));
        }

        /// <summary>
        /// Crea de nuevo la base de datos _nombre (BaseDeDatos.Crear) con el servidor en marcha, en la carpeta del programa: ahí
        /// lee el núcleo sus Images/ y ahí quedan las impresoras.
        /// </summary>
        public static void Preparar(string _nombre)
        {
            BaseDeDatos.Crear(_nombre);
            Assert.NotNull(Servidor);
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Cambia un ajuste de la configuración cargada, la que lee el núcleo (ConfigurationSettings.AppSettings).
        /// </summary>
        public static void Ajuste(string _clave, string _valor)
        {
            object sistema = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Configuration configuracion = (Configuration)sistema.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sistema);
            configuracion.AppSettings.Settings[_clave].Value = _valor;
        }

        // fuera de un formulario, rejillas y combos necesitan su BindingContext para crear columnas y elementos
        public static DataGridView Rejilla()
        {
            return new DataGridView { BindingContext = new BindingContext() };
        }

        public static ComboBox Combo()
        {
            return new ComboBox { BindingContext = new BindingContext() };
        }

        /// <summary>
        /// Lo que muestra cada elemento del combo (su DisplayMember).
        /// </summary>
        public static string[] Textos(ComboBox _combo)
        {
            return _combo.Items.Cast<object>().Select(i => Convert.ToString(TypeDescriptor.GetProperties(i).Find(_combo.DisplayMember, true).GetValue(i))).ToArray();
        }

        /// <summary>
        /// Las filas de la tabla de la rejilla, cada una con los valores de _columnas (sin ellas, todos) separados por "|".
        /// </summary>
        public static string[] Filas(DataGridView _rejilla, params string[] _columnas)
        {
            return ((DataTable)_rejilla.DataSource).Rows.Cast<DataRow>()
                .Select(f => string.Join("|", _columnas.Length == 0 ? f.ItemArray : _columnas.Select(c => f[c]))).ToArray();
        }

        /// <summary>
        /// Entra el usuario del terminal y empieza una venta con una línea por SKU.
        /// </summary>
        public static Logic_Operacion_en_curso Venta(CsKernel _kernel, params string[] _skus)
        {
            _kernel.Logic_Usuario.ValidateUsuario("tpv", "tpv");
            Logic_Operacion_en_curso venta = new Logic_Operacion_en_curso(_kernel);
            venta.SetOperacion((int)Logic_Operacion.Tipo_operacion.Venta);
            foreach (string sku in _skus)
                Assert.NotEqual(0, venta.SetOperacionDetalle(sku, 0));
            return venta;
        }

        /// <summary>
        /// La devolución de _venta, vinculada a ella, con su línea _linea devuelta (anulada).
        /// </summary>
        public static Logic_Operacion_en_curso Devolucion(CsKernel _kernel, Logic_Operacion_en_curso _venta, int _linea)
        {
            Logic_Operacion_en_curso devolucion = new Logic_Operacion_en_curso(_kernel);
            devolucion.SetOperacion((int)Logic_Operacion.Tipo_operacion.Devolucion);
            devolucion.VincularOperaciones(_venta);
            devolucion.AnularOperacion_Detalle(devolucion.operacion_detalles[_linea].Id);
            return devolucion;
        }

        /// <summary>
        /// Cobra _importe con _metodo como la pantalla de cobro; en efectivo se entrega justo el importe.
        /// </summary>
        public static bool Cobrar(Logic_Operacion_en_curso _operacion, Logic_Operacion.Metodo_Pago _metodo, decimal _importe)
        {
            _operacion.SetPagoStrategy(_metodo);
            return _operacion.Cobrar(_importe, _importe);
        }

        // el código de barras del ticket: "5" y el número de ticket en 11 cifras
        public static string Ticket(Logic_Operacion_en_curso _operacion)
        {
            return "5" + _operacion.GetTicketNum().ToString().PadLeft(11, '0');
        }

        /// <summary>
        /// Los bytes que ha recibido la impresora _nombre desde la última vez (un carácter por byte); la deja vacía.
        /// </summary>
        public static string Impreso(string _nombre)
        {
            string fichero = _nombre + ".prn";
            if (!File.Exists(fichero)) return "";
            string bytes = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(fichero));
            File.Delete(fichero);
            return bytes;
        }

        // una línea del ticket a dos columnas (47 caracteres)
        public static string Linea(string _izquierda, string _derecha)
        {
            return _izquierda.PadRight(47 - _derecha.Length) + _derecha;
        }

        /// <summary>
        /// Hace _accion cerrando cada MessageBox que abra; devuelve sus textos.
        /// </summary>
        public static List<string> Mensajes(Action _accion)
        {
            List<string> textos = new List<string>();
            using (Timer reloj = new Timer { Interval = 100 })
            {
                reloj.Tick += (s, e) =>
                {
                    foreach (Form caja in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        textos.Add((string)caja.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(caja));
                        caja.Close();
                    }
                };
                reloj.Start();
                _accion();
            }
            return textos;
        }
    }
}
