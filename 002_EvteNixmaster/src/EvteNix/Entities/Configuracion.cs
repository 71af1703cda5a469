using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    /// <summary>Fila local del dispositivo (Id = 1).</summary>
    public class Configuracion
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string GUID { get; set; }
    }
}
