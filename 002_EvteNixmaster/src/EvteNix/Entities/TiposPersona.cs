namespace EvteNix.Entities
{
    /// <summary>Rol base de una persona (Cumpleannos.RoleBaseId, Personas.RolBaseId).</summary>
    public enum TiposPersona
    {
        Empleado = 2,
        Alumno = 3,
        Padre = 4,
        AlumnoColaborador = 5,
        PadreColaborador = 6
    }
}
