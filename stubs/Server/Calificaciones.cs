// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Grades: a student's evaluations, and per evaluation the subjects with their grade items.
using System.Linq;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public partial class Rutas
    {
        partial void MapearCalificaciones(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerEvaluacionesAlumnoCalificaciones", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a
                    ? Json(a.Evaluaciones.OrderBy(e => e.Orden).Select(e => new ModeloEvaluacionesAlumnoCalificacionesMovilidad
                    {
                        EvaluacionId = e.EvaluacionId, Activa = e.Activa, NombreEvaluacion = e.NombreEvaluacion, Orden = e.Orden
                    }).ToList())
                    : Results.NotFound());

            ConToken(app, "api/App/ObtenerCalificacionesAlumnoEvaluacion", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a
                    ? Json(a.Evaluaciones.Where(e => e.EvaluacionId == Q(c, "evaluacionId")).SelectMany(e => e.Materias).OrderBy(m => m.Orden).ToList())
                    : Results.NotFound());
        }
    }
}
