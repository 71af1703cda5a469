/*
 * Signed-in account record stored in local SQLite and exchanged as JSON. It holds connection
 * settings, sync state, counters, and in-memory links to its school, its person and its children.
 * A private helper gathers the distinct students the account covers, and the Leer and Actualiza
 * methods use that helper to reset per-student counters or total them into the account's own.
 * AutorizacionesNoVistas and EntrevistasNoVistas live only in memory and notify only on change.
 * Ignore lists other than Mensajes, Recibos and Actividades are null until set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using SQLite.Net.Attributes;

namespace EvteNix.Entities
{
    public class Usuario : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string nombre = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));

        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int IdLocal { get; set; }
        public string Id { get; set; }
        public int IdUsuario { get; set; }
        public string IdUsuarioPadre { get; set; }
        public int Order { get; set; }
        public string UserId { get; set; }
        public string UserType { get; set; }
        public string UserName { get; set; }
        public string Usercode { get; set; }
        public bool UsercodePruebas { get; set; }
        public string Pass { get; set; }
        public string Constring { get; set; }
        public string Domain { get; set; }
        public string NombreUsuario { get; set; }
        public string Password { get; set; }
        public string UrlAplicacion { get; set; }
        public string DominioAplicacion { get; set; }
        public string UrlConfiguracion { get; set; }
        public string UrlBaseStorage { get; set; }
        public string Token { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime FechaSincro { get; set; }
        public DateTime? UltimaSincronizacion { get; set; }
        [JsonIgnore]
        public DateTime FechaExp { get; set; }
        public int SincronizacionStatus { get; set; }
        public bool Update { get; set; }
        public bool Sincronizar { get; set; }
        public bool Value { get; set; }
        public bool EsHijo { get; set; }
        public bool TieneHijos { get; set; }
        public bool EsAlumno { get; set; }
        public bool UsuarioHeredado { get; set; }
        public bool RecordarUsuario { get; set; }
        public bool Conectado { get; set; }
        public bool AvisoMensajesVisto { get; set; }
        public bool BorrarColegiosTable { get; set; }
        public bool BorrarAutorizacionesTable { get; set; }
        public string PersonaId { get; set; }
        public string HijoTemporalId { get; set; }
        public int ColegioId { get; set; }
        public string CalendarioEscolarId { get; set; }
        public int IdiomaId { get; set; }

        public string FotoMasculina { get; set; }
        public string FotoFemenina { get; set; }
        public string FotoPadre { get; set; }
        public string FotoMadre { get; set; }
        public string FotoHombre { get; set; }
        public string FotoMujer { get; set; }
        public string LogoColegio { get; set; }

        private Foto _foto;
        [Ignore]
        public Foto Foto
        {
            get { return _foto; }
            // Raises PropertyChanged on every set. Photos reads this object's File value.
            set { _foto = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// These are plain auto-properties, so changing them raises no PropertyChanged.
        /// </summary>
        public int ReunionesNuevas { get; set; }
        public int RecibosNuevos { get; set; }
        public int MensajesNuevos { get; set; }
        public int ActividadesNuevas { get; set; }
        public int MensajesNovistos { get; set; }
        public int ReunionesNovistas { get; set; }
        public int CumpleannosCount { get; set; }
        public int ActividadesCount { get; set; }

        private int _autorizacionesNoVistas, _entrevistasNoVistas;
        [Ignore, JsonIgnore]
        public int AutorizacionesNoVistas
        {
            get { return _autorizacionesNoVistas; }
            // Raises PropertyChanged only on an actual change. ActualizaPropAutorizaciones
            // recomputes the value, since it is neither stored nor serialized.
            set { if (_autorizacionesNoVistas != value) { _autorizacionesNoVistas = value; OnPropertyChanged(); } }
        }
        [Ignore, JsonIgnore]
        public int EntrevistasNoVistas
        {
            get { return _entrevistasNoVistas; }
            set { if (_entrevistasNoVistas != value) { _entrevistasNoVistas = value; OnPropertyChanged(); } }
        }

        public bool? MensajesVisibility { get; set; }
        public bool? ReunionesVisibility { get; set; }
        public bool? CumpleannosVisibility { get; set; }
        public bool? RecibosVisibility { get; set; }
        public bool? ActividadesVisibility { get; set; }
        public bool? SubidasVisibility { get; set; }

        /// <summary>
        /// PK_Colegio, PK_Persona and HijoUsuario are the inputs Alumnos combines.
        /// </summary>
        [Ignore]
        public Colegios PK_Colegio { get; set; }
        [Ignore]
        public Personas PK_Persona { get; set; }
        [Ignore]
        public Personas HijoUsuario { get; set; }
        [Ignore]
        public ObservableCollection<Personas> Hijos { get; set; }
        [Ignore]
        public ObservableCollection<Usuario> UsuariosHeredados { get; set; }
        [Ignore]
        public ObservableCollection<Contador> Contadores { get; set; }
        [Ignore]
        public ObservableCollection<Permisos> Permisos { get; set; }
        [Ignore]
        public ObservableCollection<Reuniones> Reuniones { get; set; }
        [Ignore]
        public ObservableCollection<Mensajes> Mensajes { get; set; } = new ObservableCollection<Mensajes>();
        [Ignore]
        public ObservableCollection<Recibos> Recibos { get; set; } = new ObservableCollection<Recibos>();
        [Ignore]
        public ObservableCollection<ActividadesPersona> Actividades { get; set; } = new ObservableCollection<ActividadesPersona>();
        [Ignore]
        public ObservableCollection<Cumpleannos> Cumpleannos { get; set; }

        /// <summary>Alumnos a cargo del usuario: los hijos del colegio o, si es alumno, él mismo.</summary>
        private IEnumerable<Personas> Alumnos()
        {
            // The order is the school's HijosColegio, then Hijos, then an empty list. A school
            // whose HijosColegio is null also falls through to Hijos.
            IEnumerable<Personas> alumnos = PK_Colegio?.HijosColegio ?? Hijos ?? Enumerable.Empty<Personas>();
            // A student account adds its own person record.
            if (EsAlumno && PK_Persona != null) alumnos = alumnos.Concat(new[] { PK_Persona });
            // The selected child is appended as well, so it is included even when it is missing
            // from the lists above.
            if (HijoUsuario != null) alumnos = alumnos.Concat(new[] { HijoUsuario });
            // Drops nulls and keeps the first person per PersonaId, so Hijos [A, B] plus
            // HijoUsuario A gives [A, B], and people with a null PersonaId collapse to one. ToList
            // fixes the result, so callers that enumerate twice see one snapshot.
            return alumnos.Where(a => a != null).GroupBy(a => a.PersonaId).Select(g => g.First()).ToList();
        }

        /// <summary>Los cumpleaños se han consultado: no quedan pendientes de revisar.</summary>
        public void LeerCumpleannosVistos()
        {
            // Clears the account's own counter and the counter of every gathered student.
            CumpleannosCount = 0;
            foreach (var alumno in Alumnos()) alumno.CumpleannosCount = 0;
        }

        /// <summary>Recalcula las autorizaciones pendientes de cada alumno y las del usuario.</summary>
        public void ActualizaPropAutorizaciones()
        {
            var alumnos = Alumnos();
            // Students whose Autorizaciones list is null keep their old counter, yet still enter
            // the sum below. Example: A has three authorizations with one unsigned, and B is
            // unloaded with a counter of 2, so the total is 3.
            foreach (var alumno in alumnos.Where(a => a.Autorizaciones != null))
            {
                alumno.AutorizacionesNoVistas = alumno.Autorizaciones.Count(a => !a.Autorizada);
                // Refreshes the student's badge total after its counter changes.
                alumno.LeerNotificacionesTotales();
            }
            AutorizacionesNoVistas = alumnos.Sum(a => a.AutorizacionesNoVistas);
        }

        /// <summary>Suma las entrevistas sin ver de los alumnos en el contador del usuario.</summary>
        public void ActualizaPropEntrevistas()
        {
            // Only sums the students' existing counters; nothing here recounts interviews.
            EntrevistasNoVistas = Alumnos().Sum(a => a.EntrevistasNoVistas);
        }
    }
}
