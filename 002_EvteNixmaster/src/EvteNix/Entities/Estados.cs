/*
 * Two key-value shapes read from JSON: Estados holds string fields plus two extra items, and
 * EstadosInt holds integer pairs.
 */
using Newtonsoft.Json;

namespace EvteNix.Entities
{
	[JsonObject(Title = "RootObject")]
	public class Estados
	{
		public string Key { get; set; }

		public string Value { get; set; }

		public string Item1 { get; set; }

		public string Item2 { get; set; }
	}

	public class EstadosInt
	{
		public int Key { get; set; }

        public int Value { get; set; }
	}
}
