/*
 * Loads a selected child's grades, evaluations and notices, and the logged-in user's messages.
 * Data comes either from the local SQLite store or from the server, and server results are written
 * back to SQLite so later offline calls can read them. Each method opens its own connection into
 * the shared DataBase member, awaits ComprobarEstadoTransaccion and then, except in eliminarAviso,
 * works inside a transaction that is ended before it returns. Results are also pushed into shared
 * state: HijoSelected for grades and evaluations, and Usuario.Mensajes for messages, with
 * AnteriorPagina and AnterioresMensajes carrying paging state from one call to the next.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvteNix.Entities;
using System.Xml.Serialization;
using System.Linq;
using Newtonsoft.Json;
using DDay.iCal;
using System.ComponentModel;
using EvteNix.Properties;
using SQLite.Net;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel: INotifyPropertyChanged
    {

        /// <summary>
        /// Obtenemos las calificaciones del alumno en la evaluacion que se recibe como parametro.
        /// La primera vez se obtienen del servidor y el resto se obtienen de sqlite, salvo que se 
        /// quiera forzar la recogida de las calificaciones a traves de la respectiva llamada al servidor.
        /// </summary>
        /// <param name="AlumnoId"></param>
        /// <param name="evaluacionId"></param>
        /// <param name="usuarioHeredado"></param>
        ///<param name="local">Recoger o no desde el servidor</param>
        /// <returns></returns>
        public async Task<ObservableCollection<ModeloCalificacionesAlumnoEvaluacionMovilidad>> getCalificacionesEvaluacion(string AlumnoId
            , string evaluacionId, Usuario usuarioHeredado, bool local = false)
        {
            // DataBase is a shared member, so every call replaces it with a fresh connection, and
            // the using block disposes that connection when the method returns.
            using (DataBase = new SQLiteConnection(Platform, Path))
            {
                // Awaited before BeginTransaction so that this check has finished before the new
                // transaction is opened on the connection.
                await ComprobarEstadoTransaccion();

                DataBase.BeginTransaction();

                //Asignamos el usuario del padre al Alumno

                if (HijoSelected.PadreId!=null && HijoSelected.PadreId!="")
                {
                    // Runs only when the selected child has a non-empty PadreId, so that the
                    // parent's user is in place before this.Usuario is read on the next line.
                    AsignarUsuarioPadre(HijoSelected.PadreId);
                }
                // The caller's usuarioHeredado is replaced here, so every server call below uses
                // the current this.Usuario, including any parent user assigned just above.
                usuarioHeredado = this.Usuario;
                ObservableCollection<ModeloCalificacionesAlumnoEvaluacionMovilidad> lista = null;
                
                // SQLite is read when there is no connection or when the caller asks for local
                // data; otherwise the server is queried and the cache is rebuilt.
                if (!this.Conexion||local)
                {
                    try
                    {
                        //Obtenemos las calficaciones del alumno,escuela y evaluacion
                        var calificacionesGuardadas = from s in DataBase.Table<ModeloCalificacionesAlumnoEvaluacionMovilidad>()
                                  where s.AlumnoId == AlumnoId
                                  && s.EvaluacionId == evaluacionId
                                  select s;
                        // The ObservableCollection constructor runs the query, so rows are only
                        // read from SQLite at this point.
                        if(calificacionesGuardadas!=null)
                        {
                            lista = new ObservableCollection<ModeloCalificacionesAlumnoEvaluacionMovilidad>(calificacionesGuardadas);
                            
                            // Each grade row gets its notebook grades by matching LocalIdMateria
                            // to the row's LocalId, which is the link written by the online branch
                            // when it stores the grades.
                            foreach (var calificacion in lista)
                            {
                                //Se obtienen las notas del alumno a traves del Id de las calificaciones sacadas en la 
                                //consulta anterior
                                calificacion.CalificacionesCuadernoMateria = DataBase.Table<CalificacionesCuadernoMateria>().Where(cal => cal.AlumnoId == AlumnoId && cal.LocalIdMateria == calificacion.LocalId).ToList();
                            }
                        }
                        
                    }
                    catch (Exception)
                    {
                        // A failure while reading only rolls back, and the method still goes on to
                        // return whatever was loaded, or an empty collection.
                        DataBase.Rollback();
                    }
                    
                    DataBase.Commit();
                    // The offline branch never returns null; with no stored rows the caller gets
                    // an empty collection and HijoSelected is left untouched.
                    if (lista != null)
                    {
                        if (HijoSelected != null)
                        {
                            HijoSelected.Calificaciones = lista;
                            // Called after Calificaciones is replaced, so it works on the list
                            // that was just loaded.
                            HijoSelected.LeerCalificacionesVistas();
                        }
                        return lista;
                    }
                    return new ObservableCollection<ModeloCalificacionesAlumnoEvaluacionMovilidad>();

                }
                else
                {
                    // The delete filters only by AlumnoId, so stored grades of every evaluation
                    // for this student are cleared, not just those of evaluacionId; a failed
                    // delete is ignored.
                    try
                    {
                        //Borramos las calificaciones,ya que nos traemos siempre las nuevas de la BD
                        DataBase.CreateCommand("DELETE FROM ModeloCalificacionesAlumnoEvaluacionMovilidad where AlumnoId = ?",
                    new object[] { AlumnoId }).ExecuteNonQuery();
                    }
                    catch(Exception)
                    {

                    }
                    

                    // The query string is appended to the resource URL, e.g. AlumnoId "7" and
                    // evaluacionId "2" give "...?alumnoId=7&evaluacionId=2".
                    string Url = String.Format(Resources.UrlObtenerCalificacionesAlumnoEvaluacion + "?alumnoId={0}&evaluacionId={1}",AlumnoId,evaluacionId);
                    //Obtenemos los datos
                    lista = await CallURL<ObservableCollection<ModeloCalificacionesAlumnoEvaluacionMovilidad>>(Url, "GET",usuarioHeredado);


                    
                    // Rows are stored only when the server returned at least one; the list is
                    // still returned and assigned below as received, so a null result reaches
                    // HijoSelected and the caller.
                    if (lista!=null && lista.Count > 0)
                    {
                       
                        try
                        {
                            foreach (var calificacion in lista)
                            {
                                // The student and evaluation ids are stamped onto each row so the
                                // offline query on AlumnoId and EvaluacionId can find them later.
                                calificacion.AlumnoId = AlumnoId;
                                calificacion.EvaluacionId = evaluacionId;
                                InsertDB(calificacion);
                                foreach (var nota in calificacion.CalificacionesCuadernoMateria)
                                {
                                    // Set after the parent row is inserted, so each note takes the
                                    // parent's LocalId as it stands then, which is the key the
                                    // offline branch matches on.
                                    nota.LocalIdMateria = calificacion.LocalId;
                                    nota.AlumnoId = AlumnoId;
                                    InsertDB(nota);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            
                        }

                    }
                    

                    
                    // If an insert throws, the rows stored before it are still committed here and
                    // the rest are skipped.
                    DataBase.Commit();
                    if(HijoSelected!=null)
                    {
                        HijoSelected.Calificaciones = lista;
                        HijoSelected.LeerCalificacionesVistas();
                    }

                    return lista;
                }
            }
        }

        /// <summary>
        /// Obtenemos las evaluaciones del alumno y las asignamos al hijo seleccionado.
        /// Sin conexion, o si se pide en local, se obtienen de sqlite; si no, del servidor, y se guardan en sqlite.
        /// </summary>
        public async Task<ObservableCollection<ModeloEvaluacionesAlumnoCalificacionesMovilidad>> ObtenerEvaluacionesAlumno(string AlumnoId
            , Usuario usuarioHeredado, bool local = false)
        {
            using (DataBase = new SQLiteConnection(Platform, Path))
            {
                await ComprobarEstadoTransaccion();

                DataBase.BeginTransaction();

                //Asignamos el usuario del padre al Alumno
                if (HijoSelected.PadreId != null && HijoSelected.PadreId != "")
                {
                    AsignarUsuarioPadre(HijoSelected.PadreId);
                }
                usuarioHeredado = this.Usuario;
                ObservableCollection<ModeloEvaluacionesAlumnoCalificacionesMovilidad> lista = null;

                // Same choice as for grades: no connection or a local request reads SQLite,
                // otherwise the server is called.
                if (!this.Conexion || local)
                {
                    try
                    {
                        // Reads every stored evaluation for the student; if this throws, the
                        // transaction is rolled back and lista stays null.
                        lista = new ObservableCollection<ModeloEvaluacionesAlumnoCalificacionesMovilidad>(
                            DataBase.Table<ModeloEvaluacionesAlumnoCalificacionesMovilidad>().Where(s => s.AlumnoId == AlumnoId));
                    }
                    catch (Exception)
                    {
                        DataBase.Rollback();
                    }
                }
                else
                {
                    // Only the student id is sent, e.g. AlumnoId "7" gives "...?alumnoId=7".
                    string Url = String.Format(Resources.UrlObtenerEvaluacionesAlumnoCalificaciones + "?alumnoId={0}", AlumnoId);
                    lista = await CallURL<ObservableCollection<ModeloEvaluacionesAlumnoCalificacionesMovilidad>>(Url, "GET", usuarioHeredado);

                    // The stored evaluations are deleted only after the server returned a list, so
                    // the cached rows are kept when the call yields null.
                    if (lista != null)
                    {
                        try
                        {
                            //Borramos las evaluaciones guardadas y guardamos las nuevas
                            DataBase.CreateCommand("DELETE FROM ModeloEvaluacionesAlumnoCalificacionesMovilidad where AlumnoId = ?",
                                new object[] { AlumnoId }).ExecuteNonQuery();
                            // Each evaluation is stamped with AlumnoId so the offline query can
                            // find it; an exception stops the loop, and the rows done so far are
                            // still committed.
                            foreach (var evaluacion in lista)
                            {
                                evaluacion.AlumnoId = AlumnoId;
                                InsertDB(evaluacion);
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                DataBase.Commit();
                // Assigned in both branches, so HijoSelected.Evaluaciones always matches what is
                // returned, including null.
                HijoSelected.Evaluaciones = lista;
                return lista;
            }
        }

        /// <summary>
        /// Obtenemos los correos,las carpetas de correo del usuario y 
        /// los asignamos al usuario en cuestion
        /// </summary>
        /// <param name="local">Indicamos si se recogen o no los datos de la base de datos</param>
        /// <param name="paginaActual">Pagina actual que se queire obtener</param>
        /// <param name="registrosPorPagina">Registros por cada pagina</param>
        /// <returns></returns>
        public async Task<ObservableCollection<Entities.Mensajes>> obtenerMensajesUsuarioLoggeado(bool local,
            int paginaActual, int registrosPorPagina)
        {
            using (DataBase = new SQLiteConnection(Platform, Path))
            {
                await ComprobarEstadoTransaccion();

                DataBase.BeginTransaction();
                ObservableCollection<Entities.Mensajes> result = null;

                // Offline or local requests page through stored messages; otherwise each visible
                // user's messages are fetched from the server and stored.
                if (!this.Conexion || local)
                {
                    try
                    {
                        // Usuario.Mensajes accumulates pages across calls, so it is created here
                        // on first use rather than replaced on each call.
                        if (Usuario.Mensajes == null)
                        {
                            Usuario.Mensajes = new ObservableCollection<Entities.Mensajes>();
                        }

                        //Limpiamos los mensajes si los recogemos por primera vez
                        if(paginaActual==1)
                        {
                            // Page 1 starts a new listing: the collection is emptied and
                            // AnteriorPagina is reset so that page 1 counts as new.
                            Usuario.Mensajes.Clear();
                            AnteriorPagina = 0;
                        }
                        
                        // Computed once before the loop, so every visible user is read for this
                        // page even though AnteriorPagina is updated inside the loop.
                        bool paginaNueva = paginaActual != AnteriorPagina;

                        //Obtenemos los correos insertados por el server
                        foreach (var usuarioEx in this.ObtenerUsuariosPersonaLoggeadaWithoutDb())
                        {
                            // Only users whose MensajesVisibility holds true contribute messages;
                            // Value is read directly, so that flag must have a value.
                            if(usuarioEx.MensajesVisibility.Value==true)
                            {
                                //Limpiamos los mensajes si los recogemos por primera vez
                                if (paginaActual == 1)
                                {
                                    usuarioEx.Mensajes.Clear();
                                    AnteriorPagina = 0;
                                }
                                int numPaginacion= paginaActual;
                                if (numPaginacion > 1)
                                {
                                    // Converts the page number into a range of stored Num values
                                    // ten wide, e.g. page 1 covers 1 to 10 and page 3 covers
                                    // (3-1)*10+1 = 21 to 30; registrosPorPagina is not used here.
                                    numPaginacion = (numPaginacion - 1) * 10 + 1;
                                }
                                int numPaginacionMas = numPaginacion+9;
                                if (paginaNueva)
                                {
                                    // Records the page as loaded, so asking for the same page
                                    // again adds nothing to Usuario.Mensajes.
                                    AnteriorPagina = paginaActual;
                                    
                                    // Num is the position assigned when the online branch stored
                                    // the message, so this range selects one page of a user's
                                    // stored messages.
                                    var mensajesPagina = DataBase.Table<Entities.Mensajes>().Where(me => me.PersonaId == usuarioEx.PersonaId 
                                    && me.Num >= numPaginacion && me.Num <= numPaginacionMas).ToList();
                                    if (mensajesPagina != null && mensajesPagina.Count() > 0)
                                    {
                                        Usuario.Mensajes.AddRange(mensajesPagina);
                                    }
                                }
                                
                            }
                        }
                        DataBase.Commit();
                        result = Usuario.Mensajes;
                    }
                    catch(Exception)
                    {
                        // On failure the shared collection is kept as it is, but this call returns
                        // an empty collection.
                        DataBase.Rollback();
                        result = new ObservableCollection<Entities.Mensajes>();
                    }
                }
                else
                {

                    try
                    {
                        //Inicializacion
                        if (Usuario.Mensajes == null)
                        {
                            Usuario.Mensajes = new ObservableCollection<Entities.Mensajes>();
                        }

                        //Limpiamos los mensajes si los recogemos por primera vez
                        if (paginaActual == 1)
                        {
                            Usuario.Mensajes.Clear();
                            AnteriorPagina = 0;
                        }
                        // Each visible user is queried with their own user object, while the same
                        // page URL is used for all of them.
                        var personasLoggeadas = this.ObtenerUsuariosPersonaLoggeadaWithoutDb();
                        foreach (var usuarioEx in personasLoggeadas)
                        {
                            if (usuarioEx.MensajesVisibility.Value == true)
                            {
                                //Limpiamos los mensajes si los recogemos por primera vez
                                if (paginaActual == 1)
                                {
                                    usuarioEx.Mensajes.Clear();
                                    AnteriorPagina = 0;
                                }
                                // Both paging values go into the query string, e.g. page 2 with 10
                                // per page gives "...?paginaActual=2&registrosPorPagina=10".
                                string Url = String.Format(Resources.UrlObtenerMensajesPorPaginas
                                    + "?paginaActual={0}&registrosPorPagina={1}", paginaActual, registrosPorPagina);

                                //Obtenemos los datos
                                result = await CallURL<ObservableCollection<Entities.Mensajes>>(Url, "GET", usuarioEx,null,true,true,null,Cts);

                                if (result != null && result.Count > 0)
                                {
                                    //Indicador
                                    int num = Usuario.Mensajes.Count() + 1;
                                    
                                    foreach (var mensaje in result)
                                    {
                                        try
                                        {
                                            // Messages without an EmailId are not stored, but they
                                            // stay in result and are still added to the listing
                                            // below.
                                            if (mensaje.EmailId != null)
                                            {
                                                //Eliminamos los datos que tengamos almacenados por posibles actualizaciones
                                                DataBase.CreateCommand("DELETE FROM Mensajes where UniqueId = ? AND PersonaId = ?",
                                            new object[] { mensaje.EmailId.UniqueId, usuarioEx.PersonaId }).ExecuteNonQuery();



                                                mensaje.PersonaId = usuarioEx.PersonaId;
                                                mensaje.ChangeKey = mensaje.EmailId.ChangeKey;
                                                // The identifying fields from EmailId are copied
                                                // onto the message itself before it is stored.
                                                mensaje.UniqueId = mensaje.EmailId.UniqueId;

                                                mensaje.Num = num++;

                                                // A failure storing one message is swallowed inside
                                                // the loop, so the remaining messages are still
                                                // processed.
                                                InsertDB(mensaje);
                                            }
                                            
                                        }
                                        catch (Exception)
                                        {

                                        }

                                    }
                                    // The first result for a page is appended whole; because
                                    // AnteriorPagina is set here, a second visible user in the
                                    // same call falls into the else branch instead.
                                    if (AnteriorPagina != paginaActual)
                                    {
                                        AnteriorPagina = paginaActual;
                                        Usuario.Mensajes.AddRange(result);

                                        // A result shorter than ten is kept as AnterioresMensajes,
                                        // the last partial page, so a later request for the same
                                        // page can tell which messages are new.
                                        if (result.Count < 10)
                                        {
                                            this.AnterioresMensajes = result;
                                        }

                                    }
                                    else if (result.Count > this.AnterioresMensajes.Count)
                                    {
                                        foreach (Mensajes mensaje in result)
                                        {
                                            if (AnterioresMensajes.Where(me => me.EmailId == mensaje.EmailId).FirstOrDefault() == null)
                                            {
                                                Usuario.Mensajes.Add(mensaje);
                                            }
                                        }
                                    }
                                }
                            }
                            
                            
                            
                        }
                        // Both loading flags are cleared on success here and in the catch below,
                        // so they end up false on both paths.
                        PBSendingRequest = false;
                        CargandoMensajes = false;

                        DataBase.Commit();
                        // On success the caller gets the whole accumulated listing, not just the
                        // page fetched in this call.
                        result = Usuario.Mensajes;
                    }
                    catch (Exception)
                    {
                        DataBase.Rollback();
                        PBSendingRequest = false;
                        CargandoMensajes = false;
                        result = new ObservableCollection<Entities.Mensajes>();
                    }

                 
                }
                // Returns Usuario.Mensajes on success and an empty collection on failure.
                return result;
            }
        }

        /// <summary>
        /// Marks the user's message notice as seen and saves the user; returns true unless UpdateDB
        /// throws.
        /// </summary>
        public async Task<bool> eliminarAviso(Avisos aviso)
        {
            using (DataBase = new SQLiteConnection(Platform, Path))
            {
                await ComprobarEstadoTransaccion();

                try
                {
                    // The flag is set on the shared Usuario before saving, so it stays set in
                    // memory even if UpdateDB then throws.
                    Usuario.AvisoMensajesVisto = true;
                    UpdateDB(Usuario);
                   
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Loads notices for the selected child; what local selects here differs from the other
        /// methods, since the false branch is the one that checks the cache.
        /// </summary>
        public async Task<ObservableCollection<Avisos>>getFechayLocalidadAvisos(string AlumnoId, Usuario usuarioHeredado, bool local)
        {
            using (DataBase = new SQLiteConnection(Platform, Path))
            {
                await ComprobarEstadoTransaccion();

                DataBase.BeginTransaction();

                // Read before branching; only the branch for a false local uses it to decide
                // whether stored notices are out of date.
                DateTime fechaUltimaSincro = await getFechaSincroAviso(AlumnoId);
                ObservableCollection<Avisos> avisos = null;

                // With local set, notices are fetched only when the server status reports them as
                // received, and no stored notices are read.
                if (local)
                {
                    try
                    {
                        EstadoAvisos estado = await CallURL<EstadoAvisos>(Resources.UrlObtenerDatosAviso, "GET", usuarioHeredado);
                        if(estado.EstaRecibido == true)
                        {
                            // The URL is the resource value with the child's PersonaId appended
                            // directly, and the rows are stamped with that PersonaId rather than
                            // the AlumnoId argument.
                            avisos = await CallURL<ObservableCollection<Avisos>>(Resources.UrlObtenerAviso + HijoSelected.PersonaId, "GET", usuarioHeredado);
                            if(avisos != null && avisos.Count > 0)
                            {
                                try
                                {
                                    foreach (var aviso in avisos)
                                    {
                                        aviso.AlumnoId = HijoSelected.PersonaId;
                                        InsertDB(aviso);
                                    }
                                }
                                catch(Exception)
                                {
                                    // Rethrown so that the outer catch rolls back the inserts.
                                    throw;
                                }
                            }
                        }
                    }
                    catch(Exception)
                    {
                        DataBase.Rollback();
                    }
                    DataBase.Commit();
                    if (avisos != null)
                        return avisos;
                    // Both branches return an empty collection instead of null when nothing was
                    // fetched or read.
                    return new ObservableCollection<Avisos>();
                }
                else
                {
                    try
                    {
                        var avisosGuardados = from s in DataBase.Table<Avisos>()
                                    where s.AlumnoId == AlumnoId
                                    select s;
                        // Nothing stored yet for this student means the notices are fetched and
                        // stored without checking the server date.
                        if(!avisosGuardados.Any())
                        {
                            avisos = await CallURL<ObservableCollection<Avisos>>(Resources.UrlObtenerAviso + HijoSelected.PersonaId, "GET", usuarioHeredado);
                            if (avisos != null && avisos.Count > 0)
                            {
                                try
                                {
                                    foreach (var aviso in avisos)
                                    {
                                        aviso.AlumnoId = HijoSelected.PersonaId;
                                        InsertDB(aviso);
                                    }
                                }
                                catch (Exception)
                                {
                                    throw;
                                }
                            }
                        }
                        else 
                        {
                            // The server date is compared with the last sync date, e.g. a server
                            // date later than fechaUltimaSincro causes a refetch, while an equal
                            // or earlier one keeps the stored notices.
                            DateTime fechaObtenida = await CallURL<DateTime>(Resources.UrlObtenerFecha, "GET", usuarioHeredado);
                            if (fechaObtenida > fechaUltimaSincro)
                            {
                                avisos = await CallURL<ObservableCollection<Avisos>>(Resources.UrlObtenerAviso+HijoSelected.PersonaId, "GET", usuarioHeredado);
                                if (avisos != null && avisos.Count > 0)
                                {
                                    try
                                    {
                                        EstadoAvisos estado = await CallURL<EstadoAvisos>(Resources.UrlObtenerDatosAviso, "GET", usuarioHeredado);

                                        // Only the last notice gets FechaLocalidad: the status
                                        // date when EstaRecibido is true, or the server date from
                                        // the step above when it is false.
                                        avisos.Last().FechaLocalidad = estado.FechaAvisos;
                                        if (estado.EstaRecibido == false)
                                        {
                                            avisos.Last().FechaLocalidad = fechaObtenida;
                                        }
                                        foreach (var aviso in avisos)
                                        {
                                            aviso.AlumnoId = HijoSelected.PersonaId;
                                            InsertDB(aviso);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        throw;
                                    }
                                }
                            }
                            else
                            {
                                // The server has nothing newer, so the stored rows are returned.
                                avisos = new ObservableCollection<Avisos>(avisosGuardados);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        DataBase.Rollback();
                    }
                    DataBase.Commit();
                    if(avisos != null)
                        return avisos;
                    return new ObservableCollection<Avisos>();
                }
            }
        }
    }
}
