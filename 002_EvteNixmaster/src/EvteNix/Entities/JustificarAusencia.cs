/*
 * Builds two request payloads for justifying absences, both filled only through their
 * constructors. JustificarEntreFechas covers a student's absence between two date-times and adds
 * comments. JustificarIncidencia justifies one recorded incident by its id, names the person who
 * justifies it and adds that person's comments.
 */
using System;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
	public class JustificarEntreFechas
	{
		public JustificarEntreFechas(string alumnoId, DateTime fechaHoraDesde, DateTime fechaHoraHasta, string comentarios)
		{
			this.alumnoId = alumnoId;
			this.fechaHoraDesde = fechaHoraDesde;
			this.fechaHoraHasta = fechaHoraHasta;
			this.comentarios = comentarios;
		}

		public string alumnoId { get; set; }

		public DateTime fechaHoraDesde { get; set; }

		public DateTime fechaHoraHasta { get; set; }

		public string comentarios { get; set; }
	}
	public class JustificarIncidencia
	{
		public JustificarIncidencia(string incidenciaParaJustificarId, string personaQueJustificaId, string comentariosJustificacion)
		{
			this.incidenciaParaJustificarId = incidenciaParaJustificarId;
			this.personaQueJustificaId = personaQueJustificaId;
			this.comentariosJustificacion = comentariosJustificacion;
		}

		public string incidenciaParaJustificarId { get; set; }
		public string personaQueJustificaId { get; set; }

		public string comentariosJustificacion { get; set; }
	}
}
