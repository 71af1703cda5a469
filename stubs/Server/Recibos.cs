// Stand-in for the school's web service, written for this project: the receipts (Recibos), newest first, a page at a time.
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Server
{
    public partial class Rutas
    {
        partial void MapearRecibos(WebApplication app)
        {
            // hijoId names one student; empty, the receipts are the whole family's (those of the account's students).
            ConToken(app, "api/App/ObtenerRecibosPorPaginas", (c, cuenta) =>
            {
                var alumnos = Q(c, "hijoId") == "" ? d.AlumnosDe(cuenta).ToArray() : new[] { AlumnoVisible(c, cuenta, "hijoId") };
                if (alumnos.Contains(null) || !int.TryParse(Q(c, "paginaActual"), out int pagina) || pagina < 1
                    || !int.TryParse(Q(c, "registrosPorPagina"), out int registros) || registros < 1)
                {
                    return Results.NotFound();
                }
                return Json(alumnos.SelectMany(a => a.Recibos).OrderByDescending(r => r.FechaCargo).ThenBy(r => r.ReciboId)
                    .Skip((pagina - 1) * registros).Take(registros).ToList());
            });
        }
    }
}
