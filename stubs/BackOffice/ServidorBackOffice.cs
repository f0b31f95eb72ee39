// Stand-in for the TPV's back-office server (outside, can't be had). An HttpListener on 127.0.0.1 that answers each route the
// kernel's client (Tpv/Communications/CsCommunications.cs) calls, url + "tpv/<route>", computing every answer from its data
// file (backoffice.json: users with MD5 passwords, groups and roles, campaigns, seasons, brands, attributes, products with their
// attributes, data and SKUs, VIP cards) and the request. validateTPV checks the terminal's user and password and opens a session
// (idu); every other tpv/ route needs that idu ("idu_empty" / "idu_error" otherwise). What is posted to it (tpv/venta,
// tpv/addArqueoCaja, tpv/aviso) is kept in Recibido and printed. img/<name> is a blank picture.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BackOffice
{
    public class ServidorBackOffice : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly JObject datos;
        readonly int puerto;
        readonly List<string> sesiones = new List<string>();

        /// <summary>
        /// Lo enviado al servidor por ruta ("venta", "addArqueoCaja", "aviso"), en orden de llegada.
        /// </summary>
        public readonly Dictionary<string, List<JObject>> Recibido = new Dictionary<string, List<JObject>>();

        static void Main(string[] _args)
        {
            int puerto = _args.Length > 0 ? int.Parse(_args[0]) : 8090;
            string fichero = _args.Length > 1 ? _args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backoffice.json");
            using (new ServidorBackOffice(puerto, fichero))
            {
                Console.WriteLine("Back-office: http://127.0.0.1:" + puerto + "/ (" + fichero + ")");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public ServidorBackOffice(int _puerto, string _fichero_datos)
        {
            datos = JObject.Parse(File.ReadAllText(_fichero_datos));
            puerto = _puerto;
            listener.Prefixes.Add("http://127.0.0.1:" + _puerto + "/");
            listener.Start();
            new Thread(Escuchar) { IsBackground = true }.Start();
        }

        void Escuchar()
        {
            // una conexión cortada no para el servidor; cerrado, deja de escuchar
            while (listener.IsListening)
            {
                try { Atender(listener.GetContext()); }
                catch (Exception) { }
            }
        }

        void Atender(HttpListenerContext _contexto)
        {
            HttpListenerRequest peticion = _contexto.Request;
            NameValueCollection consulta = peticion.QueryString;
            string ruta = peticion.Url.AbsolutePath.Trim('/');
            int estado = 200;
            JToken respuesta;
            try
            {
                if (ruta.StartsWith("img/"))
                {
                    using (Bitmap imagen = new Bitmap(64, 64))
                    using (MemoryStream png = new MemoryStream())
                    {
                        imagen.Save(png, ImageFormat.Png);
                        Escribir(_contexto, 200, "image/png", png.ToArray());
                    }
                    return;
                }
                if (ruta == "tpv/validateTPV")
                    respuesta = new JObject { ["Idu"] = ValidateTPV(consulta["user"], consulta["password"]) };
                else if (string.IsNullOrEmpty(consulta["idu"]) || !sesiones.Contains(consulta["idu"]))
                {
                    estado = 401;
                    respuesta = Error(string.IsNullOrEmpty(consulta["idu"]) ? "idu_empty" : "idu_error");
                }
                else
                    respuesta = Responder(ruta, consulta, peticion);
            }
            catch (Exception ex)
            {
                estado = 400;
                respuesta = Error(ex.Message);
            }
            if (respuesta == null)
            {
                estado = 404;
                respuesta = Error("ruta desconocida: " + ruta);
            }
            Escribir(_contexto, estado, "application/json", Encoding.UTF8.GetBytes(respuesta.ToString(Formatting.None)));
        }

        static JObject Error(string _error)
        {
            return new JObject { ["error"] = _error };
        }

        static void Escribir(HttpListenerContext _contexto, int _estado, string _tipo, byte[] _cuerpo)
        {
            _contexto.Response.StatusCode = _estado;
            _contexto.Response.ContentType = _tipo;
            _contexto.Response.OutputStream.Write(_cuerpo, 0, _cuerpo.Length);
            _contexto.Response.Close();
        }

        string ValidateTPV(string _user, string _password)
        {
            string md5;
            using (MD5 calculo = MD5.Create())
                md5 = string.Concat(calculo.ComputeHash(Encoding.UTF8.GetBytes(_password ?? "")).Select(b => b.ToString("x2")));
            if (!datos["usuarios"].Any(u => (string)u["Login"] == _user && (string)u["Password"] == md5))
                return "";
            string idu = Guid.NewGuid().ToString("N");
            sesiones.Add(idu);
            return idu;
        }

        JToken Responder(string _ruta, NameValueCollection _consulta, HttpListenerRequest _peticion)
        {
            switch (_ruta)
            {
                case "tpv/getUsers":
                    // cada usuario con su grupo y los roles del grupo
                    return new JArray(datos["usuarios"].Select(u => new JObject((JObject)u) { ["Grupo"] = datos["grupos"].FirstOrDefault(g => (int)g["Grupo_id"] == (int)u["Grupo_id"]) }));
                case "tpv/getCampanyas":
                    return datos["campanyas"];
                case "tpv/getTemporadas":
                    return datos["temporadas"];
                case "tpv/getMarcas":
                    // las marcas con productos en la campaña y la temporada
                    List<string> marcas = Productos(_consulta).Select(p => (string)p["ProductoDatos"]["ProductoAtributos"]["Producto"]["Marca"]).ToList();
                    return new JArray(datos["marcas"].Where(m => marcas.Contains((string)m["Marca"])));
                case "tpv/getAtributos":
                    // sin atributo1, los valores del primer atributo; con él, los del segundo en los productos con ese primero
                    List<string> valores = Productos(_consulta).Select(p => p["ProductoDatos"]["ProductoAtributos"])
                        .Where(a => _consulta["atributo1"] == null || (string)a["Atributo_valor_1"] == _consulta["atributo1"])
                        .Select(a => (string)a[_consulta["atributo1"] == null ? "Atributo_valor_1" : "Atributo_valor_2"]).ToList();
                    return new JArray(datos["atributos"].Where(a => valores.Contains((string)a["Atributo"])));
                case "tpv/getProducto":
                    int limit = int.Parse(_consulta["limit"] ?? "0"), page = int.Parse(_consulta["page"] ?? "0");
                    IEnumerable<JObject> productos = Productos(_consulta);
                    return new JArray(limit > 0 ? productos.Skip(page * limit).Take(limit) : productos);
                case "tpv/getTarjetaVIP":
                    return new JArray(datos["tarjetas_vip"].Where(t => Cumple(t, "VipCardBarcode", _consulta["tarjetaVIP"]) && Cumple(t, "Telefono", _consulta["telefono"])
                        && Cumple(t, "Email", _consulta["email"])));
                case "tpv/getTpvVersion":
                    return datos["version"];
                case "tpv/venta":
                case "tpv/addArqueoCaja":
                case "tpv/aviso":
                    string nombre = _ruta.Substring(4);
                    JObject recibido = JObject.Parse(new StreamReader(_peticion.InputStream, Encoding.UTF8).ReadToEnd());
                    lock (Recibido)
                    {
                        if (!Recibido.ContainsKey(nombre))
                            Recibido[nombre] = new List<JObject>();
                        Recibido[nombre].Add(recibido);
                    }
                    Console.WriteLine("Back-office: recibido " + nombre + " " + recibido.ToString(Formatting.None));
                    return new JObject { ["recibido"] = nombre };
            }
            return null;
        }

        static bool Cumple(JToken _objeto, string _campo, string _valor)
        {
            return _valor == null || (string)_objeto[_campo] == _valor;
        }

        /// <summary>
        /// Los datos de producto (con sus atributos, su producto y sus SKU) que cumplen los filtros de la consulta: campanya_id, marca
        /// (id de marca), atributo_1, atributo_2, nombre (contiene), temporada_id, ref_garleto; de sus SKU, free=true deja los
        /// disponibles (estado distinto de 3) e inventario_almacen_id los de ese almacén; con sku, solo los que lo tienen entre ellos.
        /// </summary>
        IEnumerable<JObject> Productos(NameValueCollection _consulta)
        {
            string marca = _consulta["marca"] == null ? null : (string)datos["marcas"].FirstOrDefault(m => (string)m["Id"] == _consulta["marca"])?["Marca"] ?? "";
            foreach (JObject producto in datos["productos"])
                foreach (JObject atributos in producto["Atributos"])
                    foreach (JObject producto_datos in atributos["Datos"])
                    {
                        if (!Cumple(producto, "Campanya_id", _consulta["campanya_id"]) || !Cumple(producto, "Marca", marca)
                            || !Cumple(atributos, "Atributo_valor_1", _consulta["atributo_1"]) || !Cumple(atributos, "Atributo_valor_2", _consulta["atributo_2"])
                            || !Cumple(producto_datos, "Temporada", _consulta["temporada_id"]) || !Cumple(producto_datos, "Ref_garleto", _consulta["ref_garleto"])
                            || ((string)producto["Nombre"]).IndexOf(_consulta["nombre"] ?? "", StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        JArray skus = new JArray(producto_datos["Skus"].Where(s => (_consulta["free"] != "true" || (int)s["Estado_sku_id"] != 3)
                            && Cumple(s, "Inventario_almacen_id", _consulta["inventario_almacen_id"])));
                        if (_consulta["sku"] != null && !skus.Any(s => (string)s["Producto_sku"] == _consulta["sku"]))
                            continue;
                        JObject resultado = Sin(producto_datos, "Skus");
                        resultado["ProductoSku"] = skus;
                        resultado["Img_url"] = "http://127.0.0.1:" + puerto + "/" + producto_datos["Img_url"];
                        resultado["ProductoAtributos"] = Sin(atributos, "Datos");
                        resultado["ProductoAtributos"]["Producto"] = Sin(producto, "Atributos");
                        yield return new JObject { ["ProductoDatos"] = resultado };
                    }
        }

        static JObject Sin(JObject _objeto, string _campo)
        {
            JObject copia = new JObject(_objeto);
            copia.Remove(_campo);
            return copia;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
