/*
 * Drives a customer display attached to a serial port. The constructor opens the port named by the
 * "puerto_visor" setting, and the instance methods write raw bytes or text only while that port is
 * open. Failures in the writing methods are swallowed, so a missing or disconnected display turns
 * them into silent no-ops. CheckStatus reports this instance's open port, while the static
 * CheckSerialPort searches the machine's serial devices through WMI and reports the result in a
 * message box. Dispose closes and releases the port.
 */
using Log;
using System;
using System.IO.Ports;
using System.Management;
using System.Windows.Forms;

namespace Kernel
{
    public class Logic_Visor : IDisposable
    {
        private SerialPort serialPort;

        private CsKernel kernel;
        /// <summary>
        /// An open failure, including a missing setting, is only logged. The object is still
        /// created with an unopened port, which the IsOpen checks in the other methods handle.
        /// </summary>
        public Logic_Visor(CsKernel _kernel)
        {
            try
            {
                this.kernel = _kernel;

                this.serialPort = new SerialPort();
                this.serialPort.PortName = System.Configuration.ConfigurationSettings.AppSettings["puerto_visor"].ToString();
                this.serialPort.Open();
            }
            catch (Exception ex)
            {
                kernel.Logic_Log.WriteLog(csLog.LogTypus.ERROR, new Exception("No se ha podido conectar con el visor", ex));
            }
        }
        /// <summary>
        /// Returns true only when "pc_tactil" exists, converts to true, and the port is open.
        /// Example: "True" with an open port gives true, while "false" gives false without checking
        /// the port. Text that Convert.ToBoolean cannot parse throws and is caught as false.
        /// </summary>
        public bool CheckStatus()
        {
            try
            {
                bool _checkedOK = false;
                if (System.Configuration.ConfigurationSettings.AppSettings["pc_tactil"] != null && Convert.ToBoolean(System.Configuration.ConfigurationSettings.AppSettings["pc_tactil"].ToString()))
                {
                    if (serialPort != null) _checkedOK = serialPort.IsOpen;
                    else _checkedOK = false;

                }
                return _checkedOK;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Sends a two-byte command followed by the single byte written by Cursor; nothing is sent
        /// while the port is closed.
        /// </summary>
        public void Clear()
        {
            try
            {
                if (serialPort.IsOpen)
                {
                    byte[] array = { 0x1B, 0x49 };

                    serialPort.Write(array, 0, array.Length);

                    Cursor(false);
                }
            }
            catch { }

        }
        private void Carriage_Return()
        {
            try
            {
                if (serialPort.IsOpen)
                {
                    byte[] array = { 0x0D };
                    serialPort.Write(array, 0, array.Length);
                }
            }
            catch { }

        }
        private void Cursor(bool _enabled)
        {
            try
            {
                if (serialPort.IsOpen)
                {
                    byte[] array = { 0x16 };
                    serialPort.Write(array, 0, array.Length);
                }
            }
            catch { }

        }
        /// <summary>
        /// SerialPort.WriteLine appends the port's NewLine string to the text, and Carriage_Return
        /// then sends one more byte after it.
        /// </summary>
        public void WriteLine(string _texto)
        {
            try
            {
                if (serialPort.IsOpen)
                {
                    serialPort.WriteLine(_texto);
                    this.Carriage_Return();
                }
            }
            catch {
            }
        }
        /// <summary>
        /// Queries WMI for Win32_SerialPort devices and stops at the first one whose Name contains
        /// the expected display model string. It then shows the "Empresa" and "Terminal_Tpv"
        /// settings together with the COM port. The port number is the text after "COM" with ")"
        /// removed: "Display (COM3)" splits into "Display (" and "3)", which gives COM3. If no
        /// device matches, it prompts to connect the display and returns false; any exception also
        /// returns false, without a message.
        /// </summary>
        public static bool CheckSerialPort()
        {
            try
            {

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_SerialPort");
                String[] split;
                using (searcher)
                using (ManagementObjectCollection puertos = searcher.Get())
                foreach (ManagementObject queryObj in puertos)
                {
                    if (queryObj["Name"] != null && queryObj["Name"].ToString().Contains("Posiflex PD2800"))
                    {
                        split = queryObj["Name"].ToString().Split(new string[] { "COM" }, StringSplitOptions.None);
                        MessageBox.Show(
                            "Compañia: " + System.Configuration.ConfigurationSettings.AppSettings["Empresa"].ToString() + Environment.NewLine +
                            "Terminal: " + System.Configuration.ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString() + Environment.NewLine +
                            "Puerto : COM" + split[1].Replace(")", "") + Environment.NewLine
                            , "Información Visor");

                        return true;
                    }
                }
                MessageBox.Show("Compruebe que el visor esté conectado al TPV.", "Información Visor");
                return false;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Closes the port only if it is open, then disposes it. Errors are ignored, so disposal
        /// also works after a failed open in the constructor.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (serialPort != null)
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }
                    serialPort.Dispose();
                }
            }
            catch { }
        }
    }

}
