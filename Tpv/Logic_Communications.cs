/*
 * Wraps the point-of-sale client's remote calls in one class. Most public methods resolve an
 * ICommunications instance through Ninject's Get on kernel.n_kernel, pass the base address from
 * the "url" app setting and the token held in kernel.Idu, and return what the service returns.
 * ValidateTPV obtains that token and stores it on the shared kernel, so it has to succeed before
 * the token-bearing calls can. Most getters catch a failure, ask CheckError whether it can be
 * recovered, and then repeat the same call exactly once. CheckError recovers either by calling
 * TPVRepo.ResetInstance or by logging in again with the configured credentials.
 */
using Communications;
using Database;
using Log;
using Model;
using Ninject;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;



namespace Kernel
{
    public class Logic_Communications
    {
        public enum Typus_Communication
        {
            Server = 1,
            BD = 2,
        }
        /// <summary>
        /// Shared kernel supplying n_kernel for resolving ICommunications, the Idu token read by
        /// the data calls, and Logic_Log for error logging.
        /// </summary>
        private CsKernel kernel;

        [Inject]
        ICommunications communications { get => k; set => k = value; }
        private ICommunications k;

        public Logic_Communications(CsKernel _kernel)
        {
            kernel = _kernel;
        }


        /// <summary>
        /// Returns true and stores the token in kernel.Idu only when the response and its Idu are
        /// non-null and the Idu is non-empty. A null response, an empty Idu or any exception gives
        /// false, and exceptions are logged instead of thrown. A missing "url" setting counts as an
        /// exception here, because ToString on null throws. CheckError passes this boolean straight
        /// back to its caller when it re-authenticates.
        /// </summary>
        public bool ValidateTPV(string _userTpv, string _passwordTpv)
        {
            try
            {
                CSIdu response = kernel.n_kernel.Get<ICommunications>().ValidateTPV(ConfigurationSettings.AppSettings["url"].ToString(), _userTpv, _passwordTpv);
                if (response != null && response.Idu != null && response.Idu != "")
                {
                    kernel.Idu = response.Idu;
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                kernel.Logic_Log.WriteLog(csLog.LogTypus.ERROR, ex);
                return false;
            }
        }
        /// <summary>
        /// Unlike most getters, a failure here is rethrown without consulting CheckError, so the
        /// token is not renewed and the call is not repeated.
        /// </summary>
        public List<CsUsuario> GetUsuarios()
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetUsers(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Recover-and-retry pattern: when CheckError answers true, the call is made once more, and
        /// kernel.Idu is read again so a token refreshed inside CheckError is used. A second
        /// failure propagates. Example: a message containing "idu_error" makes CheckError log in
        /// again, the new Idu is stored, and the repeated GetCampanyas call sends it.
        /// </summary>
        public List<CsCampanya> GetCampanyas()
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetCampanyas(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu);
            }
            catch (Exception ex)
            {
                if (CheckError(ex))
                    return kernel.n_kernel.Get<ICommunications>().GetCampanyas(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu);
                else
                    throw ex;
            }
        }
        /// <summary>
        /// Same single retry as GetCampanyas, with the refreshed kernel.Idu on the second attempt.
        /// </summary>
        public List<CsTemporada> GetTemporadas()
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetTemporadas(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu);
            }
            catch (Exception ex)
            {
                if (CheckError(ex))
                    return kernel.n_kernel.Get<ICommunications>().GetTemporadas(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu);
                else
                    throw ex;
            }
        }
        /// <summary>
        /// The campaign and season ids are passed unchanged on both the first call and the retry.
        /// </summary>
        public List<CsMarca> GetMarcas(string _campanya_id, string _temporada_id)
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetMarcas(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu, _campanya_id, _temporada_id);
            }
            catch (Exception ex)
            {
                if (CheckError(ex))
                    return kernel.n_kernel.Get<ICommunications>().GetMarcas(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu, _campanya_id, _temporada_id);
                else
                    throw ex;
            }
        }
        public List<CsAtributo> GetAtributos(string _atributo1, string _campanya_id, string _marca, string _temporada_id)
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetAtributos(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu, _atributo1, _campanya_id, _marca, _temporada_id);
            }
            catch (Exception ex)
            {
                if (CheckError(ex))
                    return kernel.n_kernel.Get<ICommunications>().GetAtributos(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu, _atributo1, _campanya_id, _marca, _temporada_id);
                else
                    throw ex;
            }
        }
        /// <summary>
        /// Every filter and paging argument is forwarded unchanged, both on the first call and on
        /// the one retry allowed by CheckError.
        /// </summary>
        public List<CsProductoServer> GetProducto(string _sku, string _campanya_id, string _marca, string _atributo_1,
            string _atributo_2, string _nombre, string _temporada_id, string _ref_garleto, int _limit, int _page, bool _free, string _inventario_almacen_id)
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetProducto(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu, _sku, _campanya_id,
                   _marca, _atributo_1, _atributo_2, _nombre, _temporada_id, _ref_garleto, _limit, _page, _free, _inventario_almacen_id);
            }
            catch (Exception ex)
            {
                if (CheckError(ex))
                    return kernel.n_kernel.Get<ICommunications>().GetProducto(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu, _sku, _campanya_id, _marca,
                        _atributo_1, _atributo_2, _nombre, _temporada_id, _ref_garleto, _limit, _page, _free, _inventario_almacen_id);
                else
                    throw ex;
            }

        }

        /// <summary>
        /// The card, phone, email and store arguments go to the service as given; the single retry
        /// repeats them with the current kernel.Idu.
        /// </summary>
        public List<CsTarjetaVIP> GetTarjetaVIP(string _tarjetaVIP, string _telefono, string _email, string _inventario_almacen_id)
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetTarjetaVIP(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu, _tarjetaVIP, _telefono, _email, _inventario_almacen_id);
            }
            catch (Exception ex)
            {
                if (CheckError(ex))
                    return kernel.n_kernel.Get<ICommunications>().GetTarjetaVIP(ConfigurationSettings.AppSettings["url"].ToString(), kernel.Idu, _tarjetaVIP, _telefono, _email, _inventario_almacen_id);
                else
                    throw ex;
            }
        }
        /// <summary>
        /// Both the call and its retry use the caller's _url and _idu, not the "url" setting or
        /// kernel.Idu. A token refreshed by CheckError therefore does not reach the retried
        /// request.
        /// </summary>
        public string GetTpvVersion(string _url, string _idu)
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetTpvVersion(_url, _idu);
            }
            catch (Exception ex)
            {
                if (CheckError(ex))
                    return kernel.n_kernel.Get<ICommunications>().GetTpvVersion(_url, _idu);
                else
                    throw ex;

            }
        }

        /// <summary>
        /// Returns null instead of throwing on any failure and makes no retry, so callers must
        /// treat null as "no image".
        /// </summary>
        public System.Drawing.Bitmap GetImageFromUrl(string _url)
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().GetImageFromURL(_url);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Sends the serialized operation to the configured url without an Idu argument. Failures
        /// are rethrown with no retry, so the caller decides what to do with an operation that was
        /// not delivered.
        /// </summary>
        public bool SendOperacionToServer(string _JSON_operacion_en_curso)
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().SendOperacionToServer(ConfigurationSettings.AppSettings["url"].ToString(), _JSON_operacion_en_curso);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Posts _post to the given url, with the same single CheckError-driven retry using
        /// identical arguments.
        /// </summary>
        public string ProcessUrl_Post(string _url, string _post)
        {
            try
            {
                return kernel.n_kernel.Get<ICommunications>().ProcessUrl_Post(_url, _post);
            }
            catch (Exception ex)
            {
                if (CheckError(ex))
                    return kernel.n_kernel.Get<ICommunications>().ProcessUrl_Post(_url, _post);
                else
                    throw ex;
            }
        }
        public static bool CheckStatus()
        {

            try
            {

                Ping myPing = new Ping();
                PingOptions pingOptions = new PingOptions();

                pingOptions.DontFragment = true;
                string data = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                byte[] buffer = Encoding.ASCII.GetBytes(data);
                int timeout = 120;
                PingReply reply = myPing.Send(new Uri(ConfigurationSettings.AppSettings["url"].ToString()).Host, timeout, buffer, pingOptions);
                myPing.Dispose();
                if (reply.Status == IPStatus.Success)
                {
                    MessageBox.Show("Ping realizado correctamente", "Información Server");
                }
                else
                    MessageBox.Show("Ping no obtiene respuesta", "Información Server");

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Decides whether a failed call may be repeated by searching the exception message for
        /// fixed text, with case-sensitive substring matching. "Connection must be valid and open"
        /// resets the TPVRepo instance and answers true. "idu_empty" or "idu_error" answers with
        /// the result of ValidateTPV using the "user" and "password" settings, which replaces
        /// kernel.Idu on success. Any other message answers false, and the caller rethrows its
        /// original exception.
        /// </summary>
        private bool CheckError(Exception ex)
        {
            try
            {
                if (ex.Message.Contains("Connection must be valid and open"))
                {
                    TPVRepo.ResetInstance();
                    return true;
                }
                else if (ex.Message.Contains("idu_empty") || ex.Message.Contains("idu_error"))
                {
                    // If either setting is missing, ToString throws here, and that exception
                    // leaves the caller's catch block in place of the original one.
                    return ValidateTPV(ConfigurationSettings.AppSettings["user"].ToString(), ConfigurationSettings.AppSettings["password"].ToString());
                }
                else
                    return false;

            }
            catch (Exception _ex)
            {
                throw _ex;
            }
        }


    }
}
