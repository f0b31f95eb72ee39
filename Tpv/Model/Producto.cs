/*
 * Catalog records as they arrive from the server: campaign, product, attribute set, priced product
 * data and SKUs, chained by the server's string keys (Producto_id, Producto_atributos_id,
 * Producto_datos_id) rather than by record Id. CsProductoServer is the JSON shape. When it is
 * deserialized, the nested objects reach the records through setters marked
 * ObjectCreationHandling.Replace, and the matching ShouldSerialize methods keep them out of any
 * JSON written back. The remaining classes are plain data holders, not records, for seasons,
 * brands, attributes, VIP cards and shop labels.
 */
using Database;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// Campaña (catálogo de una tienda) del servidor.
    /// </summary>
    public class CsCampanya : TPVRepo.Record<CsCampanya>
    {
        public string Campanya_id { get; set; }
        public string Nombre { get; set; }
    }

    public class CsProducto : TPVRepo.Record<CsProducto>
    {
        public string Producto_id { get; set; }
        public string Campanya_id { get; set; }
        public string Marca { get; set; }
        public string Nombre { get; set; }
        public string Descripcion { get; set; }
        public DateTime? Deleted_at { get; set; }
    }

    public class CsProducto_atributos : TPVRepo.Record<CsProducto_atributos>
    {
        public string Producto_atributos_id { get; set; }
        public string Producto_id { get; set; }
        public string Atributo_nombre_1 { get; set; }
        public string Atributo_valor_1 { get; set; }
        public string Atributo_nombre_2 { get; set; }
        public string Atributo_valor_2 { get; set; }
        public string Atributo_nombre_3 { get; set; }
        public string Atributo_valor_3 { get; set; }
        public string Atributo_nombre_4 { get; set; }
        public string Atributo_valor_4 { get; set; }
        public DateTime? Deleted_at { get; set; }

        // llega anidado del servidor (CsProductoServer): se lee del JSON, no se escribe
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public CsProducto Producto { get => Uno<CsProducto>(Producto_id, "producto_id"); set => Asignar(value); }
        /// <summary>
        /// Json.NET calls ShouldSerializeProducto by name. Returning false drops Producto from the
        /// output, so serializing attributes neither runs the lookup getter nor nests the product.
        /// </summary>
        public bool ShouldSerializeProducto() { return false; }
    }

    public class CsProducto_datos : TPVRepo.Record<CsProducto_datos>
    {
        public string Producto_datos_id { get; set; }
        public string Producto_atributos_id { get; set; }
        public string Ref_garleto { get; set; }
        public string Cod_ean { get; set; }
        public decimal Precio_venta { get; set; }
        public decimal Precio_anterior { get; set; }
        public decimal Precio_coste { get; set; }
        public int Tipo_iva_venta_id { get; set; }
        public int Tipo_iva_coste_id { get; set; }
        public double Taxa { get; set; }
        public string Img_url { get; set; }
        public string Temporada { get; set; }
        public bool TarjetaVIP { get; set; }
        public DateTime? Deleted_at { get; set; }

        /// <summary>
        /// Tipo_iva_venta_id is a record Id, so this uses the one-argument Uno, unlike the string
        /// keys in this file, which pass a column name.
        /// </summary>
        [JsonIgnore] public CsTipo_iva Tipo_iva_venta { get => Uno<CsTipo_iva>(Tipo_iva_venta_id); set => Asignar(value); }

        // llegan anidados del servidor (CsProductoServer): se leen del JSON, no se escriben
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public CsProducto_atributos ProductoAtributos { get => Uno<CsProducto_atributos>(Producto_atributos_id, "producto_atributos_id"); set => Asignar(value); }
        /// <summary>
        /// Same rule as ShouldSerializeProducto: the nested attributes are read from JSON but never
        /// written.
        /// </summary>
        public bool ShouldSerializeProductoAtributos() { return false; }
        /// <summary>
        /// Replace makes Json.NET build a new list and pass it to the setter (Asignar). Otherwise
        /// it would read the getter, which queries the database, and fill the returned list in
        /// place.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<CsProducto_sku> ProductoSku { get => Varios<CsProducto_sku>(Producto_datos_id, "producto_datos_id"); set => Asignar(value); }
        public bool ShouldSerializeProductoSku() { return false; }
    }

    public class CsProducto_sku : TPVRepo.Record<CsProducto_sku>
    {
        public string Producto_sku_id { get; set; }
        public string Producto_sku { get; set; }
        public string Producto_datos_id { get; set; }
        public int Estado_sku_id { get; set; }
        public string Inventario_almacen_id { get; set; }
        public string Inventario_almacen_nombre { get; set; }
        public DateTime? Deleted_at { get; set; }

        /// <summary>
        /// Back to the data row through producto_datos_id; this is the reverse of
        /// CsProducto_datos.ProductoSku.
        /// </summary>
        [JsonIgnore] public CsProducto_datos Producto_datos { get => Uno<CsProducto_datos>(Producto_datos_id, "producto_datos_id"); set => Asignar(value); }

        /// <summary>
        /// Por orden de alta.
        /// </summary>
        public static int Compare(CsProducto_sku _a, CsProducto_sku _b)
        {
            // Example: Ids 3 and 5 give 3.CompareTo(5) < 0, so 3 sorts first.
            return _a.Id.CompareTo(_b.Id);
        }
    }

    public class CsTipo_iva : TPVRepo.Record<CsTipo_iva>
    {
        public decimal Tipo_iva { get; set; }
    }

    /// <summary>
    /// Producto tal como lo devuelve el servidor: sus datos con sus atributos, su producto y sus sku anidados.
    /// </summary>
    public class CsProductoServer
    {
        /// <summary>
        /// The only field. Deserializing fills ProductoDatos and, through its Replace setters, the
        /// attributes with their product and the SKU list; this class has no Save of its own
        /// because it is not a record.
        /// </summary>
        public CsProducto_datos ProductoDatos { get; set; }
    }

    public class CsTemporada
    {
        /// <summary>
        /// Plain holders with a string Id, unrelated to the record Id of the TPVRepo classes.
        /// </summary>
        public string Id { get; set; }
        public string Temporada { get; set; }
    }

    public class CsMarca
    {
        public string Id { get; set; }
        public string Marca { get; set; }
    }

    public class CsAtributo
    {
        public string Id { get; set; }
        public string Atributo { get; set; }
    }

    public class CsTarjetaVIP
    {
        public string VipCardBarcode { get; set; }
        public string UserName { get; set; }
        public int UserId { get; set; }
        public decimal MaxDiscount { get; set; }
    }

    /// <summary>
    /// Etiqueta de tienda de un producto.
    /// </summary>
    public class CsLabelTienda : Print.ILabelTienda
    {
        /// <summary>
        /// Every field, prices included, is a string, so values arrive already formatted;
        /// Logic_Print_Etiquetas appends " EUR" to the prices as they are.
        /// </summary>
        public string Id { get; set; }
        public string Marca { get; set; }
        public string Nombre_producto { get; set; }
        public string Precio_actual { get; set; }
        public string Precio_anterior { get; set; }
        public string Ref_garleto { get; set; }
        public string Sku { get; set; }
        public string Atributo1_concepto { get; set; }
        public string Atributo1_valor { get; set; }
        public string Atributo2_concepto { get; set; }
        public string Atributo2_valor { get; set; }
        public string Atributo3_concepto { get; set; }
        public string Atributo3_valor { get; set; }
        public string Atributo4_concepto { get; set; }
        public string Atributo4_valor { get; set; }
        public string Temporada { get; set; }
    }
}
