/*
 * Models a receipt with its concept lines, plus a change-set wrapper, for both JSON transfer and
 * local SQLite tables. The charge date travels as a DateTime in JSON but is kept in the table as
 * text. ReciboConcepto rows carry ReciboId and PadreId columns that JSON never fills.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
	[JsonObject(Title = "RootObject")]
	public class Recibos
	{


		[PrimaryKey, AutoIncrement ]
		public int IdLocal { get; set; }
		public string ReciboId { get; set; }
		private String _fechaCargoString;
		private DateTime _fechaCargo;

		[JsonIgnore]
		public String FechaCargoString
		{
			get { return _fechaCargoString; }
			set
			{
				_fechaCargoString = value;
			}
		}

		/// <summary>
		/// JSON sets this property, and the setter writes its ToString text into FechaCargoString,
		/// the column SQLite keeps. Reads parse that text with DateTime.Parse under the current
		/// culture and fall back to the stored DateTime only when the text is null or empty.
		/// </summary>
		[Ignore]
		public DateTime FechaCargo { get{
			if(!String.IsNullOrEmpty(FechaCargoString)){
				return DateTime.Parse(FechaCargoString);
			}
			return _fechaCargo;
			}
			set {
				_fechaCargo = value;
				FechaCargoString = _fechaCargo.ToString();
			}
		}

		public string prefijo { get; set; }
		/* numero de factura*/
		public decimal NumeroRecibo { get; set; }

		public string ReciboPresentacion { get; set; }

		public string ReducidoRemesa { get; set; }

		public string TipoPago { get; set; }

		public string Estado { get; set; }

		public int EstadoId { get; set; }


		[Ignore]
		public List<ReciboConcepto> ReciboConcepto { get; set; }
		/// <summary>
		/// Joins concept names, each followed by a newline, so two concepts give
		/// "Cuota\nComedor\n". A null or empty ReciboConcepto gives an empty string.
		/// </summary>
		public string ListaConceptos
		{
			get
			{
				if (ReciboConcepto != null && ReciboConcepto.Count > 0) {
					String tempConcepts = "";
					foreach (ReciboConcepto concepto in ReciboConcepto) {
						tempConcepts += concepto.NombreConcepto + "\n";
					}
					return tempConcepts;
				}
				return "";
			}
		}
		public string Importe { get; set; }

		[JsonIgnore]
		public String PersonaId { get; set; }

		[JsonIgnore]
		public int Num { get; set; }

		public override string ToString()
		{
			return prefijo + Convert.ToInt32(NumeroRecibo) + " (" + ReducidoRemesa + ")";
		}
	}


	public class ReciboConcepto
	{
		[PrimaryKey, AutoIncrement]
		public int IdLocal { get; set; }
		public string ReciboConceptoId { get; set; }

		public string NombreConcepto { get; set; }

		public string ImportePresentacion { get; set; }

		[JsonIgnore]
		public string ReciboId { get; set; }

		[JsonIgnore]
		public String PadreId { get; set; }

	}


	//* Estado de recibos*/
	public class EstadoRecibos
	{
		public List<Recibos> Nuevos { get; set; }

		public List<Recibos> Modificados { get; set; }

		public List<String> Eliminados { get; set; }
	}
}
