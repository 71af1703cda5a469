// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Interviews (a child's) and meetings (the parent's): the lists, their changes since a date, confirming or declining.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public partial class Rutas
    {
        /// <summary>When the data was loaded, and when each interview or meeting last changed.</summary>
        readonly DateTime cargado = DateTime.Now;
        readonly Dictionary<object, DateTime> cambiados = new Dictionary<object, DateTime>();

        /// <summary>The items new (all of them, if the date is before the data was loaded) and changed since the query's date.</summary>
        (List<T> Nuevos, List<T> Modificados) Cambios<T>(HttpContext c, List<T> items)
        {
            var desde = DateTime.TryParse(Q(c, "fecha"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : DateTime.MinValue;
            lock (cerrojo)
            {
                return cargado > desde ? (items.ToList(), new List<T>())
                    : (new List<T>(), items.Where(x => cambiados.TryGetValue(x, out var cambio) && cambio > desde).ToList());
            }
        }

        /// <summary>Sets the item's state, notes when it changed, and answers [true]; [false] when there's no such item.</summary>
        IResult Rechazar(dynamic item, bool rechazar)
        {
            if (item == null) return Json(new List<bool> { false });
            lock (cerrojo)
            {
                item.Rechazado = rechazar;
                cambiados[item] = DateTime.Now;
            }
            return Json(new List<bool> { true });
        }

        static bool ElDia(DateTime fecha, HttpContext c) => fecha.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) == Q(c, "fecha");

        partial void MapearEntrevistas(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerEntrevistas", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a ? Json(a.Entrevistas) : Results.NotFound());

            ConToken(app, "api/App/ObtenerEstadoEntrevistas", (c, cuenta) =>
            {
                if (!(AlumnoVisible(c, cuenta, "alumnoId") is Alumno a)) return Results.NotFound();
                var (nuevas, editadas) = Cambios(c, a.Entrevistas);
                return Json(new EstadoEntrevistas { EntrevistasNuevas = nuevas, EntrevistasEditadas = editadas, EntrevistasEliminadas = new List<string>() });
            });

            ConToken(app, "api/App/AceptarRechazarEntrevista", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a
                    ? Rechazar(a.Entrevistas.FirstOrDefault(e => e.EntrevistaPadreId == Q(c, "entrevistaId") && ElDia(e.FechaInicio, c)), bool.Parse(Q(c, "rechazar")))
                    : Results.NotFound());
        }

        partial void MapearReuniones(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerReuniones", (c, cuenta) => Json(cuenta.Reuniones));

            ConToken(app, "api/App/ObtenerEstadoReuniones", (c, cuenta) =>
            {
                var (nuevas, editadas) = Cambios(c, cuenta.Reuniones);
                return Json(new EstadoReuniones { ReunionesNuevas = nuevas, ReunionesEditadas = editadas, ReunionesEliminadas = new List<string>() });
            });

            ConToken(app, "api/App/AceptarRechazarReunion", (c, cuenta) =>
                Rechazar(cuenta.Reuniones.FirstOrDefault(r => r.ReunionPadreId == Q(c, "reunionId") && ElDia(r.FechaInicio, c)), bool.Parse(Q(c, "rechazar"))));

            ConToken(app, "api/App/CambiarEstadoReunion", (c, cuenta) =>
                Rechazar(cuenta.Reuniones.FirstOrDefault(r => r.Id == Q(c, "idReunion")), Q(c, "nuevo_estado") == "rechazar"));
        }
    }
}
