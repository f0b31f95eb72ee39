/*
 * Drives a card pin pad through the static ClsTpvpcLatente library. The constructor initialises
 * the library from application settings, RealizarOperacionPinPad charges or refunds an amount and
 * records the result on the current operation, and CheckSerialPort looks for a connected pad
 * through WMI. For a payment or refund, the code calls the library, turns its numeric return code
 * into a message through one of the GetError_* tables, and on a -2 return asks CheckErrorTimeout
 * whether the operation went through anyway. When the call succeeds, the XML written into a
 * StringBuilder buffer is parsed and CheckAutorizada decides whether the bank authorised it. The
 * transaction created on the current operation is then either filled in and saved, with receipts
 * printed, or deleted.
 */
using System;
using System.Management;
using System.Windows.Forms;
using System.Xml;

namespace Kernel
{
    /// <summary>
    /// Construct one instance per kernel before any operation, because the constructor is where the
    /// library gets initialised and the connection flag is set. Every library call after that uses
    /// static methods, so the instance only carries the kernel for logging and printing, plus the
    /// flag.
    /// </summary>
    public class Logic_Datafono
    {
        #region Declaraciones

        /// <summary>
        /// Supplies Logic_Log for error and warning entries and Logic_Print for receipts. It is set
        /// in the constructor and never replaced.
        /// </summary>
        private CsKernel       kernel;   //Para poder utilizar las funciones del kernel
        /// <summary>
        /// Only used to set Modo in the constructor. The initialisation and all operation calls go
        /// through static methods of the same class.
        /// </summary>
        private ClienteTpvpcLatente.ClsTpvpcLatente tpv;

        /// <summary>
        /// Starts true and only ever changes to false: when pc_tactil is off, when initialisation
        /// returns a code that GetError_IniTpvpcLatente maps to a message, or when the constructor
        /// throws. CheckStatus reports it; RealizarOperacionPinPad does not read it.
        /// </summary>
        private bool conectado = true;

        #endregion

        #region Constructor de clase

