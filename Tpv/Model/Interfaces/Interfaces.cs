namespace Model.Interfaces
{
    public interface IUsuario
    {
    }

    /// <summary>
    /// Forma de pago: cobra _importe de la operación en curso (Kernel.Logic_Operacion_en_curso).
    /// </summary>
    public interface IPagoStrategy
    {
        /// <summary>
        /// _operacion_en_curso is untyped, so implementations cast it themselves.
        /// </summary>
        bool Cobrar(object _operacion_en_curso, decimal _importe, decimal _efectivo);
    }
}
