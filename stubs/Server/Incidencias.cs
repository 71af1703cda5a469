// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Attendance incidents: a child's list, what changed since a date, and justifying one incident or every one in a span.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Server
{
    public partial class Rutas
    {
        /// <summary>When each incident was justified here (IncidenciaAlumnoDetalleId → time).</summary>
        readonly Dictionary<string, DateTime> incidenciasJustificadas = new Dictionary<string, DateTime>();

        /// <summary>Only a parent (not the student) whose child has custody and permission may justify.</summary>
        bool PuedeJustificar(Cuenta cuenta, Alumno a) =>
            a != null && d.Ve(cuenta, a.PersonaId) && !d.EsAlumno(cuenta) && d.Persona(a.PersonaId) is Personas p && p.TieneGuardiaYCustodia && p.PermisoJustificarIncidencias;

        void Justificar(IncidenciasAlumno i)
        {
            i.Justificada = true;
            incidenciasJustificadas[i.IncidenciaAlumnoDetalleId] = DateTime.Now;
        }

        static async Task<T> LeerJustificacion<T>(HttpContext c) where T : class
        {
            try { return JsonConvert.DeserializeObject<T>(await new StreamReader(c.Request.Body).ReadToEndAsync()); }
            catch (JsonException) { return null; }
        }

        partial void MapearIncidencias(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerIncidenciasAlumno", (c, cuenta) =>
            {
                var a = AlumnoVisible(c, cuenta, "alumnoId");
                if (a == null) return Results.NotFound();
                lock (cerrojo)
                {
                    return Json(a.Incidencias);
                }
            });

            // Since "fecha": incidents dated after it are new, incidents justified after it are changed; none is ever removed.
            ConToken(app, "api/App/ObtenerEstadoIncidenciasAlumno", (c, cuenta) =>
            {
                var a = AlumnoVisible(c, cuenta, "alumnoId");
                if (a == null) return Results.NotFound();
                if (!DateTime.TryParse(Q(c, "fecha"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)) return Results.BadRequest();
                lock (cerrojo)
                {
                    var editadas = a.Incidencias.Where(i => incidenciasJustificadas.TryGetValue(i.IncidenciaAlumnoDetalleId, out var t) && t >= fecha).ToList();
                    return Json(new EstadoIncidenciasAlumno
                    {
                        IncidenciasAlumnoNuevas = a.Incidencias.Where(i => i.Fecha >= fecha).Except(editadas).ToList(),
                        IncidenciasAlumnoEditadas = editadas,
                        IncidenciasAlumnoEliminadas = new List<string>()
                    });
                }
            });

            ConToken(app, "POST", "api/App/JustificarIncidencia", async (c, cuenta) =>
            {
                var j = await LeerJustificacion<JustificarIncidencia>(c);
                if (j == null) return Results.BadRequest();
                lock (cerrojo)
                {
                    var a = d.AlumnosDe(cuenta).FirstOrDefault(x => x.Incidencias.Any(i => i.IncidenciaAlumnoDetalleId == j.incidenciaParaJustificarId));
                    var incidencia = a?.Incidencias.First(i => i.IncidenciaAlumnoDetalleId == j.incidenciaParaJustificarId);
                    bool hecho = PuedeJustificar(cuenta, a) && incidencia.Justificable && !string.IsNullOrEmpty(j.comentariosJustificacion);
                    if (hecho) Justificar(incidencia);
                    return Json(new List<bool> { hecho });
                }
            });

            ConToken(app, "POST", "api/App/JustificarEntreFechas", async (c, cuenta) =>
            {
                var j = await LeerJustificacion<JustificarEntreFechas>(c);
                if (j == null) return Results.BadRequest();
                lock (cerrojo)
                {
                    var a = d.Ve(cuenta, j.alumnoId) ? d.Alumno(j.alumnoId) : null;
                    bool hecho = PuedeJustificar(cuenta, a) && j.fechaHoraDesde < j.fechaHoraHasta && !string.IsNullOrEmpty(j.comentarios);
                    if (hecho)
                    {
                        foreach (var i in a.Incidencias.Where(i => i.Justificable && i.Fecha >= j.fechaHoraDesde && i.Fecha <= j.fechaHoraHasta))
                        {
                            Justificar(i);
                        }
                    }
                    return Json(new List<bool> { hecho });
                }
            });
        }
    }
}
