using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
	public class Contador
	{
		[PrimaryKey]
		public string PersonaId { get; set; }

		public int Key { get; set; }

		/// <summary>JSON de los contadores de aprendizaje (lo que se guarda en la tabla).</summary>
		public string StringJsonContadoresAprendizaje { get; set; }

		public string StringJsonContadoresViejos { get; set; }

		/// <summary>
		/// A runtime flag that is neither stored nor serialized.
		/// </summary>
		[Ignore, JsonIgnore]
		public bool Guardar { get; set; }

		private List<EstadosInt> _contadores;
		private string _contadoresJson;

		/// <summary>Contadores asignados, o leídos del JSON guardado cuando éste cambia.</summary>
		[Ignore]
		public List<EstadosInt> Contadores
		{
			get
			{
				// The JSON is parsed again only when it has changed since the last read or
				// assignment. A null JSON keeps the current list.
				if (StringJsonContadoresAprendizaje != null && StringJsonContadoresAprendizaje != _contadoresJson)
				{
					_contadores = JsonConvert.DeserializeObject<List<EstadosInt>>(StringJsonContadoresAprendizaje);
					_contadoresJson = StringJsonContadoresAprendizaje;
				}
				return _contadores;
			}
			set
			{
				_contadores = value;
				// The assigned list is not written back to the JSON. Recording the current JSON as
				// already seen stops the getter from overwriting the assignment until the JSON
				// changes.
				_contadoresJson = StringJsonContadoresAprendizaje;
			}
		}
	}
}
