using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Kernel
{
    public static class Logic_Utils
    {
        /// <summary>
        /// md5 de la contraseña en hexadecimal (minúsculas), como se guarda en usuario.password.
        /// </summary>
        public static string MD5EncodePassword(string _password)
        {
            // Each hash byte becomes two lowercase hex digits, so the result is always 32
            // characters. A null _password throws from GetBytes.
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(_password)))
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Captura de la pantalla principal.
        /// </summary>
        public static Bitmap SnapShot()
        {
            Rectangle pantalla = Screen.PrimaryScreen.Bounds;
            // The caller owns the returned bitmap and must dispose it. Only the primary screen is
            // captured.
            Bitmap captura = new Bitmap(pantalla.Width, pantalla.Height);
            using (Graphics g = Graphics.FromImage(captura))
                g.CopyFromScreen(pantalla.Location, Point.Empty, pantalla.Size);
            return captura;
        }
    }
}
