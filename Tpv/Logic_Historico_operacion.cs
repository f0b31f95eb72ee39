/*
 * Records till history entries for the terminal named in the application settings: sales, cash in
 * or out, opening, closing and cash counts. It also stores and reads the note and coin counts
 * attached to those entries. A count is usually saved first through
 * GuardarHistoricoOperacionDetalle, and the detail id it returns can later be passed to
 * SetHistorico_operacion so the new history row claims that detail. Openings and closings are
 * found through the kernel's Logic_Arqueo_caja. The many getters read one denomination from the
 * detail linked to such a row, to a detail id, or to the newest opening, and return 0 when nothing
 * is found.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using static Database.TPVRepo;
using Model;

namespace Kernel
{
    /// <summary>
    /// Holds only the kernel reference. Every other value is read from the database through
    /// Record&lt;T&gt;, or from the configuration, on each call, so an instance keeps no cached
    /// state between calls.
    /// </summary>
    public class Logic_Historico_operacion
    {
        /// <summary>
        /// Supplies the logged-in user stamped on new history rows and the Logic_Arqueo_caja
        /// instance that finds the current opening and closing records.
        /// </summary>
        CsKernel kernel;

        /// <summary>
        /// The kernel is stored as given. A null kernel only fails later, when a method reads
        /// UserLogged or Logic_Arqueo_caja from it.
        /// </summary>
        public Logic_Historico_operacion(CsKernel _kernel)
        {
            kernel = _kernel;
        }

        /// <summary>
        /// Establece el historico_operacion a guardar dependiendo del tipo de operación y el importe a guardar (si es necesario).
        /// </summary>
        /// <param name="_tipo_historico_operacion">Tipo de historico operación (Ver Logic_Historico_operacion.Tipo_historico_operacion)</param>
        /// <param name="_importe">Importe a guardar (se necesita cuando no hay asociado una transacción al historico)</param>
        /// <param name="_responsable">Nombre del responsable, se asocia cuando el tipo de historico no es Venta</param>
        /// <returns>True si se ha podido establecer y almacenar la información, en caso contrario devuelve False</returns>
        public bool SetHistorico_operacion(Tipo_historico_operacion _tipo_historico_operacion, decimal _importe, string _responsable, int _historico_operacion_detalle_id, string _observaciones)
        {
            try
            {
                // Passing a null transaction means a Venta type always returns false here, because
                // the Venta branch requires a transaction. Other types are saved when the amount
                // is not -1.00 and the responsable is not the empty string.
                return this.SetHistorico_operacion(_tipo_historico_operacion, null, _importe, _responsable, _historico_operacion_detalle_id, _observaciones);
            }
            catch (Exception ex)
            {
                // Errors from the lookups, the configuration or the save reach the caller as
                // exceptions and are not turned into a false result. The catch blocks in the other
                // methods work the same way.
                throw ex;
            }
        }

        /// <summary>
        /// Establece el a guardar dependiendo del tipo de operación y el id de la transacción a asociar al histórico.
        /// </summary>
        /// <param name="_tipo_historico_operacion">Tipo de historico operación (Ver Logic_Historico_operacion.Tipo_historico_operacion)</param>
        /// <param name="_transaccion_id">Id de la transacción a asociar cuando el tipo de operación sea_Venta</param>
        /// <returns>True si se ha podido establecer y almacenar la información, en caso contrario devuelve False</returns>
        public bool SetHistorico_operacion(Tipo_historico_operacion _tipo_historico_operacion, int _transaccion_id)
        {
            try
            {
                // FirstOrDefault yields null when no transaction has that id. The private overload
                // then returns false for Venta without saving anything.
                CsTransaccion transaction = Record<CsTransaccion>.GetObject(_transaccion_id).FirstOrDefault();

                // -1.00M and -1 mark "no amount" and "no detail". With any type other than Venta,
                // the -1.00M amount makes the private overload return false, so this overload only
                // ever stores sales.
                return this.SetHistorico_operacion(_tipo_historico_operacion, transaction, -1.00M, null, -1, null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Establece el histórico dependiendo del tipo de operación pasada por parámetro, en algunos casos puede ser necesario pasar el importe a almacenar
        /// y un responsable
        /// </summary>
        /// <param name="_tipo_historico_operacion">Tipo de histórico operación (Ver Logic_Historico_operacion.Tipo_historico_operacion)</param>
        /// <param name="_transaccion">Transacción a asociar en el caso de que sea Venta</param>
        /// <param name="_importe">Importe que deberá guardar si el tipo de operación no es Venta</param>
        /// <returns>True si se ha conseguido almacenar el histórico_operacion, en caso contrario devuelve False si no se ha llegado a guardar esta</returns>
        private bool SetHistorico_operacion(Tipo_historico_operacion _tipo_historico_operacion, CsTransaccion _transaccion, decimal _importe, string _responsable, int _historico_operacion_detalle_id, string _observaciones)
        {
            try
            {
                // Fills the fields shared by every type first and then the type-specific ones. It
                // returns false before any save when the input a type needs is missing, so a false
                // result means nothing was written.
                CsHistorico_operacion historico_operacion = new CsHistorico_operacion();

                // Created_at is the local clock time at the moment of the call, not the time of
                // the transaction.
                historico_operacion.Created_at = System.DateTime.Now;
                // The terminal number comes from the Terminal_Tpv setting. A missing key fails at
                // ToString, and a non-numeric value fails in Convert.ToInt32, so either exception
                // surfaces before anything is saved.
                historico_operacion.Terminal = Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                // The enum's numeric value is stored, so Abrir_caja is saved as 3. The queries
                // below filter on these numbers, which means renumbering the enum would change
                // which existing rows they match.
                historico_operacion.Tipo = Convert.ToInt32(_tipo_historico_operacion);

                // With nobody logged in, Usuario is left unset and the row is still saved.
                if (this.kernel.UserLogged != null)
                    historico_operacion.Usuario = this.kernel.UserLogged.Usuario_id;

                if (_tipo_historico_operacion == Tipo_historico_operacion.Venta)
                {
                    // For a sale, the amount and payment method come from the transaction, and the
                    // _importe argument is ignored.
                    if (_transaccion != null)
                    {
                        historico_operacion.Importe = _transaccion.Importe;
                        historico_operacion.Metodo_pago_id = _transaccion.Metodo_pago_id;
                        historico_operacion.Transaccion_id = _transaccion.Id;
                    }
                    else
                        return false;
                }
                else
                {
                    // -1.00M is the "no amount" marker. Only an exact -1.00 is rejected, so other
                    // negative amounts pass. Only the empty string is compared, so a null
                    // responsable passes this test.
                    if (_importe != -1.00M && _responsable != "")
                    {
                        historico_operacion.Importe = _importe;
                        // Every entry that is not a sale is recorded with the Efectivo payment
                        // method, whatever the caller used.
                        historico_operacion.Metodo_pago_id = (int)Logic_Operacion.Metodo_Pago.Efectivo;
                        historico_operacion.Responsable = _responsable;
                        historico_operacion.Observaciones = _observaciones;
                    }
                    else
                        return false;
                }

                // The history row is saved before the detail is linked, because the link below
                // copies historico_operacion.Id into the detail.
                historico_operacion.Save();

                // Any id of 0 or more triggers the link, and the -1 from the transaction overload
                // skips it. Example: id 12 loads detail 12, sets its Historico_operacion_id to the
                // new row's Id and saves it again.
                if (_historico_operacion_detalle_id >= 0)
                {
                    var detalle = Record<CsHistorico_operacion_detalle>.GetObject(_historico_operacion_detalle_id).ToList();

                    // An id with no matching detail is ignored without error, and the method still
                    // returns true.
                    if (detalle.Count() > 0)
                    {
                        CsHistorico_operacion_detalle recuento = detalle[0];
                        recuento.Historico_operacion_id = historico_operacion.Id;
                        recuento.Save();
                    }
                }

                // True means the history row was saved, whether or not a detail was linked to it.
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves a count of notes and coins and returns its detail id. For Abrir_caja and
        /// Cerrar_caja it updates the detail already linked to the current opening or closing, or
        /// creates one linked to it. For any other type, or when no such record exists, it creates
        /// a new unlinked detail whose id can later be given to SetHistorico_operacion.
        /// </summary>
        public int GuardarHistoricoOperacionDetalle(Tipo_historico_operacion _tipo_historico_operacion,
                                    int _billete_500, int _billete_200, int _billete_100, int _billete_50,
                                    int _billete_20, int _billete_10, int _billete_5, int _moneda_2, int _moneda_1,
                                    int _moneda_050, int _moneda_020, int _moneda_010, int _moneda_005,
                                    int _moneda_002, int _moneda_001, decimal _total)
        {
            try
            {
                CsHistorico_operacion historico_operacion = null;
                CsHistorico_operacion_detalle detalle = null;

                // Only opening and closing are looked up here. Arqueo_caja and the other types
                // keep a null history and get a fresh detail, whereas GetHistoricoOperacion maps
                // Arqueo_caja to the closing.
                if (_tipo_historico_operacion == Tipo_historico_operacion.Abrir_caja)
                {
                    historico_operacion = kernel.Logic_Arqueo_caja.GetAperturaCaja();
                }
                else if (_tipo_historico_operacion == Tipo_historico_operacion.Cerrar_caja)
                {
                    historico_operacion = kernel.Logic_Arqueo_caja.GetCierreCaja();
                }

                // With no history row the detail has no Historico_operacion_id yet. It stays
                // unlinked until SetHistorico_operacion is called with its id.
                if (historico_operacion == null)
                {
                    detalle = new CsHistorico_operacion_detalle();
                }
                else
                {
                    // Reusing the linked detail means that counting twice for the same opening
                    // overwrites the first count rather than adding a second detail row.
                    detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);
                    if (detalle == null)
                        detalle = new CsHistorico_operacion_detalle() { Historico_operacion_id = historico_operacion.Id };
                }

                // Every count field is overwritten on each call, so the caller must pass all
                // fifteen values, not only the ones that changed.
                detalle.Billete_500 = _billete_500;
                detalle.Billete_200 = _billete_200;
                detalle.Billete_100 = _billete_100;
                detalle.Billete_50 = _billete_50;
                detalle.Billete_20 = _billete_20;
                detalle.Billete_10 = _billete_10;
                detalle.Billete_5 = _billete_5;
                detalle.Moneda_2 = _moneda_2;
                detalle.Moneda_1 = _moneda_1;
                detalle.Moneda_050 = _moneda_050;
                detalle.Moneda_020 = _moneda_020;
                detalle.Moneda_010 = _moneda_010;
                detalle.Moneda_005 = _moneda_005;
                detalle.Moneda_002 = _moneda_002;
                detalle.Moneda_001 = _moneda_001;
                // Created_at is reset on every save, so an updated detail carries the time of the
                // latest count, not the first one.
                detalle.Created_at = System.DateTime.Now;
                // The total is stored as given and is not checked against the counts. Example: 2
                // notes of 50 and 3 coins of 1 would need 103.00 passed in.
                detalle.Total = _total;

                detalle.Save();

                // Id is read after Save. This is the value that SetHistorico_operacion's
                // _historico_operacion_detalle_id expects.
                return detalle.Id;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the first detail whose historico_operacion_id matches, or null. If several
        /// match, the order of GetObjectBy's results decides which one is returned.
        /// </summary>
        private CsHistorico_operacion_detalle GetHistoricoOperacionDetalleByHistoricoOperacionId(int _historico_operacion_id)
        {
            try
            {
                var detalle = Record<CsHistorico_operacion_detalle>.GetObjectBy("historico_operacion_id", _historico_operacion_id).ToList();

                if (detalle.Count() > 0)
                    return detalle[0];

                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same first-or-null lookup as above, keyed on the arqueo_caja_id column instead.
        /// </summary>
        private CsHistorico_operacion_detalle GetHistoricoOperacionDetalleByArqueoCajaId(int _arqueo_caja_id)
        {
            try
            {
                var detalle = Record<CsHistorico_operacion_detalle>.GetObjectBy("arqueo_caja_id", _arqueo_caja_id).ToList();

                if (detalle.Count() > 0)
                    return detalle[0];

                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Looks the detail up through the id column, returning null when no record has that id.
        /// The id-based getters rely on this null to fall back to 0.
        /// </summary>
        private CsHistorico_operacion_detalle GetHistoricoOperacionDetalleById(int _historico_operacion_detalle_id)
        {
            try
            {
                var detalle = Record<CsHistorico_operacion_detalle>.GetObjectBy("id", _historico_operacion_detalle_id).ToList();

                if (detalle.Count() > 0)
                    return detalle[0];

                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Chooses the record that the type-based getters read. Abrir_caja maps to the current
        /// opening, and Cerrar_caja and Arqueo_caja both map to the current closing. Venta and
        /// Retirada_o_ingreso_efectivo map to null, which makes those getters return 0.
        /// </summary>
        private CsHistorico_operacion GetHistoricoOperacion(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                CsHistorico_operacion historico_operacion = null;

                if (_tipo_historico_operacion == Tipo_historico_operacion.Abrir_caja)
                    historico_operacion = kernel.Logic_Arqueo_caja.GetAperturaCaja();
                else if (_tipo_historico_operacion == Tipo_historico_operacion.Cerrar_caja || _tipo_historico_operacion == Tipo_historico_operacion.Arqueo_caja)
                    historico_operacion = kernel.Logic_Arqueo_caja.GetCierreCaja();

                return historico_operacion;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Finds this terminal's history row of one type for one cash count, requiring all three
        /// columns to match. Tipo is passed as the enum and terminal as the raw setting string, not
        /// the int stored on save. Returns the first match or null.
        /// </summary>
        public CsHistorico_operacion GetHistoricoOperacionByArqueoCajaId(int _arqueo_caja_id, Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                List<object> propertyNames = new List<object>();
                List<object> propertyValues = new List<object>();

                propertyNames.Add("arqueo_caja_id");
                propertyNames.Add("tipo");
                propertyNames.Add("terminal");

                propertyValues.Add(_arqueo_caja_id);
                propertyValues.Add(_tipo_historico_operacion);
                propertyValues.Add(System.Configuration.ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());

                var historico = Record<CsHistorico_operacion>.GetObjectBy(propertyNames, propertyValues).ToList();

                if (historico.Count() > 0)
                    return historico[0];

                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 500 notes in the count linked to the current opening or closing. Example:
        /// Cerrar_caja finds the closing, then its detail, then Billete_500. A 0 comes back both
        /// for zero notes and for a missing record, so callers cannot tell them apart.
        /// </summary>
        public int GetBillete500(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_500;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Reads the 500 notes straight from a detail id without any history lookup, so it also
        /// works for an unlinked detail just returned by GuardarHistoricoOperacionDetalle.
        /// </summary>
        public int GetBillete500(int _historico_operacion_detalle_id)
        {
            try
            {
                int billete = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    billete = detalle.Billete_500;

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 200 notes, found by the same type to history row to detail chain as
        /// GetBillete500. Returns 0 for Venta, which GetHistoricoOperacion maps to no record.
        /// </summary>
        public int GetBillete200(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_200;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 200 notes for a detail id. Returns 0 when the id matches no detail.
        /// </summary>
        public int GetBillete200(int _historico_operacion_detalle_id)
        {
            try
            {
                int billete = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    billete = detalle.Billete_200;

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 100 notes in the current opening's or closing's count. Arqueo_caja reads the
        /// same detail as Cerrar_caja here.
        /// </summary>
        public int GetBillete100(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_100;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 100 notes read directly from the detail with this id, or 0 if there is none.
        /// </summary>
        public int GetBillete100(int _historico_operacion_detalle_id)
        {
            try
            {
                int billete = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    billete = detalle.Billete_100;

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 50 notes in the count linked to the record chosen by GetHistoricoOperacion.
        /// Returns 0 when that record has no linked detail.
        /// </summary>
        public int GetBillete50(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_50;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 50 notes for a detail id, with 0 when the lookup finds nothing.
        /// </summary>
        public int GetBillete50(int _historico_operacion_detalle_id)
        {
            try
            {
                int billete = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    billete = detalle.Billete_50;

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 20 notes in the current opening's or closing's count. Each call repeats both
        /// database lookups, so reading all fifteen denominations costs thirty queries.
        /// </summary>
        public int GetBillete20(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_20;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 20 notes from the detail with this id, or 0.
        /// </summary>
        public int GetBillete20(int _historico_operacion_detalle_id)
        {
            try
            {
                int billete = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    billete = detalle.Billete_20;

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 10 notes for the type's opening or closing record, or 0 when either lookup is
        /// empty.
        /// </summary>
        public int GetBillete10(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_10;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 10 notes read by detail id, defaulting to 0.
        /// </summary>
        public int GetBillete10(int _historico_operacion_detalle_id)
        {
            try
            {
                int billete = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    billete = detalle.Billete_10;

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 5 notes, the smallest note field, in the current opening's or closing's count.
        /// </summary>
        public int GetBillete5(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_5;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 5 notes from a detail id, or 0 if no detail matches.
        /// </summary>
        public int GetBillete5(int _historico_operacion_detalle_id)
        {
            try
            {
                int billete = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    billete = detalle.Billete_5;

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 2 coins in the current opening's or closing's count, with 0 for missing
        /// records.
        /// </summary>
        public int GetMoneda2(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_2;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 2 coins read from the detail with this id, or 0.
        /// </summary>
        public int GetMoneda2(int _historico_operacion_detalle_id)
        {
            try
            {
                int monedas = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    monedas = detalle.Moneda_2;

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 1 coins in the count linked to the record chosen by GetHistoricoOperacion.
        /// </summary>
        public int GetMoneda1(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_1;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 1 coins for a detail id, or 0 when none matches.
        /// </summary>
        public int GetMoneda1(int _historico_operacion_detalle_id)
        {
            try
            {
                int monedas = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    monedas = detalle.Moneda_1;

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of coins in the Moneda_050 field for the current opening or closing. This is a
        /// count of coins, not a money value.
        /// </summary>
        public int GetMoneda050(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_050;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_050 coin count for a detail id, or 0.
        /// </summary>
        public int GetMoneda050(int _historico_operacion_detalle_id)
        {
            try
            {
                int monedas = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    monedas = detalle.Moneda_050;

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_020 coin count in the current opening's or closing's detail, with 0 when it is
        /// missing.
        /// </summary>
        public int GetMoneda020(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_020;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_020 coin count read straight from a detail id, or 0.
        /// </summary>
        public int GetMoneda020(int _historico_operacion_detalle_id)
        {
            try
            {
                int monedas = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    monedas = detalle.Moneda_020;

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_010 coin count for the record chosen by type, or 0.
        /// </summary>
        public int GetMoneda010(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_010;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_010 coin count for a detail id, or 0 if the id has no record.
        /// </summary>
        public int GetMoneda010(int _historico_operacion_detalle_id)
        {
            try
            {
                int monedas = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    monedas = detalle.Moneda_010;

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_005 coin count from the current opening's or closing's detail.
        /// </summary>
        public int GetMoneda005(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_005;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_005 coin count for a detail id, defaulting to 0.
        /// </summary>
        public int GetMoneda005(int _historico_operacion_detalle_id)
        {
            try
            {
                int monedas = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    monedas = detalle.Moneda_005;

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_002 coin count for the record chosen by type, or 0 when either lookup fails.
        /// </summary>
        public int GetMoneda002(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_002;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_002 coin count read by detail id, or 0.
        /// </summary>
        public int GetMoneda002(int _historico_operacion_detalle_id)
        {
            try
            {
                int monedas = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    monedas = detalle.Moneda_002;

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_001 coin count, the smallest coin field, for the current opening or closing.
        /// </summary>
        public int GetMoneda001(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetHistoricoOperacion(_tipo_historico_operacion);

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_001;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_001 coin count for a detail id, or 0 when none matches.
        /// </summary>
        public int GetMoneda001(int _historico_operacion_detalle_id)
        {
            try
            {
                int monedas = 0;

                var detalle = GetHistoricoOperacionDetalleById(_historico_operacion_detalle_id);

                if (detalle != null)
                    monedas = detalle.Moneda_001;

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns this terminal's most recent opening row, or null if the terminal has never been
        /// opened. It queries history directly rather than going through Logic_Arqueo_caja.
        /// </summary>
        public CsHistorico_operacion GetLastApertura()
        {
            try
            {
                List<object> propertyNames = new List<object>();
                List<object> propertyValues = new List<object>();
                List<object> orders = new List<object>();
                propertyNames.Add("tipo");
                propertyNames.Add("terminal");

                propertyValues.Add(Tipo_historico_operacion.Abrir_caja);
                propertyValues.Add(System.Configuration.ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());

                // Sorting by created_at descending puts the newest opening at index 0, which is
                // the row returned below.
                orders.Add("created_at DESC");

                var historico_operacion = Record<CsHistorico_operacion>.GetObjectBy(propertyNames, propertyValues, null, orders).ToList();

                if (historico_operacion != null && historico_operacion.Count > 0)
                    return historico_operacion[0];

                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 500 notes counted at the newest opening found by GetLastApertura, not at the
        /// record chosen by GetHistoricoOperacion. Returns 0 when there is no opening or it has no
        /// linked detail.
        /// </summary>
        public int GetBillete500FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_500;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 200 notes from the newest opening's count, or 0.
        /// </summary>
        public int GetBillete200FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_200;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 100 notes from the newest opening's count. Each call runs the GetLastApertura
        /// query again.
        /// </summary>
        public int GetBillete100FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_100;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 50 notes from the newest opening's count, or 0.
        /// </summary>
        public int GetBillete50FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_50;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 20 notes counted at the newest opening of this terminal.
        /// </summary>
        public int GetBillete20FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_20;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 10 notes from the newest opening's count, or 0 when it is missing.
        /// </summary>
        public int GetBillete10FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_10;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 5 notes from the newest opening's count.
        /// </summary>
        public int GetBillete5FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int billete = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        billete = detalle.Billete_5;
                }

                return billete;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 2 coins counted at the newest opening, or 0.
        /// </summary>
        public int GetMoneda2FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_2;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Number of 1 coins from the newest opening's count.
        /// </summary>
        public int GetMoneda1FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_1;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_050 coin count from the newest opening, or 0.
        /// </summary>
        public int GetMoneda050FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_050;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_020 coin count from the newest opening's count.
        /// </summary>
        public int GetMoneda020FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_020;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_010 coin count from the newest opening, or 0 when either lookup is empty.
        /// </summary>
        public int GetMoneda010FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_010;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_005 coin count from the newest opening's count.
        /// </summary>
        public int GetMoneda005FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_005;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_002 coin count from the newest opening, or 0.
        /// </summary>
        public int GetMoneda002FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_002;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Moneda_001 coin count from the newest opening's count, or 0 if none exists.
        /// </summary>
        public int GetMoneda001FromLastApertura(Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                int monedas = 0;

                var historico_operacion = this.GetLastApertura();

                if (historico_operacion != null)
                {
                    var detalle = GetHistoricoOperacionDetalleByHistoricoOperacionId(historico_operacion.Id);

                    if (detalle != null)
                        monedas = detalle.Moneda_001;
                }

                return monedas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Enumeración que devuelve los tipos de operación que se pueden dar
        /// </summary>
        public enum Tipo_historico_operacion
        {
            /// <summary>
            /// Venta del producto
            /// </summary>
            Venta = 1,
            /// <summary>
            /// Retirada o ingreso de efectivo
            /// </summary>
            Retirada_o_ingreso_efectivo = 2,
            /// <summary>
            /// Apertura de la caja (Añade dinero al inicio del día)
            /// </summary>
            Abrir_caja = 3,
            /// <summary>
            /// Cierre de la caja (Retirada de dinero al final del día)
            /// </summary>
            Cerrar_caja = 4,
            /// <summary>
            /// Arqueo de caja
            /// </summary>
            Arqueo_caja = 5
        }
    }
}
