/*
 * Loads a student's tasks (Tareas) into the view model, either straight from the local SQLite
 * database or after syncing that database with the server, and groups them by calendar day into
 * GroupTareas for display. Server sync is incremental when a stored sync date (FechasSincro) is
 * less than 15 days old; otherwise a full list replaces the student's local rows. The other
 * methods each send one GET request to change a task's seen state, accept or reject an interview,
 * or accept or reject a meeting. They report success only when the server's list reply starts with
 * true.
 */
using EvteNix.Entities;
using Item = EvteNix.Entities.GenericItem;
using EvteNix.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region Métodos asíncronos

        /// <summary>
        /// Returns the student's tasks and, when HijoSelected is set, also fills its
        /// TareasYExamenes and rebuilds GroupTareas. Every path runs inside one transaction on a
        /// connection opened here. Failures while reading the local rows return an empty
        /// collection. Failures on the server side fall through to whatever is held in tareasLista,
        /// which can be null.
        /// </summary>
        public async Task<ObservableCollection<Tareas>> ObtenerTareas(string alumnoId, Usuario usuarioHeredado, bool local)
        {
            // The new connection is stored in the shared DataBase field and disposed when the
            // using block ends, including after each early return below.
            using (this.DataBase = new SQLite.Net.SQLiteConnection(this.Platform, this.Path, SQLite.Net.Interop.SQLiteOpenFlags.ReadWrite | SQLite.Net.Interop.SQLiteOpenFlags.Create))
            {
                // This is awaited before BeginTransaction so that the check finishes before this
                // method opens its own transaction.
                await ComprobarEstadoTransaccion();

                this.DataBase.BeginTransaction();

                // This only runs when the selected child has a non-empty PadreId, and it happens
                // before Usuario is read on the next line.
                if (this.HijoSelected != null && this.HijoSelected.PadreId != null && this.HijoSelected.PadreId != "")
                {
                    AsignarUsuarioPadre(this.HijoSelected.PadreId);
                }

                // The argument passed in is replaced by the current Usuario, so the full download
                // below authenticates as this.Usuario.
                usuarioHeredado = this.Usuario;
                ObservableCollection<Tareas> tareasLista = null;
                List<GenericItem> itemsTareas = new List<GenericItem>();

                // When there is no connection or a local read is forced, only the cached rows are
                // used. The transaction is committed and the method returns without contacting the
                // server.
                if (!Conexion || local)
                {
                    try
                    {
                        var querytareas = DataBase.Table<Tareas>().Where(
                            s => s.AlumnoId == alumnoId);

                        tareasLista = new ObservableCollection<Tareas>(querytareas);

                        if (HijoSelected != null)
                        {
                            HijoSelected.TareasYExamenes = tareasLista;
                            HijoSelected.LeerTareasYExamenesVistos();
                            foreach (var tarea in HijoSelected.TareasYExamenes)
                            {  
                                tarea.EsAlumno = Usuario.EsAlumno;

                                GenericItem nuevaTarea = new GenericItem();
                                // The "D" long-date format drops the time of day. For example, two
                                // tasks due at 9:00 and 17:00 on the same day share one key and
                                // land in one group.
                                nuevaTarea.Key = string.Format("{0:D}", tarea.Fecha);
                                nuevaTarea.Detail = string.Format("{0:D}", tarea.Fecha);
                                nuevaTarea.Tag = tarea;
                                nuevaTarea.Fecha = tarea.Fecha;
                                itemsTareas.Add(nuevaTarea);
                            }

                            GroupTareas = GenericItemKeyGroup<Item>.GetGenericItemGroupsByKey(itemsTareas);

                            // The key groups are re-sorted by the date of their first item,
                            // because the grouping itself does not give chronological order.
                            GroupTareas = GroupTareas.OrderBy(gr => gr[0].Fecha).ToList();
                        }

                        DataBase.Commit();

                        return tareasLista;                        
                    }
                    catch (Exception ex)
                    {
                        // On failure the read is rolled back and an empty collection is returned,
                        // never null.
                        DataBase.Rollback();
                        return new ObservableCollection<Tareas>();
                    }                    
                }
                
                FechasSincro fechasSincro = null;

                // The first time this child is synced, the flag is set and saved, and fechasSincro
                // stays null. That forces the full download below instead of an incremental
                // update.
                if (HijoSelected != null && !HijoSelected.BorrarFechaSincroTareasHijo)
                {
                    HijoSelected.BorrarFechaSincroTareasHijo = true;
                    UpdateDB(HijoSelected);
                }
                else
                {
                    fechasSincro = DataBase.Table<FechasSincro>().Where(
                            fe => fe.PersonaId == alumnoId).FirstOrDefault();
                }
                
                EstadoTareas estadoTareas = null;
                // The NTP time serves both as the reference for the 15-day age check and as the
                // new sync date that gets stored.
                var fechaActual = await ObtenerFechaNTP();
                try
                {
                    // An incremental update is used only for a real stored date that is younger
                    // than 15 days. For example, a date synced 10 days ago asks only for changes,
                    // while one from 20 days ago falls through to a full download.
                    if (fechasSincro != null && fechasSincro.FechaSincroTareasHijo != DateTime.MinValue && (fechaActual - fechasSincro.FechaSincroTareasHijo).Days < 15)
                    {
                        var url = String.Format(Resources.UrlObtenerEstadoTareas + "?fecha={0}&alumnoId={1}", FormatDate(fechasSincro.FechaSincroTareasHijo), alumnoId);
                        estadoTareas = await CallURL<EstadoTareas>(url, "GET", Usuario, null, true, true, null, null);

                        if (estadoTareas != null)
                        {
                            try
                            {
                                if (estadoTareas.TareasNuevas != null &&
                                estadoTareas.TareasNuevas.Count > 0)
                                {
                                    foreach (var tareaNueva in estadoTareas.TareasNuevas)
                                    {
                                        // New and edited tasks are deleted by TareaId and AlumnoId
                                        // before they are inserted, so a task already in the cache
                                        // is replaced rather than stored twice.
                                        DataBase.CreateCommand("DELETE FROM Tareas where TareaId = ? AND AlumnoId = ?", tareaNueva.TareaId, alumnoId).ExecuteNonQuery();     

                                        // The server's task objects are stamped with this
                                        // student's id before they are inserted, so the AlumnoId
                                        // filter finds them.
                                        tareaNueva.AlumnoId = alumnoId;
                                        InsertDB(tareaNueva);
                                    }
                                }
                            }
                            catch (Exception ex) { }

                            // Errors while applying new tasks are swallowed by the empty catch
                            // above, so edited and deleted tasks are still processed.
                            try
                            {
                                if (estadoTareas.TareasEditadas != null &&
                                estadoTareas.TareasEditadas.Count > 0)
                                {
                                    foreach (var tareaEditada in estadoTareas.TareasEditadas)
                                    {
                                        DataBase.CreateCommand("DELETE FROM Tareas where TareaId = ? AND AlumnoId = ?", tareaEditada.TareaId, alumnoId).ExecuteNonQuery();
                                        tareaEditada.AlumnoId = alumnoId;
                                        InsertDB(tareaEditada);
                                    }
                                }
                            }
                            catch (Exception ex) { }

                            // Each entry in TareasEliminadas is used directly as a TareaId for the
                            // delete.
                            if (estadoTareas.TareasEliminadas != null &&
                                estadoTareas.TareasEliminadas.Count > 0)
                            {
                                foreach (var tareaEliminada in estadoTareas.TareasEliminadas)
                                {
                                    DataBase.CreateCommand("DELETE FROM Tareas where TareaId = ? AND AlumnoId = ?", tareaEliminada, alumnoId).ExecuteNonQuery();                                    
                                }
                            }

                            // The sync date moves forward only when the server answered with a
                            // change set. After a failed call, the next request asks again from
                            // the old date.
                            fechasSincro.FechaSincroTareasHijo = fechaActual;
                            UpdateDB(fechasSincro);
                        }

                        // Whether or not the server answered, the incremental path rereads the
                        // cache and returns here, so the full download below is never reached from
                        // this branch.
                        try
                        {
                            var querytareas = DataBase.Table<Tareas>().Where(
                                s => s.AlumnoId == alumnoId);

                            tareasLista = new ObservableCollection<Tareas>(querytareas);

                            if (HijoSelected != null)
                            {
                                HijoSelected.TareasYExamenes = tareasLista;
                                HijoSelected.LeerTareasYExamenesVistos();
                                foreach (var tarea in HijoSelected.TareasYExamenes)
                                {
                                    tarea.EsAlumno = Usuario.EsAlumno;

                                    GenericItem nuevaTarea = new GenericItem();
                                    nuevaTarea.Key = string.Format("{0:D}", tarea.Fecha);
                                    nuevaTarea.Detail = string.Format("{0:D}", tarea.Fecha);
                                    nuevaTarea.Tag = tarea;
                                    nuevaTarea.Fecha = tarea.Fecha;                                        
                                    itemsTareas.Add(nuevaTarea);
                                }

                                GroupTareas = GenericItemKeyGroup<Item>.GetGenericItemGroupsByKey(itemsTareas);

                                GroupTareas = GroupTareas.OrderBy(gr => gr[0].Fecha).ToList();
                            }

                            DataBase.Commit();
                            return tareasLista;
                        }
                        catch (Exception ex)
                        {
                            DataBase.Rollback();
                            return new ObservableCollection<Tareas>();
                        }                        
                    }

                    // This is the full download, used when no recent sync date exists.
                    var urlTareas = String.Format(Resources.UrlObtenerTareas + "?alumnoId={0}", alumnoId);
                    tareasLista = await CallURL<ObservableCollection<Tareas>>(urlTareas, "GET", usuarioHeredado, null, true, true, null, null);
                    
                    if (tareasLista != null)
                    {
                        // The student's cached rows are cleared only when the server returned a
                        // list, so a failed call leaves the cache untouched.
                        DataBase.CreateCommand("DELETE FROM Tareas where AlumnoId = ?", alumnoId).ExecuteNonQuery();
                        // An existing sync record is updated; otherwise the first one is created
                        // for this student.
                        if (fechasSincro != null)
                        {
                            fechasSincro.FechaSincroTareasHijo = fechaActual;
                            UpdateDB(fechasSincro);
                        }
                        else
                        {
                            fechasSincro = new FechasSincro();
                            fechasSincro.PersonaId = alumnoId;
                            fechasSincro.FechaSincroTareasHijo = fechaActual;
                            InsertDB(fechasSincro);
                        }
                    }
                }
                catch (Exception)
                {
                }                

                try
                {
                    // The downloaded tasks are inserted with AlumnoId set. Any insert error is
                    // swallowed, so the commit below still runs.
                    if (tareasLista != null && tareasLista.Count > 0)
                    {
                        foreach (var tarea in tareasLista)
                        {
                            tarea.AlumnoId = alumnoId;

                            InsertDB(tarea);
                        }
                    }
                }
                catch (Exception)
                {

                }

                // This single commit covers the delete, the sync-date write and the inserts made
                // above.
                DataBase.Commit();

                // If the download failed, HijoSelected and GroupTareas keep their previous
                // contents and the method returns null.
                if (HijoSelected != null && tareasLista != null)
                {
                    HijoSelected.TareasYExamenes = tareasLista;
                    HijoSelected.LeerTareasYExamenesVistos();
                    foreach (var tarea in HijoSelected.TareasYExamenes)
                    {   
                        tarea.EsAlumno = Usuario.EsAlumno;

                        GenericItem nuevaTarea = new GenericItem();
                        nuevaTarea.Key = string.Format("{0:D}", tarea.Fecha);
                        nuevaTarea.Detail = string.Format("{0:D}", tarea.Fecha);
                        nuevaTarea.Tag = tarea;
                        nuevaTarea.Fecha = tarea.Fecha;
                        itemsTareas.Add(nuevaTarea);
                    }


                    GroupTareas = GenericItemKeyGroup<Item>.GetGenericItemGroupsByKey(itemsTareas);

                    GroupTareas = GroupTareas.OrderBy(gr => gr[0].Fecha).ToList();
                }

                return tareasLista;
            }
        }

        /// <summary>
        /// Asks the server to set a task's seen state. The local Visto flag is updated and saved
        /// only when the first element of the reply is true. A null or empty reply returns false
        /// and leaves the task unchanged.
        /// </summary>
        public async Task<bool> CambiarEstadoTarea(Tareas tarea, bool nuevoEstado)
        {
            var url = string.Format(Resources.UrlCambiarEstadoTareaAlumno + "?tareaId={0}&nuevoEstado={1}", tarea.TareaId, nuevoEstado);
            var respuesta = await CallURL<List<bool>>(url, "GET", Usuario, null, true, true, null, null);

            if (respuesta != null && respuesta.Count > 0)
            {
                if (respuesta[0])
                {
                    tarea.Visto = nuevoEstado;
                    UpdateDB(tarea);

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

        public async Task<bool> AceptarRechazarEntrevista(Entrevistas entrevista, string alumnoId, bool rechazar)
        {
            // The server receives EntrevistaPadreId and the start date without its time part,
            // while the local update below uses the entry's own Id.
            var url = string.Format(Resources.UrlAceptarRechazarEntrevista + "?entrevistaId={0}&alumnoId={1}&fecha={2}&rechazar={3}", entrevista.EntrevistaPadreId, alumnoId, FormatDateNormalSinHoras(entrevista.FechaInicio), rechazar);
            var respuesta = await CallURL<List<bool>>(url, "GET", Usuario, null, true, true, null, null);

            if (respuesta != null && respuesta.Count > 0)
            {
                if (respuesta[0])
                {
                    // This connection is opened outside a using block. The finally block is what
                    // closes it, even when the update throws.
                    this.DataBase = new SQLite.Net.SQLiteConnection(this.Platform, this.Path, SQLite.Net.Interop.SQLiteOpenFlags.ReadWrite | SQLite.Net.Interop.SQLiteOpenFlags.Create);

                    try
                    {
                        // The in-memory entry is changed before the database write, so it shows
                        // the new state even if the SQL below fails.
                        entrevista.Rechazado = rechazar;

                        // The flag is converted to 1 or 0 for the Rechazado column.
                        int rechazadoint = 0;
                        if (rechazar)
                        {
                            rechazadoint = 1;
                        }
                        else
                        {
                            rechazadoint = 0;
                        }

                        DataBase.CreateCommand("UPDATE Entrevistas SET Rechazado = ? WHERE Id = ? AND AlumnoId = ?", rechazadoint, entrevista.Id, alumnoId).ExecuteNonQuery();

                        DataBase.Commit();
                    }
                    finally
                    {
                        DataBase.Close();
                    }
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

        /// <summary>
        /// Sends an accept or reject request for a meeting and only reports the server's answer,
        /// with no local database change. Any exception, including a failed call, gives false.
        /// </summary>
        public async Task<bool> AceptarRechazarReunion(Reuniones reunion, bool rechazar)
        {
            try
            {
                // The new state is sent as the text "rechazar" or "aceptar", not as a boolean.
                var url = string.Format(Resources.UrlCambiarEstadoReunion + "?idReunion={0}&nuevo_estado={1}", reunion.Id, rechazar ? "rechazar" : "aceptar");
                var respuesta = await CallURL<List<bool>>(url, "GET", Usuario, null, true, true, null, null);

                if (respuesta != null && respuesta.Count > 0)
                {
                    if (respuesta[0])
                    {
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
            catch (Exception ex)
            {
                return false;
            }
        }

        #endregion
    }
}
