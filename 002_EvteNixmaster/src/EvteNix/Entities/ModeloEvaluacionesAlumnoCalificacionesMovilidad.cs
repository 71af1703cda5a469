/*
 * Describes one evaluation period for a student, stored locally under an auto-increment key;
 * ToString returns NombreEvaluacion for text display.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
	public class ModeloEvaluacionesAlumnoCalificacionesMovilidad
	{
		[PrimaryKey, AutoIncrement]
		public int LocalId { get; set; }
		public string EvaluacionId { get; set; }


		public bool Activa{ get; set; }

		public string NombreEvaluacion{ get; set; }

		public int Orden{ get; set; }

		[JsonIgnore]
		public String AlumnoId { get; set; }

		public override string ToString()
		{
			return NombreEvaluacion;
		}
	}
}
