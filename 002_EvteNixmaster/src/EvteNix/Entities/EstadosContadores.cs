namespace EvteNix.Entities
{
    /// <summary>Claves de los contadores (EstadosInt.Key), las mismas que usan los permisos del módulo.</summary>
    public enum EstadosContadores
    {
        MensajeNuevo = 174,
        ReunionNueva = 155,
        CumpleannosSinRevisar = 306,
        ReciboSinLeer = 304,
        ActividadSinFirmar = 305
    }
}
