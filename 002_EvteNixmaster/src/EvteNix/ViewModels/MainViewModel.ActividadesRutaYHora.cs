/*
 * Loads a student's activities, signs a student up for an activity and builds the student's route
 * for today, keeping a local SQLite cache of activities in step with the web service.
 * GetEventosIndividual reads from the cache when offline or when asked for local data. Otherwise
 * it fetches each person's activities through CallURL, replaces that person's cached rows and
 * commits. Results are written into the shared Usuario and HijoSelected objects as well as
 * returned. The route request uses the date from ObtenerFechaNTP, which waits on the shared
 * Settings.TimerTask before reading FechaSincronizacionTemp.
 */
using DDay.iCal;
using EvteNix.Entities;
using EvteNix.Properties;
using EvteNix.Synchronizations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SQLite.Net;
using System.IO;
using SQLite.Net.Interop;
using System.Xml.Serialization;
using System.Linq.Expressions;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region GetEventosIndividual from WS

        public async Task<ObservableCollection<ActividadesPersona>> GetEventosIndividual(string AlumnoId, Usuario usuarioHeredado, bool local = false)
        {
            // Opens a fresh connection into the shared DataBase field, so every DataBase call
            // below, including those inside InsertDB, runs on it until the using block disposes
            // it.
            using (DataBase = new SQLiteConnection(Platform, Path))
            {
                await ComprobarEstadoTransaccion();
                this.DataBase.BeginTransaction();
                // AsignarUsuarioPadre runs only when the selected child has a non-null, non-empty
                // PadreId.
                if (HijoSelected != null && HijoSelected.PadreId != null && HijoSelected.PadreId != "")
                {
                    AsignarUsuarioPadre(HijoSelected.PadreId);
                }

                // From here on the usuarioHeredado argument is replaced by Usuario, so the request
                // below that uses usuarioHeredado is sent as Usuario.
                usuarioHeredado = Usuario;
                ObservableCollection<ActividadesPersona> actividadesPersona = null;
                // This is the cache-only path, taken when there is no connection or the caller
                // passes local = true.
                if (!Conexion || local)
                {
                    try
                    {
                        if (AlumnoId == Usuario.PersonaId)
                        {
                            //Cargar los eventos guardados del alumno loggeado, de todos sus agregados manuales
                            ObservableCollection<Usuario> usuarios = ObtenerUsuariosPersonaLoggeadaWithoutDb();

                            // Usuario.Actividades is cleared first so that the AddRange calls
                            // rebuild it from scratch over all visible users.
                            Usuario.Actividades.Clear();

                            foreach (var usuarioEx in usuarios)
                            {

                                if (usuarioEx.ActividadesVisibility.Value)
                                {
                                    // The returned collection ends up holding only the last
                                    // visible user's activities, while Usuario.Actividades
                                    // collects those of every visible user; if no user is visible,
                                    // the method returns null.
                                    actividadesPersona = new ObservableCollection<ActividadesPersona>(DataBase.Table<ActividadesPersona>().Where(s => s.PersonaId == usuarioEx.PersonaId).ToList());

                                    //Eliminamos las inscripciones de la lista para actividades visibles
                                    actividadesPersona = new ObservableCollection<ActividadesPersona>(actividadesPersona.Where(act => act.Inscrito == false));

                                    //Añadimos todas las actividades al usuario
                                    Usuario.Actividades.AddRange(actividadesPersona);
                                }
                            }

                            DataBase.Commit();
                            return actividadesPersona;
                        }

                        TableQuery<ActividadesPersona> actividadesPer = DataBase.Table<ActividadesPersona>();
                        // Unlike the branch above, rows with Inscrito set are kept here, so the
                        // selected child sees its registrations too.
                        actividadesPersona = new ObservableCollection<ActividadesPersona>(actividadesPer.Where(s => s.PersonaId == AlumnoId));
                        if (HijoSelected != null)
                        {
                            HijoSelected.Actividades = actividadesPersona;                              
                        }

                        DataBase.Commit();
                        return actividadesPersona;
                    }
                    catch (Exception ex)
                    {
                        DataBase.Rollback();
                        // On any failure in the cached read, the transaction is rolled back and an
                        // empty collection is returned rather than null.
                        return new ObservableCollection<ActividadesPersona>();
                    }
                }
                else if (AlumnoId == Usuario.PersonaId)
                {
                    //Eliminar todos los eventos del alumno loggeado, de todos sus agregados manuales
                    ObservableCollection<Usuario> usuarios = ObtenerUsuariosPersonaLoggeadaWithoutDb();

                    Usuario.Actividades.Clear();

                    foreach (var usuarioEx in usuarios)
                    {
                        if (usuarioEx.ActividadesVisibility.Value)
                        {
                            try
                            {
                                string URL = string.Format(Resources.UrlObtenerActividadesPersona + "?PersonaId={0}", usuarioEx.PersonaId);
                                actividadesPersona = await CallURL<ObservableCollection<ActividadesPersona>>(URL, "GET", usuarioEx, null, true);
                                // Cached rows are deleted only when the call returns a non-null
                                // list, so a failed call keeps the previous cache. An empty list
                                // still clears it, and nothing is then inserted.
                                if (actividadesPersona != null) DataBase.CreateCommand("DELETE FROM ActividadesPersona where PersonaId = ?", usuarioEx.PersonaId).ExecuteNonQuery();
                            }
                            catch (Exception ex) {

                            }

                            if (actividadesPersona != null && actividadesPersona.Count > 0)
                            {
                                try {
                                    foreach (var act in actividadesPersona)
                                    {
                                        // PersonaId is overwritten so stored rows are keyed by the
                                        // person the request was made for, whatever the server
                                        // sent.
                                        act.PersonaId = usuarioEx.PersonaId;
                                        InsertDB(act);
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                            DataBase.Commit();

                            // A null result is treated as empty, so a failed call adds nothing to
                            // Usuario.Actividades and leaves an empty, not null, collection.
                            actividadesPersona = new ObservableCollection<ActividadesPersona>((actividadesPersona ?? new ObservableCollection<ActividadesPersona>()).Where(act => act.Inscrito == false));

                            //Añadimos todas las actividades al usuario
                            Usuario.Actividades.AddRange(actividadesPersona);
                        }
                    }
                }
                else
                {
                    //Insertamos los eventos del alumno seleccionado en cuestion para el usuario loggeado. Eliminamos primero los existentes.
                    try {
                        string URL = string.Format(Resources.UrlObtenerActividadesPersona + "?PersonaId={0}", AlumnoId);
                        actividadesPersona = await CallURL<ObservableCollection<ActividadesPersona>>(URL, "GET", usuarioHeredado, null, true);
                        // The same rule applies here: the delete runs only on a non-null response,
                        // and rows are then reinserted under AlumnoId.
                        if (actividadesPersona != null) DataBase.CreateCommand("DELETE FROM ActividadesPersona where PersonaId = ?", AlumnoId).ExecuteNonQuery();
                    }
                    catch (Exception ex) {
                    }

                    if (actividadesPersona != null && actividadesPersona.Count > 0)
                    {
                        try {
                            foreach (var act in actividadesPersona)
                            {
                                act.PersonaId = AlumnoId;
                                InsertDB(act);
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    DataBase.Commit();

                    // If the request failed, actividadesPersona is still null, and the child's
                    // Actividades is set to null.
                    if (HijoSelected != null)
                        HijoSelected.Actividades = actividadesPersona;

                }

                DataBase.Commit();
                return actividadesPersona;
            }
        }
        #endregion

        #region Métodos para actividades

        /// <summary>
        /// Reports success only when the POST returns a list whose first element is true; the local
        /// Inscrito update then runs on the DataBase field as it stands, without a using block or
        /// BeginTransaction of its own.
        /// </summary>
        public async Task<bool> InscribirseEvento(string actividadId, string alumnoId)
        {
            //Necesaria la inscripción al evento
            NuevaInscripcion nuevaInscripcion = new NuevaInscripcion(alumnoId, actividadId);

            string url = Resources.UrlNuevaInscripcion;
            List<bool> list = await CallURL<List<bool>>(url, "POST", Usuario, nuevaInscripcion);
            if(list != null && list.Count > 0)
            {
                if (list[0])
                {
                    try {
                        // First looks for the row matching both activity and student; if none
                        // exists, it falls back to the first cached row for that activity under
                        // any person.
                        ActividadesPersona act = DataBase.Table<ActividadesPersona>().Where(c => c.IdConcepto == actividadId && c.PersonaId == alumnoId).FirstOrDefault();
                        if (act != null)
                        {
                            act.Inscrito = true;
                            UpdateDB(act);
                        }
                        else
                        {
                            act = DataBase.Table<ActividadesPersona>().Where(c => c.IdConcepto == actividadId).FirstOrDefault();
                            if (act != null)
                            {
                                act.Inscrito = true;
                                UpdateDB(act);
                            }
                        }
                        
                        //hacemos update de los datos para guardar la config
                        DataBase.Commit();

                        // Re-reads the child's seen activities from the same connection, so the
                        // view reflects the new Inscrito flag.
                        if (HijoSelected != null)
                        {
                            HijoSelected.LeerActividadesVistas(DataBase);
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    // True is returned once the server accepted the registration, even if the
                    // local update threw.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region Rutas

        public async Task<RutaAlumno> ObtenerRutaAlumno(string alumnoId)
        {
            if (HijoSelected != null && HijoSelected.PadreId != null && HijoSelected.PadreId != "")
            {
                AsignarUsuarioPadre(HijoSelected.PadreId);
            }
            DateTime dt = await ObtenerFechaNTP();
            // Drops the time of day, so the route is requested for today at midnight, using the
            // date from ObtenerFechaNTP.
            dt = new DateTime(dt.Year, dt.Month, dt.Day);
            string URI = string.Format(Resources.UrlObtenerRutaAlumno + "?alumnoId={0}&fecha={1}", alumnoId, FormatDateNormalEscape(dt));
            RutaAlumno rutaAlumno = await CallURL<RutaAlumno>(URI, "GET", Usuario);
            // A null response becomes an empty RutaAlumno, and a response with a null ParadaList
            // gets an empty list. In both cases numbering is skipped and HijoSelected is left
            // unchanged.
            if (rutaAlumno != null && rutaAlumno.ParadaList == null)
                rutaAlumno.ParadaList = new List<ParadaList>();
            else if (rutaAlumno == null)
            {
                rutaAlumno = new RutaAlumno();
                rutaAlumno.ParadaList = new List<ParadaList>();
            }
            else
            {
                // Stops are sorted by ParadaHora so that list order matches travel order, which
                // the notification loop below depends on.
                rutaAlumno.ParadaList = rutaAlumno.ParadaList.OrderBy(par => par.ParadaHora).ToList();
                //Orden en el que están las paradas -> hora de la ruta, para comprobar si esta antes o después de la posición actual del alumno.

                //Notificamos a false todas las paradas, así evitamos que se bloquee la ruta, y que no se notifique correctamente.
                bool findPos = false;
                if (rutaAlumno.EstaEnColegio)
                {
                    // At school, every stop returned by the service has Posicionada cleared before
                    // the school stop is added.
                    foreach (var parList in rutaAlumno.ParadaList)
                    {
                        parList.Posicionada = false;
                    }
                }

                //Comprobar si la parada es la tercera o la cuarta(de regreso a casa), entonces añadimos la última parada del colegio, si es la primera o la segunda añadimos la parada de inicio del colegio.
                if (rutaAlumno.TipoParadaRutaId == 1 || rutaAlumno.TipoParadaRutaId == 3)
                {
                    //Añadimos la última parada del colegio.
                    rutaAlumno.ParadaList.Add(new ParadaList(ObtenerStringFinalRuta(), rutaAlumno.EstaEnColegio));
                }
                else if (rutaAlumno.TipoParadaRutaId == 2 || rutaAlumno.TipoParadaRutaId == 4)
                {
                    //Añadimos el inicio de la ruta en el colegio.
                    rutaAlumno.ParadaList.Insert(0, new ParadaList(ObtenerStringInicioRuta(), rutaAlumno.EstaEnColegio));
                }

                for (int i = 0; i < rutaAlumno.ParadaList.Count; i++)
                {
                    // Marks stops as notified in order up to and including the first with
                    // Posicionada set. For example, with four stops where the third is positioned,
                    // stops 1 to 3 are marked and stop 4 is not. If none is positioned, all are
                    // marked.
                    if (!findPos)
                    {
                        rutaAlumno.ParadaList[i].Notificada = true;
                        findPos = rutaAlumno.ParadaList[i].Posicionada;
                    }

                    //Asignamos el id de la parada por número
                    rutaAlumno.ParadaList[i].NumParada = i +1;
                    rutaAlumno.ParadaList[i].idTipoParada = i + 1;
                    //Si es la última parada le asignamos un id de valor más grande para que no pinte ninguna bola.
                    if(i +1 == rutaAlumno.ParadaList.Count)
                    {
                        // With three stops, idTipoParada comes out as 1, 2 and 1000, while
                        // NumParada stays 1, 2 and 3.
                        rutaAlumno.ParadaList[i].idTipoParada = 1000;
                    }

                }

                if (HijoSelected != null)
                {
                    // The child gets a new ObservableCollection over the same ParadaList objects,
                    // so changes to a stop show in both.
                    HijoSelected.RutaAlumno = new ObservableCollection<ParadaList>(rutaAlumno.ParadaList);
                }
            }
            return rutaAlumno;
        }
        #endregion

        #region Fecha

        public async Task<DateTime> ObtenerFechaNTP()
        {
            await GetTimeInternet();
            // The returned value is whatever FechaSincronizacionTemp holds once the timer task has
            // completed.
            return FechaSincronizacionTemp;
        }
        #endregion

        #region GetTimeInternet
        public async Task GetTimeInternet()
        {
            // All callers await the same shared task; once it has completed, later awaits return
            // at once without new work.
            await Settings.TimerTask;
        }
        #endregion
    }
}
