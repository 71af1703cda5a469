// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Logins linked from another login (the URLFijaLogin token and what it opens) and the home counters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Server
{
    public partial class Rutas
    {
        /// <summary>Tokens issued by FijaLogin: each names its account itself, so UsuarioWS is not asked for.</summary>
        readonly HashSet<string> fijos = new HashSet<string>();

        static string Base64Url(string texto) => Convert.ToBase64String(Encoding.UTF8.GetBytes(texto)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>The account of a FijaLogin token sent as TokenWS (the view model) or Authorization (DataAccessEducamos).</summary>
        Cuenta PorTokenFijo(HttpContext c)
        {
            string token = c.Request.Headers["TokenWS"].ToString();
            if (token == "") token = c.Request.Headers["Authorization"].ToString();
            lock (cerrojo)
            {
                return fijos.Contains(token) && tokens.TryGetValue(token, out var cuenta) ? cuenta : null;
            }
        }

        partial void MapearAjustes(WebApplication app)
        {
            // User, password and school in the body; the token is a JWT whose exp the library reads.
            app.MapPost("api/User/FijaLogin", async (HttpContext c) =>
            {
                LoginUsuario login;
                try { login = JsonConvert.DeserializeObject<LoginUsuario>(await new StreamReader(c.Request.Body).ReadToEndAsync()); }
                catch (JsonException) { return Results.BadRequest(); }
                var cuenta = d.Cuentas.FirstOrDefault(x => x.Login == login?.usuario && x.Password == login.password && x.Colegio == login.urnAplicacion);
                if (cuenta == null) return Results.Unauthorized();
                string token = Base64Url("{\"alg\":\"HS256\",\"typ\":\"JWT\"}") + "." + Base64Url(JsonConvert.SerializeObject(new
                {
                    unique_name = cuenta.Login, nameid = cuenta.PersonaId, exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds()
                })) + "." + Guid.NewGuid().ToString("N");
                lock (cerrojo)
                {
                    tokens[token] = cuenta;
                    fijos.Add(token);
                }
                return Json(new Login { Token = token, UrlSc = c.Request.Scheme + "://" + c.Request.Host + "/" });
            });

            app.MapGet("api/App/ObtenerContexto", (HttpContext c) =>
            {
                var cuenta = PorTokenFijo(c);
                if (cuenta == null) return Results.Unauthorized();
                return Json(new Contexto
                {
                    Colegio = d.ColegioEntidad(d.Colegio(cuenta.Colegio)),
                    Persona = d.Persona(cuenta.PersonaId),
                    Config = new Config { UrlBaseStorage = c.Request.Scheme + "://" + c.Request.Host + "/storage/" },
                    Permisos = PermisosDe(cuenta).ToList()
                });
            });

            app.MapGet("api/App/ObtenerHijosColegio", (HttpContext c) =>
            {
                var cuenta = PorTokenFijo(c);
                if (cuenta == null) return Results.Unauthorized();
                return Json(new HijosColegio { nombre_colegio = d.Colegio(cuenta.Colegio).Nombre, hijos_colegio = cuenta.Hijos.Select(d.Persona).Where(p => p != null).ToList() });
            });

            // The user's own counters (Key 1) and each student's learning counters.
            ConToken(app, "api/App/ObtenerContadoresHome", (c, cuenta) =>
            {
                Func<EstadosContadores, int, EstadosInt> par = (clave, valor) => new EstadosInt { Key = (int)clave, Value = valor };
                var contadores = new List<Contador>
                {
                    new Contador
                    {
                        PersonaId = cuenta.PersonaId, Key = (int)UsuariosPropiedades.ContMensajesSinLeer, Contadores = new List<EstadosInt>
                        {
                            par(EstadosContadores.MensajeNuevo, d.ContarMensajes(cuenta).MensajesNoLeidos),
                            par(EstadosContadores.ReunionNueva, d.ContarEventos(cuenta, DateTime.Now).EventosNoLeidos),
                            par(EstadosContadores.CumpleannosSinRevisar, cuenta.Cumpleannos.Count),
                            par(EstadosContadores.ReciboSinLeer, d.ContarRecibos(cuenta).RecibosNoVistos),
                            par(EstadosContadores.ActividadSinFirmar, d.ContarActividades(cuenta).ActividadesPendientes)
                        }
                    }
                };
                contadores.AddRange(d.AlumnosDe(cuenta).Select(a => new Contador { PersonaId = a.PersonaId, Contadores = d.ContadoresAprendizaje(a) }));
                return Json(contadores);
            });
        }
    }
}
