/*
 * Looks up till operations. It loads an operation by ticket number or id into a
 * Logic_Operacion_en_curso, fills combo boxes and a DataGridView, and turns scanned codes into
 * repository keys. Tickets are shown as "5" followed by the ticket number padded to eleven digits,
 * and both Format_devolucion and the LoadDTG search strip that prefix before querying ticket_num.
 * A grid search that matches no ticket falls back to Format_producto_sku and a join on
 * operacion_detalle. GetOldestOperacionDetalle walks the links between operation details back to
 * the end of the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Model;
using Database;
using Newtonsoft.Json;
using System.Data;
using System.Windows.Forms;

namespace Kernel
{
    public class Logic_Operacion
    {
        /// <summary>
        /// Shared kernel. It supplies the logged-in user for the per-user grid filters and is
        /// passed on to each Logic_Operacion_en_curso.
        /// </summary>
        private CsKernel kernel;

        public Logic_Operacion(CsKernel _kernel)
        {
            kernel = _kernel;
        }

        /// <summary>
        /// Binds every stored operation type, showing Nombre and using Id as the value. Returns
        /// false and leaves the combo untouched when there are none.
        /// </summary>
        public bool LoadTipo_operacion(ComboBox _cmbTipo_operacion)
        {
            try
            {
                List<CsTipo_operacion> tipo_operacciones = new List<CsTipo_operacion>();
                tipo_operacciones.AddRange(TPVRepo.Record<CsTipo_operacion>.GetAll().ToList());
                if (tipo_operacciones.Count > 0)
                {
                    _cmbTipo_operacion.DataSource = tipo_operacciones;
                    _cmbTipo_operacion.DisplayMember = "Nombre";
                    _cmbTipo_operacion.ValueMember = "Id";
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Venta is 1 and the following members count up from it, so Devolucion is 2 and
        /// Devolucion_manual is 3. The enums below use the same implicit numbering from 1.
        /// </summary>
        public enum Tipo_operacion
        {
            Venta = 1,
            Devolucion,
            Devolucion_manual
        }

        public enum Estado_venta
        {
           Sku = 1,
           Metodo_pago
        }

        public enum Estado_devolucion
        {
            Operacion = 1,
            Sku_a_devolver,
        }

        public enum Estado_cambio
        {
           Operacion = 1,
           Sku_a_cambiar,
        }

        public enum Metodo_Pago
        {
            Efectivo = 1,
            Tarjeta,
            TPV_Externo,
        }

        /// <summary>
        /// A ticket number of zero or below returns null without a query. Otherwise the first
        /// operation with that ticket_num is wrapped with the kernel, and null is returned if there
        /// is none.
        /// </summary>
        public Logic_Operacion_en_curso LoadOperacionByTicket(int _ticket_num)
        {
            try
            {
                if (_ticket_num>0)
                {
                    List<CsOperacion> operacions = TPVRepo.Record<CsOperacion>.GetObjectBy("ticket_num", _ticket_num).ToList();
                    if (operacions.Count > 0)
                        return new Logic_Operacion_en_curso(kernel, operacions[0]);
                    else
                        return null;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Works like LoadOperacionByTicket but is keyed on id and has no range check on the
        /// argument.
        /// </summary>
        public Logic_Operacion_en_curso LoadOperacionByOperacionId(int _operacion_id)
        {
            try
            {
                List<CsOperacion> operacions = TPVRepo.Record<CsOperacion>.GetObjectBy("id", _operacion_id).ToList();
                if (operacions.Count > 0)
                    return new Logic_Operacion_en_curso(kernel, operacions[0]);
                else
                    return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Tries three candidate keys in order and returns the first that matches a stored SKU. The
        /// candidates are: the code without its last character, left-padded to 12; the code as
        /// typed; then the whole code padded to 12. For "1234567" the first candidate is
        /// "000000123456". When none match, the first candidate is returned, not the raw input. An
        /// empty code makes Remove throw.
        /// </summary>
        public string Format_producto_sku(string _producto_sku)
        {
            try
            {
                string producto_sku = _producto_sku.Remove(_producto_sku.Length - 1, 1).PadLeft(12, '0');
                List<CsProducto_sku> productos = TPVRepo.Record<CsProducto_sku>.GetObjectBy("producto_sku", producto_sku).ToList();
                if (productos.Count == 0)
                {
                    productos = TPVRepo.Record<CsProducto_sku>.GetObjectBy("producto_sku",_producto_sku).ToList();
                    if (productos.Count > 0)
                        producto_sku = _producto_sku;
                    else
                    {
                        productos = TPVRepo.Record<CsProducto_sku>.GetObjectBy("producto_sku", _producto_sku.PadLeft(12, '0')).ToList();
                        if (productos.Count > 0)
                            producto_sku = _producto_sku.PadLeft(12, '0');                        
                    }
                }
                return producto_sku;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the code as typed if some operation has that ticket_num. Otherwise, a code that
        /// starts with "5" and has at least 12 characters loses that first character and keeps the
        /// next eleven, so "500000001234" becomes "00000001234". That shortened form is returned
        /// whether or not the second lookup finds anything.
        /// </summary>
        public string Format_devolucion(string _devolucion)
        {
            try
            {
                string devolucion = _devolucion;
                List<CsOperacion> operacions = TPVRepo.Record<CsOperacion>.GetObjectBy("ticket_num", devolucion, null, "created_at").Reverse().ToList();
                if (operacions.Count > 0)
                    return devolucion;
                if (_devolucion.StartsWith("5")&& _devolucion.Length>=12)
                    devolucion = _devolucion.Substring(1, 11);
                operacions = TPVRepo.Record<CsOperacion>.GetObjectBy("ticket_num", devolucion, null, "created_at").Reverse().ToList();
                if (operacions.Count > 0)
                    return devolucion;
                return devolucion;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fills the grid from one of five queries: a text search, or one of the four combinations
        /// of the date filter and the all-users flag. With _fecha only the date part of _datetime
        /// is used. Without _todos only the operations of kernel.UserLogged are listed. Returns
        /// false, with the bound table emptied, when nothing is found.
        /// </summary>
        public bool LoadDTG(DataGridView _dtgOperacion, string _search, bool _todos, bool _fecha, DateTime _datetime)
        {
            try
            {
                List<CsOperacion> operaciones = null;
                if (_search != null && _search != "")
                {
                    string ticket = _search;
                    // Reverses the display format written into the Ticket column below, so a shown
                    // "500000001234" searches ticket_num "00000001234".
                    if (_search.StartsWith("5")&&_search.Length>=12)
                        ticket = _search.Substring(1, 11);
                    // Reverse flips the repository's created_at ordering, and every listing branch
                    // here does the same.
                    operaciones = TPVRepo.Record<CsOperacion>.GetObjectBy("ticket_num", ticket, null, "created_at").Reverse().ToList();
                    if (operaciones.Count == 0)
                    {
                        // No ticket matched, so the text is treated as a product code. It is
                        // normalised like a scan, then matched against operations that have a
                        // detail row with that producto_sku.
                        _search = kernel.Logic_Operacion.Format_producto_sku(_search);
                        operaciones = TPVRepo.Record<CsOperacion>.GetObjectJoin("operacion_detalle b", "a.id", "b.operacion_id", "b.producto_sku", _search).ToList();
                    }
                }
                else
                {
                    if (_fecha)
                    {
                        if (_todos)
                            operaciones = TPVRepo.Record<CsOperacion>.GetObjectBy("created_at", _datetime.Date, null, "created_at").Reverse().ToList();
                        else
                        {
                            List<object> objects = new List<object>();
                            List<object> values = new List<object>();
                            List<object> criterio_between = new List<object>();
                            objects.Add("usuario_id");
                            objects.Add("created_at");
                            values.Add(kernel.UserLogged.Id);
                            values.Add(_datetime.Date);
                            criterio_between.Add("created_at");
                            // The user id and the date are sent as paired field and value lists,
                            // with created_at named as a between criterion. The repository decides
                            // how that range is built.
                            operaciones = TPVRepo.Record<CsOperacion>.GetObjectBy(objects, values, null, criterio_between).Reverse().ToList();
                        }
                    }
                    else
                    {
                        if (_todos)
                            operaciones = TPVRepo.Record<CsOperacion>.GetAll(null, "created_at").Reverse().ToList();
                        else
                            operaciones = TPVRepo.Record<CsOperacion>.GetObjectBy("usuario_id", kernel.UserLogged.Id, null, "created_at").Reverse().ToList();
                    }
                }

                // Reusing the bound table keeps the grid's columns. Clearing it first means an
                // empty result shows an empty grid instead of the previous rows.
                DataTable dt = _dtgOperacion.DataSource as DataTable;
                if (dt != null)
                    dt.Clear();
                if (operaciones.Count == 0)
                {
                    return false;
                }
                if (dt==null)
                {
                    dt = new DataTable();
                    dt.Columns.Add("id", typeof(System.Int32));
                    dt.Columns.Add("Terminal", typeof(System.Int32));
                    dt.Columns.Add("Tipo", typeof(System.String));
                    dt.Columns.Add("Ticket", typeof(System.Int64));
                    dt.Columns.Add("Total (€)", typeof(System.Decimal));
                    dt.Columns.Add("Nº Art.", typeof(System.Int32));
                    dt.Columns.Add("Fecha", typeof(System.DateTime));
                    dt.Columns.Add("Nombre Factura", typeof(System.String));
                    dt.Columns.Add("Ticket Vinculado", typeof(System.Int64));
                    // With id as the primary key, each operation can be added only once, and a
                    // repeated id makes Rows.Add throw a constraint error.
                    dt.PrimaryKey = new DataColumn[] { dt.Columns["id"] };
                }
                
                foreach (CsOperacion operacion in operaciones)
                {
                    try
                    {
                        // Operations without a positive ticket number are left out of the grid.
                        if (operacion.Ticket_num > 0)
                        {
                            object[] o = new object[9];
                            o[0] = operacion.Id;
                            o[1] = operacion.Terminal_id;
                            if(operacion.Tipo_operacion!=null)
                                o[2] = operacion.Tipo_operacion.Nombre;
                            else
                                o[2] = "";
                            // Display form of the ticket: ticket 1234 becomes "500000001234".
                            o[3] = "5"+ operacion.Ticket_num.ToString().PadLeft(11,'0');
                            o[4] = operacion.Total_cobrado;
                            o[5] = operacion.Operacion_detalles.Count;
                            o[6] = operacion.Updated_at.ToString();
                            if (operacion.Factura != null)
                                o[7] = operacion.Factura.Nombre;
                            else
                                o[7] = "";
                            // Without a linked operation, o[8] stays null and the cell is left
                            // without a value.
                            if (operacion.Operacion_vinculada!=null)
                                o[8] = "5" + operacion.Operacion_vinculada.Ticket_num.ToString().PadLeft(11, '0');
                            dt.Rows.Add(o);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

                // The column settings below need the columns generated from the bound table, so
                // they must come after binding. id stays hidden while the row still carries the
                // operation key.
                _dtgOperacion.DataSource = dt;
                _dtgOperacion.Columns["id"].Visible = false;
                _dtgOperacion.Columns["Terminal"].ReadOnly = true;
                _dtgOperacion.Columns["Terminal"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgOperacion.Columns["Tipo"].ReadOnly = true;
                _dtgOperacion.Columns["Tipo"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgOperacion.Columns["Ticket"].ReadOnly = true;
                _dtgOperacion.Columns["Ticket"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgOperacion.Columns["Total (€)"].ReadOnly = true;
                _dtgOperacion.Columns["Total (€)"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgOperacion.Columns["Nº Art."].ReadOnly = true;
                _dtgOperacion.Columns["Nº Art."].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgOperacion.Columns["Fecha"].ReadOnly = true;
                _dtgOperacion.Columns["Fecha"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgOperacion.Columns["Nombre Factura"].ReadOnly = true;
                _dtgOperacion.Columns["Nombre Factura"].AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader;
                _dtgOperacion.Columns["Ticket Vinculado"].ReadOnly = true;
                _dtgOperacion.Columns["Ticket Vinculado"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Follows OperacionDetalleVinculada recursively and returns the last detail in the chain:
        /// if A links to B and B links to C, the result is C. A detail with no link returns itself.
        /// The chain must end for the recursion to stop.
        /// </summary>
        public CsOperacion_detalle GetOldestOperacionDetalle(CsOperacion_detalle _operacion_detalle)
        {
            try
            {
                if (_operacion_detalle.OperacionDetalleVinculada!=null)
                    return GetOldestOperacionDetalle(_operacion_detalle.OperacionDetalleVinculada);
                return _operacion_detalle;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
