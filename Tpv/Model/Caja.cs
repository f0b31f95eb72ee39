/*
 * Three record types for the till's cash book. CsHistorico_operacion is one cash entry.
 * CsHistorico_operacion_detalle is the note and coin count tied to an entry by
 * Historico_operacion_id. CsArqueo_Caja is the day close that entries and counts point to through
 * Arqueo_caja_id. Persistence comes from TPVRepo.Record; these three classes only carry columns.
 */
using Database;
using System;

namespace Model
{
    /// <summary>
    /// Apunte de caja (Tipo: Logic_Historico_operacion.Tipo_historico_operacion); Arqueo_caja_id = 0 mientras el día está abierto.
    /// </summary>
    public class CsHistorico_operacion : TPVRepo.Record<CsHistorico_operacion>
    {
        public DateTime Created_at { get; set; }
        public DateTime Updated_at { get; set; }
        public int Terminal { get; set; }
        public int Tipo { get; set; }
        public int Usuario { get; set; }
        public decimal Importe { get; set; }
        public int Metodo_pago_id { get; set; }
        /// <summary>
        /// Links the entry to its payment: CsTransaccion.Historico_operacion finds this row by
        /// matching the transaction's Id against transaccion_id.
        /// </summary>
        public int Transaccion_id { get; set; }
        public string Responsable { get; set; }
        public string Observaciones { get; set; }
        public int Arqueo_caja_id { get; set; }
    }

    /// <summary>
    /// Recuento de billetes y monedas de un apunte de caja.
    /// </summary>
    public class CsHistorico_operacion_detalle : TPVRepo.Record<CsHistorico_operacion_detalle>
    {
        public int Historico_operacion_id { get; set; }
        public int Arqueo_caja_id { get; set; }
        /// <summary>
        /// These are counts per denomination, held as int, not amounts. Total is a separate stored
        /// decimal that nothing in this class derives from them.
        /// </summary>
        public int Billete_500 { get; set; }
        public int Billete_200 { get; set; }
        public int Billete_100 { get; set; }
        public int Billete_50 { get; set; }
        public int Billete_20 { get; set; }
        public int Billete_10 { get; set; }
        public int Billete_5 { get; set; }
        public int Moneda_2 { get; set; }
        public int Moneda_1 { get; set; }
        public int Moneda_050 { get; set; }
        public int Moneda_020 { get; set; }
        public int Moneda_010 { get; set; }
        public int Moneda_005 { get; set; }
        public int Moneda_002 { get; set; }
        public int Moneda_001 { get; set; }
        public decimal Total { get; set; }
        public DateTime Created_at { get; set; }
    }

    /// <summary>
    /// Arqueo (cierre del día) de un terminal.
    /// </summary>
    public class CsArqueo_Caja : TPVRepo.Record<CsArqueo_Caja>, Print.IComprobanteArqueoCaja
    {
        /// <summary>
        /// These properties, plus the Id inherited from the record base, are what meet
        /// Print.IComprobanteArqueoCaja, so renaming one here breaks that contract.
        /// </summary>
        public DateTime Created_at { get; set; }
        public int Terminal { get; set; }
        public string Responsable_apertura { get; set; }
        public string Responsable_cierre { get; set; }
        public decimal Saldo_inicial { get; set; }
        public decimal Ingresos_ventas { get; set; }
        public decimal Ingresos_otros { get; set; }
        public decimal Devoluciones_ventas { get; set; }
        public decimal Pagos_otros { get; set; }
        public decimal Saldo_final_teorico { get; set; }
        public decimal Saldo_final_real { get; set; }
        public decimal Total_arqueo { get; set; }
        public decimal Reposicion_caja { get; set; }
        public decimal Retirado { get; set; }
    }
}
