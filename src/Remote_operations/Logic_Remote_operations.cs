using Communications;
using Log;
using System;

namespace Remote_operations
{
    /// <summary>
    /// Envía al servidor las operaciones pendientes (tabla remote_operations); se arranca con remote_operations=true.
    /// Solo declarada: la llena la issue del enlace con el back-office.
    /// </summary>
    public class Logic_Remote_operations : IDisposable
    {
        public Logic_Remote_operations(CsCommunications _communications, csLog _log, string _idu)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
