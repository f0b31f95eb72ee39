// Stand-in for ClienteTpvpcLatente.dll, the Redsys "TPV-PC Latente" client library that drives the card terminal
// (proprietary, Windows only, not to be had here). Declarations only, as Logic_Datafono calls them; the card-terminal
// issue gives them their working stand-in.
using System;
using System.Text;

namespace ClienteTpvpcLatente
{
    public class ClsTpvpcLatente
    {
        public string Modo { get; set; }

        public static int fnDllIniTpvpcLatente(string _comercio, string _terminal, string _claveFirma, string _a, string _b)
        {
            throw new NotImplementedException();
        }

        public static int fnDllOperPinPad(string _importe, string _factura, string _tipo, StringBuilder _xml, int _capacidad)
        {
            throw new NotImplementedException();
        }

        public static int fnDllOperComContable(string _pedido, string _identificadorRTS, string _importe, string _factura, string _tipo, StringBuilder _xml, int _capacidad)
        {
            throw new NotImplementedException();
        }

        public static int fnDllOperConsulta(string _a, string _b, string _factura, string _c, string _d, string _tipo, string _resultado, string _e, StringBuilder _xml, int _capacidad)
        {
            throw new NotImplementedException();
        }
    }
}
