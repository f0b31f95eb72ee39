using Model;
using System;
using System.Collections.Generic;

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
    /// Solo declarado: el enlace con el back-office llega con su propia issue.
    /// </summary>
    public class CsCommunications : ICommunications
    {
        public CSIdu ValidateTPV(string _url, string _user, string _password) { throw new NotImplementedException(); }
        public List<CsUsuario> GetUsers(string _url, string _idu) { throw new NotImplementedException(); }
        public List<CsCampanya> GetCampanyas(string _url, string _idu) { throw new NotImplementedException(); }
        public List<CsTemporada> GetTemporadas(string _url, string _idu) { throw new NotImplementedException(); }
        public List<CsMarca> GetMarcas(string _url, string _idu, string _campanya_id, string _temporada_id) { throw new NotImplementedException(); }
        public List<CsAtributo> GetAtributos(string _url, string _idu, string _atributo1, string _campanya_id, string _marca, string _temporada_id) { throw new NotImplementedException(); }
        public List<CsProductoServer> GetProducto(string _url, string _idu, string _sku, string _campanya_id, string _marca, string _atributo_1, string _atributo_2,
            string _nombre, string _temporada_id, string _ref_garleto, int _limit, int _page, bool _free, string _inventario_almacen_id) { throw new NotImplementedException(); }
        public List<CsTarjetaVIP> GetTarjetaVIP(string _url, string _idu, string _tarjetaVIP, string _telefono, string _email, string _inventario_almacen_id) { throw new NotImplementedException(); }
        public string GetTpvVersion(string _url, string _idu) { throw new NotImplementedException(); }
        public System.Drawing.Bitmap GetImageFromURL(string _url) { throw new NotImplementedException(); }
        public bool SendOperacionToServer(string _url, string _json) { throw new NotImplementedException(); }
        public string ProcessUrl_Post(string _url, string _post) { throw new NotImplementedException(); }
    }
}
