/*
 * Handles discounts for operations in progress. It fills a DataGridView with the visible discounts
 * or with the discount applied to an operation or one of its lines, all through a shared table
 * builder. It also validates a discount id or a discount code against repository records and
 * re-checks automatic discounts when the sale total changes. Every rejection shows a warning box
 * titled with the "Title" setting and returns false, 0 or null. Totals come from GetResumen_venta,
 * and discounts are attached or removed through SetDescuentoOperacion and
 * DeleteDescuentoOperacion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using Model;
using Database;

namespace Kernel
{
    public class Logic_Descuento
    {
        CsKernel kernel;

        public Logic_Descuento(CsKernel _kernel)
        {
            this.kernel = _kernel;
        }

        bool LoadDTG(DataGridView _dtgDescuento, List<CsDescuento> _descuentos)
        {
            try
            {
                // Reuses the table already bound to the grid by clearing its rows, so the columns
                // and grid settings survive reloads; a new table is built only on the first load.
                DataTable dtDescuento = _dtgDescuento.DataSource as DataTable;
                if (dtDescuento != null) dtDescuento.Clear();
                else
                {
                    dtDescuento = new DataTable();
                    dtDescuento.Columns.Add("id");
                    dtDescuento.Columns.Add("Nombre");
                    dtDescuento.Columns.Add("Descuento");
                    dtDescuento.Columns.Add("Acumulable");
                    // Since id is the primary key, a list holding the same id twice makes Rows.Add
                    // throw.
                    dtDescuento.PrimaryKey = new DataColumn[] { dtDescuento.Columns["id"] };
                }

                foreach (CsDescuento dto in _descuentos)
                {
                    object[] arr = new object[4];
                    arr[0] = dto.Id;
                    arr[1] = dto.Nombre;
                    // A non-zero percentage wins over the fixed amount: Descuento 10 shows as
                    // "10.00%", while Descuento 0 with Importe_fijo 5 shows as "5.00€", using the
                    // current culture's decimal separator.
                    if (dto.Descuento != 0) arr[2] = dto.Descuento.ToString("0.00") + "%";
                        else arr[2] = dto.Importe_fijo.ToString("0.00") + "€";
                    if (dto.Acumulable) arr[3] = "Si";
                        else arr[3] = "No";

                    dtDescuento.Rows.Add(arr);
                }                

                _dtgDescuento.DataSource = dtDescuento;
                // Grid columns are looked up by the DataTable column names, so renaming a column
                // above requires changing these lines too.
                _dtgDescuento.Columns["id"].Visible = false;

                _dtgDescuento.Columns["Nombre"].ReadOnly = true;

                _dtgDescuento.Columns["Descuento"].ReadOnly = true;
                _dtgDescuento.Columns["Descuento"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;

                _dtgDescuento.Columns["Acumulable"].ReadOnly = true;
                _dtgDescuento.Columns["Acumulable"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;

                // Returns true on every path that does not throw; callers get false only from the
                // wrappers below.
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool LoadDTGDisponibles(DataGridView _dtgDescuento)
        {
            try
            {
                // Asks the repository for CsDescuento records by the "visible" field with value
                // true, passing "nombre" as the last argument.
                List<CsDescuento> descuentos = Database.TPVRepo.Record<CsDescuento>.GetObjectBy("visible", true, null, "nombre").ToList();
                // With no records the grid is left untouched, so it keeps whatever rows it showed
                // before.
                if (descuentos.Count() == 0) return false;
                                
                return LoadDTG(_dtgDescuento, descuentos);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool LoadDTGAplicados(DataGridView _dtgDescuento, Logic_Operacion_en_curso _operacion_en_curso)
        {
            try
            {
                List<CsDescuento> descuentos = new List<CsDescuento>();
                // A Descuento_id of 0 means the operation has no discount, so the list holds at
                // most one entry and an empty list returns false without touching the grid.
                if (_operacion_en_curso.operacion.Descuento_id != 0) descuentos.Add(_operacion_en_curso.operacion.Descuento);
                if (descuentos.Count() == 0) return false;

                return LoadDTG(_dtgDescuento, descuentos);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool LoadDTGAplicados(DataGridView _dtgDescuento, Logic_Operacion_en_curso _operacion_en_curso, int _operacion_detalle)
        {
            try
            {
                // A line id of 0 falls back to the discount applied to the whole operation.
                if (_operacion_detalle == 0) return LoadDTGAplicados(_dtgDescuento, _operacion_en_curso);
                List<CsDescuento> descuentos = new List<CsDescuento>();

                foreach (CsOperacion_detalle detalle in _operacion_en_curso.operacion.Operacion_detalles)
                {
                    // Only the first line whose Id matches is used; an unmatched id ends the loop
                    // and returns false.
                    if (detalle.Id == _operacion_detalle)
                    {
                        if (detalle.Descuento_id != 0) descuentos.Add(detalle.Descuento);

                        if (descuentos.Count() == 0) return false;

                        return LoadDTG(_dtgDescuento, descuentos);
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        public bool CheckDescuento(int _descuento_id, decimal _importe_actual)
        {
            try
            {
                // Looks the discount up by id and uses only the first record returned.
                List<CsDescuento> descuentos = Database.TPVRepo.Record<CsDescuento>.GetObjectBy("id", _descuento_id, null, null).ToList();
                if (descuentos.Count() == 0)
                {
                    MessageBox.Show("No existe ningún descuento.", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                CsDescuento descuento = descuentos[0];

                // A minimum of 0 means no minimum: with Aut_Importe_minimo 20, an importe of 15 is
                // rejected and 20 is accepted.
                if (descuento.Aut_Importe_minimo != 0 && _importe_actual < descuento.Aut_Importe_minimo)
                {
                    MessageBox.Show("El importe mínimo para aplicar este descuento es:  " + descuento.Aut_Importe_minimo.ToString("#0.00") + " €", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public int GetCodigoDescuento(string _codigo_descuento, decimal _importe_actual)
        {
            try
            {
                // Each failed check below returns 0, so a return value of 0 means the code was not
                // accepted; the checks run in order: exists, active, unused, within dates, minimum
                // amount.
                List<CsCodigo_descuento> codigos = Database.TPVRepo.Record<CsCodigo_descuento>.GetObjectBy("codigo_descuento", _codigo_descuento, null, null).ToList();
                if (codigos.Count() == 0)
                {
                    MessageBox.Show("No existe ningún descuento asociado al código introducido.", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                CsCodigo_descuento codigo = codigos[0];

                if (!codigo.Activo)
                {
                    MessageBox.Show("El código de descuento no está activo.", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                if (codigo.Uso)
                {
                    MessageBox.Show("El código de descuento ya está usado.", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                // Today's midnight is compared with Inicio's date and with Fin as stored, so the
                // code stays valid through the whole day of Fin whatever time Fin carries.
                if (DateTime.Now.Date < codigo.Inicio.Date || DateTime.Now.Date > codigo.Fin)
                {
                    MessageBox.Show("El código de descuento está caducado.", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                // Unlike the discount check above, a minimum of 0 gets no special case; with
                // Importe_minimo 30, a total of 29.99 is rejected.
                if (_importe_actual < codigo.Importe_minimo)
                {
                    MessageBox.Show("El importe mínimo para aplicar este código de descuento es:  " + codigo.Importe_minimo.ToString("#0.00") + " €", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                return codigo.Descuento_id;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool CheckDescuentosAutomaticos(Logic_Operacion_en_curso _operacion_en_curso)
        {
            try
            {
                // First step: a code whose non-zero minimum is no longer reached removes the
                // discount from the operation.
                CsCodigo_descuento codigo = _operacion_en_curso.operacion.CodigoDescuento;
                if (codigo != null)
                {
                    bool delete = false;
                    if (codigo.Importe_minimo != 0 && _operacion_en_curso.GetResumen_venta() < codigo.Importe_minimo) delete = true;

                    if (delete)
                    {
                        MessageBox.Show("No es posible continuar aplicando el descuento. El importe de la operación es menor que el importe mínimo: " + codigo.Importe_minimo.ToString("0.00") + "€", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        _operacion_en_curso.DeleteDescuentoOperacion();
                    }
                }

                CsDescuento descuento = _operacion_en_curso.operacion.Descuento;
                if (descuento != null)
                {
                    bool delete = false;

                    // Second step: only automatic discounts are removed for a low total; a
                    // manually applied discount stays whatever the amount.
                    if (descuento.Automatico)
                    {
                        // With Aut_Importe_minimo 50 and a total of 40 the discount is removed,
                        // while a total of exactly 50 keeps it, matching the >= test used when
                        // applying below.
                        if (descuento.Aut_Importe_minimo != 0 && _operacion_en_curso.GetResumen_venta() < descuento.Aut_Importe_minimo) delete = true;
                    }

                    if (delete)
                    {
                        MessageBox.Show("No es posible continuar aplicando el descuento. El importe de la operación es menor que el importe mínimo: " + descuento.Aut_Importe_minimo.ToString("0.00") + "€", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        _operacion_en_curso.DeleteDescuentoOperacion();
                    }
                }

                // Third step: only the first automatic discount returned is considered, even when
                // several are marked automatic.
                List<CsDescuento> descuentos = Database.TPVRepo.Record<CsDescuento>.GetObjectBy("automatico", true, null, null).ToList();
                if (descuentos.Count > 0)
                {
                    CsDescuento dto = descuentos[0];
                    // The date window includes both end days, and the test on Descuento_id stops
                    // the same discount from being applied and announced again on every
                    // recalculation.
                    if (DateTime.Now.Date >= dto.Aut_Fecha_inicial.Date && DateTime.Now.Date <= dto.Aut_Fecha_final.Date && _operacion_en_curso.GetResumen_venta() >= dto.Aut_Importe_minimo && _operacion_en_curso.operacion.Descuento_id != dto.Id)
                    {
                        MessageBox.Show("Se aplicará el descuento automático: " + dto.Nombre, System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // The method returns true only when this call applies a discount; removals
                        // in the earlier steps still end in false.
                        return _operacion_en_curso.SetDescuentoOperacion(dto.Id, null);
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public CsDescuento GetDescuentoTarjetaVIP()
        {
            try
            {
                CsDescuento descuento = null;

                // The VIP discount is found by its exact name "Tarjeta VIP", so renaming that
                // record in the database makes this lookup fail.
                List<CsDescuento> descuentos = Database.TPVRepo.Record<CsDescuento>.GetObjectBy("nombre", "Tarjeta VIP", null, null).ToList();
                if (descuentos.Count == 0)
                {
                    // The box offers Yes and No, but the answer is not read; the method returns
                    // null in either case.
                    MessageBox.Show("No existe el descuento Tarjeta VIP en la BD.", System.Configuration.ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                }
                else
                {
                    descuento = descuentos[0];
                }

                return descuento;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
    }
}
