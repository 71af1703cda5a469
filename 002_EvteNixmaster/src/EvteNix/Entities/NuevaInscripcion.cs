/*
 * Payload pairing a person id with a concept id, both set by the constructor.
 */
namespace EvteNix.Entities
{
	public class NuevaInscripcion
	{
		public NuevaInscripcion(string idPersona, string idConcepto)
		{
			this.idPersona = idPersona;
			this.idConcepto = idConcepto;
		}

		public string idPersona { get; set; }
		public string idConcepto { get; set; }
	}
}
