namespace EvteNix.Entities
{
    public class ParadaList
    {
        public ParadaList() { }

        /// <summary>Parada añadida en el colegio (inicio o fin de ruta); está posicionada si el alumno está en el colegio.</summary>
        public ParadaList(string paradaNombre, bool posicionada)
        {
            ParadaNombre = paradaNombre;
            Posicionada = posicionada;
        }

        public string ParadaNombre { get; set; }
        public string ParadaHora { get; set; }
        public bool Posicionada { get; set; }
        public bool Notificada { get; set; }
        public int NumParada { get; set; }
        public int idTipoParada { get; set; }
    }
}
