/*
 * Keeps a child's authorizations in the local SQLite store in step with the server, and posts a
 * new authorization. GetAutorizacionesHijoAsync opens a connection into the shared DataBase field
 * and wraps its work in one transaction. It then takes one of three paths: a local-only read, a
 * delta since the last sync date stored in FechasSincro, or a full download that replaces the
 * stored rows. ActualizarEstadoAutorizacion posts to the server and, on success, passes the
 * authorization to HijoSelected.LeerAutorizacionesVistas with the same DataBase field under
 * locker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EvteNix.Entities;
using System.ComponentModel;
using EvteNix.Properties;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PCLStorage;
using System.Net.Http;
using System.Resources;
using System.Xml.Serialization;
using System.IO;
using SQLite.Net;
using System.Linq.Expressions;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the stored authorizations for alumnoId after any sync, and also assigns them to
        /// HijoSelected when a child is selected. The full download calls the server as
        /// usuarioHeredado, while the delta calls as Usuario. The result and
        /// HijoSelected.Autorizaciones are null, not an empty collection, in two cases: the full
        /// download returns nothing, or the delta path throws outside its inner try blocks.
        /// </summary>
        public async Task<ObservableCollection<Autorizaciones>> GetAutorizacionesHijoAsync(string alumnoId, bool local, Usuario usuarioHeredado)
        {
            // The connection is kept in the shared DataBase field, so InsertDB, UpdateDB and other
            // members using that field join this transaction until the using block disposes it.
            using (DataBase = new SQLiteConnection(Platform, Path))
            {
                await ComprobarEstadoTransaccion();
                DataBase.BeginTransaction();
                ObservableCollection<Autorizaciones> autorizaciones = null;
                // Offline, or when the caller asks for local data, no server call is made; a
                // failure rolls back and yields an empty collection.
                if (!Conexion || local)
                {
                    try
                    {
                        autorizaciones = new ObservableCollection<Autorizaciones>(DataBase.Table<Autorizaciones>().Where(s => s.AlumnoId == alumnoId));
                        if (HijoSelected != null)
                        {
                            HijoSelected.Autorizaciones = autorizaciones;
                        }
                        DataBase.Commit();
                        return autorizaciones;
                    }
                    catch (Exception)
                    {
                        DataBase.Rollback();
                        return new ObservableCollection<Autorizaciones>();
                    }

                }
                // This record holds the date of the child's last successful authorization sync; no
                // record means the child was never synced.
                var sincro = DataBase.Table<FechasSincro>().Where(fe => fe.PersonaId == alumnoId).FirstOrDefault();
                var fecha = await ObtenerFechaNTP();
                try
                {
                    EstadoAutorizaciones estado = null;
                    // A delta is requested only when the last sync is under 15 days old against
                    // the NTP time. For example, a sync 10 days ago takes this branch, while one
                    // 20 days ago, a MinValue date or no record goes to the full download.
                    if (sincro != null && sincro.FechaSincroAutorizacionesHijo != DateTime.MinValue && (fecha - sincro.FechaSincroAutorizacionesHijo).Days < 15)
                    {
                        string url = string.Format(Resources.UrlObtenerEstadoAutorizacionesConDatos + "?alumnoId={0}&fecha={1}", alumnoId, FormatDate(sincro.FechaSincroAutorizacionesHijo));
                        estado = await CallURL<EstadoAutorizaciones>(url, "GET", Usuario,
                            null, true, true);
                        if (estado != null)
                        {
                            if (estado.AutorizacionesNuevas != null && estado.AutorizacionesNuevas.Count > 0)
                            {
                                try
                                {
                                    // Each new or edited row replaces any stored row for the same
                                    // activity and child. An exception silently stops the rest of
                                    // that list, but the other lists are still applied.
                                    foreach (var autorizacion in estado.AutorizacionesNuevas)
                                    {
                                        DataBase.CreateCommand("DELETE FROM Autorizaciones where ActividadId = ? AND AlumnoId = ?", autorizacion.ActividadId, alumnoId).ExecuteNonQuery();
                                        autorizacion.AlumnoId = alumnoId;
                                        InsertDB(autorizacion);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            if (estado.AutorizacionesEditadas != null && estado.AutorizacionesEditadas.Count > 0)
                            {
                                try
                                {
                                    foreach (var autorizacion in estado.AutorizacionesEditadas)
                                    {
                                        DataBase.CreateCommand("DELETE FROM Autorizaciones where ActividadId = ? AND AlumnoId = ?", autorizacion.ActividadId, alumnoId).ExecuteNonQuery();
                                        autorizacion.AlumnoId = alumnoId;
                                        InsertDB(autorizacion);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            if (estado.AutorizacionesEliminadas != null && estado.AutorizacionesEliminadas.Count > 0)
                            {
                                foreach (var autorizacion in estado.AutorizacionesEliminadas)
                                {
                                    // Deleted entries are used directly as the ActividadId value.
                                    // This loop has no try of its own, so a failure jumps to the
                                    // outer catch and skips the sync-date update.
                                    DataBase.CreateCommand("DELETE FROM Autorizaciones where ActividadId = ? AND AlumnoId = ?", autorizacion, alumnoId).ExecuteNonQuery();
                                }
                            }
                            // The stored date advances only when the server returned a state, so a
                            // failed call asks again from the same date next time.
                            sincro.FechaSincroAutorizacionesHijo = fecha;
                            UpdateDB(sincro);
                        }
                        try
                        {
                            // Rereads the table so the result reflects the stored rows plus the
                            // applied delta; returning here also skips the insert loop further
                            // down.
                            autorizaciones = new ObservableCollection<Autorizaciones>(DataBase.Table<Autorizaciones>().Where(s => s.AlumnoId == alumnoId));
                            if (HijoSelected != null)
                            {
                                HijoSelected.Autorizaciones = autorizaciones;
                            }
                            DataBase.Commit();
                            return autorizaciones;
                        }
                        catch (Exception)
                        {
                            DataBase.Commit();
                            return new ObservableCollection<Autorizaciones>();
                        }
                    }
                    else
                    {
                        // On success, all stored rows for the child are deleted here, and the
                        // downloaded rows are inserted after this try block.
                        string url = string.Format(Resources.UrlObtenerAutorizaciones + "?alumnoId={0}", alumnoId);
                        autorizaciones = await CallURL<ObservableCollection<Autorizaciones>>(url, "GET", usuarioHeredado,
                            null, true, true);
                        if (autorizaciones != null)
                        {
                            DataBase.CreateCommand("DELETE FROM Autorizaciones where AlumnoId = ?", alumnoId).ExecuteNonQuery();
                            // Creates the sync record on the first download, so a call within the
                            // next 15 days can take the delta path.
                            if (sincro != null)
                            {
                                sincro.FechaSincroAutorizacionesHijo = fecha;
                                UpdateDB(sincro);
                            }
                            else
                            {
                                sincro = new FechasSincro();
                                sincro.PersonaId = alumnoId;
                                sincro.FechaSincroAutorizacionesHijo = fecha;
                                InsertDB(sincro);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Each downloaded row gets the child's id before insertion; an insert failure
                // silently stops the remaining inserts.
                if (autorizaciones != null && autorizaciones.Count > 0)
                {
                    try
                    {
                        foreach (var autorizacion in autorizaciones)
                        {
                            autorizacion.AlumnoId = alumnoId;
                            InsertDB(autorizacion);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Commits even when the server call failed, keeping whatever deletes and sync-date
                // changes were already made.
                DataBase.Commit();
                if (HijoSelected != null)
                {
                    HijoSelected.Autorizaciones = autorizaciones;
                }
                return autorizaciones;
            }
        }

        /// <summary>
        /// Posts the activity's authorization for the child and returns true only when the server
        /// replies with a list whose first element is true. A null or empty reply, or a false first
        /// element, returns false.
        /// </summary>
        public async Task<bool> ActualizarEstadoAutorizacion(Entities.Autorizaciones autorizacion, string alumnoId)
        {
            var nuevaAutorizacion = new NuevaAutorizacion(autorizacion.ActividadId, alumnoId);
            List<bool> resultadoOk = await CallURL<List<bool>>(Resources.UrlNuevaAutorizacion, "POST", Usuario, nuevaAutorizacion, true, true);
            if (resultadoOk != null && resultadoOk.Count > 0)
            {
                if (resultadoOk[0])
                {
                    if (HijoSelected != null)
                    {
                        // Locks because it uses the shared DataBase field, which
                        // GetAutorizacionesHijoAsync reassigns; when no child is selected, nothing
                        // local is touched.
                        lock (locker)
                        {
                            HijoSelected.LeerAutorizacionesVistas(DataBase, autorizacion);
                        }
                    }
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
