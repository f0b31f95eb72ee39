/*
 * Handles cash payment. It asks the operation in progress, passed as a plain object and cast to
 * Logic_Operacion_en_curso, whether cash is accepted for the amount. If it is, it books the cash
 * operation with the amount handed over.
 */
using System;
using Model.Interfaces;

namespace Kernel
{
    public class EfectivoStrategy : IPagoStrategy
    {
        public bool Cobrar(object operacion_en_curso, decimal importe, decimal efectivo)
        {
            try
            {
                bool correcto = false;

                if ((operacion_en_curso as Logic_Operacion_en_curso).CheckMetodoPago(Logic_Operacion.Metodo_Pago.Efectivo, importe))
                {
                    // A zero amount counts as paid without booking any cash operation.
                    if (importe != 0)
                        correcto = (operacion_en_curso as Logic_Operacion_en_curso).RealizarOperacionEfectivo(importe, efectivo);
                    else
                        correcto = true;
                }
                return correcto;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
