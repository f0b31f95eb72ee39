using Communications;
using Log;
using System;

namespace Aviso_Server
{
    /// <summary>
    /// Avisos del servidor al terminal; se arranca con aviso_server=true.
    /// Solo declarada: la llena la issue del enlace con el back-office.
    /// </summary>
    public class Logic_Aviso_Server : IDisposable
    {
        public Logic_Aviso_Server(CsCommunications _communications, csLog _log, string _idu)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
