// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// School bus: a child's route of the day, with its stops and which have been reached or notified.
using System;
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public partial class Rutas
    {
        partial void MapearAutobus(WebApplication app)
        {
            // fecha comes as FormatDateNormalEscape writes it (dd/MM/yyyy HH:mm:ss); a child without a route gets null.
            ConToken(app, "api/App/ObtenerRutaAlumno", (c, cuenta) =>
                !DateTime.TryParseExact(Q(c, "fecha"), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? Results.BadRequest()
                : AlumnoVisible(c, cuenta, "alumnoId") is Alumno a ? Json(a.Ruta) : Results.NotFound());
        }
    }
}
