// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// The library's calls that no screen makes.
using System.Linq;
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
