// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Activities: a person's activities (a child's, or the user's own) and enrolment in one of them.
using System.Collections.Generic;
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
        /// <summary>The activities of a person the account may see: a student's, or the account's own person's.</summary>
        List<ActividadesPersona> ActividadesDe(Cuenta cuenta, string personaId) =>
            !d.Ve(cuenta, personaId) ? null : personaId == cuenta.PersonaId ? cuenta.Actividades : d.Alumno(personaId)?.Actividades;

        partial void MapearActividades(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerActividadesPersona", (c, cuenta) =>
                ActividadesDe(cuenta, Q(c, "PersonaId")) is List<ActividadesPersona> actividades ? Json(actividades) : Results.NotFound());

            ConToken(app, "POST", "api/App/NuevaInscripcion", async (c, cuenta) =>
            {
                NuevaInscripcion inscripcion;
                try { inscripcion = JsonConvert.DeserializeObject<NuevaInscripcion>(await new StreamReader(c.Request.Body).ReadToEndAsync()); }
                catch (JsonException) { return Results.BadRequest(); }
                lock (cerrojo)
                {
                    var actividad = ActividadesDe(cuenta, inscripcion?.idPersona)?.FirstOrDefault(a => a.IdConcepto == inscripcion.idConcepto);
                    if (actividad != null)
                    {
                        actividad.Inscrito = true;
                    }
                    return Json(new List<bool> { actividad != null });
                }
            });
        }
    }
}
