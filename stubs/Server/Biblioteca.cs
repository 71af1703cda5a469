// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// The library's calls that no screen makes.
using System;
using System.Linq;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public partial class Rutas
    {
        /// <summary>The account whose token comes in the Authorization header (DataAccess's calls).</summary>
        Cuenta PorAutorizacion(HttpContext c)
        {
            lock (cerrojo)
            {
                return tokens.TryGetValue(c.Request.Headers["Authorization"].ToString(), out var cuenta) ? cuenta : null;
            }
        }

        partial void MapearBiblioteca(WebApplication app)
        {
            ConToken(app, "api/App/ObtenerMensajesPorPaginas", (c, cuenta) =>
            {
                int pagina = int.TryParse(Q(c, "paginaActual"), out var p) ? p : 1;
                int registros = int.TryParse(Q(c, "registrosPorPagina"), out var r) ? r : 10;
                return Json(cuenta.Mensajes.OrderByDescending(m => m.FechaRecibido).Skip((pagina - 1) * registros).Take(registros).ToList());
            });

            ConToken(app, "api/App/ObtenerCumpleannos", (c, cuenta) => Json(cuenta.Cumpleannos));

            // Photos live in the storage; a storage token (the signature) comes with the account's token.
            ConToken(app, "api/App/ObtenerTokenStorage", (c, cuenta) =>
                Json(new TokenStorageFoto { Token = "?sig=" + c.Request.Headers["TokenWS"], FechaExpiracionUtc = DateTime.UtcNow.AddHours(1) }));
            app.MapGet("storage/fotos/{nombre}", (HttpContext c, string nombre) =>
            {
                bool firmado;
                lock (cerrojo)
                {
                    firmado = tokens.ContainsKey(Q(c, "sig"));
                }
                string b64 = firmado ? d.Fichero(nombre) : null;
                return b64 == null ? Results.NotFound() : Results.Bytes(Convert.FromBase64String(b64), "image/png");
            });

            ConToken(app, "api/App/ObtenerBoletines", (c, cuenta) =>
                AlumnoVisible(c, cuenta, "AlumnoId") is Alumno a ? Json(a.Boletines) : Results.NotFound());
            ConToken(app, "api/App/ObtenerBoletin", (c, cuenta) =>
            {
                var boletin = d.AlumnosDe(cuenta).SelectMany(a => a.Boletines).FirstOrDefault(b => b.ClaseAlumnoBoletinId?.ToString() == Q(c, "boletinId"));
                string b64 = d.Fichero(boletin?.NombreFichero);
                return b64 == null ? Results.NotFound() : Json(Convert.FromBase64String(b64));
            });

            app.MapGet("api/App/ObtenerFoto", (HttpContext c) =>
            {
                var cuenta = PorAutorizacion(c);
                if (cuenta == null) return Results.Unauthorized();
                string id = Q(c, "personaId");
                string b64 = d.Ve(cuenta, id) && d.Fotos.TryGetValue(id, out var nombre) ? d.Fichero(nombre) : null;
                return b64 == null ? Results.NotFound() : Results.Content("\"" + b64 + "\"", "application/json");
            });
        }
    }
}
