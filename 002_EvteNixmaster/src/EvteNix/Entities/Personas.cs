/*
 * Person or student record stored in local SQLite and exchanged as JSON, carrying per-category
 * unseen counters and in-memory lists of that person's items. Each Leer method recomputes one
 * counter, either from a loaded list or from database rows filtered by an id, and then calls
 * LeerNotificacionesTotales so the badge total stays in step. The total raises PropertyChanged
 * only when it actually changes. The methods that take a SQLiteConnection read rows, and
 * LeerAutorizacionesVistas also writes one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using SQLite.Net;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Personas : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string nombre = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));

        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        /// <summary>
        /// This is the key the database queries here filter by, the key Usuario.Alumnos dedupes on,
        /// and the name Photos saves the picture under.
        /// </summary>
        public string PersonaId { get; set; }
        public string Id { get; set; }
        [JsonIgnore]
        public string PadreId { get; set; }
        public string Nombre { get; set; }
        public string Persona { get; set; }
        public string Sexo { get; set; }
        public string TipoPersonaS { get; set; }
        public int TipoUsuario { get; set; }
        public int RolBaseId { get; set; }
        public int IdiomaId { get; set; }
        public bool TieneGuardiaYCustodia { get; set; }
        public bool PermisoJustificarIncidencias { get; set; }
        [JsonIgnore]
        public bool BorrarFechaSincroTareasHijo { get; set; }

        private string _foto;
        /// <summary>Imagen en base64.</summary>
        public string Foto
        {
            get { return _foto; }
            // Raises PropertyChanged on every set, even when the same string is assigned again.
            set { _foto = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// AvisosVistos through ActividadesNoVistas are the ten counters summed into
        /// NotificacionesTotales. AvisosVistos holds the count of notices with Visto false, as set
        /// in LeerAvisosVistos.
        /// </summary>
        public int AvisosVistos { get; set; }
        public int CalificacionesVistas { get; set; }
        public int BoletinesNoLeidos { get; set; }
        public int RecibosNoVistos { get; set; }
        public int TareasYExamenesVistos { get; set; }
        public int CircularesNoLeidas { get; set; }
        public int EntrevistasNoVistas { get; set; }
        public int IncidenciasNoVistas { get; set; }
        public int AutorizacionesNoVistas { get; set; }
        public int ActividadesNoVistas { get; set; }
        /// <summary>
        /// MensajesSinLeer through ActividadesCount are left out of NotificacionesTotales.
        /// </summary>
        public int MensajesSinLeer { get; set; }
        public int ReunionesNuevas { get; set; }
        public int CumpleannosCount { get; set; }
        public int RecibosNuevos { get; set; }
        public int ActividadesCount { get; set; }

        private int _notificacionesTotales;
        [JsonIgnore]
        public int NotificacionesTotales
        {
            get { return _notificacionesTotales; }
            // Compares before assigning, so setting the same total again raises no event.
            // JsonIgnore keeps it out of JSON, but it is still a table column.
            set { if (_notificacionesTotales != value) { _notificacionesTotales = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Ignore keeps these lists out of SQLite, so after a table read they are null until
        /// something fills them; only Recibos starts as an empty collection.
        /// </summary>
        [Ignore]
        public ObservableCollection<Colegios> Colegios { get; set; }
        [Ignore]
        public ObservableCollection<Recibos> Recibos { get; set; } = new ObservableCollection<Recibos>();
        [Ignore]
        public ObservableCollection<IncidenciasAlumno> Incidencias { get; set; }
        [Ignore]
        public ObservableCollection<ModeloCalificacionesAlumnoEvaluacionMovilidad> Calificaciones { get; set; }
        [Ignore]
        public ObservableCollection<ModeloEvaluacionesAlumnoCalificacionesMovilidad> Evaluaciones { get; set; }
        [Ignore]
        public ObservableCollection<ActividadesPersona> Actividades { get; set; }
        [Ignore]
        public ObservableCollection<ParadaList> RutaAlumno { get; set; }
        [Ignore]
        public ObservableCollection<Tareas> TareasYExamenes { get; set; }
        [Ignore]
        public ObservableCollection<Circulares> Circulares { get; set; }
        [Ignore]
        public ObservableCollection<Boletines> Boletines { get; set; }
        [Ignore]
        public ObservableCollection<Autorizaciones> Autorizaciones { get; set; }
        [Ignore]
        public ObservableCollection<Avisos> Avisos { get; set; }
        [Ignore]
        public ObservableCollection<Entrevistas> Entrevistas { get; set; }

        public void LeerNotificacionesTotales()
        {
            // Example: 2 unseen notices, 3 new grades and 1 unread circular, with every other
            // counter at 0, give a total of 6.
            NotificacionesTotales = AvisosVistos + CalificacionesVistas + BoletinesNoLeidos + RecibosNoVistos + TareasYExamenesVistos
                + CircularesNoLeidas + EntrevistasNoVistas + IncidenciasNoVistas + AutorizacionesNoVistas + ActividadesNoVistas;
        }

        /// <summary>Los recibos del alumno se han mostrado: ninguno queda sin ver.</summary>
        public void LeerReciboVisto()
        {
            // Resets the counter without touching the Recibos list or any stored row.
            RecibosNoVistos = 0;
            LeerNotificacionesTotales();
        }

        /// <summary>Cuenta las incidencias del alumno que siguen pendientes de justificar.</summary>
        public void JustificarIncidenciaVista(SQLiteConnection connection)
        {
            string alumnoId = PersonaId;
            // Uses the loaded list whenever it exists, even if it is empty. Only a null list falls
            // back to database rows whose AlumnoId equals PersonaId.
            var incidencias = Incidencias != null ? Incidencias.ToList()
                : connection.Table<IncidenciasAlumno>().Where(i => i.AlumnoId == alumnoId).ToList();
            // The test Justificada != true counts both null and false: three justifiable rows with
            // true, false and null give 2.
            IncidenciasNoVistas = incidencias.Count(i => i.Justificable && i.Justificada != true);
            LeerNotificacionesTotales();
        }

        /// <summary>Suma las calificaciones nuevas de las materias cargadas.</summary>
        public void LeerCalificacionesVistas()
        {
            // A null list gives 0, and so does an empty one.
            CalificacionesVistas = Calificaciones?.Sum(c => c.TotalNuevasCalificaciones) ?? 0;
            LeerNotificacionesTotales();
        }

        /// <summary>Cuenta en la base de datos las actividades del alumno en las que aún no está inscrito.</summary>
        public void LeerActividadesVistas(SQLiteConnection connection)
        {
            string personaId = PersonaId;
            // The Where runs in SQL; ToList then loads the rows, and the Inscrito test runs in
            // memory.
            ActividadesNoVistas = connection.Table<ActividadesPersona>().Where(a => a.PersonaId == personaId).ToList().Count(a => !a.Inscrito);
            LeerNotificacionesTotales();
        }

        public void LeerTareasYExamenesVistos()
        {
            // Counts the loaded list only; a null list gives 0 with no database read.
            TareasYExamenesVistos = TareasYExamenes?.Count(t => !t.Visto) ?? 0;
            LeerNotificacionesTotales();
        }

        /// <summary>Cuenta en la base de datos las circulares del alumno que no se han leído.</summary>
        public void LeerCircularesLeidas(SQLiteConnection connection, string alumnoId)
        {
            // Filters by the alumnoId argument rather than by this person's PersonaId.
            CircularesNoLeidas = connection.Table<Circulares>().Where(c => c.AlumnoId == alumnoId).ToList().Count(c => !c.Leida);
            LeerNotificacionesTotales();
        }

        public void LeerCircularesVistas()
        {
            // Gives the same count as LeerCircularesLeidas but from the loaded list, returning 0
            // when the list is null.
            CircularesNoLeidas = Circulares?.Count(c => !c.Leida) ?? 0;
            LeerNotificacionesTotales();
        }

        /// <summary>Los boletines del alumno se han mostrado: se cargan si faltan y ninguno queda sin ver.</summary>
        public void LeerBoletinesNoVistos(SQLiteConnection connection, string alumnoId)
        {
            // Loads only when the list is null, so an existing list, even an empty one, is kept
            // and not refreshed.
            if (Boletines == null)
                Boletines = new ObservableCollection<Boletines>(connection.Table<Boletines>().Where(b => b.AlumnoId == alumnoId).ToList());
            BoletinesNoLeidos = 0;
            LeerNotificacionesTotales();
        }

        /// <summary>Marca la autorización como firmada (también en la base de datos) y recuenta las pendientes.</summary>
        public void LeerAutorizacionesVistas(SQLiteConnection connection, Autorizaciones autorizacion)
        {
            string alumnoId = PersonaId;
            // Both the object and the row change. The row is matched by ActividadId and this
            // person's PersonaId, not by the object's own AlumnoId.
            autorizacion.Autorizada = true;
            connection.Execute("UPDATE Autorizaciones SET Autorizada = 1 WHERE ActividadId = ? AND AlumnoId = ?", autorizacion.ActividadId, alumnoId);
            // The recount runs after the UPDATE, so the just-signed row is no longer counted: with
            // 3 rows, 1 already signed, signing another gives 1.
            AutorizacionesNoVistas = connection.Table<Autorizaciones>().Where(a => a.AlumnoId == alumnoId).ToList().Count(a => !a.Autorizada);
            LeerNotificacionesTotales();
        }

        public void LeerAvisosVistos()
        {
            // Counts notices with Visto false in the loaded list; a null list gives 0.
            AvisosVistos = Avisos?.Count(a => !a.Visto) ?? 0;
            LeerNotificacionesTotales();
        }
    }
}
