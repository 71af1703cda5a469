/*
 * Describes a person shown in a birthdays list, filled from JSON and stored in a local SQLite
 * table under an auto-increment IdLocal that JSON never carries. Read-only properties build
 * display text from the role, the first class and the name parts.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
	[JsonObject(Title = "RootObject")]
	public class Cumpleannos
	{
		private List<string> _clasesAlumno;

		[PrimaryKey, AutoIncrement]
		[JsonIgnore]
		public int IdLocal { get; set; }
		public string Id { get; set; }
		public string Nombre { get; set; }
		public string Apellido { get; set; }

		public String UrlPhoto { get; set; }
		public String UrlFoto { get; set; }
		public String Descripcion { get; set; }

		/// <summary>
		/// Employee, parent and parent-collaborator roles show RoleBase as is. Student and
		/// student-collaborator roles show "Alumno: " plus ClaseAlumno. Any other RoleBaseId shows
		/// ClaseAlumno alone.
		/// </summary>
		public String DescripcionTipo
		{
			get
			{
				if (RoleBaseId == (int) TiposPersona.Empleado)
				{
					return RoleBase;
				}
				if (RoleBaseId == (int) TiposPersona.Alumno)
				{
					return "Alumno: " + ClaseAlumno;
				}
				if (RoleBaseId == (int) TiposPersona.Padre)
				{
					return RoleBase;
				}

				if (RoleBaseId == (int) TiposPersona.PadreColaborador)
				{
					return RoleBase;
				}
				if (RoleBaseId == (int) TiposPersona.AlumnoColaborador)
				{
					return "Alumno: " + ClaseAlumno;
				}

				return ClaseAlumno;

			}
		}

		[Ignore]
		public List<string> ClasesAlumno
		{
			get { return _clasesAlumno; }
			// Copies the first class into ClaseAlumno, so a JSON list ["2A","3B"] leaves "2A" in
			// that table column. A null or empty list leaves ClaseAlumno unchanged.
			set
			{
				if (value != null && value.Count > 0)
				{
					ClaseAlumno = value[0];
				}
				_clasesAlumno = value;
			}
		}
		[JsonIgnore]
		public string ClaseAlumno { get; set; }


		public int RoleBaseId { get; set; }

		public string RoleBase{ get; set; }

		public bool RecibeInformacion { get; set; }
		public bool TieneGuardiaYCustodia { get; set; }

		[JsonIgnore]
		public Byte[] Foto { get; set; }

		public Cumpleannos Value
		{
			get { return this; }
		}

		[JsonIgnore]
		public String PersonaId { get; set; }

		[JsonIgnore]
		public String ColegioId { get; set; }
		public string NombreYApellidos {
			get{
				return Nombre +" "+ Apellido;
			}
		}


	}

}
