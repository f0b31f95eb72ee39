using Communications;
using Log;
using Newtonsoft.Json;
using System;
using System.Configuration;

namespace Aviso_Server
{
    /// <summary>
    /// Avisa al servidor (url + "tpv/aviso") de que este terminal (Terminal_Tpv) está en marcha al crearse ("up") y de que para
    /// al cerrarse ("down"); si el aviso falla, va al log. Se arranca con aviso_server=true; _idu es la sesión con la que entró
    /// el terminal, que el cliente lleva en cada envío.
    /// </summary>
    public class Logic_Aviso_Server : IDisposable
    {
        readonly CsCommunications communications;
        readonly csLog log;

        /// <summary>
        /// Sends "up" as soon as the object is built, so building it does a network call. A failure
        /// is logged, not thrown.
        /// </summary>
        public Logic_Aviso_Server(CsCommunications _communications, csLog _log, string _idu)
        {
            communications = _communications;
            log = _log;
            Avisar("up");
        }

        void Avisar(string _estado)
        {
            try
            {
                // A missing "url" or "Terminal_Tpv" setting, or a non-numeric terminal, throws
                // here and ends up in the catch below.
                communications.ProcessUrl_Post(ConfigurationSettings.AppSettings["url"].ToString() + "tpv/aviso",
                    JsonConvert.SerializeObject(new { Terminal = Convert.ToInt32(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString()), Estado = _estado }));
            }
            catch (Exception ex)
            {
                log.WriteLog(csLog.LogTypus.WARNING, ex, null);
            }
        }

        public void Dispose()
        {
            // Each call sends another "down".
            Avisar("down");
        }
    }
}
