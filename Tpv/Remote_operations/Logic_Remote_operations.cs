using Communications;
using Log;
using Model;
using System;
using System.Threading;

namespace Remote_operations
{
    /// <summary>
    /// Mientras vive, envía al servidor las operaciones pendientes de la tabla remote_operations (done = false): cada una a su Url
    /// con su Post. La que el servidor toma queda hecha (done); la que no, suma un intento (retries) y su error va al log.
    /// Da una vuelta al crearse y otra cada minuto. Se arranca con remote_operations=true; _idu es la sesión con la que entró
    /// el terminal, que el cliente lleva en cada envío.
    /// </summary>
    public class Logic_Remote_operations : IDisposable
    {
        const int INTERVALO = 60000;

        readonly CsCommunications communications;
        readonly csLog log;
        readonly Timer timer;
        readonly object enviando = new object();
        bool parado;

        public Logic_Remote_operations(CsCommunications _communications, csLog _log, string _idu)
        {
            communications = _communications;
            log = _log;
            // A due time of 0 starts the first round at once on a thread-pool thread, then every
            // INTERVALO ms (60000, one minute).
            timer = new Timer(EnviarPendientes, null, 0, INTERVALO);
        }

        void EnviarPendientes(object _estado)
        {
            // If a round is still running when the next tick fires, that tick returns at once, so
            // two rounds never post the same pending operation side by side.
            if (!Monitor.TryEnter(enviando))
                return;
            try
            {
                // A tick already queued before Dispose can still run afterwards; parado keeps it
                // from sending anything.
                if (parado)
                    return;
                foreach (CsRemote_operations operacion in CsRemote_operations.GetObjectBy("done", false))
                {
                    try
                    {
                        communications.ProcessUrl_Post(operacion.Url, operacion.Post);
                        operacion.Done = true;
                    }
                    catch (Exception ex)
                    {
                        operacion.Retries++;
                        log.WriteLog(csLog.LogTypus.WARNING, new Exception("remote_operations " + operacion.Id + " (" + operacion.Url + "), intento " + operacion.Retries + ": " + ex.Message, ex), null);
                    }
                    // Saved either way, so Done or the new Retries count is stored. A Save that
                    // throws ends the round, and the remaining operations wait for the next tick.
                    operacion.Save();
                }
            }
            catch (Exception ex)
            {
                log.WriteLog(csLog.LogTypus.ERROR, ex, null);
            }
            finally
            {
                Monitor.Exit(enviando);
            }
        }

        /// <summary>
        /// Para los envíos; espera a que acabe la vuelta en curso.
        /// </summary>
        public void Dispose()
        {
            lock (enviando)
            {
                parado = true;
                timer.Dispose();
            }
        }
    }
}
