/*
 * Record types for a sale and what hangs off it: the operation and its lines, the VAT breakdown a
 * line points to, payment transactions joined to operations, the invoice and its lines, discounts,
 * discount codes and queued server posts. Each class keeps its key columns as plain properties.
 * The [JsonIgnore] navigation properties resolve related rows on read through Uno or Varios, by
 * record Id or by a named column, and pass assigned objects to Asignar. Operacion_detalles alone
 * skips that pair and queries the lines afresh on every read.
 */
using Database;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Model
{
    /// <summary>
    /// Venta o devolución (tabla operacion); Ticket_num es el de su factura.
    /// </summary>
    public class CsOperacion : TPVRepo.Record<CsOperacion>
    {
        public DateTime Created_at { get; set; }
        public DateTime Updated_at { get; set; }
        public int Usuario_id { get; set; }
        public int Tipo_operacion_id { get; set; }
        public int Terminal_id { get; set; }
        public int Ticket_num { get; set; }
        public string Tarjeta_vip { get; set; }
        public int Usuario_back_id { get; set; }
        public decimal Descuento_maximo { get; set; }
        public int Descuento_id { get; set; }
        public string Codigo_descuento { get; set; }
        public decimal Total_cobrado { get; set; }
        public int Operacion_vinculada_id { get; set; }

        /// <summary>
        /// [JsonIgnore] keeps Json.NET from calling these lookups when an operation is serialized
        /// and from setting them when one is read, so the JSON carries only the id columns above.
        /// </summary>
        [JsonIgnore] public CsUsuario Usuario { get => Uno<CsUsuario>(Usuario_id); set => Asignar(value); }
        [JsonIgnore] public CsTipo_operacion Tipo_operacion { get => Uno<CsTipo_operacion>(Tipo_operacion_id); set => Asignar(value); }
        [JsonIgnore] public CsDescuento Descuento { get => Uno<CsDescuento>(Descuento_id); set => Asignar(value); }
        /// <summary>
        /// Resolved by the code text in the codigo_descuento column, not by a numeric id; the
        /// line-level CodigoDescuento works the same way.
        /// </summary>
        [JsonIgnore] public CsCodigo_descuento CodigoDescuento { get => Uno<CsCodigo_descuento>(Codigo_descuento, "codigo_descuento"); set => Asignar(value); }
        [JsonIgnore] public CsOperacion Operacion_vinculada { get => Uno<CsOperacion>(Operacion_vinculada_id); set => Asignar(value); }
        // se leen cada vez: la venta en curso cambia sus líneas en la base de datos (Logic_Descuento.LoadDTGAplicados las lee aquí)
        [JsonIgnore] public List<CsOperacion_detalle> Operacion_detalles => CsOperacion_detalle.GetObjectBy("operacion_id", Id).ToList();
        /// <summary>
        /// An operation may be paid by several transactions, and a transaction may cover several
        /// operations. Each CsTransaccion_has_operacion row found by operacion_id carries its own
        /// Importe.
        /// </summary>
        [JsonIgnore] public List<CsTransaccion_has_operacion> Transacciones_has_operacion { get => Varios<CsTransaccion_has_operacion>(Id, "operacion_id"); set => Asignar(value); }
        /// <summary>
        /// The operation stores no invoice id: the invoice is the row whose operacion_id equals
        /// this Id.
        /// </summary>
        [JsonIgnore] public CsFactura Factura { get => Uno<CsFactura>(Id, "operacion_id"); set => Asignar(value); }
    }

    /// <summary>
    /// Línea de una operación; Estado: "Venta", "Anulado" o "Cambio".
    /// </summary>
    public class CsOperacion_detalle : TPVRepo.Record<CsOperacion_detalle>
    {
        public int Operacion_id { get; set; }
        public string Producto_sku_id { get; set; }
        public string Producto_sku { get; set; }
        public string Producto_datos_id { get; set; }
        public decimal Precio_venta { get; set; }
        public DateTime Created_at { get; set; }
        public DateTime Updated_at { get; set; }
        public string Estado { get; set; }
        public bool Anterior { get; set; }
        /// <summary>
        /// Points at another line by record Id, resolved by OperacionDetalleVinculada;
        /// Operacion_vinculada_id does the same at operation level.
        /// </summary>
        public int Operacion_detalle_vinculada_id { get; set; }
        /// <summary>
        /// Record Id of the CsOperacion_desglose_iva row this line is booked under, read through
        /// Operacion_desglose_iva.
        /// </summary>
        public int Operacion_desglose_iva_id { get; set; }
        public int Descuento_id { get; set; }
        public decimal Descuento_precio_venta { get; set; }
        public string Codigo_descuento { get; set; }

        [JsonIgnore] public CsOperacion Operacion { get => Uno<CsOperacion>(Operacion_id); set => Asignar(value); }
        [JsonIgnore] public CsOperacion_detalle OperacionDetalleVinculada { get => Uno<CsOperacion_detalle>(Operacion_detalle_vinculada_id); set => Asignar(value); }
        [JsonIgnore] public CsOperacion_desglose_iva Operacion_desglose_iva { get => Uno<CsOperacion_desglose_iva>(Operacion_desglose_iva_id); set => Asignar(value); }
        [JsonIgnore] public CsDescuento Descuento { get => Uno<CsDescuento>(Descuento_id); set => Asignar(value); }
        [JsonIgnore] public CsCodigo_descuento CodigoDescuento { get => Uno<CsCodigo_descuento>(Codigo_descuento, "codigo_descuento"); set => Asignar(value); }
        [JsonIgnore] public CsProducto_sku ProductoSku { get => Uno<CsProducto_sku>(Producto_sku_id, "producto_sku_id"); set => Asignar(value); }
        [JsonIgnore] public CsProducto_datos Producto_datos { get => Uno<CsProducto_datos>(Producto_datos_id, "producto_datos_id"); set => Asignar(value); }

        /// <summary>
        /// Por fecha de alta.
        /// </summary>
        public static int Compare(CsOperacion_detalle _a, CsOperacion_detalle _b)
        {
            // Sorts by Created_at and falls back to Id, so lines created in the same instant keep
            // a stable order; the signature fits Comparison<T> for List.Sort. Example: equal
            // Created_at with Ids 7 and 9 gives 7.CompareTo(9) < 0, so 7 sorts first.
            int resultado = _a.Created_at.CompareTo(_b.Created_at);
            return resultado != 0 ? resultado : _a.Id.CompareTo(_b.Id);
        }
    }

    /// <summary>
    /// Base and tax for one Tipo_iva_id, kept twice: once plain and once in the fields with the
    /// _descuento suffix.
    /// </summary>
    public class CsOperacion_desglose_iva : TPVRepo.Record<CsOperacion_desglose_iva>
    {
        public int Tipo_iva_id { get; set; }
        public decimal Base_imponible { get; set; }
        public decimal Total_impuesto { get; set; }
        public decimal Base_imponible_descuento { get; set; }
        public decimal Total_impuesto_descuento { get; set; }
    }

    public class CsTipo_operacion : TPVRepo.Record<CsTipo_operacion>
    {
        public string Nombre { get; set; }
    }

    public class CsMetodo_pago : TPVRepo.Record<CsMetodo_pago>
    {
        public string Nombre { get; set; }
    }

    /// <summary>
    /// Cobro o abono; los datos del datáfono (Terminal, Pedido, ...) solo en los de tarjeta.
    /// </summary>
    public class CsTransaccion : TPVRepo.Record<CsTransaccion>
    {
        public decimal Importe { get; set; }
        public int Metodo_pago_id { get; set; }
        public DateTime Created_at { get; set; }
        public DateTime Updated_at { get; set; }
        /// <summary>
        /// Efectivo and Cambio are stored beside Importe; nothing in this class computes one from
        /// the others.
        /// </summary>
        public decimal Efectivo { get; set; }
        public decimal Cambio { get; set; }
        public string Terminal { get; set; }
        public string Pedido { get; set; }
        public string TarjetaClienteRecibo { get; set; }
        public string IdentificadorRTS { get; set; }
        public string Respuesta { get; set; }

        [JsonIgnore] public CsMetodo_pago Metodo_pago { get => Uno<CsMetodo_pago>(Metodo_pago_id); set => Asignar(value); }
        /// <summary>
        /// Reverse of CsHistorico_operacion.Transaccion_id: the cash entry whose transaccion_id
        /// equals this transaction's Id.
        /// </summary>
        [JsonIgnore] public CsHistorico_operacion Historico_operacion { get => Uno<CsHistorico_operacion>(Id, "transaccion_id"); set => Asignar(value); }
    }

    public class CsTransaccion_has_operacion : TPVRepo.Record<CsTransaccion_has_operacion>
    {
        /// <summary>
        /// Join row between a transaction and an operation. Importe is the amount booked for this
        /// pair, which lets one transaction be split across operations.
        /// </summary>
        public int Transaccion_id { get; set; }
        public int Operacion_id { get; set; }
        public decimal Importe { get; set; }

        [JsonIgnore] public CsTransaccion Transaccion { get => Uno<CsTransaccion>(Transaccion_id); set => Asignar(value); }
    }

    /// <summary>
    /// Factura (o factura simplificada) de una operación; la base de datos da su Ticket_num.
    /// </summary>
    public class CsFactura : TPVRepo.Record<CsFactura>
    {
        public int Operacion_id { get; set; }
        public int Ticket_num { get; set; }
        public decimal Total_cobrado { get; set; }
        public decimal Base_imponible { get; set; }
        public DateTime Created_at { get; set; }
        public DateTime Updated_at { get; set; }
        public string Nombre { get; set; }
        public string Nif { get; set; }
        public string Direccion { get; set; }
        public string Cp { get; set; }
        /// <summary>
        /// Record Id of another invoice; it is only stored, with no navigation property here to
        /// resolve it.
        /// </summary>
        public int Factura_vinculada_id { get; set; }

        /// <summary>
        /// Invoice lines are the rows whose factura_id equals this invoice's Id.
        /// </summary>
        [JsonIgnore] public List<CsFactura_detalle> Factura_detalles { get => Varios<CsFactura_detalle>(Id, "factura_id"); set => Asignar(value); }
    }

    public class CsFactura_detalle : TPVRepo.Record<CsFactura_detalle>
    {
        /// <summary>
        /// Brand, name and attributes are held as plain text rather than as keys into the product
        /// tables, so a line reads without any catalog lookup.
        /// </summary>
        public int Factura_id { get; set; }
        public string Marca { get; set; }
        public string Nombre { get; set; }
        public string Atributos { get; set; }
        public decimal Precio_venta { get; set; }
        public decimal Base_imponible { get; set; }
        public int Tipo_iva_id { get; set; }
        public int Tipo_operacion_id { get; set; }
        public DateTime Created_at { get; set; }
        public DateTime Updated_at { get; set; }
    }

    /// <summary>
    /// Descuento: Descuento en % o Importe_fijo en euros; los automáticos se aplican solos entre sus fechas y desde su importe mínimo.
    /// </summary>
    public class CsDescuento : TPVRepo.Record<CsDescuento>
    {
        public string Nombre { get; set; }
        public decimal Descuento { get; set; }
        public decimal Importe_fijo { get; set; }
        public bool Acumulable { get; set; }
        public bool Visible { get; set; }
        public bool Automatico { get; set; }
        public decimal Aut_Importe_minimo { get; set; }
        public DateTime Aut_Fecha_inicial { get; set; }
        public DateTime Aut_Fecha_final { get; set; }
    }

    public class CsCodigo_descuento : TPVRepo.Record<CsCodigo_descuento>
    {
        public string Codigo_descuento { get; set; }
        /// <summary>
        /// Ties a code to its CsDescuento. Operations and lines store the code text and reach this
        /// row through CodigoDescuento.
        /// </summary>
        public int Descuento_id { get; set; }
        public bool Activo { get; set; }
        public bool Unico_uso { get; set; }
        public bool Uso { get; set; }
        public DateTime Fecha_uso { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fin { get; set; }
        public decimal Importe_minimo { get; set; }
    }

    /// <summary>
    /// Envío pendiente al servidor: Post (JSON) a Url.
    /// </summary>
    public class CsRemote_operations : TPVRepo.Record<CsRemote_operations>
    {
        public DateTime Created_at { get; set; }
        public int Operacion_id { get; set; }
        public string Url { get; set; }
        public string Post { get; set; }
        /// <summary>
        /// Done and Retries are plain columns; nothing in this class changes them.
        /// </summary>
        public bool Done { get; set; }
        public int Retries { get; set; }
        public int Terminal { get; set; }
    }
}
