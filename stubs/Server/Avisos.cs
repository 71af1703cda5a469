// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Notices and circulars: a child's list, the changes since a date, the seen (read) mark and the file's bytes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public partial class Rutas
    {
        /// <summary>When each item ("alumnoId/id") was last marked seen or read.</summary>
        readonly Dictionary<string, DateTime> marcados = new Dictionary<string, DateTime>();

        static DateTime? Desde(HttpContext c) =>
            DateTime.TryParseExact(Q(c, "fecha"), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var f) ? f : null;

        /// <summary>The student's items marked since the date: the only changes this service's data undergoes.</summary>
        List<T> MarcadosDesde<T>(Alumno a, IEnumerable<T> items, Func<T, string> id, DateTime desde)
        {
            lock (cerrojo)
            {
                return items.Where(x => marcados.TryGetValue(a.PersonaId + "/" + id(x), out var f) && f >= desde).ToList();
            }
        }

        Task<IResult> Marcar(Alumno a, string id, Action marca)
        {
            lock (cerrojo)
            {
                marca();
                marcados[a.PersonaId + "/" + id] = DateTime.Now;
            }
            return Task.FromResult(Json(new List<bool> { true }));
        }

        partial void MapearAvisos(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerAvisos", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "AlumnoId") is Alumno a ? Json(a.Avisos) : Results.NotFound());

            ConToken(app, "api/App/ObtenerEstadoAvisos", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a && Desde(c) is DateTime desde
                    ? Json(new EstadoAvisos { AvisosNuevos = new List<Avisos>(), AvisosEditados = MarcadosDesde(a, a.Avisos, x => x.Id, desde), AvisosEliminados = new List<string>() })
                    : Results.NotFound());

            ConToken(app, "api/App/ObtenerAviso", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a && a.Avisos.FirstOrDefault(x => x.Id == Q(c, "avisoId")) is Avisos aviso
                    && d.Fichero(aviso.RutaAdjunto) is string b64 ? Json(b64) : Results.NotFound());

            ConToken(app, "POST", "api/App/MarcarAvisoVisto", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a && a.Avisos.FirstOrDefault(x => x.Id == Q(c, "avisoId")) is Avisos aviso
                    ? Marcar(a, aviso.Id, () => aviso.Visto = true) : Task.FromResult(Results.NotFound()));
        }

        partial void MapearCirculares(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerCirculares", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "AlumnoId") is Alumno a ? Json(a.Circulares) : Results.NotFound());

            ConToken(app, "api/App/ObtenerEstadoCirculares", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a && Desde(c) is DateTime desde
                    ? Json(new EstadoCirculares { CircularesNuevas = new List<Circulares>(), CircularesEditadas = MarcadosDesde(a, a.Circulares, x => x.Id, desde), CircularesEliminadas = new List<string>() })
                    : Results.NotFound());

            // The same circular may go to several of the account's students: its file is the same.
            ConToken(app, "api/App/ObtenerCircular", (c, cuenta) =>
                d.AlumnosDe(cuenta).SelectMany(a => a.Circulares).FirstOrDefault(x => x.Id == Q(c, "CircularId")) is Circulares circular
                    && d.Fichero(circular.Fichero) is string b64 ? Json(b64) : Results.NotFound());

            ConToken(app, "POST", "api/App/MarcarCircularVista", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a && a.Circulares.FirstOrDefault(x => x.Id == Q(c, "circularId")) is Circulares circular
                    ? Marcar(a, circular.Id, () => circular.Leida = true) : Task.FromResult(Results.NotFound()));
        }
    }
}
