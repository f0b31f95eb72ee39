/*
 * Charges through an external card terminal once the operation in progress accepts the method and
 * amount. A zero amount counts as paid without contacting the terminal; efectivo is ignored.
 */
using Model.Interfaces;
using System;

namespace Kernel
{
    public class TPV_ExternoStrategy : IPagoStrategy
    {
        public bool Cobrar(object operacion_en_curso, decimal importe, decimal efectivo)
        {
            try
            {
                bool result = false;
                // operacion_en_curso must be a Logic_Operacion_en_curso; any other object makes as
                // return null and throws a NullReferenceException.
                if ((operacion_en_curso as Logic_Operacion_en_curso).CheckMetodoPago(Logic_Operacion.Metodo_Pago.TPV_Externo, importe))
                {
                    if (importe != 0)
                        result = (operacion_en_curso as Logic_Operacion_en_curso).RealizarOperacionTPVExterno(importe);
                    else
                        result = true;
                }

                return result;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
