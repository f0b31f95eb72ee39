/*
 * Chooses a payment strategy by payment method and passes the charge to it. The constructor
 * registers one strategy each for cash, card and external terminal. SetStrategy must run before
 * Cobrar, because pagoStrategy starts out null.
 */
using System;
using System.Collections.Generic;
using Model.Interfaces;

namespace Kernel
{
    public class Logic_PagoContext
    {
        /// <summary>
        /// This keeps the last method chosen through SetStrategy, and every later Cobrar call uses
        /// it.
        /// </summary>
        private IPagoStrategy pagoStrategy;
        private Dictionary<Logic_Operacion.Metodo_Pago, IPagoStrategy> strategies = new Dictionary<Logic_Operacion.Metodo_Pago, IPagoStrategy>();

        public Logic_PagoContext()
        {
            strategies.Add(Logic_Operacion.Metodo_Pago.Efectivo, new EfectivoStrategy());
            strategies.Add(Logic_Operacion.Metodo_Pago.Tarjeta, new TarjetaStrategy());
            strategies.Add(Logic_Operacion.Metodo_Pago.TPV_Externo, new TPV_ExternoStrategy());
        }

        public void SetStrategy(Logic_Operacion.Metodo_Pago pago)
        {
            // Indexing throws KeyNotFoundException for a method with no registered strategy.
            pagoStrategy = strategies[pago];
        }

        public bool Cobrar(Logic_Operacion_en_curso operacion_en_curso, decimal importe, decimal efectivo)
        {
            try
            {
                return pagoStrategy.Cobrar(operacion_en_curso, importe, efectivo);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
