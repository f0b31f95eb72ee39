// Stand-in for ClienteTpvpcLatente.dll, the Redsys "TPV-PC Latente" client library that drives the card terminal
// (proprietary, Windows only, not to be had here), with the members Logic_Datafono calls. There is no pinpad and no bank:
// the terminal authorises a payment (PAGO) of any amount up to its own setting tpvpc_limite (euros; none: no limit) and
// declines a larger one (codigoRespuesta 116, "disponible insuficiente"), answering in the library's XML with the call's
// own amount and order (pedido). It keeps the operations it authorised, in memory: a refund (DEVOLUCION) is authorised
// against one of its payments (pedido and identificadorRTS) up to what is left of it, and a query (CONSULTA) finds them.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ClienteTpvpcLatente
{
    public class ClsTpvpcLatente
    {
        /// <summary>
        /// Una operación autorizada: un pago o una devolución de uno.
        /// </summary>
        class Operacion
        {
            public string Tipo, Pedido, IdentificadorRTS, Respuesta;
            public decimal Importe, Devuelto;
        }

        static readonly List<Operacion> autorizadas = new List<Operacion>();
        static string comercio, terminal;
        static int conttrans;

        public string Modo { get; set; }

        public static int fnDllIniTpvpcLatente(string _comercio, string _terminal, string _claveFirma, string _a, string _b)
        {
            if (string.IsNullOrEmpty(_comercio)) return -3;
            if (string.IsNullOrEmpty(_terminal)) return -4;
            if (string.IsNullOrEmpty(_claveFirma)) return -5;
            comercio = _comercio;
            terminal = _terminal;
            return 0;
        }

        public static int fnDllOperPinPad(string _importe, string _factura, string _tipo, StringBuilder _xml, int _capacidad)
        {
            if (comercio == null) return -1;
            decimal importe;
            if (!Importe(_importe, out importe)) return -13;
            if (_tipo != "PAGO" || string.IsNullOrEmpty(_factura)) return -4;
            string limite = ConfigurationManager.AppSettings["tpvpc_limite"];
            if (!string.IsNullOrEmpty(limite) && importe > decimal.Parse(limite, CultureInfo.InvariantCulture))
                return Responder(Respuesta("DENEGADA", "116", "DISPONIBLE INSUFICIENTE", _tipo, _factura, _importe, ""), _xml, _capacidad, -17);
            Operacion pago = new Operacion { Tipo = _tipo, Pedido = _factura, IdentificadorRTS = Guid.NewGuid().ToString("N").Substring(0, 20), Importe = importe };
            pago.Respuesta = Respuesta("AUTORIZADA", "000", "AUTORIZADA", _tipo, _factura, _importe, pago.IdentificadorRTS);
            int r = Responder(pago.Respuesta, _xml, _capacidad, -17);
            if (r == 0) autorizadas.Add(pago);
            return r;
        }

        public static int fnDllOperComContable(string _pedido, string _identificadorRTS, string _importe, string _factura, string _tipo, StringBuilder _xml, int _capacidad)
        {
            if (comercio == null) return -1;
            decimal importe;
            Operacion pago = autorizadas.LastOrDefault(o => o.Tipo == "PAGO" && o.Pedido == _pedido && o.IdentificadorRTS == _identificadorRTS);
            if (!Importe(_importe, out importe) || _tipo != "DEVOLUCION" || pago == null) return -3;
            if (importe > pago.Importe - pago.Devuelto)
                return Responder(Respuesta("DENEGADA", "110", "IMPORTE INVALIDO", _tipo, _pedido, _importe, _identificadorRTS), _xml, _capacidad, -2);
            Operacion devolucion = new Operacion { Tipo = _tipo, Pedido = _pedido, IdentificadorRTS = _identificadorRTS, Importe = importe };
            devolucion.Respuesta = Respuesta("AUTORIZADA", "000", "AUTORIZADA", _tipo, _pedido, _importe, _identificadorRTS);
            int r = Responder(devolucion.Respuesta, _xml, _capacidad, -2);
            if (r != 0) return r;
            pago.Devuelto += importe;
            autorizadas.Add(devolucion);
            return 0;
        }

        /// <summary>
        /// La última operación autorizada del pedido _factura, del tipo y resultado pedidos; sin ella, una respuesta sin estado.
        /// </summary>
        public static int fnDllOperConsulta(string _a, string _b, string _factura, string _c, string _d, string _tipo, string _resultado, string _e, StringBuilder _xml, int _capacidad)
        {
            if (comercio == null) return -1;
            Operacion operacion = _resultado == "AUTORIZADA" ? autorizadas.LastOrDefault(o => o.Tipo == _tipo && o.Pedido == _factura) : null;
            return Responder(operacion != null ? operacion.Respuesta : new XElement("msgDatos", new XElement("pedido", _factura)).ToString(), _xml, _capacidad, -2);
        }

        static bool Importe(string _importe, out decimal _valor)
        {
            _valor = 0;
            return _importe != null && Regex.IsMatch(_importe, @"^\d+\.\d\d$") && decimal.TryParse(_importe, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _valor);
        }

        static string Respuesta(string _resultado, string _codigo, string _mensaje, string _tipo, string _pedido, string _importe, string _identificadorRTS)
        {
            return new XElement("msgDatos",
                new XElement("estado", "F"),
                new XElement("resultado", _resultado),
                new XElement("codigoRespuesta", _codigo),
                new XElement("mensaje", _mensaje),
                new XElement("tipoOperacion", _tipo),
                new XElement("comercio", comercio),
                new XElement("terminal", terminal),
                new XElement("pedido", _pedido),
                new XElement("importe", _importe),
                new XElement("identificadorRTS", _identificadorRTS),
                new XElement("tarjetaClienteRecibo", "************0000"),
                new XElement("fechaOperacion", DateTime.Now.ToString("dd/MM/yyyy HH:mm")),
                new XElement("conttrans", ++conttrans)).ToString();
        }

        /// <summary>
        /// Deja la respuesta en el búfer del llamador; si no cabe, el código de error _sin_sitio.
        /// </summary>
        static int Responder(string _respuesta, StringBuilder _xml, int _capacidad, int _sin_sitio)
        {
            if (_respuesta.Length > _capacidad) return _sin_sitio;
            _xml.Clear().Append(_respuesta);
            return 0;
        }
    }
}
