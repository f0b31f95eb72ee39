/*
 * Writes a log entry through the shared ILog singleton, adding to the message a JSON dump of all
 * operations in progress.
 */
using Log;
using Ninject;
using System;
using Newtonsoft.Json;

namespace Kernel
{
    public class Logic_Log
    {
        CsKernel kernel;

        [Inject]
        private Log.ILog Log { get; set; }

        public Logic_Log(CsKernel _kernel)
        {
            this.kernel = _kernel;
        }

        public bool WriteLog(csLog.LogTypus _logTypus, Exception _ex, System.Drawing.Bitmap _captura = null)
        {
            try
            {                
                // The original exception becomes the inner exception, so its stack trace is kept.
                Exception ex = new Exception(_ex.Message + Environment.NewLine + "Operaciones en curso: " + JsonConvert.SerializeObject(kernel.Operaciones_en_curso, Newtonsoft.Json.Formatting.Indented), _ex);
                return ((csLog)kernel.n_kernel.Get<ILog>()).WriteLog(_logTypus, ex, _captura);
            }
            catch
            {
                return false;
            }
        }
    }
}
