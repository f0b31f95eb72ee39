/*
 * Fills a WinForms grid with VIP cards looked up through the communications layer by card, phone
 * or email, for the inventario_almacen_id setting. The public overloads check the search input,
 * fetch the cards and pass them to LoadDTG, which rebuilds the grid's DataTable and sets which
 * columns are shown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Windows.Forms;

namespace Kernel
{
    public class Logic_TarjetaVIP
    {
        private CsKernel kernel;

        public Logic_TarjetaVIP(CsKernel _kernel)
        {
            kernel = _kernel;
        }

        /// <summary>
        /// Reuses the grid's DataTable when it has one, clearing its rows but keeping its columns,
        /// so the column names used below must match; otherwise it builds a table with four text
        /// columns. Each card becomes a row of name, barcode, discount (a MaxDiscount of 15 shows
        /// as "15%") and user id; the barcode and user id columns are hidden.
        /// </summary>
        private bool LoadDTG(DataGridView _dtgTarjetasVIP, List<Model.CsTarjetaVIP> _tarjetasVIP)
        {
            try
            {
                DataTable table = _dtgTarjetasVIP.DataSource as DataTable;
                if (table != null)
                    table.Clear();
                else
                {
                    table = new DataTable();
                    table.Columns.Add("Nombre usuario");
                    table.Columns.Add("Tarjeta_vip");
                    table.Columns.Add("Descuento");
                    table.Columns.Add("Usuario_back_id");
                }

                foreach (Model.CsTarjetaVIP actual in _tarjetasVIP)
                {
                    Object[] item = { actual.UserName, actual.VipCardBarcode, actual.MaxDiscount.ToString() + "%", actual.UserId};
                    table.Rows.Add(item);
                }

                _dtgTarjetasVIP.DataSource = table;

                _dtgTarjetasVIP.Columns["Nombre usuario"].Visible = true;
                _dtgTarjetasVIP.Columns["Nombre usuario"].ReadOnly = true;
                _dtgTarjetasVIP.Columns["Tarjeta_vip"].Visible = false;
                _dtgTarjetasVIP.Columns["Descuento"].Visible = true;
                _dtgTarjetasVIP.Columns["Descuento"].ReadOnly = true;
                _dtgTarjetasVIP.Columns["Usuario_back_id"].Visible = false;

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// At least one of card, phone or email must be non-null (empty strings count), or no query
        /// runs and false is returned. An empty result shows a warning, clears the grid and returns
        /// false. A single result is preselected.
        /// </summary>
        public bool LoadDTGTarjetasVIP(DataGridView _dtgTarjetasVIP, string _tarjetaVIP, string _telefono, string _email)
        {
            try
            {
                bool result = false;
                if (_tarjetaVIP != null || _telefono != null || _email != null)
                {
                    List<Model.CsTarjetaVIP> tarjetasVIP = kernel.Logic_Communications.GetTarjetaVIP(_tarjetaVIP, _telefono, _email, ConfigurationSettings.AppSettings["inventario_almacen_id"]);
                    if (tarjetasVIP.Count == 0)
                    {
                        MessageBox.Show("No existe ninguna tarjeta VIP con esos datos.", ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        LoadDTG(_dtgTarjetasVIP, tarjetasVIP);
                    }
                    else
                    {
                        result = LoadDTG(_dtgTarjetasVIP, tarjetasVIP);
                        if (_dtgTarjetasVIP.Rows.Count == 1)
                            _dtgTarjetasVIP.Rows[0].Selected = true;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Searches only by the card number stored on the operation in progress.
        /// </summary>
        public bool LoadDTGTarjetasVIP(DataGridView _dtgTarjetasVIP, Logic_Operacion_en_curso _operacion_en_curso)
        {
            try
            {
                return LoadDTGTarjetasVIP(_dtgTarjetasVIP, _operacion_en_curso.operacion.Tarjeta_vip, null, null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
