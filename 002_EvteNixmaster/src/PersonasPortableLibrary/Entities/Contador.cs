using System.Collections.Generic;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
	public class Contador
	{
		public string PersonaId { get; set; }

		public List<EstadosInt> Contadores { get; set; }
	}
}
