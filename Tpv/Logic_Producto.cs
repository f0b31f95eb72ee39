/*
 * Keeps a local product catalogue in step with a remote service and feeds it into Windows Forms
 * grids, combo boxes, picture boxes and label printing. UpdateProductos pages through remote
 * results per campaign and hands each page to SaveProductos, which upserts a product, its
 * attribute row, its data row with tax ids, and its SKUs in parent-to-child order, stamping each
 * child with its parent's id. Read methods query the local repository and prefer rows whose
 * Deleted_at is null. Several of them retry once, after resetting the repository instance, when
 * the error text reports a closed connection. Load methods either query locally or call the remote
 * service, choosing by Logic_Campanya.IsTypeNice for the campaign. All collaboration goes through
 * the kernel passed to the constructor.
 */
using Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Kernel
{
    /// <summary>
    /// UpdateProductos touches no controls and reports only through the BackgroundWorker it is
    /// given, so it can run on that worker. The Load, grid, image and print methods set control
    /// properties or the cursor, and Windows Forms expects that on the thread that created the
    /// controls. The class holds no state besides the kernel reference.
    /// </summary>
    public class Logic_Producto
    {
        #region Private
        /// <summary>
        /// Single shared entry point to the sibling logic objects used here: Logic_Campanya for
        /// campaign checks, Logic_Communications for remote queries and images, Logic_Log for error
        /// logging, Logic_Operacion for SKU formatting and Logic_Print_Etiquetas for label
        /// printing. It is set once by the constructor and is the only field.
        /// </summary>
        private CsKernel kernel;
        #endregion

        #region Constructor
        /// <summary>
        /// No null check is made, so a null kernel fails only later, at the first method that
        /// reaches through it.
        /// </summary>
        public Logic_Producto(CsKernel _kernel)
        {
            kernel = _kernel;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Picks one of four query shapes from which filters are null. A null campaign means a full
        /// resync of every active campaign. Otherwise the filters narrow to campaign only, campaign
        /// plus marca, or campaign plus temporada, which also carries marca and the configured
        /// warehouse. Progress uses three forms: percentage 0 with a text message, -1 with the page
        /// size, and the 1-based item index from SaveProductos. The method returns true or throws;
        /// it never returns false.
        /// </summary>
        public bool UpdateProductos(
            BackgroundWorker _backWorker,
            string campanya_id,
            string temporada_id,
            string marca_id)
        {
            try
            {
                // A missing or blank setting becomes null. The value is sent only in the branch
                // where temporada_id is given; every other remote call here passes null in that
                // position.
                String inventario_almacen_id = null;
                if (ConfigurationSettings.AppSettings["inventario_almacen_id"] != null && ConfigurationSettings.AppSettings["inventario_almacen_id"].ToString() != "")
                {
                    inventario_almacen_id = ConfigurationSettings.AppSettings["inventario_almacen_id"].ToString();
                }

                // Only the full resync soft-deletes first; the campaign-filtered branches below
                // leave existing local rows untouched apart from the upserts.
                if (campanya_id == null)
                {
                    // Stamps every live row in the four product tables as deleted before the
                    // reload. Rows the server sends again are upserted by the Save helpers. Rows
                    // it no longer sends are never touched again and keep this stamp, which hides
                    // them from every query here that asks for deleted_at IS NULL. Each call reads
                    // DateTime.Now separately, so the four stamps can differ slightly.
                    Database.TPVRepo.Record<CsProducto>.Update("SET deleted_at=@0 WHERE deleted_at IS NULL", DateTime.Now);
                    Database.TPVRepo.Record<CsProducto_atributos>.Update("SET deleted_at=@0 WHERE deleted_at IS NULL", DateTime.Now);
                    Database.TPVRepo.Record<CsProducto_datos>.Update("SET deleted_at=@0 WHERE deleted_at IS NULL", DateTime.Now);
                    Database.TPVRepo.Record<CsProducto_sku>.Update("SET deleted_at=@0 WHERE deleted_at IS NULL", DateTime.Now);


                    // Walks only campaigns stored locally and fetches each one only if its id is
                    // in the active list. An active campaign missing from the local table is
                    // therefore skipped.
                    List<CsCampanya> campanyas = Database.TPVRepo.Record<CsCampanya>.GetAll().ToList();
                    List<string> campanyasActivas = kernel.Logic_Campanya.GetCampanyasActivas(); 
                    foreach (CsCampanya campanya in campanyas)
                    {
                        if(campanyasActivas.Contains(campanya.Campanya_id))
                        {
                            // Paging runs from page 0 in blocks of 10000 and stops only on a null
                            // or empty answer, not on a short page. Example: 23000 products gives
                            // pages 0, 1 and 2 with 10000, 10000 and 3000 items, then page 3 comes
                            // back empty and ends the loop.
                            Boolean pending = true;
                            Int32 page = 0;
                            Int32 limit = 10000;
                            while (pending)
                            {
                                try
                                {
                                    // A percentage of 0 with a string state carries a status
                                    // message. The ReportProgress(-1, count) that follows carries
                                    // the page size, and SaveProductos then reports item indices
                                    // 1..count with fixed text.
                                    if (_backWorker != null) _backWorker.ReportProgress(0, "Obteniendo Productos de la campaña: " + campanya.Campanya_id + " - " + campanya.Nombre + " (Page: " + page + ")");
                                    // The call sites in this class fix the GetProducto argument
                                    // order: sku, campaign id, marca id, attribute 1, attribute 2,
                                    // name, temporada id, matricula, limit, page, a flag, and
                                    // warehouse id. Paged calls pass false for the flag, and
                                    // unpaged calls pass true with limit and page of 0.
                                    List<CsProductoServer> productosServer = kernel.Logic_Communications.GetProducto(null, campanya.Campanya_id, null, null, null, null, null, null, limit, page, false, null);
                                    if (productosServer != null && productosServer.Count > 0)
                                    {
                                        if (_backWorker != null) _backWorker.ReportProgress(-1, productosServer.Count);
                                        if (_backWorker != null) _backWorker.ReportProgress(0, "Actualizando Productos (Page: " + page + ")...");
                                        // A failure inside one product is logged and swallowed in
                                        // the single-product SaveProductos, so one bad product
                                        // does not stop the page; page++ then asks for the next
                                        // block.
                                        SaveProductos(productosServer, _backWorker);
                                        page++;
                                    }
                                    else
                                        pending = false;
                                }
                                catch (Exception ex)
                                {
                                    // An error from the remote call, or one escaping the save
                                    // loop, ends every remaining page and campaign. Rows already
                                    // stamped as deleted and pages already saved stay as they are.
                                    throw ex;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With a campaign given, the filters nest: no temporada and no marca, marca
                    // without temporada, or temporada with whatever marca was passed, null
                    // included.
                    if (temporada_id == null)
                    {
                        if (marca_id == null)
                        {
                            // Campaign-only reload. It uses the same paging as the full resync,
                            // but nothing is soft-deleted first.
                            Boolean pending = true;
                            Int32 page = 0;
                            Int32 limit = 10000;
                            while (pending)
                            {
                                try
                                {
                                    if (_backWorker != null) _backWorker.ReportProgress(0, "Obteniendo Productos de la campaña: " + campanya_id + " (Page: " + page + ")");
                                    List<CsProductoServer> productosServer = kernel.Logic_Communications.GetProducto(null, campanya_id, null, null, null, null, null, null, limit, page, false, null);
                                    if (productosServer != null && productosServer.Count > 0)
                                    {
                                        if (_backWorker != null) _backWorker.ReportProgress(-1, productosServer.Count);
                                        if (_backWorker != null) _backWorker.ReportProgress(0, "Actualizando Productos (Page: " + page + ")...");
                                        SaveProductos(productosServer, _backWorker);
                                        page++;
                                    }
                                    else
                                        pending = false;
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }
                            }
                        }
                        else
                        {
                            // Same paging, with marca_id added as the third remote argument.
                            Boolean pending = true;
                            Int32 page = 0;
                            Int32 limit = 10000;
                            while (pending)
                            {
                                try
                                {
                                    if (_backWorker != null) _backWorker.ReportProgress(0, "Obteniendo Productos de la campaña: " + campanya_id + " (Page: " + page + ")");
                                    List<CsProductoServer> productosServer = kernel.Logic_Communications.GetProducto(null, campanya_id, marca_id, null, null, null, null, null, limit, page, false, null);
                                    if (productosServer != null && productosServer.Count > 0)
                                    {
                                        if (_backWorker != null) _backWorker.ReportProgress(-1, productosServer.Count);
                                        if (_backWorker != null) _backWorker.ReportProgress(0, "Actualizando Productos (Page: " + page + ")...");
                                        SaveProductos(productosServer, _backWorker);
                                        page++;
                                    }
                                    else
                                        pending = false;
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Temporada branch; it is taken whatever marca_id holds, so marca_id may
                        // still be null here.
                        Boolean pending = true;
                        Int32 page = 0;
                        Int32 limit = 10000;
                        while (pending)
                        {
                            try
                            {
                                if (_backWorker != null) _backWorker.ReportProgress(0, "Obteniendo Productos de la campaña: " + campanya_id + " (Page: " + page + ")");
                                // The only update query that sends temporada_id and the configured
                                // warehouse id together.
                                List<CsProductoServer> productosServer = kernel.Logic_Communications.GetProducto(null, campanya_id, marca_id, null, null, null, temporada_id, null, limit, page, false, inventario_almacen_id);
                                if (productosServer != null && productosServer.Count > 0)
                                {
                                    if (_backWorker != null) _backWorker.ReportProgress(-1, productosServer.Count);
                                    if (_backWorker != null) _backWorker.ReportProgress(0, "Actualizando Productos (Page: " + page + ")...");
                                    SaveProductos(productosServer, _backWorker);
                                    page++;
                                }
                                else
                                    pending = false;
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                        }
                    }
                }
                // Reached only after every page loop has ended on an empty or null page.
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region Private Methods
        #region SaveMethods
        /// <summary>
        /// Upserts a page one product at a time. iProducto is 1-based and is passed as the progress
        /// percentage, so on a 10000-item page it climbs well past 100. The per-product return
        /// value is ignored, so this method returns true even when products failed and were logged.
        /// </summary>
        private bool SaveProductos(List<CsProductoServer> _productos, BackgroundWorker _backWorker)
        {
            try
            {
                Int32 iProducto = 0;
                foreach (CsProductoServer productoServer in _productos)
                {
                    iProducto++;
                    if (_backWorker != null) _backWorker.ReportProgress(iProducto, "Actualizando Productos... ");
                    SaveProductos(productoServer, _backWorker);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Saves one server product graph in dependency order: product, attribute row, tax rates,
        /// data row, then each SKU. Before each child is saved, the parent's id is copied onto it
        /// from the incoming server objects. The Save helpers write separate local copies and do
        /// not change these objects, so the ids are the ones received from the server. Errors are
        /// logged and turn into false.
        /// </summary>
        private bool SaveProductos(CsProductoServer _producto_server, BackgroundWorker _backWorker)
        {
            try
            {
                SaveProducto(_producto_server.ProductoDatos.ProductoAtributos.Producto);
                // The attribute row must carry the product id before SaveProducto_atributos copies
                // it into the local row.
                _producto_server.ProductoDatos.ProductoAtributos.Producto_id = _producto_server.ProductoDatos.ProductoAtributos.Producto.Producto_id;
                SaveProducto_atributos(_producto_server.ProductoDatos.ProductoAtributos);
                // Cost and sale tax ids both come from the same Taxa value. It is resolved through
                // SaveTipo_iva, which returns the id of an existing rate row or creates one.
                _producto_server.ProductoDatos.Tipo_iva_coste_id = SaveTipo_iva((decimal)_producto_server.ProductoDatos.Taxa);
                _producto_server.ProductoDatos.Tipo_iva_venta_id = SaveTipo_iva((decimal)_producto_server.ProductoDatos.Taxa);
                // The data row must carry the attribute row id and both tax ids before
                // SaveProducto_datos copies it.
                _producto_server.ProductoDatos.Producto_atributos_id = _producto_server.ProductoDatos.ProductoAtributos.Producto_atributos_id;
                SaveProducto_datos(_producto_server.ProductoDatos);
                // Each SKU is reported and then linked. The progress text shows the SKU's
                // Producto_datos_id from before the reassignment below.
                foreach (CsProducto_sku producto_sku in _producto_server.ProductoDatos.ProductoSku)
                {
                    if (_backWorker != null) _backWorker.ReportProgress(0, "Actualizando Productos: " + _producto_server.ProductoDatos.ProductoAtributos.Producto_id + " - " + _producto_server.ProductoDatos.ProductoAtributos.Producto_atributos_id + " - " + producto_sku.Producto_datos_id + " - " + producto_sku.Producto_sku_id);
                    // Links each SKU to the data row's id before the SKU is upserted.
                    producto_sku.Producto_datos_id = _producto_server.ProductoDatos.Producto_datos_id;
                    SaveProducto_sku(producto_sku);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Logs and returns false instead of throwing. Rows already written for this
                // product, such as the product or attribute row, stay saved.
                kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.Error, ex);
                return false;
            }
        }
        /// <summary>
        /// Upsert keyed by producto_id: it loads the first matching local row, or starts a new one,
        /// copies the incoming fields over it and saves it. If several rows share the id, only the
        /// first returned is updated.
        /// </summary>
        private bool SaveProducto(CsProducto _producto)
        {
            try
            {
                CsProducto producto = new CsProducto();
                List<CsProducto> producto_db = Database.TPVRepo.Record<CsProducto>.GetObjectBy("producto_id", _producto.Producto_id).ToList();
                if (producto_db.Count > 0) producto = producto_db[0];
                producto.Copy(_producto);
                producto.Save();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Find-or-create on the rate value. An existing row with that tax rate returns its Id
        /// unchanged; otherwise a new row holding only the rate is saved, and its Id is read after
        /// Save. Example: a rate already stored yields its id, while an unseen rate adds one row
        /// and yields the new id.
        /// </summary>
        private Int32 SaveTipo_iva(decimal _tipo_iva)
        {
            try
            {
                CsTipo_iva tipo_iva = new CsTipo_iva();
                List<CsTipo_iva> tipo_iva_db = Database.TPVRepo.Record<CsTipo_iva>.GetObjectBy("tipo_iva", _tipo_iva).ToList();
                if (tipo_iva_db.Count > 0) return tipo_iva_db[0].Id;
                tipo_iva.Tipo_iva = _tipo_iva;
                tipo_iva.Save();
                return tipo_iva.Id;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same upsert as SaveProducto, keyed by producto_atributos_id.
        /// </summary>
        private bool SaveProducto_atributos(CsProducto_atributos _producto_atributos)
        {
            try
            {
                CsProducto_atributos producto_atributos = new CsProducto_atributos();
                List<CsProducto_atributos> producto_atributos_db = Database.TPVRepo.Record<CsProducto_atributos>.GetObjectBy("producto_atributos_id", _producto_atributos.Producto_atributos_id).ToList();
                if (producto_atributos_db.Count > 0) producto_atributos = producto_atributos_db[0];
                producto_atributos.Copy(_producto_atributos);
                producto_atributos.Save();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same upsert, keyed by producto_datos_id. The caller has already filled in the attribute
        /// row id and both tax ids.
        /// </summary>
        private bool SaveProducto_datos(CsProducto_datos _producto_datos)
        {
            try
            {
                CsProducto_datos producto_datos = new CsProducto_datos();
                List<CsProducto_datos> producto_datos_db = Database.TPVRepo.Record<CsProducto_datos>.GetObjectBy("producto_datos_id", _producto_datos.Producto_datos_id).ToList();
                if (producto_datos_db.Count > 0) producto_datos = producto_datos_db[0];
                producto_datos.Copy(_producto_datos);
                producto_datos.Save();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Upsert keyed by producto_sku_id. When that id is null no lookup is made, so a new local
        /// row is always created, and repeated syncs of such an SKU add rows each time.
        /// </summary>
        private bool SaveProducto_sku(CsProducto_sku _producto_sku)
        {
            try
            {
                CsProducto_sku producto_sku = new CsProducto_sku();
                if (_producto_sku.Producto_sku_id != null)
                {
                    List<CsProducto_sku> producto_sku_db = Database.TPVRepo.Record<CsProducto_sku>.GetObjectBy("producto_sku_id", _producto_sku.Producto_sku_id).ToList();
                    if (producto_sku_db.Count > 0)
                    {
                        producto_sku = producto_sku_db[0];
                    }
                }
                producto_sku.Copy(_producto_sku);
                producto_sku.Save();
                // The SKU code is checked only after saving. A null code or one whose length is
                // not 12 is still kept and the method still returns true; the mismatch is written
                // to the error log without throwing. Example: a code of "12345" is saved and
                // logged.
                if (producto_sku.Producto_sku == null || producto_sku.Producto_sku.Length != 12)
                {
                    kernel.Logic_Log.WriteLog(Log.csLog.LogTypus.Error, new Exception("El producto_sku:" + producto_sku.Producto_sku_id + " no tiene el tamaño de sku deseado: " + producto_sku.Producto_sku));
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region GetMethods
        /// <summary>
        /// Returns null for a null id or no match. Rows are sorted with CsProducto_sku.Compare,
        /// then the first row whose Deleted_at is null is returned; if all are deleted, the first
        /// sorted deleted row is returned instead.
        /// </summary>
        public CsProducto_sku GetProducto_sku(string _producto_sku_id, bool _reintentar = true)
        {
            try
            {
                if (_producto_sku_id != null)
                {
                    List<CsProducto_sku> products = Database.TPVRepo.Record<CsProducto_sku>.GetObjectBy("producto_sku_id", _producto_sku_id).ToList();
                    products.Sort(CsProducto_sku.Compare);
                    if (products.Count > 0)
                    {
                        foreach (CsProducto_sku product in products)
                        {
                            if (product.Deleted_at == null) return product;
                        }
                        return products[0];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // One retry only: when the error text contains the closed-connection message, the
                // repository instance is reset and the method calls itself with _reintentar false.
                // A second failure, or any other error, is rethrown.
                if (_reintentar && ex.Message.Contains("Connection must be valid and open"))
                {
                    Database.TPVRepo.ResetInstance();
                    return GetProducto_sku(_producto_sku_id, false);
                }
                throw ex;
            }
        }
        /// <summary>
        /// Collects up to _cantidad SKU codes for one data row: first live ones in sort order, then
        /// deleted ones to top up. The list is returned only if it reaches exactly _cantidad;
        /// otherwise a message box appears and null is returned. _cantidad 0 yields an empty list.
        /// </summary>
        public List<string> GetAvailableProducto_sku(Int32 _producto_datos_id, Int32 _cantidad, bool _reintentar = true)
        {
            try
            {
                List<string> producto_sku_list = new List<string>();
                List<CsProducto_sku> producto_sku_db = Database.TPVRepo.Record<CsProducto_sku>.GetObjectBy("producto_datos_id", _producto_datos_id).ToList();
                producto_sku_db.Sort(CsProducto_sku.Compare);
                if (producto_sku_db.Count > 0)
                {
                    foreach (CsProducto_sku producto_sku in producto_sku_db)
                    {
                        // Example: _cantidad 3 with two live and two deleted rows takes both live
                        // codes here and one deleted code in the top-up pass.
                        if (producto_sku_list.Count < _cantidad && producto_sku.Deleted_at == null)
                            producto_sku_list.Add(producto_sku.Producto_sku);
                    }
                    // The top-up pass runs only when live rows could not cover the request. It
                    // reuses the same sorted list, so deleted rows are taken in Compare order too.
                    if (producto_sku_list.Count < _cantidad)
                    {
                        foreach (CsProducto_sku producto_sku in producto_sku_db)
                        {
                            if (producto_sku_list.Count < _cantidad && producto_sku.Deleted_at != null)
                                producto_sku_list.Add(producto_sku.Producto_sku);
                        }
                    }
                }

                if (producto_sku_list.Count == _cantidad)
                    return producto_sku_list;
                else
                {
                    // The count shown is every row for the data id, deleted ones included.
                    // Example: four rows in total and _cantidad 5 shows "Solo hay 4" and returns
                    // null. The caption comes from the Title app setting, which must be present
                    // for ToString to succeed.
                    MessageBox.Show("Solo hay " + producto_sku_db.Count + " artículos disponibles.", ConfigurationSettings.AppSettings["Title"].ToString(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                    return null;
                }
            }
            catch (Exception ex)
            {
                if (_reintentar && ex.Message.Contains("Connection must be valid and open"))
                {
                    Database.TPVRepo.ResetInstance();
                    return GetAvailableProducto_sku(_producto_datos_id, _cantidad, false);
                }
                throw ex;
            }
        }
        /// <summary>
        /// Looks up rows by SKU code rather than by id. It keeps rows whose state id is not 3, that
        /// are live and that have their Producto_datos loaded. If none qualify, it falls back to
        /// the first sorted row when that row has Producto_datos. With no local rows at all, it
        /// turns to the server.
        /// </summary>
        public List<CsProducto_sku> GetAvailableProducto_sku(string _producto_sku, bool _reintentar = true)
        {
            try
            {
                List<CsProducto_sku> producto_sku_list = new List<CsProducto_sku>();
                List<CsProducto_sku> producto_sku_db = Database.TPVRepo.Record<CsProducto_sku>.GetObjectBy("producto_sku", _producto_sku).ToList();
                producto_sku_db.Sort(CsProducto_sku.Compare);
                if (producto_sku_db.Count > 0)
                {
                    foreach (CsProducto_sku producto_sku in producto_sku_db)
                    {
                        if (producto_sku.Estado_sku_id != 3 && producto_sku.Deleted_at == null && producto_sku.Producto_datos != null)
                            producto_sku_list.Add(producto_sku);
                    }

                    // Fallback when every local row is deleted, in state 3 or missing its data;
                    // the result may still be empty if the first row has no Producto_datos.
                    if (producto_sku_list.Count == 0 && producto_sku_db[0].Producto_datos != null)
                        producto_sku_list.Add(producto_sku_db[0]);
                }
                else
                {
                    // GetAndSaveProducto_skuFromBack calls back into this method after saving. The
                    // cycle ends once the local query finds at least one row, or once the server
                    // returns no matching SKU.
                    producto_sku_list = GetAndSaveProducto_skuFromBack(_producto_sku);
                }
                return producto_sku_list;
            }
            catch (Exception ex)
            {
                if (_reintentar && ex.Message.Contains("Connection must be valid and open"))
                {
                    Database.TPVRepo.ResetInstance();
                    return GetAvailableProducto_sku(_producto_sku, false);
                }
                throw ex;
            }
        }
        /// <summary>
        /// Shows the wait cursor and restores it in finally, also around the retry. Only campaigns
        /// for which IsTypeNice is true are fetched; others return false. Each returned product
        /// whose Ref_garleto equals _matricula exactly is saved, and true means at least one match
        /// reached SaveProductos, even if that save was logged as failed. The as-cast gives null
        /// for a null or non-CsCampanya argument, and reading Campanya_id then throws.
        /// </summary>
        public Boolean GetAndSaveProductoFromBack(Object _campanya, Object _temporada, String _matricula, String _atributo1, String _atributo2, bool _reintentar = true)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                Boolean getAndSave = false;
                if (kernel.Logic_Campanya.IsTypeNice((_campanya as CsCampanya).Campanya_id))
                {
                    // Uses the same unpaged remote query as the location grid, filtered by
                    // campaign, temporada, matricula and the two attributes.
                    List<CsProductoServer> productosServer = GetListaProductosServer(_campanya, _temporada, _matricula, _atributo1, _atributo2);
                    if (productosServer != null && productosServer.Count > 0)
                    {
                        foreach (CsProductoServer producto_server in productosServer)
                        {
                            CsProducto_datos producto_datos = producto_server.ProductoDatos;
                            if (producto_datos != null)
                            {
                                // The remote filter can return other references, so only an exact
                                // Ref_garleto match is stored.
                                if (producto_datos.Ref_garleto == _matricula)
                                {
                                    SaveProductos(producto_server, null);
                                    getAndSave = true;
                                }
                            }
                        }
                    }
                }
                return getAndSave;
            }
            catch (Exception ex)
            {
                if (_reintentar && ex.Message.Contains("Connection must be valid and open"))
                {
                    Database.TPVRepo.ResetInstance();
                    return GetAndSaveProductoFromBack(_campanya, _temporada, _matricula, _atributo1, _atributo2, false);
                }
                throw ex;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// Searches every active campaign on the server for products carrying the given SKU code,
        /// passing the configured warehouse id, which may be null. The first product that has an
        /// exact code match and saves without error ends the search with a fresh local lookup. If
        /// the save fails, scanning continues. An empty list means no campaign returned the SKU.
        /// </summary>
        public List<CsProducto_sku> GetAndSaveProducto_skuFromBack(string _producto_sku, bool _reintentar = true)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                List<CsProducto_sku> producto_skus = new List<CsProducto_sku>();
                List<String> campanyas = kernel.Logic_Campanya.GetCampanyasActivas();
                foreach (String campanya_id in campanyas)
                {
                    List<CsProductoServer> productos = kernel.Logic_Communications.GetProducto(_producto_sku, campanya_id, null, null, null, null, null, null, 0, 0, true, ConfigurationSettings.AppSettings["inventario_almacen_id"]);
                    if (productos != null && productos.Count > 0)
                    {
                        foreach (CsProductoServer productoServer in productos)
                        {
                            CsProducto_datos producto_datos = productoServer.ProductoDatos;
                            if (producto_datos != null)
                            {
                                foreach (CsProducto_sku producto_sku in producto_datos.ProductoSku)
                                {
                                    if (producto_sku.Producto_sku == _producto_sku)
                                    {
                                        // Returns the local view, filtered and sorted by
                                        // GetAvailableProducto_sku, rather than the server
                                        // objects.
                                        if (SaveProductos(productoServer, null))
                                            return GetAvailableProducto_sku(_producto_sku);
                                    }
                                }
                            }
                        }
                    }
                }
                return producto_skus;
            }
            catch (Exception ex)
            {
                if (_reintentar && ex.Message.Contains("Connection must be valid and open"))
                {
                    Database.TPVRepo.ResetInstance();
                    return GetAndSaveProducto_skuFromBack(_producto_sku, false);
                }
                throw ex;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// Returns the first row for the id whose Deleted_at is null, else the first row in
        /// repository order, since no sort is applied here. Returns null when nothing matches. The
        /// id is passed as a string.
        /// </summary>
        public CsProducto_datos GetProducto_datos(String _producto_datos_id, bool _reintentar = true)
        {
            try
            {
                List<CsProducto_datos> productos = Database.TPVRepo.Record<CsProducto_datos>.GetObjectBy("producto_datos_id", _producto_datos_id).ToList();
                if (productos.Count > 0)
                {
                    foreach (CsProducto_datos producto in productos)
                    {
                        if (producto.Deleted_at == null) return producto;
                    }
                    return productos[0];
                }
                return null;
            }
            catch (Exception ex)
            {
                if (_reintentar && ex.Message.Contains("Connection must be valid and open"))
                {
                    Database.TPVRepo.ResetInstance();
                    return GetProducto_datos(_producto_datos_id, false);
                }
                throw ex;
            }
        }
        #endregion

        #region LoadMethods
        /// <summary>
        /// Does nothing when the SKU is not found locally. The image URL is taken from the SKU's
        /// linked data row, and when no bitmap comes back the control's ErrorImage is shown
        /// instead.
        /// </summary>
        public void LoadImageByProducto_sku_id(PictureBox _pct, String _producto_sku_id)
        {
            try
            {
                CsProducto_sku producto_sku = GetProducto_sku(_producto_sku_id);
                if (producto_sku != null)
                {
                    string url = producto_sku.Producto_datos.Img_url;
                    Bitmap image_sku = kernel.Logic_Communications.GetImageFromUrl(url);
                    if (image_sku != null)
                        _pct.Image = kernel.Logic_Communications.GetImageFromUrl(url);
                    else
                        _pct.Image = _pct.ErrorImage;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same as the SKU version but starts from the data id, and the fetched bitmap is assigned
        /// directly.
        /// </summary>
        public void LoadImageByProducto_datos_id(PictureBox _pct, String _producto_datos_id)
        {
            try
            {
                CsProducto_datos producto_datos = GetProducto_datos(_producto_datos_id);
                if (producto_datos != null)
                {
                    string url = producto_datos.Img_url;
                    Bitmap image_pd = kernel.Logic_Communications.GetImageFromUrl(url);
                    if (image_pd != null)
                        _pct.Image = image_pd;
                    else
                        _pct.Image = _pct.ErrorImage;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Writes the product description into any control's Text. The only guard is on
        /// ProductoAtributos; an unknown SKU leaves the text unchanged.
        /// </summary>
        public void LoadDescriptionByProducto_sku_id(Control _control_description, String _producto_sku_id)
        {
            try
            {
                CsProducto_sku producto_sku = GetProducto_sku(_producto_sku_id);
                if (producto_sku != null)
                {
                    if (producto_sku.Producto_datos.ProductoAtributos != null)
                        _control_description.Text = producto_sku.Producto_datos.ProductoAtributos.Producto.Descripcion;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same as the SKU version. Here ProductoAtributos and its Producto are dereferenced
        /// without a check, so a data row missing either throws.
        /// </summary>
        public void LoadDescriptionByProducto_datos_id(Control _control_description, String _producto_datos_id)
        {
            try
            {
                CsProducto_datos producto_datos = GetProducto_datos(_producto_datos_id);
                if (producto_datos != null)
                {
                    _control_description.Text = producto_datos.ProductoAtributos.Producto.Descripcion;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Marks a grid line as cancelled by setting its estado column to "Anulado". The grid's
        /// DataSource must be a DataTable with an operacion_detalle_id column. Every row is scanned
        /// and the last match wins. A missing id changes nothing, and the method still returns
        /// true.
        /// </summary>
        public bool AnularOperacion_detalle(DataGridView _dtg, int _operacion_detalle_id)
        {
            try
            {
                DataTable dt = _dtg.DataSource as DataTable;
                Boolean find = false;
                DataRow row_find = null;
                foreach (DataRow row in dt.Rows)
                {
                    // Convert.ToInt32 throws on a DBNull id, and reading a row already marked
                    // Deleted throws too, so every row scanned must be readable.
                    if (Convert.ToInt32(row["operacion_detalle_id"]) == _operacion_detalle_id)
                    {
                        row_find = row;
                        find = true;
                    }
                }
                if (find && row_find != null) row_find["estado"] = "Anulado";

                // Rebinding the same table, or null when it has no rows, refreshes the grid.
                // Rows.Count includes rows marked Deleted that were not yet accepted.
                if (dt.Rows.Count > 0)
                    _dtg.DataSource = dt;
                else
                    _dtg.DataSource = null;

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Reverses AnularOperacion_detalle by setting estado back to "Venta", with the same scan,
        /// last-match and rebind rules.
        /// </summary>
        public bool RecuperarOperacion_detalle(DataGridView _dtg, int _operacion_detalle_id)
        {
            try
            {
                DataTable dt = _dtg.DataSource as DataTable;
                Boolean find = false;
                DataRow row_find = null;
                foreach (DataRow row in dt.Rows)
                {
                    if (Convert.ToInt32(row["operacion_detalle_id"]) == _operacion_detalle_id)
                    {
                        row_find = row;
                        find = true;
                    }
                }
                if (find && row_find != null) row_find["estado"] = "Venta";

                if (dt.Rows.Count > 0)
                    _dtg.DataSource = dt;
                else
                    _dtg.DataSource = null;
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Removes the matching grid line with the same scan and rebind rules. DataRow.Delete
        /// removes an added row outright, but a row that was unchanged or modified stays in Rows
        /// marked Deleted until AcceptChanges.
        /// </summary>
        public bool DeleteOperacion_detalle(DataGridView _dtg, int _operacion_detalle_id)
        {
            try
            {
                DataTable dt = _dtg.DataSource as DataTable;
                Boolean find = false;
                DataRow row_find = null;
                foreach (DataRow row in dt.Rows)
                {
                    if (Convert.ToInt32(row["operacion_detalle_id"]) == _operacion_detalle_id)
                    {
                        row_find = row;
                        find = true;
                    }
                }
                if (find && row_find != null) row_find.Delete();

                if (dt.Rows.Count > 0)
                    _dtg.DataSource = dt;
                else
                    _dtg.DataSource = null;
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Fills the product grid from data rows. An existing DataTable is cleared and reused, and
        /// its columns are assumed to be the 13 built below. Each row array must follow that column
        /// order: id, reference, marca, name, attribute summary, previous price, discount, sale
        /// price, L and E counts, two raw attribute values and campaign id.
        /// </summary>
        private bool LoadDTG(DataGridView _dtgProductos,
            List<CsProducto_datos> producto_datos_db
            )
        {
            try
            {
                // Clear keeps the columns and drops the rows, so repeated searches do not rebuild
                // the schema.
                DataTable dt = _dtgProductos.DataSource as DataTable;
                if (dt != null)
                    dt.Clear();            
                else
                {
                    dt = new DataTable();
                    dt.Columns.Add("producto_datos_id");
                    dt.Columns.Add("Ref.Of.");
                    dt.Columns.Add("Marca");
                    dt.Columns.Add("Producto");
                    dt.Columns.Add("Atributos");
                    dt.Columns.Add("PVA");
                    dt.Columns.Add("Dto");
                    dt.Columns.Add("PVP");
                    dt.Columns.Add("L", typeof(Int32));
                    dt.Columns.Add("E", typeof(Int32));
                    dt.Columns.Add("atributo_valor_1");
                    dt.Columns.Add("atributo_valor_2");
                    dt.Columns.Add("campanya_id");
                }

                // Every data row's ProductoAtributos and its Producto are dereferenced without
                // checks, so both must be loaded.
                foreach (CsProducto_datos producto_datos in producto_datos_db)
                {
                    object[] drArray = new object[13];
                    drArray[0] = producto_datos.Producto_datos_id;
                    drArray[1] = producto_datos.Ref_garleto;
                    drArray[2] = producto_datos.ProductoAtributos.Producto.Marca;
                    drArray[3] = producto_datos.ProductoAtributos.Producto.Nombre;
                    string atributos = "";
                    // Builds the summary from each pair with both name and value set, as the first
                    // letter of the name, ": " and the value, joined by ", ". Example: Talla/M and
                    // Color/Rojo give "T: M, C: Rojo". When pair 1 is skipped but a later pair is
                    // present, the text starts with the ", " separator.
                    if (producto_datos.ProductoAtributos.Atributo_nombre_1 != null &&
                        producto_datos.ProductoAtributos.Atributo_nombre_1 != "" &&
                        producto_datos.ProductoAtributos.Atributo_valor_1 != null &&
                    producto_datos.ProductoAtributos.Atributo_valor_1 != ""
                        )
                        atributos += producto_datos.ProductoAtributos.Atributo_nombre_1.Substring(0, 1) + ": " + producto_datos.ProductoAtributos.Atributo_valor_1;
                    if (producto_datos.ProductoAtributos.Atributo_nombre_2 != null &&
                        producto_datos.ProductoAtributos.Atributo_nombre_2 != "" &&
                        producto_datos.ProductoAtributos.Atributo_valor_2 != null &&
                    producto_datos.ProductoAtributos.Atributo_valor_2 != ""
                        )
                        atributos += ", " + producto_datos.ProductoAtributos.Atributo_nombre_2.Substring(0, 1) + ": " + producto_datos.ProductoAtributos.Atributo_valor_2;
                    if (producto_datos.ProductoAtributos.Atributo_nombre_3 != null &&
                        producto_datos.ProductoAtributos.Atributo_nombre_3 != "" &&
                        producto_datos.ProductoAtributos.Atributo_valor_3 != null &&
                    producto_datos.ProductoAtributos.Atributo_valor_3 != ""
                        )
                        atributos += ", " + producto_datos.ProductoAtributos.Atributo_nombre_3.Substring(0, 1) + ": " + producto_datos.ProductoAtributos.Atributo_valor_3;
                    if (producto_datos.ProductoAtributos.Atributo_nombre_4 != null &&
                        producto_datos.ProductoAtributos.Atributo_nombre_4 != "" &&
                        producto_datos.ProductoAtributos.Atributo_valor_4 != null &&
                    producto_datos.ProductoAtributos.Atributo_valor_4 != ""
                        )
                        atributos += ", " + producto_datos.ProductoAtributos.Atributo_nombre_4.Substring(0, 1) + ": " + producto_datos.ProductoAtributos.Atributo_valor_4;
                    drArray[4] = atributos;
                    // Prices are formatted with two decimals in the current culture and a euro
                    // sign appended.
                    drArray[5] = producto_datos.Precio_anterior.ToString("0.00") + "€";
                    // Discount is 100 minus the sale price as a rounded percentage of the previous
                    // price. Example: previous 50.00 and sale 35.00 give 70 and show "30%".
                    // Math.Round rounds halves to even, so 12.5 becomes 12. A previous price of 0
                    // shows "0%" and avoids dividing by zero.
                    if (producto_datos.Precio_anterior != 0)
                        drArray[6] = (100 - (Int32)Math.Round((producto_datos.Precio_venta / producto_datos.Precio_anterior) * 100)).ToString() + "%";
                    else
                        drArray[6] = "0%";
                    drArray[7] = producto_datos.Precio_venta.ToString("0.00") + "€";

                    // Stock counts are computed only for live data rows; a deleted data row shows
                    // 0 and 0.
                    if (producto_datos.Deleted_at == null)
                    {

                        Int32 Local = 0;
                        Int32 externo = 0;
                        if (producto_datos.ProductoSku != null)
                        {
                            foreach (CsProducto_sku producto_sku in producto_datos.ProductoSku)
                            {
                                // An SKU is counted only when its state id is not 3 and it is
                                // live.
                                if (producto_sku.Estado_sku_id != 3 && producto_sku.Deleted_at == null)
                                {
                                    // With a warehouse configured, SKUs in that warehouse or with
                                    // an empty warehouse id count as L and all others as E.
                                    // Example: setting "A1" with SKUs in "A1", "" and "B2" gives L
                                    // 2, E 1. With no setting, every counted SKU goes to L.
                                    if (ConfigurationSettings.AppSettings["inventario_almacen_id"] != null && ConfigurationSettings.AppSettings["inventario_almacen_id"].ToString() != "")
                                    {
                                        if (producto_sku.Inventario_almacen_id == ConfigurationSettings.AppSettings["inventario_almacen_id"].ToString() || producto_sku.Inventario_almacen_id == "")
                                            Local++;
                                        else
                                            externo++;
                                    }
                                    else
                                    {
                                        Local++;
                                    }
                                }
                            }
                        }
                        drArray[8] = Local;
                        drArray[9] = externo;
                    }
                    else
                    {
                        drArray[8] = 0;
                        drArray[9] = 0;
                    }

                    // The hidden columns keep the raw first two attribute values, or null when
                    // empty, apart from the display summary.
                    if (producto_datos.ProductoAtributos.Atributo_valor_1 != null &&
                        producto_datos.ProductoAtributos.Atributo_valor_1 != ""
                        )
                        drArray[10] = producto_datos.ProductoAtributos.Atributo_valor_1;
                    else
                        drArray[10] = null;
                    if (producto_datos.ProductoAtributos.Atributo_valor_2 != null &&
                        producto_datos.ProductoAtributos.Atributo_valor_2 != ""
                        )
                        drArray[11] = producto_datos.ProductoAtributos.Atributo_valor_2;
                    else
                        drArray[11] = null;

                    drArray[12] = producto_datos.ProductoAtributos.Producto.Campanya_id;
                    dt.Rows.Add(drArray);
                }

                // Binding has to come first, because the grid creates its columns from the table
                // and the named lookups below need them.
                _dtgProductos.DataSource = dt;

                // The id, raw attribute and campaign columns stay hidden but are kept in the bound
                // table for row lookups.
                _dtgProductos.Columns["producto_datos_id"].Visible = false;
                _dtgProductos.Columns["Ref.Of."].ReadOnly = true;
                _dtgProductos.Columns["Ref.Of."].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgProductos.Columns["Marca"].ReadOnly = true;
                _dtgProductos.Columns["Marca"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgProductos.Columns["Producto"].ReadOnly = true;
                _dtgProductos.Columns["Atributos"].ReadOnly = true;
                _dtgProductos.Columns["PVA"].ReadOnly = true;
                _dtgProductos.Columns["PVA"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgProductos.Columns["Dto"].ReadOnly = true;
                _dtgProductos.Columns["Dto"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgProductos.Columns["PVP"].ReadOnly = true;
                _dtgProductos.Columns["PVP"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgProductos.Columns["L"].ReadOnly = true;
                _dtgProductos.Columns["L"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgProductos.Columns["E"].ReadOnly = true;
                _dtgProductos.Columns["E"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                _dtgProductos.Columns["atributo_valor_1"].Visible = false;
                _dtgProductos.Columns["atributo_valor_2"].Visible = false;
                _dtgProductos.Columns["campanya_id"].Visible = false;
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Searches local live data rows in three steps. First an exact cod_ean match. Then a
        /// ref_garleto prefix match. Finally the input is formatted as an SKU, a live SKU row is
        /// found, and its data row's Ref_garleto is loaded exactly. Returns false, leaving the grid
        /// as it was, when a step finds nothing. A null search returns true without touching the
        /// grid.
        /// </summary>
        public bool LoadDTGBySkuGarleto(DataGridView _dtgProductos, string _search, List<Logic_Operacion_en_curso> _operaciones_en_curso)
        {
            try
            {
                if (_search != null)
                {
                    // The field and value lists pair up by index; deleted_at is paired with the
                    // text "IS NULL" so only live rows are asked for.
                    List<Object> campos = new List<Object>();
                    campos.Add("cod_ean");
                    campos.Add("deleted_at");
                    List<Object> valores = new List<Object>();
                    valores.Add(_search);
                    valores.Add("IS NULL");
                    List<CsProducto_datos> producto_datos_db = Database.TPVRepo.Record<CsProducto_datos>.GetObjectBy(campos, valores).ToList();
                    if (producto_datos_db.Count == 0)
                    {
                        campos = new List<Object>();
                        campos.Add("ref_garleto");
                        campos.Add("deleted_at");
                        valores = new List<Object>();
                        // Single quotes are doubled so a quote in the search cannot end the
                        // literal early. Example: O'N becomes LIKE 'O''N%'.
                        valores.Add("LIKE '" + _search.Replace("'", "''") + "%'");
                        valores.Add("IS NULL");
                        producto_datos_db = Database.TPVRepo.Record<CsProducto_datos>.GetObjectBy(campos, valores).ToList();
                        if (producto_datos_db.Count == 0)
                        {
                            // Logic_Operacion turns the raw input into the stored SKU form before
                            // the exact producto_sku lookup.
                            string sku = kernel.Logic_Operacion.Format_producto_sku(_search);
                            campos = new List<Object>();
                            campos.Add("producto_sku");
                            campos.Add("deleted_at");
                            valores = new List<Object>();
                            valores.Add(sku);
                            valores.Add("IS NULL");
                            List<CsProducto_sku> producto_sku_db = Database.TPVRepo.Record<CsProducto_sku>.GetObjectBy(campos, valores).ToList();
                            if (producto_sku_db.Count == 0) return false;
                            campos = new List<Object>();
                            campos.Add("ref_garleto");
                            campos.Add("deleted_at");
                            valores = new List<Object>();
                            // Only the first matching SKU is used, and its Producto_datos must be
                            // loaded to read the reference.
                            valores.Add(producto_sku_db[0].Producto_datos.Ref_garleto);
                            valores.Add("IS NULL");
                            producto_datos_db = Database.TPVRepo.Record<CsProducto_datos>.GetObjectBy(campos, valores).ToList();
                            if (producto_datos_db.Count == 0)
                            {
                                // EL CODIGO DE BARRAS NO ESTÁ EN NUESTRA BBDD
                                return false;
                            }
                        }
                    }
                    LoadDTG(_dtgProductos, producto_datos_db);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Queries the server, not the local tables, and shows the results with the same grid
        /// layout as the local searches. Nothing runs when _sku is null, although an empty string
        /// is accepted. The object arguments are cast with as and their properties read, so a
        /// non-null argument of the wrong type throws. An empty answer leaves the grid unchanged
        /// and still returns true.
        /// </summary>
        public bool LoadDTGNice(DataGridView _dtgProductos, String _sku, Object _campanya, Object _marca, Object _atributo_1, Object _atributo_2, String _nombre, Object _temporada)
        {
            try
            {
                if (_sku != null)
                {
                    String sku = null;
                    String campanya_id = null;
                    String marca_id = null;
                    String atributo_1 = null;
                    String atributo_2 = null;
                    String temporada_id = null;
                    String matricula = null;

                    long tmp;
                    if (_sku != null && _sku != "")
                    {
                        // An all-digit entry that fits in a long is treated as an SKU; anything
                        // else, including digit strings too long for a long, is sent as matricula.
                        if (long.TryParse(_sku, out tmp))
                        {
                            // SKUs are normalised to 12 characters. Example: "12345" becomes
                            // "000000012345", and a 13-digit code keeps its first 12 digits.
                            if (_sku.Length > 12)
                                sku = _sku.Remove(12);
                            else
                                sku = _sku.PadLeft(12, '0');
                        }
                        else
                        {
                            matricula = _sku;
                        }
                    }

                    if (_campanya != null)
                        campanya_id = (_campanya as CsCampanya).Campanya_id;
                    if (_marca != null)
                        marca_id = (_marca as CsMarca).Id;
                    if (_atributo_1 != null)
                        atributo_1 = (_atributo_1 as CsAtributo).Atributo;
                    if (_atributo_2 != null)
                        atributo_2 = (_atributo_2 as CsAtributo).Atributo;
                    // An empty id or the "Todas" entry added by LoadTemporadasNice means no
                    // temporada filter.
                    if (_temporada != null &&
                        (_temporada as CsTemporada).Id != "" &&
                        (_temporada as CsTemporada).Id != "Todas"
                        )
                        temporada_id = (_temporada as CsTemporada).Id;

                    List<CsProductoServer> productosServer = kernel.Logic_Communications.GetProducto(sku, campanya_id, marca_id, atributo_1, atributo_2, _nombre, temporada_id, matricula, 0, 0, true, null);
                    // Only the data part of each server product is passed to LoadDTG, which reads
                    // its attribute, product and SKU collections from that object.
                    if (productosServer.Count > 0)
                    {
                        List<CsProducto_datos> producto_datos_db = new List<CsProducto_datos>();
                        foreach (CsProductoServer productoServer in productosServer)
                        {
                            producto_datos_db.Add(productoServer.ProductoDatos);
                        }
                        LoadDTG(_dtgProductos, producto_datos_db);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Finds live data rows by campaign and marca, joining the queried table, called a, to
        /// producto_atributos b, producto c and producto_sku d. The first two attribute values are
        /// added as filters when present and not null. Returns false without touching the grid when
        /// nothing matches.
        /// </summary>
        public bool LoadDTGByMarcaGarleto(DataGridView _dtgProductos, Object _campanya, Object _marca, List<Object> _atributos)
        {
            try
            {
                List<Object> tablas = new List<Object>();
                List<Object> tabla_campos1 = new List<Object>();
                List<Object> tabla_campos2 = new List<Object>();
                List<Object> campos = new List<Object>();
                List<Object> valores = new List<Object>();
                List<Object> campos_devolver = new List<Object>();
                tablas.Add("producto_atributos b");
                tablas.Add("producto c");
                tablas.Add("producto_sku d");
                // tabla_campos1 and tabla_campos2 pair join keys by index, so
                // a.producto_atributos_id joins b, b.producto_id joins c and a.producto_datos_id
                // joins d; the two lists must stay aligned with tablas.
                tabla_campos1.Add("a.producto_atributos_id");
                tabla_campos2.Add("b.producto_atributos_id");
                tabla_campos1.Add("b.producto_id");
                tabla_campos2.Add("c.producto_id");
                tabla_campos1.Add("a.producto_datos_id");
                tabla_campos2.Add("d.producto_datos_id");
                campos.Add("c.campanya_id");
                // The campaign and marca objects are passed as they are, not converted to ids as
                // in the remote searches.
                valores.Add(_campanya);
                campos.Add("c.marca");
                valores.Add(_marca);
                campos_devolver.Add("a.producto_datos_id");
                if (_atributos != null)
                {
                    if (_atributos.Count > 0 && _atributos[0] != null)
                    {
                        campos.Add("b.atributo_valor_1");
                        valores.Add(_atributos[0]);
                    }
                    if (_atributos.Count > 1 && _atributos[1] != null)
                    {
                        campos.Add("b.atributo_valor_2");
                        valores.Add(_atributos[1]);
                    }
                }
                // The deleted_at condition is added last, so it applies whichever optional
                // attribute filters came before.
                campos.Add("a.deleted_at");
                valores.Add("IS NULL");
                List<CsProducto_datos> producto_datos_db = Database.TPVRepo.Record<CsProducto_datos>.GetObjectJoin(tablas, tabla_campos1, tabla_campos2, campos, valores, campos_devolver).ToList();
                if (producto_datos_db.Count == 0) return false;

                LoadDTG(_dtgProductos, producto_datos_db);
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Finds live data rows whose product name contains the given text, joining b and c as in
        /// the marca search. Convert.ToString turns null into an empty string, which gives LIKE
        /// '%%' and matches every named product. Returns false when nothing matches.
        /// </summary>
        public bool LoadDTGByNombreGarleto(DataGridView _dtgProductos, Object _nombre)
        {
            try
            {
                List<Object> tablas = new List<Object>();
                List<Object> tabla_campos1 = new List<Object>();
                List<Object> tabla_campos2 = new List<Object>();
                List<Object> campos = new List<Object>();
                List<Object> valores = new List<Object>();
                List<Object> campos_devolver = new List<Object>();
                tablas.Add("producto_atributos b");
                tablas.Add("producto c");
                tabla_campos1.Add("a.producto_atributos_id");
                tabla_campos2.Add("b.producto_atributos_id");
                tabla_campos1.Add("b.producto_id");
                tabla_campos2.Add("c.producto_id");
                campos.Add("c.nombre");
                campos.Add("a.deleted_at");
                // Quotes are doubled here too, and the text is wrapped in % on both sides for a
                // contains match.
                valores.Add("LIKE '%" + Convert.ToString(_nombre).Replace("'", "''") + "%'");
                valores.Add("IS NULL");
                List<CsProducto_datos> producto_datos_db = Database.TPVRepo.Record<CsProducto_datos>.GetObjectJoin(tablas, tabla_campos1, tabla_campos2, campos, valores, null, null).ToList();
                if (producto_datos_db.Count == 0) return false;

                LoadDTG(_dtgProductos, producto_datos_db);
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Flattens the SKUs of every server product into one list, in server order and without
        /// filtering by state or deletion. Each product's ProductoDatos and its ProductoSku are
        /// dereferenced, so both must be present.
        /// </summary>
        public List<CsProducto_sku> GetListaProductosSku(Object _campanya, Object _temporada, String _matricula, String _atributo1, String _atributo2)
        {
            try
            {
                List<CsProducto_sku> producto_skus = new List<CsProducto_sku>();
                List<CsProductoServer> productos = GetListaProductosServer(_campanya, _temporada, _matricula, _atributo1, _atributo2);
                if (productos.Count > 0)
                {
                    foreach (CsProductoServer producto in productos)
                    {
                        foreach (CsProducto_sku producto_sku in producto.ProductoDatos.ProductoSku)
                        {
                            producto_skus.Add(producto_sku);
                        }
                    }
                }

                return producto_skus;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Shared remote lookup for the location grid, the SKU list and GetAndSaveProductoFromBack.
        /// It converts the campaign and temporada objects to ids, sends the attributes and
        /// matricula as given, and asks unpaged with limit and page of 0.
        /// </summary>
        public List<CsProductoServer> GetListaProductosServer(Object _campanya, Object _temporada, String _matricula, String _atributo1, String _atributo2)
        {
            try
            {

                String campanya_id = null;
                String temporada_id = null;
                if (_campanya != null)
                    campanya_id = (_campanya as CsCampanya).Campanya_id;
                // An empty id or "Todas" means no temporada filter.
                if (_temporada != null &&
                    (_temporada as CsTemporada).Id != "" &&
                    (_temporada as CsTemporada).Id != "Todas"
                    )
                    temporada_id = (_temporada as CsTemporada).Id;

                return kernel.Logic_Communications.GetProducto(null, campanya_id, null, _atributo1, _atributo2, null, temporada_id, _matricula, 0, 0, true, null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Shows how many SKUs each warehouse holds for the given filters. An existing DataTable is
        /// cleared and reused, and is assumed to have the Localizacion and Cantidad columns.
        /// </summary>
        public bool LoadDTGByLocalizacion(DataGridView _dtgProductos, Object _campanya, Object _temporada, String _matricula, String _atributo1, String _atributo2)
        {
            try
            {
                List<CsProducto_sku> producto_skus = GetListaProductosSku(_campanya, _temporada, _matricula, _atributo1, _atributo2);


                DataTable dt = _dtgProductos.DataSource as DataTable;
                if (dt != null)
                    dt.Clear();
                else
                {
                    dt = new DataTable();
                    dt.Columns.Add("Localizacion");
                    dt.Columns.Add("Cantidad");
                }
                // Groups by warehouse name and counts members. Example: three SKUs in one
                // warehouse and one in another give two rows, with counts 3 and 1. SKUs in every
                // state, deleted ones included, are counted.
                var almacenesEnGrupos = producto_skus
                                        .GroupBy(producto_sku => producto_sku.Inventario_almacen_nombre)
                                        .Select(group => new { Almacen = group.Key, Count = group.Count() });
                foreach (var grupo in almacenesEnGrupos)
                {
                    object[] drArray = new object[2];
                    drArray[0] = grupo.Almacen;
                    drArray[1] = grupo.Count;
                    dt.Rows.Add(drArray);
                }



                // Binding comes before the column settings for the same reason as in LoadDTG.
                _dtgProductos.DataSource = dt;

                _dtgProductos.Columns["Localizacion"].ReadOnly = true;
                _dtgProductos.Columns["Localizacion"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                _dtgProductos.Columns["Cantidad"].ReadOnly = true;
                _dtgProductos.Columns["Cantidad"].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Chooses the source of the brand list: the remote service when IsTypeNice is true for the
        /// campaign, otherwise the local product table. The campaign is read before branching, so a
        /// null campaign throws here.
        /// </summary>
        public bool LoadMarcas(ComboBox _cmbMarcas, Object _campanya, Object _temporada)
        {
            try
            {
                bool isLoadMarcas = false;
                if (kernel.Logic_Campanya.IsTypeNice((_campanya as CsCampanya).Campanya_id))
                {
                    isLoadMarcas = LoadMarcasNice(_cmbMarcas, _campanya as CsCampanya, _temporada as CsTemporada);
                }
                else
                {
                    isLoadMarcas = LoadMarcasGarleto(_cmbMarcas, _campanya as CsCampanya);
                }
                return isLoadMarcas;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Lists local brands grouped by marca for the campaign. When the campaign is null or has
        /// an empty id, all four lists stay empty and the query runs without them. The items are
        /// CsProducto objects, which LoadAtributoGarleto later casts back from the selected brand.
        /// </summary>
        private bool LoadMarcasGarleto(ComboBox _cmbMarcas, CsCampanya _campanya)
        {
            try
            {
                List<Object> campos = new List<Object>();
                List<Object> valores = new List<Object>();
                List<Object> campos_devolver = new List<Object>();
                List<Object> campos_agrupar = new List<Object>();
                if (_campanya != null && _campanya.Campanya_id != "")
                {
                    campos.Add("campanya_id");
                    valores.Add(_campanya.Campanya_id);
                    campos_devolver.Add("marca");
                    campos_agrupar.Add("marca");
                }
                List<CsProducto> marcas = new List<CsProducto>();
                // A blank first entry gives the combo an empty choice. Because of it the count
                // test below always passes, so the method returns true or throws.
                marcas.Add(new CsProducto());
                marcas.AddRange(Database.TPVRepo.Record<CsProducto>.GetObjectBy(campos, valores, campos_devolver, campos_agrupar));

                if (marcas.Count > 0)
                {
                    _cmbMarcas.DataSource = marcas;
                    _cmbMarcas.DisplayMember = "Marca";
                    _cmbMarcas.ValueMember = "Marca";
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Lists brands from the remote service for the campaign and temporada, each sent only when
        /// set. An empty id or "Todas" drops the temporada filter.
        /// </summary>
        private bool LoadMarcasNice(ComboBox _cmbMarcas, CsCampanya _campanya, CsTemporada _temporada)
        {
            try
            {
                String campanya = null;
                String temporada = null;
                if (_campanya != null && _campanya.Campanya_id != "")
                    campanya = _campanya.Campanya_id;
                if (_temporada != null && _temporada.Id != "" && _temporada.Id != "Todas")
                    temporada = _temporada.Id;

                List<CsMarca> marcas = new List<CsMarca>();
                // A blank CsMarca leads the list as the empty choice, so the count test always
                // passes.
                marcas.Add(new CsMarca());
                marcas.AddRange(kernel.Logic_Communications.GetMarcas(campanya, temporada));

                if (marcas.Count > 0)
                {
                    _cmbMarcas.DataSource = marcas;
                    _cmbMarcas.DisplayMember = "Marca";
                    // Unlike the local list, the value here is the brand Id, which LoadDTGNice
                    // reads back from the selected CsMarca.
                    _cmbMarcas.ValueMember = "Id";
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Chooses the attribute source the same way as LoadMarcas. The remote path gets typed
        /// objects through as-casts, and the local path gets the raw selections plus the column
        /// name to list.
        /// </summary>
        public bool LoadAtributo(ComboBox _cmbAtributo, Object _campanya, Object _marca, Object _atributo1, String nombre_atributo, Object _temporada)
        {
            try
            {
                bool isLoadAtributo = false;
                if (kernel.Logic_Campanya.IsTypeNice((_campanya as CsCampanya).Campanya_id))
                {
                    isLoadAtributo = LoadAtributoNice(_cmbAtributo, _atributo1 as CsAtributo, _campanya as CsCampanya, _marca as CsMarca, _temporada as CsTemporada);
                }
                else isLoadAtributo = LoadAtributoGarleto(_cmbAtributo, _marca, _atributo1, nombre_atributo);
                return isLoadAtributo;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Lists distinct-looking values of one attribute column from live attribute rows, joined
        /// to producto b to filter by brand. The first attribute value is also used as a filter
        /// when a selection is given. nombre_atributo is used both as the returned column and as
        /// the display and value member, so it must name a column and a CsProducto_atributos
        /// property alike.
        /// </summary>
        private bool LoadAtributoGarleto(ComboBox _cmbAtributo, Object _marca, Object _atributo1, String nombre_atributo)
        {
            try
            {
                List<Object> tablas = new List<Object>();
                List<Object> tabla_campos1 = new List<Object>();
                List<Object> tabla_campos2 = new List<Object>();
                List<Object> campos = new List<Object>();
                List<Object> valores = new List<Object>();
                List<Object> campos_devolver = new List<Object>();
                tablas.Add("producto b");
                tabla_campos1.Add("a.producto_id");
                tabla_campos2.Add("b.producto_id");
                if (_marca != null)
                {
                    campos.Add("b.marca");
                    // The brand selection must be a CsProducto, as supplied by LoadMarcasGarleto;
                    // any other type gives null here and throws.
                    valores.Add((_marca as CsProducto).Marca);
                }
                if (_atributo1 != null)
                {
                    campos.Add("a.atributo_valor_1");
                    valores.Add((_atributo1 as CsProducto_atributos).Atributo_valor_1);
                }
                campos.Add("a.deleted_at");
                valores.Add("IS NULL");
                campos_devolver.Add("a." + nombre_atributo);
                List<CsProducto_atributos> producto_atributos_db = new List<CsProducto_atributos>();
                // A blank entry leads the list before the query results are appended.
                producto_atributos_db.Add(new CsProducto_atributos());
                producto_atributos_db.AddRange(Database.TPVRepo.Record<CsProducto_atributos>.GetObjectJoin(tablas, tabla_campos1, tabla_campos2, campos, valores, campos_devolver));
                // More than 2 entries means the blank plus at least two real values. Example:
                // blank plus one value gives 2, which hides the combo and returns false, so a
                // single option is never offered.
                if (producto_atributos_db.Count > 2)
                {
                    _cmbAtributo.Visible = true;
                    _cmbAtributo.DataSource = producto_atributos_db;
                    _cmbAtributo.DisplayMember = nombre_atributo;
                    _cmbAtributo.ValueMember = nombre_atributo;
                    return true;
                }
                else
                {
                    _cmbAtributo.Visible = false;
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Asks the remote service for attribute values, filtered by the first attribute, campaign,
        /// brand and temporada when each is set; "Todas" and an empty id drop the temporada filter.
        /// </summary>
        private bool LoadAtributoNice(ComboBox _cmbAtributo, CsAtributo _atributo1, CsCampanya _campanya, CsMarca _marca, CsTemporada _temporada)
        {
            try
            {
                List<CsAtributo> atributos = new List<CsAtributo>();
                String atributo_1 = null;
                String campanya_id = null;
                String marca_id = null;
                String temporada_id = null;

                if (_atributo1 != null)
                    atributo_1 = _atributo1.Atributo;
                if (_campanya != null)
                    campanya_id = _campanya.Campanya_id;
                if (_marca != null)
                    marca_id = _marca.Id;
                if (_temporada != null &&
                    _temporada.Id != "" &&
                    _temporada.Id != "Todas"
                    )
                    temporada_id = _temporada.Id;

                // The blank first entry makes the count test always pass, so the combo is always
                // shown here, unlike the local version, which hides it.
                atributos.Add(new CsAtributo());
                atributos.AddRange(kernel.Logic_Communications.GetAtributos(atributo_1, campanya_id, marca_id, temporada_id));
                if (atributos.Count > 0)
                {
                    _cmbAtributo.DataSource = atributos;
                    _cmbAtributo.DisplayMember = "Atributo";
                    _cmbAtributo.ValueMember = "Id";
                    _cmbAtributo.Visible = true;
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Fills the temporada combo from the remote service.
        /// </summary>
        public bool LoadTemporadasNice(ComboBox _cmbTemporadas)
        {
            try
            {
                List<CsTemporada> temporadas = new List<CsTemporada>();
                // The leading entry uses "Todas" as its Id, which the other methods here read as
                // no temporada filter.
                temporadas.Add(new CsTemporada() { Id = "Todas", Temporada = "Todas" });
                temporadas.AddRange(kernel.Logic_Communications.GetTemporadas());
                if (temporadas.Count > 0)
                {
                    _cmbTemporadas.DataSource = temporadas;
                    _cmbTemporadas.DisplayMember = "Temporada";
                    _cmbTemporadas.ValueMember = "Id";
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Prints labels without a specific SKU; the other overload then picks the first SKU in
        /// sort order.
        /// </summary>
        public bool PrintEtiquetaTienda(String _producto_datos_id, bool _precio_anterior, bool _precio_anterior_is_precio_actual, int _cantidad)
        {
            try
            {
                return PrintEtiquetaTienda(_producto_datos_id, null, _precio_anterior, _precio_anterior_is_precio_actual, _cantidad);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Prints _cantidad identical shop labels for one data row. The row must exist with at
        /// least one SKU, its attribute row and its product; otherwise the result is false. A
        /// _cantidad of 0 or less also returns false, because only a completed print sets the flag.
        /// </summary>
        public bool PrintEtiquetaTienda(string _producto_datos_id, string _producto_sku, bool _precio_anterior, bool _precio_anterior_is_precio_actual, int _cantidad)
        {
            try
            {
                bool print = false;
                CsProducto_datos producto_datos = GetProducto_datos(_producto_datos_id);
                if (
                    producto_datos != null &&
                    producto_datos.ProductoSku != null &&
                    producto_datos.ProductoAtributos != null &&
                    producto_datos.ProductoAtributos.Producto != null &&
                    producto_datos.ProductoSku.Count() > 0
                    )
                {
                    Print.ILabelTienda label = new CsLabelTienda();
                    // The label Id comes from the data row's Id property, not from
                    // Producto_datos_id.
                    label.Id = producto_datos.Id.ToString();
                    label.Marca = producto_datos.ProductoAtributos.Producto.Marca;
                    label.Nombre_producto = producto_datos.ProductoAtributos.Producto.Nombre;
                    label.Precio_actual = producto_datos.Precio_venta.ToString("0.00");
                    label.Precio_anterior = producto_datos.Precio_anterior.ToString("0.00");
                    label.Ref_garleto = producto_datos.Ref_garleto;
                    // Si no hay SKU el primero
                    if (_producto_sku == null)
                    {
                        // The sort reorders the data row's own SKU list in place before the first
                        // code is taken.
                        producto_datos.ProductoSku.Sort(CsProducto_sku.Compare);
                        label.Sku = producto_datos.ProductoSku[0].Producto_sku;
                    }
                    // Si está el SKU el producto con ese SKU
                    else
                    {
                        // A given SKU code must match exactly within this data row's SKUs, or no
                        // label is printed.
                        CsProducto_sku producto_sku = producto_datos.ProductoSku.Find(x => x.Producto_sku.Equals(_producto_sku));
                        if (producto_sku != null)
                            label.Sku = producto_sku.Producto_sku;
                        else
                            // No encuentra el producto_sku;
                            return false;
                    }
                    label.Atributo1_concepto = producto_datos.ProductoAtributos.Atributo_nombre_1;
                    label.Atributo1_valor = producto_datos.ProductoAtributos.Atributo_valor_1;
                    label.Atributo2_concepto = producto_datos.ProductoAtributos.Atributo_nombre_2;
                    label.Atributo2_valor = producto_datos.ProductoAtributos.Atributo_valor_2;
                    label.Atributo3_concepto = producto_datos.ProductoAtributos.Atributo_nombre_3;
                    label.Atributo3_valor = producto_datos.ProductoAtributos.Atributo_valor_3;
                    label.Atributo4_concepto = producto_datos.ProductoAtributos.Atributo_nombre_4;
                    label.Atributo4_valor = producto_datos.ProductoAtributos.Atributo_valor_4;
                    label.Temporada = producto_datos.Temporada;
                    // Each copy is a separate PrintLabelsTienda call with the same label object
                    // and price flags.
                    for (int i = 0; i < _cantidad; i++)
                    {
                        kernel.Logic_Print_Etiquetas.PrintLabelsTienda(label,
                            _precio_anterior, _precio_anterior_is_precio_actual);
                        print = true;
                    }
                }
                else
                {
                    print = false;
                }
                return print;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Appends one line for an SKU code to a grid that is already bound to a DataTable with 8
        /// compatible columns. The lookup goes through GetAndSaveProducto_skuFromBack, so the
        /// server is queried and the product saved before the local rows are read. Returns false
        /// when no returned row has exactly that code.
        /// </summary>
        public bool AddProduct_skuToDTG(DataGridView _dtg, string _sku)
        {
            try
            {
                bool add = false;
                List<CsProducto_sku> producto_sku_db = GetAndSaveProducto_skuFromBack(_sku);
                CsProducto_sku producto_sku = producto_sku_db.Find(x => x.Producto_sku.Equals(_sku));
                if (producto_sku != null)
                {
                    // Row order: data id, SKU code, reference, marca, name, attribute summary,
                    // previous price and sale price. There is no discount or stock column here,
                    // unlike LoadDTG.
                    Object[] drArray = new object[8];
                    drArray[0] =
                        producto_sku.Producto_datos_id;
                    drArray[1] =
                        producto_sku.Producto_sku;
                    drArray[2] =
                        producto_sku.Producto_datos.Ref_garleto;
                    drArray[3] =
                        producto_sku.Producto_datos.ProductoAtributos.Producto.Marca;
                    drArray[4] =
                        producto_sku.Producto_datos.ProductoAtributos.Producto.Nombre;
                    string atributos =
                        "";
                    // The attribute summary uses the same first-letter format and skipping rules
                    // as LoadDTG.
                    if (producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_1 != null &&
                        producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_1 != "" &&
                        producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_1 != null &&
                    producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_1 != ""
                        )
                        atributos += producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_1.Substring(0, 1) + ": " + producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_1;
                    if (producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_2 != null &&
                        producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_2 != "" &&
                        producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_2 != null &&
                    producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_2 != ""
                        )
                        atributos += ", " + producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_2.Substring(0, 1) + ": " + producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_2;
                    if (producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_3 != null &&
                        producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_3 != "" &&
                        producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_3 != null &&
                    producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_3 != ""
                        )
                        atributos += ", " + producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_3.Substring(0, 1) + ": " + producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_3;
                    if (producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_4 != null &&
                        producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_4 != "" &&
                        producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_4 != null &&
                    producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_4 != ""
                        )
                        atributos += ", " + producto_sku.Producto_datos.ProductoAtributos.Atributo_nombre_4.Substring(0, 1) + ": " + producto_sku.Producto_datos.ProductoAtributos.Atributo_valor_4;
                    drArray[5] =
                        atributos;
                    // Prices use the same two-decimal, euro-suffixed format as LoadDTG.
                    drArray[6] =
                        producto_sku.Producto_datos.Precio_anterior.ToString("0.00") + "€";
                    drArray[7] =
                        producto_sku.Producto_datos.Precio_venta.ToString("0.00") + "€";

                    (_dtg.DataSource as DataTable).Rows.Add(drArray);
                    add = true;
                }
                return add;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
        #endregion
    }
}
