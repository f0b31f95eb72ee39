/*
 * Wraps the back-office HTTP API used by the terminal. Each typed query method names a route and
 * its query pairs; Pedir builds the GET URL, Enviar performs it, and Json.NET turns the body into
 * the model type. ValidateTPV must run first, because it stores the session that ProcessUrl_Post,
 * and through it SendOperacionToServer, appends to every POST. The query methods take the session
 * as an argument instead. An error response from the server becomes an exception carrying its
 * status and body, so callers see failures as throws rather than as return values.
 */
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Communications
{
    /// <summary>
    /// Cliente del servidor del back-office (url del ajuste "url"; idu = sesión del terminal).
    /// </summary>
    public interface ICommunications
    {
        CSIdu ValidateTPV(string _url, string _user, string _password);
        List<CsUsuario> GetUsers(string _url, string _idu);
        List<CsCampanya> GetCampanyas(string _url, string _idu);
        List<CsTemporada> GetTemporadas(string _url, string _idu);
        List<CsMarca> GetMarcas(string _url, string _idu, string _campanya_id, string _temporada_id);
        List<CsAtributo> GetAtributos(string _url, string _idu, string _atributo1, string _campanya_id, string _marca, string _temporada_id);
        List<CsProductoServer> GetProducto(string _url, string _idu, string _sku, string _campanya_id, string _marca, string _atributo_1, string _atributo_2,
            string _nombre, string _temporada_id, string _ref_garleto, int _limit, int _page, bool _free, string _inventario_almacen_id);
        List<CsTarjetaVIP> GetTarjetaVIP(string _url, string _idu, string _tarjetaVIP, string _telefono, string _email, string _inventario_almacen_id);
        string GetTpvVersion(string _url, string _idu);
        System.Drawing.Bitmap GetImageFromURL(string _url);
        bool SendOperacionToServer(string _url, string _json);
        string ProcessUrl_Post(string _url, string _post);
    }

    /// <summary>
    /// El cliente por HTTP con JSON: cada llamada es _url + "tpv/" + su ruta, con la sesión (idu) y sus parámetros en la consulta;
    /// lo que se envía (venta, arqueo, avisos) va por POST. Un error del servidor llega como excepción con su respuesta en el
    /// mensaje ("idu_empty", "idu_error"...).
    /// </summary>
    public class CsCommunications : ICommunications
    {
        // la sesión que dio ValidateTPV: va con los envíos (ProcessUrl_Post, SendOperacionToServer)
        string idu;

        public CSIdu ValidateTPV(string _url, string _user, string _password)
        {
            // The session is passed as null so Consulta drops it, and the query holds only user
            // and password.
            CSIdu respuesta = Pedir<CSIdu>(_url, "validateTPV", null, "user", _user, "password", _password);
            // Kept for later POSTs; the query methods ignore this field and use their own _idu
            // argument.
            idu = respuesta.Idu;
            return respuesta;
        }

        public List<CsUsuario> GetUsers(string _url, string _idu)
        {
            return Pedir<List<CsUsuario>>(_url, "getUsers", _idu);
        }

        public List<CsCampanya> GetCampanyas(string _url, string _idu)
        {
            return Pedir<List<CsCampanya>>(_url, "getCampanyas", _idu);
        }

        public List<CsTemporada> GetTemporadas(string _url, string _idu)
        {
            return Pedir<List<CsTemporada>>(_url, "getTemporadas", _idu);
        }

        public List<CsMarca> GetMarcas(string _url, string _idu, string _campanya_id, string _temporada_id)
        {
            return Pedir<List<CsMarca>>(_url, "getMarcas", _idu, "campanya_id", _campanya_id, "temporada_id", _temporada_id);
        }

        public List<CsAtributo> GetAtributos(string _url, string _idu, string _atributo1, string _campanya_id, string _marca, string _temporada_id)
        {
            return Pedir<List<CsAtributo>>(_url, "getAtributos", _idu, "atributo1", _atributo1, "campanya_id", _campanya_id, "marca", _marca, "temporada_id", _temporada_id);
        }

        public List<CsProductoServer> GetProducto(string _url, string _idu, string _sku, string _campanya_id, string _marca, string _atributo_1, string _atributo_2,
            string _nombre, string _temporada_id, string _ref_garleto, int _limit, int _page, bool _free, string _inventario_almacen_id)
        {
            // free is written out as "true" or "false" because bool.ToString would give "True" or
            // "False"; limit and page go through ToString, so 20 becomes "20".
            return Pedir<List<CsProductoServer>>(_url, "getProducto", _idu, "sku", _sku, "campanya_id", _campanya_id, "marca", _marca, "atributo_1", _atributo_1,
                "atributo_2", _atributo_2, "nombre", _nombre, "temporada_id", _temporada_id, "ref_garleto", _ref_garleto, "limit", _limit, "page", _page,
                "free", _free ? "true" : "false", "inventario_almacen_id", _inventario_almacen_id);
        }

        public List<CsTarjetaVIP> GetTarjetaVIP(string _url, string _idu, string _tarjetaVIP, string _telefono, string _email, string _inventario_almacen_id)
        {
            return Pedir<List<CsTarjetaVIP>>(_url, "getTarjetaVIP", _idu, "tarjetaVIP", _tarjetaVIP, "telefono", _telefono, "email", _email, "inventario_almacen_id", _inventario_almacen_id);
        }

        public string GetTpvVersion(string _url, string _idu)
        {
            return Pedir<string>(_url, "getTpvVersion", _idu);
        }

        public System.Drawing.Bitmap GetImageFromURL(string _url)
        {
            // _url is the full image address, not the server base. The MemoryStream is not
            // disposed, since a GDI+ Bitmap keeps reading its source stream for as long as it
            // lives.
            using (WebClient web = new WebClient())
                return new System.Drawing.Bitmap(new MemoryStream(web.DownloadData(_url)));
        }

        public bool SendOperacionToServer(string _url, string _json)
        {
            // The session is the stored idu added by ProcessUrl_Post, not anything inside the
            // JSON.
            ProcessUrl_Post(_url + "tpv/venta", _json);
            // Returns true whenever the post did not throw; a rejected sale shows up as the
            // exception raised by Enviar.
            return true;
        }

        public string ProcessUrl_Post(string _url, string _post)
        {
            // Uses "&" when the URL already has a query, so "…/tpv/aviso" becomes
            // "…/tpv/aviso?idu=X". Before ValidateTPV the idu is null, Consulta returns an empty
            // string, and only the separator is added.
            return Enviar(_url + (_url.Contains("?") ? "&" : "?") + Consulta("idu", idu), _post);
        }

        /// <summary>
        /// GET de la ruta con idu y los pares nombre, valor de _parametros (los nulos no van); la respuesta JSON leída como T.
        /// </summary>
        T Pedir<T>(string _url, string _ruta, string _idu, params object[] _parametros)
        {
            // idu goes first, so every GET that is given a session carries it.
            List<object> parametros = new List<object> { "idu", _idu };
            parametros.AddRange(_parametros);
            // Example: GetMarcas with idu "X", campanya_id "3" and temporada_id null requests base
            // + "tpv/getMarcas?idu=X&campanya_id=3".
            return JsonConvert.DeserializeObject<T>(Enviar(_url + "tpv/" + _ruta + "?" + Consulta(parametros.ToArray()), null));
        }

        static string Consulta(params object[] _parametros)
        {
            // Reads _parametros as name, value pairs; a pair whose value is null is dropped, and a
            // trailing unpaired name is ignored. Only values are escaped, so ("nombre", "a b")
            // gives "nombre=a%20b".
            return string.Join("&", Enumerable.Range(0, _parametros.Length / 2).Where(i => _parametros[2 * i + 1] != null)
                .Select(i => _parametros[2 * i] + "=" + Uri.EscapeDataString(_parametros[2 * i + 1].ToString())));
        }

        /// <summary>
        /// GET (sin _post) o POST de _post; devuelve la respuesta.
        /// </summary>
        static string Enviar(string _url, string _post)
        {
            // UTF-8 applies both to the body sent and to the text read back.
            using (WebClient web = new WebClient { Encoding = Encoding.UTF8 })
            {
                try
                {
                    if (_post == null)
                        return web.DownloadString(_url);
                    // The JSON content type is set only on the POST path.
                    web.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return web.UploadString(_url, _post);
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // Only failures that carry an HTTP response are rewrapped, as "El servidor
                    // respondió 500: " followed by the body. A connection failure with no response
                    // leaves as the original WebException.
                    using (StreamReader respuesta = new StreamReader(ex.Response.GetResponseStream()))
                        throw new Exception("El servidor respondió " + (int)((HttpWebResponse)ex.Response).StatusCode + ": " + respuesta.ReadToEnd(), ex);
                }
            }
        }
    }
}
