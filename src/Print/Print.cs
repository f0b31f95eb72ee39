using System;

namespace Print
{
    /// <summary>
    /// Datos de una etiqueta de tienda.
    /// </summary>
    public interface ILabelTienda
    {
        string Id { get; set; }
        string Marca { get; set; }
        string Nombre_producto { get; set; }
        string Precio_actual { get; set; }
        string Precio_anterior { get; set; }
        string Ref_garleto { get; set; }
        string Sku { get; set; }
        string Atributo1_concepto { get; set; }
        string Atributo1_valor { get; set; }
        string Atributo2_concepto { get; set; }
        string Atributo2_valor { get; set; }
        string Atributo3_concepto { get; set; }
        string Atributo3_valor { get; set; }
        string Atributo4_concepto { get; set; }
        string Atributo4_valor { get; set; }
        string Temporada { get; set; }
    }

    /// <summary>
    /// Datos del comprobante impreso de un arqueo de caja.
    /// </summary>
    public interface IComprobanteArqueoCaja
    {
        int Id { get; }
        DateTime Created_at { get; }
        string Responsable_apertura { get; }
        string Responsable_cierre { get; }
        int Terminal { get; }
        decimal Saldo_inicial { get; }
        decimal Ingresos_ventas { get; }
        decimal Ingresos_otros { get; }
        decimal Devoluciones_ventas { get; }
        decimal Pagos_otros { get; }
        decimal Saldo_final_teorico { get; }
        decimal Saldo_final_real { get; }
        decimal Total_arqueo { get; }
        decimal Reposicion_caja { get; }
        decimal Retirado { get; }
    }

    /// <summary>
    /// Impresora de etiquetas (ajuste printer_etiquetas). Solo declarada: la llenan las issues de dispositivos.
    /// </summary>
    public class Logic_Print_Etiquetas
    {
        public Logic_Print_Etiquetas(string _printer)
        {
        }

        public void PrintLabelsTienda(ILabelTienda _label, bool _precio_anterior, bool _precio_anterior_is_precio_actual)
        {
            throw new NotImplementedException();
        }
    }
}
