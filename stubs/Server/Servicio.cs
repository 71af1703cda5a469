// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// Serves, from colegio.json, the endpoints the library calls, answering with the library's own entities
// through Newtonsoft.Json. Listens on 127.0.0.1 only.
//   dotnet run --project stubs/Server [--urls http://127.0.0.1:PORT/] [--data FILE]
//   in-process: var app = Servicio.Iniciar("http://127.0.0.1:0/"); string url = Servicio.Direccion(app); ... await app.StopAsync();
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvteNix.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Server
{
    public static class Servicio
    {
        public const string UrlPorDefecto = "http://127.0.0.1:5080/";

        public static void Main(string[] args)
        {
            string url = UrlPorDefecto, datos = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i], valor = a.Contains('=') ? a.Substring(a.IndexOf('=') + 1) : (i + 1 < args.Length ? args[i + 1] : null);
                bool junto = a.Contains('=');
                if (a.StartsWith("--urls")) { url = valor.Split(';')[0]; if (!junto) i++; }
                else if (a.StartsWith("--data")) { datos = valor; if (!junto) i++; }
            }
            var app = Iniciar(url, datos);
            Console.WriteLine("Servicio del colegio en " + Direccion(app) + " (Ctrl+C para parar)");
            app.WaitForShutdownAsync().GetAwaiter().GetResult();
        }

        /// <summary>Builds and starts the service; the caller stops it with StopAsync. Port 0 takes a free port (see Direccion).</summary>
        public static WebApplication Iniciar(string url, string dataFile = null)
        {
            var app = Crear(url, dataFile);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        /// <summary>The address the started service listens on, ending in "/".</summary>
        public static string Direccion(WebApplication app) => app.Urls.First().TrimEnd('/') + "/";

        public static WebApplication Crear(string url, string dataFile = null)
        {
            var puerto = new Uri(url).Port;
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
                Args = new[] { "--hostBuilder:reloadConfigOnChange=false" }
            });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + puerto);
            var datos = Datos.Cargar(dataFile ?? Path.Combine(AppContext.BaseDirectory, "colegio.json"), DateTime.Today);
            var app = builder.Build();
            new Rutas(datos).Mapear(app);
            return app;
        }
    }

    /// <summary>The endpoints and the session state (logged-in accounts, issued tokens, received reports).</summary>
    public partial class Rutas
    {
        readonly Datos d;
        readonly object cerrojo = new object();
        readonly Dictionary<string, Cuenta> tokens = new Dictionary<string, Cuenta>();
        readonly Dictionary<string, string> tokenActual = new Dictionary<string, string>();
        readonly List<Cuenta> conectadas = new List<Cuenta>();
        readonly HashSet<Cuenta> pendientes = new HashSet<Cuenta>();
        public readonly List<(string PersonaId, ErrorLog Informe, DateTime Fecha)> Informes = new List<(string, ErrorLog, DateTime)>();

        public Rutas(Datos datos) { d = datos; }

        static IResult Json(object o) => Results.Content(JsonConvert.SerializeObject(o, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }), "application/json");
        static string Q(HttpContext c, string clave) => c.Request.Query[clave].ToString();
        static string UsuarioWS(HttpContext c)
        {
            string h = c.Request.Headers["UsuarioWS"].ToString();
            int i = h.IndexOf('|');
            return i < 0 ? h : h.Substring(0, i);
        }

        List<Cuenta> Credenciales(HttpContext c) =>
            d.Cuentas.Where(x => x.Login == Q(c, "userCode") && x.Password == Q(c, "pass")).ToList();

        string Emitir(Cuenta c)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = c;
            tokenActual[c.Id] = token;
            return token;
        }

        /// <summary>The account whose token comes in TokenWS, if UsuarioWS names its login.</summary>
        Cuenta PorToken(HttpContext c)
        {
            lock (cerrojo)
            {
                return tokens.TryGetValue(c.Request.Headers["TokenWS"].ToString(), out var cuenta) && cuenta.Login == UsuarioWS(c) ? cuenta : null;
            }
        }

        /// <summary>The most recently logged-in account of the login named by UsuarioWS.</summary>
        Cuenta Conectada(HttpContext c)
        {
            lock (cerrojo)
            {
                return conectadas.LastOrDefault(x => x.Login == UsuarioWS(c));
            }
        }

        Usuario UsuarioBase(Cuenta c, string token) => new Usuario
        {
            Id = c.Id, Usercode = c.Login, Pass = c.Password, NombreUsuario = c.Login, Password = c.Password,
            UrlAplicacion = c.Colegio, Domain = c.Colegio, PersonaId = c.PersonaId, UserId = c.UserId, UserType = c.UserType,
            ColegioId = d.Colegio(c.Colegio).ColegioId, IdiomaId = 1, Token = token, Order = c.Orden
        };

        ObservableCollection<Permisos> PermisosDe(Cuenta c) => new ObservableCollection<Permisos>(
            new[] { 174, 155, 306, 304, 305 }.Select(k => new Permisos { Key = k, Value = new List<bool> { c.Permisos.Contains(k) } }));

        Usuario UsuarioCompleto(Cuenta c, string token)
        {
            var u = UsuarioBase(c, token);
            var colegio = d.Colegio(c.Colegio);
            bool alumno = d.EsAlumno(c);
            u.SincronizacionStatus = 2;
            u.Update = true;
            u.UltimaSincronizacion = DateTime.Now;
            u.EsAlumno = alumno;
            u.CalendarioEscolarId = colegio.CalendarioEscolarId;
            u.LogoColegio = d.Fichero(colegio.Logo);
            u.PK_Persona = d.Persona(c.PersonaId);
            u.PK_Colegio = d.ColegioEntidad(colegio, c.Hijos.Select(d.Persona).Where(p => p != null));
            u.Hijos = u.PK_Colegio.HijosColegio;
            u.Permisos = PermisosDe(c);
            u.SubidasVisibility = d.AlumnosDe(c).Any(a => a.Tareas.Count > 0);
            var mensajes = d.ContarMensajes(c);
            var eventos = d.ContarEventos(c, DateTime.Now);
            u.MensajesNuevos = mensajes.MensajesNoLeidos;
            u.MensajesNovistos = mensajes.MensajesNoLeidos + mensajes.MensajesNoRespondidos;
            u.ReunionesNuevas = eventos.EventosNoLeidos;
            u.ReunionesNovistas = eventos.EventosPasados;
            u.RecibosNuevos = d.ContarRecibos(c).RecibosNoVistos;
            u.ActividadesNuevas = u.ActividadesCount = d.ContarActividades(c).ActividadesPendientes;
            if (alumno)
            {
                // A student is his own learner: his counters come through HijoUsuario.
                u.HijoUsuario = u.PK_Persona;
                u.Contadores = new ObservableCollection<Contador> { new Contador { PersonaId = c.PersonaId } };
            }
            return u;
        }

        IEnumerable<Usuario> Heredados(Cuenta c, string token) => d.EsAlumno(c) ? Enumerable.Empty<Usuario>() :
            c.Hijos.Select(d.Persona).Where(p => p != null).Select((hijo, i) => new Usuario
            {
                Id = c.Id + "-" + hijo.PersonaId, IdUsuarioPadre = c.Id, Usercode = c.Login, Token = token,
                PersonaId = hijo.PersonaId, UserId = c.UserId, UserType = c.UserType, ColegioId = d.Colegio(c.Colegio).ColegioId,
                IdiomaId = 1, Order = i + 1, EsHijo = true, UsuarioHeredado = true, HijoUsuario = hijo, Permisos = PermisosDe(c),
                Contadores = new ObservableCollection<Contador> { new Contador { PersonaId = hijo.PersonaId } }
            });

        /// <summary>A token call: 401 unless TokenWS is a token issued to the login named by UsuarioWS.</summary>
        void ConToken(WebApplication app, string metodo, string ruta, Func<HttpContext, Cuenta, Task<IResult>> accion)
        {
            app.MapMethods(ruta, new[] { metodo }, async (HttpContext c) =>
            {
                var cuenta = PorToken(c);
                return cuenta == null ? Results.Unauthorized() : await accion(c, cuenta);
            });
        }

        void ConToken(WebApplication app, string ruta, Func<HttpContext, Cuenta, IResult> accion) =>
            ConToken(app, "GET", ruta, (c, cuenta) => Task.FromResult(accion(c, cuenta)));

        /// <summary>A login's own count: for the account of a FijaLogin token in the query's Token (a linked login's call,
        /// which names it by nothing else), else a token call for the caller's own id.</summary>
        void Contar(WebApplication app, string ruta, Func<Cuenta, object> contar)
        {
            app.MapGet(ruta, (HttpContext c) =>
            {
                Cuenta cuenta;
                lock (cerrojo)
                {
                    if (fijos.Contains(Q(c, "Token")) && tokens.TryGetValue(Q(c, "Token"), out cuenta)) return Json(contar(cuenta));
                }
                cuenta = PorToken(c);
                return cuenta == null ? Results.Unauthorized() : EsYo(c, cuenta) ? Json(contar(cuenta)) : Results.NotFound();
            });
        }

        /// <summary>The student named by the query key, if the account may see him.</summary>
        Alumno AlumnoVisible(HttpContext c, Cuenta cuenta, string clave = "id")
        {
            string id = Q(c, clave);
            return d.Ve(cuenta, id) ? d.Alumno(id) : null;
        }

        static bool EsYo(HttpContext c, Cuenta cuenta) => Q(c, "id") == cuenta.UserId || Q(c, "id") == cuenta.PersonaId;

        public void Mapear(WebApplication app)
        {
            app.MapGet("api/User/GetUserExists", (HttpContext c) =>
            {
                var cuentas = Credenciales(c);
                if (cuentas.Count == 0) return Results.Unauthorized();
                lock (cerrojo)
                {
                    // A login awaiting its sync, asked for by its school (the domain the login handed back).
                    return Json(cuentas.Where(x => pendientes.Contains(x) && x.Colegio == Q(c, "domain")).Select(x => new Usuario { Id = x.Id, Usercode = x.Login, UrlAplicacion = x.Colegio, Value = true }).ToList());
                }
            });

            app.MapGet("api/User/Login", (HttpContext c) =>
            {
                var cuentas = Credenciales(c);
                if (cuentas.Count == 0) return Results.Unauthorized();
                // The primary account, unless the domain names one of the login's schools.
                var cuenta = cuentas.FirstOrDefault(x => x.Colegio == Q(c, "domain")) ?? cuentas[0];
                lock (cerrojo)
                {
                    conectadas.Remove(cuenta);
                    conectadas.Add(cuenta);
                    pendientes.Add(cuenta);
                    return Json(UsuarioBase(cuenta, Emitir(cuenta)));
                }
            });

            app.MapPost("api/User/LoginConUltimaActualizacion", (HttpContext c) =>
            {
                var cuenta = Conectada(c);
                if (cuenta == null) return Results.Unauthorized();
                string token;
                lock (cerrojo)
                {
                    token = tokenActual.TryGetValue(cuenta.Id, out var t) ? t : Emitir(cuenta);
                    pendientes.Remove(cuenta);
                }
                var usuario = UsuarioCompleto(cuenta, token);
                usuario.UrlBaseStorage = c.Request.Scheme + "://" + c.Request.Host + "/storage/";
                return Json(usuario);
            });

            app.MapPost("api/User/GetUltimaActualizacionGeneral", (HttpContext c) =>
                Conectada(c) == null ? Results.Unauthorized() : Json(new SincronizationUpdate { Status = true }));

            ConToken(app, "api/User/GetFoto", (c, cuenta) =>
            {
                string id = Q(c, "id");
                string b64 = d.Ve(cuenta, id) && d.Fotos.TryGetValue(id, out var nombre) ? d.Fichero(nombre) : null;
                return b64 == null ? Results.NotFound() : Json(new Foto { File = b64 });
            });

            ConToken(app, "api/User/GetUsuariosHeredados", (c, cuenta) =>
                Q(c, "id") != cuenta.PersonaId ? Results.NotFound()
                : Json(Heredados(cuenta, c.Request.Headers["TokenWS"].ToString()).ToList()));

            ConToken(app, "POST", "api/User/GetLastLogFileStatus", async (c, cuenta) =>
            {
                string cuerpo = await new StreamReader(c.Request.Body).ReadToEndAsync();
                ErrorLog informe;
                try { informe = JsonConvert.DeserializeObject<ErrorLog>(cuerpo); }
                catch (JsonException) { return Results.BadRequest(); }
                lock (cerrojo)
                {
                    Informes.Add((Q(c, "id"), informe, DateTime.Now));
                }
                return Json(new List<bool> { true });
            });

            Contar(app, "api/Contador/MensajesCount", cuenta => d.ContarMensajes(cuenta));
            Contar(app, "api/Contador/EventosCount", cuenta => d.ContarEventos(cuenta, DateTime.Now));
            Contar(app, "api/Contador/RecibosCount", cuenta => d.ContarRecibos(cuenta));
            Contar(app, "api/Contador/ActividadesCount", cuenta => d.ContarActividades(cuenta));

            ConToken(app, "api/Contador/MensajesAlumnoCount", (c, cuenta) =>
                AlumnoVisible(c, cuenta) is Alumno a ? Json(d.ContarMensajesAlumno(a)) : Results.NotFound());
            ConToken(app, "api/Contador/ContadoresAprendizaje", (c, cuenta) =>
                AlumnoVisible(c, cuenta) is Alumno a ? Json(d.ContadoresAprendizaje(a)) : Results.NotFound());
            // The homework itself comes through api/App/ObtenerTareas; this answers the (empty) pending lists.
            ConToken(app, "api/Contador/Tareas", (c, cuenta) =>
                AlumnoVisible(c, cuenta) != null ? Json(new TareasContador()) : Results.NotFound());

            // Each feature's endpoints, in its own file.
            MapearAvisos(app);
            MapearCirculares(app);
            MapearCalificaciones(app);
            MapearIncidencias(app);
            MapearActividades(app);
            MapearAjustes(app);
            MapearAutobus(app);
            MapearAutorizaciones(app);
            MapearEntrevistas(app);
            MapearTareas(app);
            MapearRecibos(app);
            MapearReuniones(app);
            MapearBiblioteca(app);
        }

        partial void MapearAvisos(WebApplication app);
        partial void MapearCirculares(WebApplication app);
        partial void MapearCalificaciones(WebApplication app);
        partial void MapearIncidencias(WebApplication app);
        partial void MapearActividades(WebApplication app);
        partial void MapearAjustes(WebApplication app);
        partial void MapearAutobus(WebApplication app);
        partial void MapearAutorizaciones(WebApplication app);
        partial void MapearEntrevistas(WebApplication app);
        partial void MapearTareas(WebApplication app);
        partial void MapearRecibos(WebApplication app);
        partial void MapearReuniones(WebApplication app);
        partial void MapearBiblioteca(WebApplication app);
    }
}
