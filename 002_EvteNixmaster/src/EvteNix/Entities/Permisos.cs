/*
 * Maps an integer key to a list of boolean flags.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EvteNix.Entities
{
	[JsonObject(Title = "RootObject")]
	public class Permisos
	{
		public int Key { get; set; }
        public List<bool> Value { get; set; }
    }
}
