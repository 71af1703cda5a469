// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Homework and exams: a child's list (or all the account's), the changes since a date, and the student's seen mark.
using System;
using System.Collections.Generic;
using System.Linq;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public partial class Rutas
    {
        /// <summary>TareaId → when its seen mark last changed.</summary>
        readonly Dictionary<string, DateTime> tareasCambiadas = new Dictionary<string, DateTime>();

        /// <summary>The students whose homework is asked: the child named by alumnoId, or all the account's when it names the account itself or none (the library's sync).</summary>
        IEnumerable<Alumno> AlumnosTareas(HttpContext c, Cuenta cuenta)
        {
            string id = Q(c, "alumnoId");
            return id == "" || id == cuenta.PersonaId ? d.AlumnosDe(cuenta) : AlumnoVisible(c, cuenta, "alumnoId") is Alumno a ? new[] { a } : null;
        }

        partial void MapearTareas(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerTareas", (c, cuenta) =>
                AlumnosTareas(c, cuenta) is IEnumerable<Alumno> alumnos ? Json(alumnos.SelectMany(a => a.Tareas).ToList()) : Results.NotFound());

            // What changed since the phone's last sync: the tasks whose seen mark changed after that date.
            ConToken(app, "api/App/ObtenerEstadoTareas", (c, cuenta) =>
            {
                if (!(AlumnosTareas(c, cuenta) is IEnumerable<Alumno> alumnos) || !DateTime.TryParse(Q(c, "fecha"), out var fecha)) return Results.NotFound();
                lock (cerrojo)
                {
                    return Json(new EstadoTareas
                    {
                        TareasNuevas = new List<Tareas>(),
                        TareasEditadas = alumnos.SelectMany(a => a.Tareas).Where(t => tareasCambiadas.TryGetValue(t.TareaId, out var cambio) && cambio >= fecha).ToList(),
                        TareasEliminadas = new List<string>(),
                        ServerDateTime = DateTime.Now
                    });
                }
            });

            // Only the student himself marks his homework as seen or not seen.
            ConToken(app, "api/App/CambiarEstadoTareaAlumno", (c, cuenta) =>
            {
                var tarea = d.EsAlumno(cuenta) ? d.Alumno(cuenta.PersonaId)?.Tareas.FirstOrDefault(t => t.TareaId == Q(c, "tareaId")) : null;
                if (tarea == null || !bool.TryParse(Q(c, "nuevoEstado"), out var visto)) return Json(new List<bool> { false });
                lock (cerrojo)
                {
                    tarea.Visto = visto;
                    tareasCambiadas[tarea.TareaId] = DateTime.Now;
                }
                return Json(new List<bool> { true });
            });
        }
    }
}
