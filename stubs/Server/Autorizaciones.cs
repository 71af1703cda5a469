// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Permission slips: a child's slips, the changes since a date, authorizing one, and each slip's attachment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Server
{
    public partial class Rutas
    {
        /// <summary>When each (student, slip) was authorized through the service.</summary>
        readonly Dictionary<(string, string), DateTime> autorizadas = new Dictionary<(string, string), DateTime>();

        partial void MapearAutorizaciones(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerAutorizaciones", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "alumnoId") is Alumno a ? Json(a.Autorizaciones) : Results.NotFound());

            ConToken(app, "api/App/ObtenerEstadoAutorizacionesConDatos", (c, cuenta) =>
            {
                if (!(AlumnoVisible(c, cuenta, "alumnoId") is Alumno a)) return Results.NotFound();
                if (!DateTime.TryParse(Q(c, "fecha"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)) return Results.BadRequest();
                lock (cerrojo)
                {
                    return Json(new EstadoAutorizaciones
                    {
                        AutorizacionesNuevas = new List<Autorizaciones>(),
                        AutorizacionesEditadas = a.Autorizaciones.Where(x => autorizadas.TryGetValue((a.PersonaId, x.ActividadId), out var f) && f >= fecha).ToList(),
                        AutorizacionesEliminadas = new List<string>()
                    });
                }
            });

            ConToken(app, "POST", "api/App/NuevaAutorizacion", async (c, cuenta) =>
            {
                NuevaAutorizacion nueva;
                try { nueva = JsonConvert.DeserializeObject<NuevaAutorizacion>(await new StreamReader(c.Request.Body).ReadToEndAsync()); }
                catch (JsonException) { return Results.BadRequest(); }
                var autorizacion = nueva != null && d.Ve(cuenta, nueva.alumnoId) ? d.Alumno(nueva.alumnoId)?.Autorizaciones.FirstOrDefault(x => x.ActividadId == nueva.actividadId) : null;
                if (autorizacion == null) return Json(new List<bool> { false });
                lock (cerrojo)
                {
                    autorizacion.Autorizada = true;
                    autorizadas[(nueva.alumnoId, nueva.actividadId)] = DateTime.Now;
                }
                return Json(new List<bool> { true });
            });

            ConToken(app, "api/App/ObtenerAutorizacion", (c, cuenta) =>
            {
                var autorizacion = d.AlumnosDe(cuenta).SelectMany(a => a.Autorizaciones).FirstOrDefault(x => x.ActividadId == Q(c, "AutorizacionId"));
                string b64 = d.Fichero(autorizacion?.RutaAdjunto);
                return b64 == null ? Results.NotFound() : Json(b64);
            });
        }
    }
}
