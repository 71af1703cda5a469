/*
 * Models a subject's grades for one student and evaluation, with SQLite keys and JSON data side by
 * side. Nivel sets a nesting depth that the display names turn into indentation, and
 * TotalNuevasCalificaciones counts new grades. Each subject holds its grade entries, which are
 * kept out of the subject table and returned sorted by Orden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
	public class ModeloCalificacionesAlumnoEvaluacionMovilidad
	{
		[PrimaryKey, AutoIncrement]
		public int LocalId { get; set; }
		public string NombreMateria { get; set; }

		[JsonIgnore]
		public string NombreMateriaFormat
		{
			// Adds three spaces per Nivel and, when there are new grades, their count. Nivel 2,
			// NombreMateria "Lengua" and 3 new grades give "      Lengua (3)". Nivel 0 or below
			// adds no indentation.
			get {
				String sangria = "";
				for (int i = 1; i <= Nivel; i++) {
					sangria = sangria + "   ";
				}
				if (TotalNuevasCalificaciones > 0)
				{
					return sangria + NombreMateria + " (" + TotalNuevasCalificaciones + ")";
				}
				return sangria + NombreMateria;
			}
		}
		[JsonIgnore]
		public string NombreMateriaSangria
		{
			get
			{
				String sangria = "";
				for (int i = 1; i <= Nivel; i++)
				{
					sangria = sangria + "   ";
				}
				return sangria + NombreMateria;
			}
		}
		[JsonIgnore]
		public bool NuevasCalificaciones
		{
			get
			{
				if (TotalNuevasCalificaciones > 0)
				{
					return true;
				}
				return false;
			}
		}
		public int TotalNuevasCalificaciones { get; set; }

		public int Orden { get; set; }

		public int Nivel { get; set; }

		private List<CalificacionesCuadernoMateria> _calificacionesCuadernoMateria;

		[Ignore]
		public List<CalificacionesCuadernoMateria> CalificacionesCuadernoMateria
		{
			// A null list becomes empty. Every read re-sorts into a new list and stores it, so a
			// list taken earlier is not the one later reads return.
			get {
				if(_calificacionesCuadernoMateria == null){
					_calificacionesCuadernoMateria = new List<CalificacionesCuadernoMateria>();
				}
				_calificacionesCuadernoMateria = _calificacionesCuadernoMateria.OrderBy(cal => cal.Orden).ToList();
				return _calificacionesCuadernoMateria;
			}
			set { _calificacionesCuadernoMateria = value; }
		}

		[JsonIgnore]
		public String EvaluacionId { get; set; }
		[JsonIgnore]
		public String AlumnoId { get; set; }

	}

	public class CalificacionesCuadernoMateria
	{
		[PrimaryKey, AutoIncrement]
		public int LocalId { get; set; }
		public string Id { get; set; }

		public string Nombre { get; set; }

		public string Calificacion { get; set; }

		public int Orden { get; set; }

		public string SistemaCalificacionValorClave { get; set; }

		public string SistemaCalificacionValorNotaRedondeada { get; set; }

		public string EntidadAlumnoId { get; set; }

		[JsonIgnore]
		public int LocalIdMateria { get; set; }

		[JsonIgnore]
		public String AlumnoId { get; set; }
    }
}
