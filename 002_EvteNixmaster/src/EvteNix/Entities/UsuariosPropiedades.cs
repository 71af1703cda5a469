namespace EvteNix.Entities
{
    /// <summary>Grupos de contadores del usuario (Contador.Key).</summary>
    public enum UsuariosPropiedades
    {
        /// <summary>
        /// Numbering starts at 1, so default(UsuariosPropiedades), which is 0, matches no named
        /// member.
        /// </summary>
        ContMensajesSinLeer = 1
    }
}