        /// <summary>
        /// Constructor de clase
        /// </summary>
        /// <param name="_kernel">Para poder utilizar las funciones del kernel</param>
        public Logic_Datafono(CsKernel _kernel)
        {
            // Any exception here, such as a missing setting whose ToString fails or a pc_tactil
            // value Convert.ToBoolean cannot parse, clears conectado and is rethrown to the
            // caller.
            try
            {
                this.kernel = _kernel;
                this.tpv = new ClienteTpvpcLatente.ClsTpvpcLatente();

                // The pad is only initialised when the pc_tactil key exists and parses as true. An
                // absent key goes to the else branch and leaves the instance disconnected without
                // touching the library.
                if (System.Configuration.ConfigurationSettings.AppSettings["pc_tactil"] != null && System.Convert.ToBoolean(System.Configuration.ConfigurationSettings.AppSettings["pc_tactil"].ToString()))
                {
                    // Mode is set on the library object before the static initialisation call
                    // below.
                    tpv.Modo = "0";
                    // Initialisation takes the merchant code, the pin pad terminal and the signing
                    // key from the settings, with the two trailing arguments passed empty. The
                    // return code is an int where 0 means success.
                    int error = ClienteTpvpcLatente.ClsTpvpcLatente.fnDllIniTpvpcLatente(
                        System.Configuration.ConfigurationSettings.AppSettings["Comercio"].ToString(),
                        System.Configuration.ConfigurationSettings.AppSettings["Terminal_Pinpad"].ToString(),
                        System.Configuration.ConfigurationSettings.AppSettings["ClaveFirma"].ToString(), "", "");

                    // GetError_IniTpvpcLatente returns null for 0 and also for any code it does
                    // not list, so an unlisted code counts as connected here. -40, which only
                    // reports a newer library, does count as a failure.
                    string strError = this.GetError_IniTpvpcLatente(error);
                    if (strError != null)
                    {
                        this.conectado = false;
                        // The log names Terminal_Tpv, the till's own terminal setting, rather than
                        // the pin pad terminal passed to initialisation, and includes the raw code
                        // with its message.
                        this.kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.ERROR, new Exception("Error conectando con el Pinpad (terminal " + System.Configuration.ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString() + "): Error " + error + ": " + strError), Kernel.Logic_Utils.SnapShot());
                    }
                }
                else
                    this.conectado = false;
            }
            catch (Exception ex)
            {
                this.conectado = false;
                throw ex;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Obtiene el estado de la conexión
        /// </summary>
        /// <returns>true/false</returns>
        public bool CheckStatus()
        {
            try
            {
                // Plain read of the flag set in the constructor. Nothing in this class retries the
                // connection, so the value stays as initialisation left it.
                return this.conectado;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps an initialisation return code to a message, where null means no error. There is no
        /// default case and the variable starts null, so 0 and every code not listed (for example
        /// -15, -17 or any positive value) return null, which the constructor treats as success.
        /// </summary>
        public string GetError_IniTpvpcLatente(int _error)
        {
            try
            {
                string data_error = null;

                switch (_error)
                {
                    case 0:
                        data_error = null;
                        break;
                    case -1:
                        data_error = "error Interno del Sistema. Será necesario reiniciar la carga de la librería dinámica. Si el problema persiste, notificar problema a entidad.";
                        break;
                    case -2:
                        data_error = "error al cargar el XML con los datos de configuración";
                        break;
                    case -3:
                        data_error = "No se ha especificado ningún valor en el elemento datosConf/datosComercio/comercio.";
                        break;
                    case -4:
                        data_error = "No se ha especificado ningún valor en el elemento datosConf/datosComercio/terminal";
                        break;
                    case -5:
                        data_error = "No se ha especificado ningún valor en el elemento datosConf/datosComercio/clave";
                        break;
                    case -6:
                        data_error = "No se ha especificado ningún valor en el elemento datosConf/accesoUsuario/usuario";
                        break;
                    case -7:
                        data_error = "No se ha especificado ningún valor en el elemento datosConf/accesoUsuario/clave";
                        break;
                    case -8:
                        data_error = "No se ha especificado ningún valor en el elemento datosConf/modo";
                        break;
                    case -9:
                        data_error = "No se ha especificado ni acceso con datos de comercio ni usuario. Es obligatorio especificar uno de los dos accesos.";
                        break;
                    case -10:
                        data_error = "No se ha especificado ningún valor en el elemento datosConf/confDispositivo/puerto. Si no se quiere usar un pinpad, no es necesario incluir el elemento confDispositivo. Si se incluye se deben configurar todos los elementos.";
                        break;
                    case -11:
                        data_error = "No se ha especificado ningún valor en el elemento datosConf/confDispositivo/version.";
                        break;
                    case -12:
                        data_error = "error Interno del sistema.";
                        break;
                    case -13:
                        data_error = "error al realizar el descubrimiento del PinPad. Se superó el TimeOut máximo de espera.";
                        break;
                    case -14:
                        data_error = "No se pudo iniciar la interfaz gráfica del TPV-PC Latente.";
                        break;
                    case -16:
                        data_error = "Problema en la comunicación con el Servicio Web del TPV-PC. Revisar conexión a Internet, e intentar una nueva inicialización cuando el servicio esté restablecido.";
                        break;
                    case -18:
                        data_error = "Se envía correctamente la petición al TPV-PC, pero alguno de los datos establecidos no es correcto. Revise código de comercio, terminal y la clave de firma.";
                        break;
                    case -19:
                        data_error = "El Pinpad no está configurado correctamente, es necesario contactar con la entidad.";
                        break;
                    case -20:
                        data_error = "El Puerto de comunicación especificado no es correcto.";
                        break;
                    case -21:
                        data_error = "Se ha especificado una versión que es incompatible con el PinPad instalado. Consultar con la entidad el valor correcto.";
                        break;
                    // -40 gets a message, so the constructor treats a newer library version as a
                    // failed connection.
                    case -40:
                        data_error = "Hay una nueva versión de la libreria disponible.";
                        break;
                }

                return data_error;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Maps a fnDllOperPinPad return code to a message. Only 0 returns null; every other code
        /// returns a non-null text, with unlisted codes falling to "Error no definido.".
        /// RealizarOperacionPinPad reads any non-null result as a failed charge and then tries
        /// CheckErrorTimeout.
        /// </summary>
        public string GetError_OperPinPad(int _error)
        {
            try
            {
                string data_error = "Error no definido.";

                switch (_error)
                {
                    case 0:
                        data_error = null;
                        break;
                    case -1:
                        data_error = "No se han establecido correctamente los datos de configuración. Es necesario volver a llamar a la función fnDllIniTpvpcLatente. Si el problema persiste contactar con la entidad.";
                        break;
                    // -2 is the timeout code that CheckErrorTimeout looks for before the operation
                    // is treated as failed.
                    case -2:
                        data_error = "Se ha sobrepasado el TimeOut especificado por la aplicación.";
                        break;
                    case -3:
                        data_error = "Error del Sistema. Es necesario reiniciar aplicación.";
                        break;
                    case -4:
                        data_error = "Los datos de entrada no tienen un formato correcto. Revisar lista de parámetros.";
                        break;
                    case -17:
                        data_error = "El Tamaño del buffer de respuesta no es suficiente. Se recomienda utilizar el valor indicado en la documentación.";
                        break;
                    case -13:
                        // The format described here is the one RealizarOperacionPinPad builds in
                        // importe_str: two decimals, a dot separator and no sign.
                        data_error = "El formato de algún parámetro es incorrecto. Revise que el parámetro cImporte tiene formato #000.00. Ejemplo: 3000 euros cImporte = 3000.00";
                        break;
                    default:
                        data_error = "Error no definido.";
                        break;
                }

                return data_error;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Maps a fnDllOperComContable (refund) return code to a message, with the same rule that
        /// only 0 gives null. Here -2 is described as an internal error, but CheckErrorTimeout
        /// checks for the bare value -2, so a -2 from a refund also triggers the consulta query.
        /// </summary>
        public string GetError_OperComContable(int _error)
        {
            try
            {
                string data_error = "Error no definido.";

                switch (_error)
                {
                    case 0:
                        data_error = null;
                        break;
                    case -1:
                        data_error = "No se han establecido correctamente los datos de configuración. Es necesario volver a llamar a la función fnDllIniTpvpcLatente. Si el problema persiste contactar con la entidad.";
                        break;
                    case -2:
                        data_error = "Se produjo un error interno del sistema al realizar la operación. Si el problema persiste contacte con su entidad.";
                        break;
                    case -3:
                        data_error = "Error en los parámetros de entrada. Si el problema persiste contactar con la entidad.";
                        break;
                    default:
                        data_error = "Error no definido.";
                        break;
                }

                return data_error;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Turns the codigoRespuesta number of a denied response into text for the message box. It
        /// never returns null, because any code not listed keeps the "Error no definido." starting
        /// value. Several codes share the same wording, such as 107 and 167, or 202, 208 and 209.
        /// </summary>
        public string GetError_OperacionDenegada(int _error)
        {
            try
            {
                string data_error = "Error no definido.";

                switch (_error)
                {
                    case 101:
                        data_error = "La tarjeta está caducada";
                        break;
                    case 102:
                        data_error = "Tarjeta bloqueada por el banco emisor";
                        break;
                    case 104:
                        data_error = "Operación no permitida para esa tarjeta o terminal";
                        break;
                    case 106:
                        data_error = "Intentos de PIN excedidos";
                        break;
                    case 107:
                        data_error = "Por favor, contacte con el banco emisor de la tarjeta";
                        break;
                    case 109:
                        data_error = "Identificación inválida de terminal o establecimiento";
                        break;
                    case 110:
                        data_error = "Importe inválido";
                        break;
                    case 112:
                        data_error = "Se requiere PIN obligatorio";
                        break;
                    case 114:
                        data_error = "Tarjeta no soporta el tipo de operación solicitado";
                        break;
                    case 116:
                        data_error = "Disponible insuficiente";
                        break;
                    case 117:
                        data_error = "PIN incorrecto";
                        break;
                    case 118:
                        data_error = "Tarjeta no registrada";
                        break;
                    case 119:
                        data_error = "Desconocido";
                        break;
                    case 120:
                        data_error = "Operaciones denegadas por SIS";
                        break;
                    case 121:
                        data_error = "Excede límite de importe en anticipos de efectivo";
                        break;
                    case 122:
                        data_error = "Denegación por controles sobre el VCA";
                        break;
                    case 123:
                        data_error = "CAUV erróneo";
                        break;
                    case 124:
                        data_error = "Titular necesita cambio de PIN previo a operar";
                        break;
                    case 125:
                        data_error = "Tarjeta no efectiva";
                        break;
                    case 126:
                        data_error = "Bloque de PIN inválido";
                        break;
                    case 129:
                        data_error = "Tarjeta no operativa (error en CVC2)";
                        break;
                    case 130:
                        data_error = "Moneda no soportada por el emisor";
                        break;
                    case 160:
                        data_error = "El terminal indica que la operación de consumo CEPS no ha finalizado correctamente";
                        break;
                    case 161:
                        data_error = "Marca no admitida por el emisor";
                        break;
                    case 167:
                        data_error = "Por favor, contacte con el banco emisor de la tarjeta";
                        break;//Llamar al Banco Emisor
                    case 180:
                        data_error = "Tarjeta no soportada por el sistema";
                        break;
                    case 181:
                        data_error = "Tarjeta con restricciones débito";
                        break;
                    case 182:
                        data_error = "Tarjeta con restricciones crédito";
                        break;
                    case 183:
                        data_error = "Tarjeta con restricciones débito (cuenta de crédito)";
                        break;
                    case 184:
                        data_error = "Error en autenticación";
                        break;
                    case 185:
                        data_error = "Control dispositivos no adaptados EMV";
                        break;
                    case 187:
                        data_error = "Error en criptografía EMV";
                        break;
                    case 190:
                        data_error = "Denegada por el banco emisor de la tarjeta, por diversos motivos";
                        break;
                    case 191:
                        data_error = "Fecha de caducidad errónea";
                        break;
                    case 192:
                        data_error = "Datos de case no encontrados";
                        break;
                    case 193:
                        data_error = "Importe excedido";
                        break;
                    case 194:
                        data_error = "Rechazo por el operador telefónico";
                        break;
                    case 195:
                        data_error = "Control Fallback";
                        break;
                    case 198:
                        data_error = "Denegación DCC para envío de contravalores";
                        break;
                    case 201:
                        data_error = "Tarjeta caducada. Orden de retirar la tarjeta.";
                        break; //Llamar al Banco Emisor
                    case 202:
                        data_error = "Tarjeta bloqueada por el banco emisor. Orden de retirar la tarjeta";
                        break; //Llamar al Banco Emisor
                    case 204:
                        data_error = "Operación no permitida para esa tarjeta o terminal";
                        break;
                    case 206:
                        data_error = "Intentos de PIN excedidos. Retener tarjeta";
                        break;//Llamar al Banco Emisor
                    case 207:
                        data_error = "Tarjeta en condiciones especiales. Retener tarjeta";
                        break;//Llamar al Banco Emisor
                    case 208:
                        data_error = "Tarjeta bloqueada por el banco emisor. Orden de retirar la tarjeta";
                        break;
                    case 209:
                        data_error = "Tarjeta bloqueada por el banco emisor. Orden de retirar la tarjeta";
                        break;
                    case 210:
                        data_error = "Retención por controles sobre el VCA";
                        break;
                    case 280:
                        data_error = "CVV1/CVC1 o CVV2/CVC2 erróneo. Retener tarjeta";
                        break;
                    case 290:
                        data_error = "Denegada por diversos motivos. Orden de retirar la tarjeta";
                        break;
                    case 9112:
                        data_error = "Número de tarjeta inexistente";
                        break;

                    // Unlisted codes leave the initial "Error no definido." in place.
                    default: break;
                }

                return data_error;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Charges (Pago) or refunds (Devolucion) _importe on the pin pad for the operation in
        /// progress and returns true when the bank authorised it. Success is recorded as a card
        /// transaction on _operacion_en_curso. On failure the transaction created here is removed,
        /// except when an exception happens after the authorised response has been stored. A zero
        /// amount returns true without calling the device.
        /// </summary>
        public bool RealizarOperacionPinPad(TipoOperacionPinPad _tipo_operacion_pinpad, decimal _importe, Logic_Operacion_en_curso _operacion_en_curso)
        {
            // The wait cursor is restored in the finally block, including on the early return for
            // a zero amount.
            Cursor.Current = Cursors.WaitCursor;
            // One 10 240-character buffer receives the XML response of whichever library call
            // runs, and its Capacity is passed as the size limit. CheckErrorTimeout clears and
            // refills this same buffer, so after a recovered timeout it holds the consulta
            // response instead.
            System.Text.StringBuilder buffer = new System.Text.StringBuilder(10 * 1024);

            // Stays null until a library call succeeds. The catch block checks it and its
            // Respuesta to decide whether to delete the transaction and what to return.
            Model.CsTransaccion transaccion = null;

            string ticket_num = "";
            string tipo_operacion = "";
            // -1 is only the starting value; whichever library call runs overwrites it.
            int res = -1;
            // Starts as an empty string, not null, so a tipo value that matches neither switch
            // case falls into the error branch below and returns false.
            string strError = "";


            // Built below as the absolute amount with two decimals and a dot. For example, -12.345
            // rounds away from zero to -12.35 and formats as -12.35 (or -12,35 under a comma
            // culture). The comma then becomes a dot and the minus sign is dropped, giving 12.35.
            // The sign never reaches the device; the operation type carries the direction.
            string importe_str = "";

            try
            {
                //No hacemos devoluciones de 0 €
                if (_importe == 0)
                    return true;

                //Order Id.- Pedido
                ticket_num = _operacion_en_curso.operacion.Ticket_num.ToString();

                //Importe. El formato "#000.00". Ejemplo: 3000 euros cImporte = 3000.00
                importe_str = Math.Round(_importe, 2, MidpointRounding.AwayFromZero).ToString("0.00").Replace(',','.').Replace("-", "");

                // Only Pago and Devolucion are handled. Each calls a different library function,
                // and both end with SetTransaccion when strError is null.
                switch (_tipo_operacion_pinpad)
                {
                    case TipoOperacionPinPad.Pago:
                        //Tipo de la Operacion.- Puede ser Pago o DEVOLUCION. 
                        tipo_operacion="PAGO";

                        // Blocks until the pad returns. The ticket number is sent as the order id,
                        // and the response XML is written into buffer.
                        res = ClienteTpvpcLatente.ClsTpvpcLatente.fnDllOperPinPad(importe_str, ticket_num, tipo_operacion, buffer, buffer.Capacity);
                        strError = GetError_OperPinPad(res);
                        if (strError != null)
                        {
                            // A non-null error may still be a timed-out charge that the bank
                            // accepted. If CheckErrorTimeout confirms authorisation, the error is
                            // cleared and processing continues with the consulta response now in
                            // buffer.
                            if (CheckErrorTimeout(res, ticket_num, tipo_operacion, buffer))
                                strError = null;
                        }

                        // The transaction is created before the response is inspected, so every
                        // later failure path has to delete it. The stored amount is rounded the
                        // same way as importe_str but keeps the sign of _importe.
                        if (strError == null)//Realiza operacion
                            transaccion = _operacion_en_curso.SetTransaccion((int)Logic_Operacion.Metodo_Pago.Tarjeta, Math.Round(_importe,2, MidpointRounding.AwayFromZero));
                        break;
                    // A refund needs the pedido and RTS identifier of an earlier card transaction
                    // on this operation, which is looked up by payment method and amount.
                    case TipoOperacionPinPad.Devolucion:
                        //Obtiene la transaccion de la operacion realizada con tarjeta
                        Model.CsTransaccion_has_operacion transaccion_has_operacion = _operacion_en_curso.GetTransaccionByMetodoPago(Logic_Operacion.Metodo_Pago.Tarjeta, Convert.ToDecimal(importe_str.Replace('.',',')));

                        // The lookup above converts importe_str back by swapping its dot for a
                        // comma, which Convert.ToDecimal reads as a decimal separator under a
                        // comma-decimal culture; 12.35 is looked up as 12,35, the positive amount.
                        // Null means no earlier card payment matched.
                        if (transaccion_has_operacion != null)
                        {
                            // These identify the original charge to the bank. They come from the
                            // response saved on that transaction when it was authorised.
                            string pedido = transaccion_has_operacion.Transaccion.Pedido;
                            string identificadorRTS = transaccion_has_operacion.Transaccion.IdentificadorRTS;

                            /////Tipo de la Operacion.- Puede ser Pago o DEVOLUCION. 
                            tipo_operacion = "DEVOLUCION";

                            // Refunds go through the accounting operation function with the
                            // original pedido and identificadorRTS, plus the new ticket number as
                            // the order id.
                            res = ClienteTpvpcLatente.ClsTpvpcLatente.fnDllOperComContable(pedido, identificadorRTS, importe_str, ticket_num, tipo_operacion, buffer, buffer.Capacity);
                            // Null only for 0, because GetError_OperComContable has a default
                            // message for every other code.
                            strError = GetError_OperComContable(res);
                            if (strError != null)
                            {
                                if (CheckErrorTimeout(res, ticket_num, tipo_operacion, buffer))
                                    strError = null;
                            }

                            if (strError == null)//Realiza operacion
                                transaccion = _operacion_en_curso.SetTransaccion((int)Logic_Operacion.Metodo_Pago.Tarjeta, Math.Round(_importe, 2, MidpointRounding.AwayFromZero));
                        }
                        else
                        {
                            // No earlier card payment matched, so no device call was made, and the
                            // method returns false after warning the user.
                            MessageBox.Show("No se ha encontrado ninguna tarjeta a la que devolver el importe.", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                            if (transaccion != null)
                                _operacion_en_curso.DeleteTransaccion(transaccion.Id);
                            return false;
                        }

                        break;
                }

                // Reached with a non-null strError only when the device call failed and
                // CheckErrorTimeout did not confirm authorisation, or when the tipo matched no
                // case. In both situations this call has not created a transaction.
                if (strError != null)  //Error de comunicacion
                {
                    this.kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.ERROR, new Exception("No hay respuesta de la entidad bancaria. Error " + res + ": " + strError), null);
                    // The user is told to check with the bank because a failed call does not prove
                    // the charge was not made.
                    MessageBox.Show("No hay respuesta de la entidad bancaria. Consultar con la entidad bancaria si se ha realizado la operación.", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    if (transaccion != null)
                        _operacion_en_curso.DeleteTransaccion(transaccion.Id);
                    return false;
                }
                else
                {
                    /*
                        Respuesta correcta del datafono. Se imprime el recibo si la operacion ha sido autorizada por la entidad bancaria.
                     */

                    #region Recupera Errores
                   
                    //Detecta fallos en la conexión, datos incorrectos...
                    if (buffer != null && buffer.ToString() != "")
                    {
                        // Parsing only runs when the buffer is non-empty. Malformed XML throws and
                        // lands in the catch block with the transaction still lacking a Respuesta,
                        // so the transaction is deleted.
                        XmlDocument respuestaXml = new XmlDocument();
                        respuestaXml.LoadXml(buffer.ToString());

                        /*
                            Continuamos comprobando si la opcion se ha realizado correctamente, sin errores
                            El codigo de respuesta es el mensaje del Datafono con el resultado de la operacion y el Banco emisor
                            <codigoRespuesta>291</codigoRespuesta>
                         */

                        #region Control de errores
                        //Comprueba que la operación se ha relizado correctamente, autorizado por la entidad bancaria
                        if(CheckAutorizada(respuestaXml))
                        {
                            string terminal = "";
                            // Each field reads the first element with that tag anywhere in the
                            // document, and defaults to an empty string when the tag is absent.
                            if (respuestaXml.GetElementsByTagName("terminal").Count > 0)
                                terminal = respuestaXml.GetElementsByTagName("terminal")[0].InnerText;           //<terminal> 1 </terminal>

                            string order_id = "";
                            if (respuestaXml.GetElementsByTagName("pedido").Count > 0)
                                order_id = respuestaXml.GetElementsByTagName("pedido")[0].InnerText;//<pedido></pedido>

                            string tarjetaCliente = "";
                            if (respuestaXml.GetElementsByTagName("tarjetaClienteRecibo").Count > 0)
                                tarjetaCliente = respuestaXml.GetElementsByTagName("tarjetaClienteRecibo")[0].InnerText;//<tarjetaClienteRecibo></tarjetaClienteRecibo>

                            string identificadorRTS = "";
                            if (respuestaXml.GetElementsByTagName("identificadorRTS").Count > 0)
                                identificadorRTS = respuestaXml.GetElementsByTagName("identificadorRTS")[0].InnerText;//<identificadorRTS></identificadorRTS>

                            //Guarda datos de la transacción
                            transaccion.Terminal = terminal;
                            // The saved fields include pedido and identificadorRTS, which a later
                            // refund reads back through GetTransaccionByMetodoPago.
                            transaccion.Pedido = order_id;
                            transaccion.TarjetaClienteRecibo = tarjetaCliente;
                            transaccion.IdentificadorRTS = identificadorRTS;
                            // Setting Respuesta marks the transaction as authorised for the catch
                            // block. From here on, an exception, for example while printing, keeps
                            // the transaction and returns true.
                            transaccion.Respuesta = buffer.ToString();
                            transaccion.Save();

                            //Imprime recibo si se cobra en la tarjeta
                            if (_tipo_operacion_pinpad == TipoOperacionPinPad.Pago)
                            {
                                // Receipts are printed only for payments, merchant copy first and
                                // then the customer copy; a successful refund prints nothing.
                                this.kernel.Logic_Print.PrintRecibo(respuestaXml, Logic_Print.TipoRecibo.Copia_Comercio, _operacion_en_curso.operacion.Ticket_num);
                                this.kernel.Logic_Print.PrintRecibo(respuestaXml, Logic_Print.TipoRecibo.Copia_Cliente, _operacion_en_curso.operacion.Ticket_num);
                            }

                            return true;
                        }
                        else
                        {

                            #region Operacion denegada

                            /* Ejemplo 
                                 <msgDatos>
                                    <codigoRespuesta>118</codigoRespuesta>
                                    <mensaje>TARJ. NO REGISTRADA</mensaje>
                                    <resultado>DENEGADA</resultado>
                                 </msgDatos>
                            */
                            //En caso de respuesta incorrecta imprimimos mensaje de error del callback
                            string id_respuesta = "";
                            // The response code is read as text and parsed with Convert.ToInt32,
                            // so a non-numeric value throws and ends in the catch block.
                            if (respuestaXml.GetElementsByTagName("codigoRespuesta").Count > 0)
                                id_respuesta = respuestaXml.GetElementsByTagName("codigoRespuesta")[0].InnerText;//<codigoRespuesta></codigoRespuesta>

                            if (id_respuesta != "")
                            {
                                // For example, a codigoRespuesta of 118 shows "La operación no ha
                                // sido autorizada: Tarjeta no registrada" and then prints a denial
                                // slip from the same XML.
                                string text = GetError_OperacionDenegada(Convert.ToInt32(id_respuesta));
                                MessageBox.Show("La operación no ha sido autorizada: " + text,
                                        System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

                                this.kernel.Logic_Print.PrintOperacionDenagada(respuestaXml);
                            }
                            else
                            {
                                // Without a response code, the device's own mensaje text is shown.
                                // With neither, nothing is shown and only a warning containing the
                                // raw buffer is logged.
                                string text = "";
                                if (respuestaXml.GetElementsByTagName("mensaje").Count > 0)
                                    text = respuestaXml.GetElementsByTagName("mensaje")[0].InnerText;

                                if (text != "")
                                    MessageBox.Show(text,
                                    System.Configuration.ConfigurationSettings.AppSettings["title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                                else
                                    this.kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.WARNING, new Exception("Respuesta incoherente del pin pad" + res + ": " + buffer.ToString()), null);
                            }

                            //Borramos informacion de la operación por si no se realiza más adelante
                            _operacion_en_curso.DeleteTransaccion(transaccion.Id);

                            #endregion
                        }

                        #endregion

                        // Every denied response returns false after its transaction has been
                        // deleted above.
                        return false;
                    }
                    else  //Error de comunicacion
                    {
                        // An empty buffer after a successful return code counts as a communication
                        // failure. The throw goes to the catch block, which deletes the unanswered
                        // transaction and returns false.
                        throw new Exception("No hay respuesta del pin pad. Codigo error: " + res + " . Error: " + strError);
                    }
                        
                    #endregion
                }
            }
            catch (Exception ex)
            {
                //Una operación autorizada (con su respuesta guardada) queda aunque falle la impresión de sus recibos
                if (transaccion != null && transaccion.Respuesta == null)
                    _operacion_en_curso.DeleteTransaccion(transaccion.Id);
                // The log entry includes the raw buffer so the device response can be inspected
                // afterwards.
                this.kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.WARNING, new Exception("Excepcion: " + ex.Message + ". Respuesta: " + buffer.ToString()), null);
                // True only when the authorised response had already been stored on the
                // transaction; every other exception counts as a failed operation.
                return transaccion != null && transaccion.Respuesta != null;
            }
            finally
            {
                // Restores the cursor on every exit path.
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Comprueba el puerto del pinpad
        /// </summary>
        /// <returns>true/false</returns>
        public static bool CheckSerialPort()
        {
            // Static and independent of the library initialisation. It lists signed PnP drivers
            // through WMI and stops at the first whose DeviceName, upper-cased, contains one of
            // the two pin pad model strings.
            try
            {
                ManagementObjectSearcher myDeviceCollection = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPSignedDriver");
                // Both the searcher and the result collection are disposed when the loop ends or
                // returns.
                using (myDeviceCollection)
                using (ManagementObjectCollection dispositivos = myDeviceCollection.Get())
                foreach (ManagementObject queryObj in dispositivos)
                {
                    if (queryObj["DeviceName"] != null)
                    {
                        if (queryObj["DeviceName"].ToString().ToUpper().Contains("VX 820 PIN PAD") || queryObj["DeviceName"].ToString().ToUpper().Contains("VX 810 PIN PAD"))
                        {
                            // The port number is cut from FriendlyName by splitting on "COM". A
                            // name ending in "(COM5)" splits into the text before it and "5)", and
                            // removing the closing bracket leaves COM5. A null FriendlyName, or
                            // one without "COM", throws, and the catch returns false without
                            // showing a message.
                            string[] resultado = queryObj["FriendlyName"].ToString().Split(new string[1] { "COM" }, StringSplitOptions.None);

                            // The info box combines the Empresa, Terminal_Tpv and Terminal_Pinpad
                            // settings with the detected port. A missing setting throws and is
                            // swallowed the same way.
                            string strInformacion = System.Configuration.ConfigurationSettings.AppSettings["Empresa"].ToString() + Environment.NewLine +
                                         "Terminal: " + System.Configuration.ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString() + Environment.NewLine +
                                        "Pin Pad: " + System.Configuration.ConfigurationSettings.AppSettings["Terminal_Pinpad"].ToString() + Environment.NewLine +
                                         "Puerto : COM" + resultado[1].Replace(")", "") + Environment.NewLine;

                            MessageBox.Show("Compañia: " + strInformacion, "Información Pin Pad");
                            return true;
                        }
                    }

                }

                // Reached when no driver matched; the user is asked to check the connection and
                // false is returned.
                MessageBox.Show("Compruebe que el Pin Pad esté conectado al TPV.", "Información Pin Pad");
                return false;
            }
            catch
            {
                // Any WMI or parsing failure is reported only as false.
                return false;
            }
        }

        /// <summary>
        /// Comprueba si una operacion que no ha respondido finalmente se ha realizado
        /// </summary>
        /// <param name="_error">Código del error devuelto</param>
        /// <param name="_factura">Factura</param>
        /// <param name="_tipo_operacion">Tipo de la operación sin respuesta: PAGO o DEVOLUCION</param>
        /// <returns>true si la operacion ha sido autorizada</returns>
        private bool CheckErrorTimeout(int _error,string _factura, string _tipo_operacion, System.Text.StringBuilder buffer)
        {
            // Runs only for code -2 with a non-empty ticket number. For any other code it returns
            // false at once and the caller keeps its error.
            try
            {
                bool r = false;

                if (_error == -2 && _factura != null && _factura != "")
                {
                    #region Comprobamos que esta operación se ha realizado

                    // The query asks for an operation with this ticket number, this operation type
                    // and an AUTORIZADA result, with the other criteria passed as null.
                    string resultado = "AUTORIZADA";
                    // Clearing keeps the capacity, so buffer.Capacity still gives the library the
                    // full 10 240 characters, and the earlier partial response is discarded.
                    buffer.Clear();
                    int res = ClienteTpvpcLatente.ClsTpvpcLatente.fnDllOperConsulta(null,null,_factura, null,null, _tipo_operacion, resultado, "0", buffer, buffer.Capacity);

                    string strError = "";
                    // Only 0 counts as found. -1 to -3 carry messages, and any other value also
                    // leaves r false and logs an empty message.
                    switch(res)
                    {
                        case 0:
                            r = true;
                            break;
                        case -1:
                            r = false;
                            strError = "No se han establecido correctamente los datos de configuración. Es necesario volver a llamar a la función fnDllIniTpvpcLatente. Si el problema persiste contactar con la entidad.";
                            break;
                        case -2:
                            r = false;
                            strError = "Se produjo un error interno del sistema al realizar la operación. Si el problema persiste contacte con su entidad.";
                            break;
                        case -3:
                            r = false;
                            strError = "Error en los parámetros de entrada. Si el problema persiste contactar con la entidad.";
                            break;
                    }

                    if (r == false)
                    {
                        // A failed query is logged as a warning, and the caller keeps treating the
                        // original -2 as an error.
                        this.kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.WARNING, new Exception("Error consultando la operacion " + _factura + " (" + res + "): " + strError), null);
                    }
                    else
                    {
                        //Finalmente la operacion se ha realizado pero hemos perdido la respuesta inicial
                        this.kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.WARNING, new Exception("Respuesta de la consulta: " + buffer.ToString()), null);

                        //Comprueba la respuesta del datafono
                        XmlDocument respuestaXml = new XmlDocument();
                        // A 0 return alone is not enough: the consulta XML must still show estado
                        // F and resultado AUTORIZADA. A parse failure here is rethrown into
                        // RealizarOperacionPinPad's catch.
                        respuestaXml.LoadXml(buffer.ToString());

                        r = CheckAutorizada(respuestaXml);
                    }


                    #endregion
                }

                // True tells the caller to clear its error and continue with the consulta response
                // in buffer as if it were the device's own answer.
                return r;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Comprueba si el pago ha sido autorizado
        /// </summary>
        /// <param name="respuestaXml">Respuesta del callback</param>
        /// <returns>true/false</returns>
        private bool CheckAutorizada(XmlDocument respuestaXml)
        {
            try
            {
                // Authorisation needs the first estado element to be F and the first resultado
                // element to be AUTORIZADA, compared after ToUpper so case does not matter. A
                // missing tag reads as an empty string and gives false, and so does estado F with
                // resultado DENEGADA.
                bool r = false;
                
                string estado = "";
                if (respuestaXml.GetElementsByTagName("estado").Count > 0)
                    estado = respuestaXml.GetElementsByTagName("estado")[0].InnerText;//<estado>F</estado>

                string res = "";
                if (respuestaXml.GetElementsByTagName("resultado").Count > 0)
                    res = respuestaXml.GetElementsByTagName("resultado")[0].InnerText;//<resultado>DENEGADA</resultado>

                //Comprueba si la operacion se ha realizado
                if (estado.ToUpper() == "F" && res.ToUpper() == "AUTORIZADA")
                    r = true;

                return r;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        /// <summary>
        /// The value selects the branch in RealizarOperacionPinPad and whether receipts are
        /// printed. Any other value cast to this type matches no case there and ends in the error
        /// path.
        /// </summary>
        public enum TipoOperacionPinPad
        {
            Pago = 1,
            Devolucion = 2
        }
    }
}
