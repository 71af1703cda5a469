/*
 * Models a received mail message for both JSON transfer and a local SQLite table. The EmailId
 * object pairs UniqueId with ChangeKey and is kept out of the table. The table instead stores flat
 * UniqueId and ChangeKey columns, with UniqueId as primary key, together with PersonaId and visto,
 * none of which JSON carries.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
	public class EmailId
	{
		public EmailId(string uniqueId, string changeKey)
		{
			UniqueId = uniqueId;
			ChangeKey = changeKey;
		}

		public string UniqueId { get; set; }
		public string ChangeKey { get; set; }
	}
	[JsonObject(Title = "RootObject")]
	public class Mensajes
	{
		[Ignore]
		public EmailId EmailId{ get; set; }

		public string Remitente { get; set; }

		public string Asunto { get; set; }

		public string Cuerpo { get; set; }

		public Boolean Leido { get; set; }

		public DateTime FechaRecibido { get; set; }

		[JsonIgnore]
		[PrimaryKey]
		public string UniqueId { get; set; }

		[JsonIgnore]
		public string ChangeKey { get; set; }

		[JsonIgnore]
		public string PersonaId { get; set; }

		[JsonIgnore]
		public Boolean visto { get; set; }

		public int Num { get; set; }
	}
}
