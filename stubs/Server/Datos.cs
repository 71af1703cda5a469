// Stand-in for the school's web service, written for this project (the real service doesn't exist here).
// The data file's model (colegio.json), its loading, and the counts computed from it.
// Feature items are the library's own entities; the file adds only what the entities lack
// (owner, school, which items are still unseen, files and photos).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvteNix.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class ColegioDato
    {
        public string Codigo, Nombre, CalendarioEscolarId, Logo;
        public int ColegioId;
    }

    /// <summary>One login at one school. A login may have several (one per school).</summary>
    public class Cuenta
    {
        public string Id, Login, Password, Colegio, PersonaId, UserId, UserType;
        public int Orden;
        public List<string> Hijos = new();
        public List<int> Permisos = new();
        public List<Mensajes> Mensajes = new();
        public List<string> SinResponder = new();
        public List<Reuniones> Reuniones = new();
        public List<Cumpleannos> Cumpleannos = new();
        /// <summary>Ids of meetings not yet seen.</summary>
        public List<string> NoVistos = new();
        /// <summary>The account's person's own activities (the lateral menu's).</summary>
        public List<ActividadesPersona> Actividades = new();
    }

    public class Evaluacion : ModeloEvaluacionesAlumnoCalificacionesMovilidad
    {
        public List<ModeloCalificacionesAlumnoEvaluacionMovilidad> Materias { get; set; } = new();
    }

    /// <summary>A student's feature data.</summary>
    public class Alumno
    {
        public string PersonaId, Colegio;
        public List<Avisos> Avisos = new();
        public List<Circulares> Circulares = new();
        public List<Evaluacion> Evaluaciones = new();
        public List<Boletines> Boletines = new();
        public List<IncidenciasAlumno> Incidencias = new();
        public List<ActividadesPersona> Actividades = new();
        public RutaAlumno Ruta;
        public List<Autorizaciones> Autorizaciones = new();
        public List<Entrevistas> Entrevistas = new();
        public List<Tareas> Tareas = new();
        public List<Recibos> Recibos = new();
        public List<Mensajes> Mensajes = new();
        /// <summary>Ids of report cards, receipts and interviews not yet seen.</summary>
        public List<string> NoVistos = new();
    }

    public class Datos
    {
        public string FechaBase;
        public List<ColegioDato> Colegios = new();
        public List<Personas> Personas = new();
        /// <summary>PersonaId → name of the photo in Ficheros.</summary>
        public Dictionary<string, string> Fotos = new();
        public List<Cuenta> Cuentas = new();
        public List<Alumno> Alumnos = new();
        /// <summary>File name → contents in base64.</summary>
        public Dictionary<string, string> Ficheros = new();

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex Iso = new Regex(@"^\d{4}-\d{2}-\d{2}(T\d{2}:\d{2}(:\d{2})?)?$");
        static readonly Regex Dmy = new Regex(@"\b\d{2}/\d{2}/\d{4}\b");

        /// <summary>Reads the file. Dates are written around the week of FechaBase (a Monday) and are moved
        /// by whole weeks so that this week becomes the current one (weekdays stay the same).</summary>
        public static Datos Cargar(string fichero, DateTime hoy)
        {
            JObject raiz;
            using (var lector = new JsonTextReader(File.OpenText(fichero)) { DateParseHandling = DateParseHandling.None })
            {
                raiz = JObject.Load(lector);
            }
            string fechaBase = (string)raiz["FechaBase"];
            if (!string.IsNullOrEmpty(fechaBase))
            {
                int dias = (Lunes(hoy) - Lunes(DateTime.ParseExact(fechaBase, "yyyy-MM-dd", Inv))).Days;
                foreach (var parte in new[] { raiz["Cuentas"], raiz["Alumnos"] }.OfType<JContainer>())
                {
                    Desplazar(parte, dias);
                }
            }
            var serializador = JsonSerializer.Create(new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, Culture = Inv });
            var datos = raiz.ToObject<Datos>(serializador);
            foreach (var cuenta in datos.Cuentas)
            {
                foreach (var hijo in cuenta.Hijos.Select(datos.Persona).Where(p => p != null))
                {
                    hijo.PadreId = cuenta.PersonaId;
                }
            }
            return datos;
        }

        static DateTime Lunes(DateTime fecha) => fecha.Date.AddDays(-(((int)fecha.DayOfWeek + 6) % 7));

        static void Desplazar(JContainer parte, int dias)
        {
            foreach (var valor in parte.DescendantsAndSelf().OfType<JValue>().Where(v => v.Type == JTokenType.String))
            {
                string texto = (string)valor.Value;
                if (Iso.IsMatch(texto))
                {
                    string formato = texto.Length == 10 ? "yyyy-MM-dd" : texto.Length == 16 ? "yyyy-MM-ddTHH:mm" : "yyyy-MM-ddTHH:mm:ss";
                    valor.Value = DateTime.ParseExact(texto, formato, Inv).AddDays(dias).ToString(formato, Inv);
                }
                else if (Dmy.IsMatch(texto))
                {
                    valor.Value = Dmy.Replace(texto, m => DateTime.TryParseExact(m.Value, "dd/MM/yyyy", Inv, DateTimeStyles.None, out var f)
                        ? f.AddDays(dias).ToString("dd/MM/yyyy", Inv) : m.Value);
                }
            }
        }

        public Personas Persona(string id) => Personas.FirstOrDefault(p => p.PersonaId == id);
        public Alumno Alumno(string id) => Alumnos.FirstOrDefault(a => a.PersonaId == id);
        public ColegioDato Colegio(string codigo) => Colegios.FirstOrDefault(c => c.Codigo == codigo);
        public string Fichero(string nombre) => nombre != null && Ficheros.TryGetValue(nombre, out var b64) ? b64 : null;

        public bool EsAlumno(Cuenta c) => Persona(c.PersonaId)?.TipoUsuario == 3;

        /// <summary>The students an account looks after: its children, or the student himself.</summary>
        public IEnumerable<Alumno> AlumnosDe(Cuenta c) =>
            (EsAlumno(c) ? new[] { c.PersonaId } : c.Hijos.ToArray()).Select(Alumno).Where(a => a != null);

        /// <summary>Persons an account may ask about: its own person and its students.</summary>
        public bool Ve(Cuenta c, string personaId) => personaId == c.PersonaId || AlumnosDe(c).Any(a => a.PersonaId == personaId);

        public Colegios ColegioEntidad(ColegioDato c, IEnumerable<Personas> hijos = null) => new Colegios
        {
            ColegioId = c.ColegioId,
            Nombre = c.Nombre,
            CalendarioEscolarId = c.CalendarioEscolarId,
            HijosColegio = hijos == null ? null : new System.Collections.ObjectModel.ObservableCollection<Personas>(hijos)
        };

        // ---- counts ----
        public MensajesContadores ContarMensajes(Cuenta c) => new MensajesContadores
        {
            MensajesNoLeidos = c.Mensajes.Count(m => !m.Leido),
            MensajesNoRespondidos = c.Mensajes.Count(m => m.EmailId != null && c.SinResponder.Contains(m.EmailId.UniqueId))
        };

        /// <summary>Unseen meetings still to come, and unseen meetings already past.</summary>
        public EventosContador ContarEventos(Cuenta c, DateTime ahora) => new EventosContador
        {
            EventosNoLeidos = c.Reuniones.Count(r => c.NoVistos.Contains(r.Id) && r.FechaInicio >= ahora),
            EventosPasados = c.Reuniones.Count(r => c.NoVistos.Contains(r.Id) && r.FechaInicio < ahora)
        };

        public RecibosContador ContarRecibos(Cuenta c) => new RecibosContador
        {
            RecibosNoVistos = AlumnosDe(c).Sum(a => a.Recibos.Count(r => a.NoVistos.Contains(r.ReciboId)))
        };

        public ActividadesPersonaContador ContarActividades(Cuenta c) => new ActividadesPersonaContador
        {
            ActividadesPendientes = c.Actividades.Count(x => !x.Inscrito)
        };

        public ContadorMensajesAlumno ContarMensajesAlumno(Alumno a) => new ContadorMensajesAlumno { MensajesNoVistos = a.Mensajes.Count(m => !m.Leido) };

        public Contadores ContadoresAprendizaje(Alumno a)
        {
            Func<int, int, EstadosInt> par = (clave, valor) => new EstadosInt { Key = clave, Value = valor };
            return new Contadores
            {
                par(207, a.Avisos.Count(x => !x.Visto)),
                par(158, a.Evaluaciones.SelectMany(e => e.Materias).Sum(m => m.TotalNuevasCalificaciones)),
                par(403, a.Boletines.Count(b => a.NoVistos.Contains(b.ClaseAlumnoBoletinId))),
                par(304, a.Recibos.Count(r => a.NoVistos.Contains(r.ReciboId))),
                par(307, a.Tareas.Count(t => !t.Visto)),
                par(157, a.Circulares.Count(x => !x.Leida)),
                par(156, a.Entrevistas.Count(e => a.NoVistos.Contains(e.Id))),
                par(153, a.Incidencias.Count(i => i.Justificable && i.Justificada != true)),
                par(173, a.Autorizaciones.Count(x => !x.Autorizada)),
                par(305, a.Actividades.Count(x => !x.Inscrito)),
            };
        }
    }
}
