/*
 * Card payment strategy: Cobrar asks the current operation whether card payment is allowed for the
 * amount, then runs a pin-pad sale for a positive amount or a pin-pad refund for zero or a
 * negative one, and returns that result.
 */
using Model.Interfaces;
using System;

namespace Kernel
{
    public class TarjetaStrategy : IPagoStrategy
    {
        public bool Cobrar(Object operacion_en_curso, decimal importe, decimal efectivo)
        {
            try
            {
                Boolean _checked = false;

                // A null operation, or a refusal from CheckMetodoPago, leaves the result false.
                // Example: importe 25.50 runs Pago, and importe -10 runs Devolucion with -10.
                if (operacion_en_curso != null)
                {
                    if ((operacion_en_curso as Logic_Operacion_en_curso).CheckMetodoPago(Logic_Operacion.Metodo_Pago.Tarjeta, importe))
                    {
                        if (importe > 0)
                            _checked = (operacion_en_curso as Logic_Operacion_en_curso).RealizarOperacionPinPad(Logic_Datafono.TipoOperacionPinPad.Pago, importe);
                        else
                            _checked = (operacion_en_curso as Logic_Operacion_en_curso).RealizarOperacionPinPad(Logic_Datafono.TipoOperacionPinPad.Devolucion, importe);
                    }
                }
                return _checked;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

}
