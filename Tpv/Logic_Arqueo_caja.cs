/*
 * Tracks the cash-drawer cycle of the configured terminal using operation-history records. The
 * current drawer is an opening (Abrir_caja) and a closing (Cerrar_caja) record whose
 * arqueo_caja_id is still 0. ComprobacionesArqueo decides whether each step may run, and the Get*
 * totals sum cash sales, refunds, deposits and withdrawals between the opening and closing
 * timestamps. GuardarArqueoCaja stores the reconciliation, links both records to it, queues it for
 * upload and prints it; once the saved Id is written into arqueo_caja_id the records drop out of
 * the current-drawer queries, so a new opening can start. The Billete/Moneda getters read
 * denomination counts from the detail linked to the terminal's newest reconciliation.
 */
using Database;
using Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace Kernel
{
    public class Logic_Arqueo_caja
    {
        /// <summary>
        /// Shared kernel; used here only to reach Logic_Print for printing reconciliation receipts.
        /// </summary>
        private CsKernel kernel;

        public Logic_Arqueo_caja(CsKernel _kernel)
        {
            kernel = _kernel;
        }

        /// <summary>
        /// Checks whether the requested step fits the current drawer state. If it does not, shows a
        /// warning box with the reason and returns false. Opening needs no current opening; closing
        /// and cash withdrawal/deposit need an opening and no closing yet; reconciliation needs
        /// both. Any other operation type matches no case, so check stays false and the warning box
        /// appears with an empty message.
        /// </summary>
        public bool ComprobacionesArqueo(Logic_Historico_operacion.Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                bool check = false;
                string mensaje = "";
                switch (_tipo_historico_operacion)
                {
                    case Logic_Historico_operacion.Tipo_historico_operacion.Abrir_caja:
                        if (ExisteAperturaCaja())
                        {
                            mensaje = "Ya existe una apertura de caja.";
                        }
                        else
                            check = true;
                        break;
                    case Logic_Historico_operacion.Tipo_historico_operacion.Cerrar_caja:
                        if (!ExisteAperturaCaja())
                        {
                            mensaje = "No existe una apertura de caja.";
                        }
                        else
                        {
                            // A closing with arqueo_caja_id 0 means the drawer is closed but not
                            // yet reconciled, so further closings and cash movements are refused
                            // until GuardarArqueoCaja links it.
                            if (ExisteCierreCaja())
                            {
                                mensaje = "Ya existe un cierre de caja.";
                            }
                            else
                                check = true;
                        }
                        break;
                    case Logic_Historico_operacion.Tipo_historico_operacion.Retirada_o_ingreso_efectivo:
                        if (!ExisteAperturaCaja())
                        {
                            mensaje = "No existe una apertura de caja.";
                        }
                        else
                        {
                            if (ExisteCierreCaja())
                            {
                                mensaje = "Ya existe un cierre de caja.";
                            }
                            else
                                check = true;
                        }
                        break;
                    case Logic_Historico_operacion.Tipo_historico_operacion.Arqueo_caja:
                        if (!ExisteAperturaCaja())
                        {
                            mensaje = "No existe una apertura de caja.";
                        }
                        else
                        {
                            // Reconciliation needs the closing because the totals use its
                            // Created_at as the end of the time window and its Importe as the
                            // counted cash.
                            if (!ExisteCierreCaja())
                            {
                                mensaje = "No existe un cierre de caja.";
                            }
                            else
                                check = true;
                        }
                        break;
                }

                // The dialog title comes from the Title app setting; if that key is missing, the
                // indexer yields null and ToString throws.
                if (!check)
                    System.Windows.Forms.MessageBox.Show(mensaje, ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);

                return check;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// True when GetAperturaCaja finds a current opening; every call queries the store again,
        /// with no caching.
        /// </summary>
        public bool ExisteAperturaCaja()
        {
            try
            {
                bool check = false;
                CsHistorico_operacion ho = GetAperturaCaja();
                if (ho != null)
                {
                    check = true;
                }
                return check;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool ExisteCierreCaja()
        {
            try
            {
                bool check = false;

                CsHistorico_operacion ho = GetCierreCaja();
                if (ho != null)
                {
                    check = true;
                }

                return check;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the first current opening for this terminal, or null when none matches. No
        /// ordering is requested, so if several unlinked openings exist, which one comes first
        /// depends on what GetObjectBy returns.
        /// </summary>
        public CsHistorico_operacion GetAperturaCaja()
        {
            try
            {
                CsHistorico_operacion ho = null;
                List<CsHistorico_operacion> hoL = GetCajaActualByTipo(Logic_Historico_operacion.Tipo_historico_operacion.Abrir_caja);
                if (hoL != null && hoL.Count > 0)
                {
                    ho = hoL[0];
                }
                return ho;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same lookup as GetAperturaCaja but for the unlinked closing record, or null when the
        /// drawer has not been closed.
        /// </summary>
        public CsHistorico_operacion GetCierreCaja()
        {
            try
            {
                CsHistorico_operacion ho = null;

                List<CsHistorico_operacion> hoL = GetCajaActualByTipo(Logic_Historico_operacion.Tipo_historico_operacion.Cerrar_caja);
                if (hoL != null && hoL.Count > 0)
                {
                    ho = hoL[0];
                }

                return ho;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fetches history rows of the given type for this terminal whose arqueo_caja_id is 0,
        /// meaning not yet attached to a reconciliation. Fields and values are paired by position,
        /// so both lists must keep the same order.
        /// </summary>
        private List<CsHistorico_operacion> GetCajaActualByTipo(Logic_Historico_operacion.Tipo_historico_operacion _tipo_historico_operacion)
        {
            try
            {
                List<object> fields = new List<object>();
                List<object> values = new List<object>();
                fields.Add("tipo");
                fields.Add("terminal");
                fields.Add("arqueo_caja_id");
                values.Add((int)_tipo_historico_operacion);
                // The terminal filter is the Terminal_Tpv setting passed as text.
                values.Add(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                values.Add(0);

                List<CsHistorico_operacion> hoL = TPVRepo.Record<CsHistorico_operacion>.GetObjectBy(fields, values).ToList();
                return hoL;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Cash sale rows (type Venta, method Efectivo, importe &gt; 0) for this terminal created
        /// within the two timestamps, both ends inclusive. Values such as "&gt; 0" or "&gt;= …"
        /// carry their own comparison operator, and created_at is listed twice so it can be bounded
        /// on both sides.
        /// </summary>
        private List<CsHistorico_operacion> GetVentasEfectivoByFechaInicialyFechaFinal(DateTime _fecha_inicial, DateTime _fecha_final)
        {
            try
            {
                List<object> fields = new List<object>();
                List<object> values = new List<object>();
                fields.Add("tipo");
                fields.Add("terminal");
                fields.Add("importe");
                fields.Add("metodo_pago_id");
                fields.Add("created_at");
                fields.Add("created_at");
                values.Add((int)Logic_Historico_operacion.Tipo_historico_operacion.Venta);
                values.Add(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                values.Add("> 0");
                values.Add((int)Logic_Operacion.Metodo_Pago.Efectivo);
                // The "u" format yields the sortable pattern yyyy-MM-dd HH:mm:ssZ; it formats the
                // DateTime as it is, without converting it to UTC.
                values.Add(">= " + _fecha_inicial.ToString("u"));
                values.Add("<= " + _fecha_final.ToString("u"));

                List<CsHistorico_operacion> hoL = TPVRepo.Record<CsHistorico_operacion>.GetObjectBy(fields, values).ToList();
                return hoL;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Refunds are stored as Venta rows with a negative importe, so the same type filter with
        /// "&lt; 0" selects them, and their sum is negative.
        /// </summary>
        private List<CsHistorico_operacion> GetDevolucionesEfectivoByFechaInicialyFechaFinal(DateTime _fecha_inicial, DateTime _fecha_final)
        {
            try
            {
                List<object> fields = new List<object>();
                List<object> values = new List<object>();
                fields.Add("tipo");
                fields.Add("terminal");
                fields.Add("importe");
                fields.Add("metodo_pago_id");
                fields.Add("created_at");
                fields.Add("created_at");
                values.Add((int)Logic_Historico_operacion.Tipo_historico_operacion.Venta);
                values.Add(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                values.Add("< 0");
                values.Add((int)Logic_Operacion.Metodo_Pago.Efectivo);
                values.Add(">= " + _fecha_inicial.ToString("u"));
                values.Add("<= " + _fecha_final.ToString("u"));

                List<CsHistorico_operacion> hoL = TPVRepo.Record<CsHistorico_operacion>.GetObjectBy(fields, values).ToList();
                return hoL;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Cash deposits: Retirada_o_ingreso_efectivo rows paid in Efectivo with a positive
        /// importe.
        /// </summary>
        private List<CsHistorico_operacion> GetOtrosIngresosByFechaInicialyFechaFinal(DateTime _fecha_inicial, DateTime _fecha_final)
        {
            try
            {
                List<object> fields = new List<object>();
                List<object> values = new List<object>();
                fields.Add("tipo");
                fields.Add("terminal");
                fields.Add("importe");
                fields.Add("metodo_pago_id");
                fields.Add("created_at");
                fields.Add("created_at");
                values.Add((int)Logic_Historico_operacion.Tipo_historico_operacion.Retirada_o_ingreso_efectivo);
                values.Add(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                values.Add("> 0");
                values.Add((int)Logic_Operacion.Metodo_Pago.Efectivo);
                values.Add(">= " + _fecha_inicial.ToString("u"));
                values.Add("<= " + _fecha_final.ToString("u"));

                List<CsHistorico_operacion> hoL = TPVRepo.Record<CsHistorico_operacion>.GetObjectBy(fields, values).ToList();
                return hoL;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Cash withdrawals: the same operation type with a negative importe, so their total is
        /// negative as well.
        /// </summary>
        private List<CsHistorico_operacion> GetOtrosPagosByFechaInicialyFechaFinal(DateTime _fecha_inicial, DateTime _fecha_final)
        {
            try
            {
                List<object> fields = new List<object>();
                List<object> values = new List<object>();
                fields.Add("tipo");
                fields.Add("terminal");
                fields.Add("importe");
                fields.Add("metodo_pago_id");
                fields.Add("created_at");
                fields.Add("created_at");
                values.Add((int)Logic_Historico_operacion.Tipo_historico_operacion.Retirada_o_ingreso_efectivo);
                values.Add(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                values.Add("< 0");
                values.Add((int)Logic_Operacion.Metodo_Pago.Efectivo);
                values.Add(">= " + _fecha_inicial.ToString("u"));
                values.Add("<= " + _fecha_final.ToString("u"));

                List<CsHistorico_operacion> hoL = TPVRepo.Record<CsHistorico_operacion>.GetObjectBy(fields, values).ToList();
                return hoL;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Opening balance entered when the drawer was opened, or 0 when no current opening exists.
        /// </summary>
        public decimal GetAperturaCajaSaldoInicial()
        {
            try
            {
                decimal saldo_inicial = 0;
                CsHistorico_operacion ho = GetAperturaCaja();
                if (ho != null)
                {
                    saldo_inicial = ho.Importe;
                }

                return saldo_inicial;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sums positive cash sales between the current opening and closing. Both records are
        /// required: if either is missing, reading Created_at on null throws a
        /// NullReferenceException, which the catch rethrows. ComprobacionesArqueo with Arqueo_caja
        /// checks for both beforehand. Example: sales of 12.50 and 7.50 give 20.00, and no rows
        /// give 0.
        /// </summary>
        public decimal GetIngresosVentas()
        {
            try
            {
                decimal ingreso_ventas = 0;
                CsHistorico_operacion ho = GetAperturaCaja();
                CsHistorico_operacion hoCierre = GetCierreCaja();

                List<CsHistorico_operacion> hoL = GetVentasEfectivoByFechaInicialyFechaFinal(ho.Created_at, hoCierre.Created_at);
                if (hoL != null && hoL.Count > 0)
                {
                    foreach (CsHistorico_operacion hoActual in hoL)
                    {
                        ingreso_ventas = ingreso_ventas + hoActual.Importe;
                    }
                }
                return ingreso_ventas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sum of refunds in the same window, with the same precondition; the result is negative or
        /// 0, e.g. refunds of -5 and -3 give -8.
        /// </summary>
        public decimal GetDevolucionesVentas()
        {
            try
            {
                decimal devoluciones_ventas = 0;
                CsHistorico_operacion ho = GetAperturaCaja();
                CsHistorico_operacion hoCierre = GetCierreCaja();

                List<CsHistorico_operacion> hoL = GetDevolucionesEfectivoByFechaInicialyFechaFinal(ho.Created_at, hoCierre.Created_at);
                if (hoL != null && hoL.Count > 0)
                {
                    foreach (CsHistorico_operacion hoActual in hoL)
                    {
                        devoluciones_ventas = devoluciones_ventas + hoActual.Importe;
                    }
                }
                return devoluciones_ventas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sum of positive cash deposits in the opening-to-closing window; needs both records like
        /// the other totals.
        /// </summary>
        public decimal GetOtrosIngresos()
        {
            try
            {
                decimal ingreso_otros = 0;
                CsHistorico_operacion ho = GetAperturaCaja();
                CsHistorico_operacion hoCierre = GetCierreCaja();

                List<CsHistorico_operacion> hoL = GetOtrosIngresosByFechaInicialyFechaFinal(ho.Created_at, hoCierre.Created_at);
                if (hoL != null && hoL.Count > 0)
                {
                    foreach (CsHistorico_operacion hoActual in hoL)
                    {
                        ingreso_otros = ingreso_otros + hoActual.Importe;
                    }
                }
                return ingreso_otros;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sum of cash withdrawals in the window; negative or 0, with the same precondition.
        /// </summary>
        public decimal GetOtrosPagos()
        {
            try
            {
                decimal pagos_otros = 0;
                CsHistorico_operacion ho = GetAperturaCaja();
                CsHistorico_operacion hoCierre = GetCierreCaja();

                List<CsHistorico_operacion> hoL = GetOtrosPagosByFechaInicialyFechaFinal(ho.Created_at, hoCierre.Created_at);
                if (hoL != null && hoL.Count > 0)
                {
                    foreach (CsHistorico_operacion hoActual in hoL)
                    {
                        pagos_otros = pagos_otros + hoActual.Importe;
                    }
                }
                return pagos_otros;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Expected cash at closing is the opening balance plus every total. Refunds and
        /// withdrawals are already negative, so adding them subtracts. Example: opening 100 + sales
        /// 250 + deposits 20 + refunds -30 + withdrawals -15 = 325. Each sub-total queries the
        /// opening and closing again, and a missing opening makes ho.Importe throw.
        /// </summary>
        public decimal GetSaldoFinalTeorico()
        {
            try
            {
                decimal saldoFinalTeorico = 0;
                CsHistorico_operacion ho = GetAperturaCaja();

                saldoFinalTeorico = ho.Importe + GetIngresosVentas() + GetOtrosIngresos() + GetDevolucionesVentas() + GetOtrosPagos();
                return saldoFinalTeorico;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Counted cash is the Importe stored on the current closing record, which UpdateCaja can
        /// set; throws when no current closing exists.
        /// </summary>
        public decimal GetSaldoFinalArqueo()
        {
            try
            {
                decimal saldoFinalArqueo = 0;
                CsHistorico_operacion ho = GetCierreCaja();
                saldoFinalArqueo = ho.Importe;
                return saldoFinalArqueo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Counted minus expected. With a closing Importe of 320 and the 325 from the
        /// GetSaldoFinalTeorico example, the result is -5, meaning less cash than expected.
        /// GuardarArqueoCaja uses the same sign for Total_arqueo.
        /// </summary>
        public decimal GetDiferencia()
        {
            try
            {
                decimal diferencia = 0;
                CsHistorico_operacion ho = GetCierreCaja();
                diferencia = ho.Importe - GetSaldoFinalTeorico();
                return diferencia;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Edits the amount, responsible person and notes of the current opening or closing and
        /// stamps Updated_at. Other operation types return false without changes. The matching
        /// current record must exist, since ho is used without a null check.
        /// </summary>
        public bool UpdateCaja(Logic_Historico_operacion.Tipo_historico_operacion _tipo_historico_operacion, decimal _importe, string _responsable, string _observaciones)
        {
            try
            {
                bool check = true;
                CsHistorico_operacion ho = null;
                if (_tipo_historico_operacion == Logic_Historico_operacion.Tipo_historico_operacion.Abrir_caja)
                    ho = GetAperturaCaja();
                else if (_tipo_historico_operacion == Logic_Historico_operacion.Tipo_historico_operacion.Cerrar_caja)
                    ho = GetCierreCaja();
                else
                    check = false;

                if (check)
                {
                    ho.Importe = _importe;
                    ho.Responsable = _responsable;
                    ho.Observaciones = _observaciones;
                    ho.Updated_at = DateTime.Now;
                    ho.Save();
                }

                return check;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Saves a reconciliation from the figures the caller supplies; they are stored as given,
        /// and only Total_arqueo is derived here, as real minus theoretical. A current opening and
        /// closing are required. The return value is the print result, because SaveRemote_operacion
        /// either returns true or throws.
        /// </summary>
        public bool GuardarArqueoCaja(decimal _saldo_inicial,
            decimal _ingresos_ventas, decimal _otros_ingresos, decimal _devoluciones_ventas, decimal _otros_pagos,
            decimal _saldo_final_teorico, decimal _saldo_final_real,
            decimal _reposicion_cambio, decimal _entrega_saldo_caja, int _historico_operacion_detalle_id)
        {
            try
            {
                bool result = true;

                CsHistorico_operacion open = GetAperturaCaja();
                CsHistorico_operacion close = GetCierreCaja();

                // The reconciliation is saved before the links below so that its Id exists when it
                // is written into the opening, closing and detail records.
                CsArqueo_Caja arqueo_caja = new CsArqueo_Caja();
                arqueo_caja.Saldo_inicial = _saldo_inicial;
                arqueo_caja.Ingresos_ventas = _ingresos_ventas;
                arqueo_caja.Ingresos_otros = _otros_ingresos;
                arqueo_caja.Devoluciones_ventas = _devoluciones_ventas;
                arqueo_caja.Pagos_otros = _otros_pagos;
                arqueo_caja.Saldo_final_teorico = _saldo_final_teorico;
                arqueo_caja.Saldo_final_real = _saldo_final_real;
                arqueo_caja.Total_arqueo = _saldo_final_real - _saldo_final_teorico;
                arqueo_caja.Reposicion_caja = _reposicion_cambio;
                arqueo_caja.Retirado = _entrega_saldo_caja;
                arqueo_caja.Responsable_apertura = open.Responsable;
                arqueo_caja.Responsable_cierre = close.Responsable;
                arqueo_caja.Created_at = DateTime.Now;
                // Terminal_Tpv must hold a whole number here, or Convert.ToInt32 throws a
                // FormatException.
                arqueo_caja.Terminal = Convert.ToInt32(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                arqueo_caja.Save();

                // Linking both records ends the current drawer. Once the stored Id is non-zero
                // they fail the arqueo_caja_id = 0 filter, so ExisteAperturaCaja turns false and a
                // new opening is allowed.
                open.Arqueo_caja_id = arqueo_caja.Id;
                open.Save();

                close.Arqueo_caja_id = arqueo_caja.Id;
                close.Save();

                // -1 means there is no detail to link. Otherwise the detail with that id, if
                // found, is tied to this reconciliation, which is how GetLastReposicion finds it
                // later.
                if (_historico_operacion_detalle_id != -1)
                {
                    List<CsHistorico_operacion_detalle> hod = CsHistorico_operacion_detalle.GetObject(_historico_operacion_detalle_id).ToList();
                    if (hod.Count > 0)
                    {
                        hod[0].Arqueo_caja_id = arqueo_caja.Id;
                        hod[0].Save();
                    }
                }

                // The upload is only queued here; printing follows, and its result becomes the
                // method's result. Each Save above runs on its own, so an exception at this point
                // leaves them stored.
                if (SaveRemote_operacion(arqueo_caja))
                {
                    result = kernel.Logic_Print.ImprimirComprobanteArqueoCaja(arqueo_caja);
                }

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns text in the form "Created_at: responsible" for the current opening, with the
        /// date in the current culture's default format; returns an empty string when there is
        /// none.
        /// </summary>
        public string GetEstadoAperturaCaja()
        {
            try
            {
                String result = "";
                CsHistorico_operacion ho = GetAperturaCaja();
                if (ho != null)
                {
                    result = ho.Created_at.ToString() + ": " + ho.Responsable;
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same text for the current closing, or an empty string if the drawer is not closed.
        /// </summary>
        public string GetEstadoCierreCaja()
        {
            try
            {
                String result = "";
                CsHistorico_operacion ho = GetCierreCaja();
                if (ho != null)
                {
                    result = ho.Created_at.ToString() + ": " + ho.Responsable;
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Prints a stored reconciliation by id. ToList()[0] throws ArgumentOutOfRangeException
        /// when no record has that id, and the print result is discarded.
        /// </summary>
        public void ImprimirArqueoCajaTest(int _id)
        {
            try
            {
                CsArqueo_Caja ac = CsArqueo_Caja.GetObject(_id).ToList()[0];
                kernel.Logic_Print.ImprimirComprobanteArqueoCaja(ac);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Queues every stored reconciliation for upload, with no terminal filter and no check of
        /// earlier queue entries, so each call adds one new pending row per reconciliation.
        /// </summary>
        public void SendAllArqueoCaja()
        {
            try
            {
                List<CsArqueo_Caja> ac = CsArqueo_Caja.GetAll().ToList();
                foreach (CsArqueo_Caja actual in ac)
                {
                    SaveRemote_operacion(actual);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes a pending upload entry rather than sending anything: the reconciliation is
        /// serialized to indented JSON and stored with Done false, Retries 0 and the target URL.
        /// Returns true or throws.
        /// </summary>
        public bool SaveRemote_operacion(CsArqueo_Caja arqueo_caja)
        {
            try
            {
                string postData = JsonConvert.SerializeObject(arqueo_caja, Formatting.Indented);

                CsRemote_operations ro = new CsRemote_operations();
                ro.Created_at = DateTime.Now;
                ro.Done = false;
                // Operacion_id takes the reconciliation's Id, so the reconciliation must already
                // be saved before this call.
                ro.Operacion_id = arqueo_caja.Id;
                // The url setting is joined directly to "tpv/addArqueoCaja", so it must end with a
                // slash.
                ro.Url = ConfigurationSettings.AppSettings["url"].ToString() + "tpv/addArqueoCaja";
                ro.Post = postData;
                ro.Retries = 0;
                ro.Terminal = Convert.ToInt32(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                ro.Save();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Finds this terminal's newest reconciliation and returns the first detail record linked
        /// to it through arqueo_caja_id. Returns null when there is no reconciliation or it has no
        /// linked detail. Only the single newest reconciliation is checked, so older ones with
        /// details are not used.
        /// </summary>
        public CsHistorico_operacion_detalle GetLastReposicion()
        {
            try
            {
                CsHistorico_operacion_detalle reposicion = null;

                List<object> fields = new List<object>();
                List<object> values = new List<object>();
                List<object> order_by = new List<object>();
                fields.Add("terminal");
                values.Add(ConfigurationSettings.AppSettings["Terminal_Tpv"].ToString());
                order_by.Add("created_at DESC");

                List<CsArqueo_Caja> arqueo = TPVRepo.Record<CsArqueo_Caja>.GetObjectBy(fields, values, null, order_by).ToList();
                // arqueo[0] is the newest because of the created_at DESC ordering.
                if (arqueo != null && arqueo.Count > 0)
                {
                    List<object> fieldsReposicion = new List<object>();
                    List<object> valuesReposicion = new List<object>();
                    fieldsReposicion.Add("arqueo_caja_id");
                    valuesReposicion.Add(arqueo[0].Id);

                    List<CsHistorico_operacion_detalle> reposicionL = TPVRepo.Record<CsHistorico_operacion_detalle>.GetObjectBy(fieldsReposicion, valuesReposicion).ToList();
                    if (reposicionL.Count() > 0)
                    {
                        reposicion = reposicionL[0];
                    }
                }

                return reposicion;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each denomination getter calls GetLastReposicion on its own and returns 0 when nothing
        /// is found. Reading all fifteen counts runs both queries fifteen times, and each value
        /// reflects the newest reconciliation at the moment of its own call.
        /// </summary>
        public int GetBillete500FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Billete_500;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetBillete200FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Billete_200;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetBillete100FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Billete_100;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetBillete50FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Billete_50;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetBillete20FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Billete_20;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetBillete10FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Billete_10;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetBillete5FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Billete_5;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The coin getters follow the same pattern, each reading one Moneda_* field of the same
        /// detail record.
        /// </summary>
        public int GetMoneda2FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Moneda_2;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetMoneda1FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Moneda_1;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetMoneda050FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Moneda_050;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetMoneda020FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Moneda_020;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetMoneda010FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Moneda_010;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetMoneda005FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Moneda_005;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetMoneda002FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Moneda_002;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A 0 result also arises when a detail exists but stores 0, so 0 alone does not show
        /// whether a detail was found.
        /// </summary>
        public int GetMoneda001FromLastReposicion()
        {
            try
            {
                int cantidad = 0;

                CsHistorico_operacion_detalle hod = GetLastReposicion();
                if (hod != null)
                {
                    cantidad = hod.Moneda_001;
                }

                return cantidad;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
