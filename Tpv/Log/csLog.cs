using System;
using System.Drawing.Imaging;
using System.IO;

namespace Log
{
    public interface ILog
    {
    }

    /// <summary>
    /// Log del TPV: añade cada entrada a Log\tpv.log junto al programa; la captura de pantalla, si la hay, queda al lado en PNG.
    /// </summary>
    public class csLog : ILog
    {
        // los nombres con los que lo llaman sus llamadas: Error y Exception son ERROR
        public enum LogTypus
        {
            /// <summary>
            /// Error and Exception have the same value as ERROR. Anything other than WARNING is
            /// written as ERROR.
            /// </summary>
            ERROR,
            WARNING,
            Error = ERROR,
            Exception = ERROR
        }

        // también escribe en el log el hilo de Logic_Remote_operations
        static readonly object escribiendo = new object();

        public bool WriteLog(LogTypus _logTypus, Exception _ex, System.Drawing.Bitmap _captura)
        {
            string carpeta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            Directory.CreateDirectory(carpeta);
            // The exception text includes the stack trace. A null _ex writes nothing after the
            // colon.
            string linea = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (_logTypus == LogTypus.WARNING ? "WARNING" : "ERROR") + ": " + _ex;
            if (_captura != null)
            {
                // Named to the millisecond. Two captures in the same millisecond overwrite each
                // other. Saving the capture happens outside the lock.
                string captura = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png";
                _captura.Save(Path.Combine(carpeta, captura), ImageFormat.Png);
                linea += Environment.NewLine + "Captura: " + captura;
            }
            lock (escribiendo)
                File.AppendAllText(Path.Combine(carpeta, "tpv.log"), linea + Environment.NewLine);
            return true;
        }
    }
}
