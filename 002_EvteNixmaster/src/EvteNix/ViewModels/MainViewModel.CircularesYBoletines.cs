using System;
using System.Linq;
using System.Collections.Generic;
using EvteNix.Entities;
using PCLStorage;
using EvteNix.Properties;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.ComponentModel;
using SQLite.Net;
using System.Net.NetworkInformation;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the cached circulares of one student after syncing them with the server. Offline
        /// or with local set, only the cache is read. A sync date under 15 days old fetches only
        /// the changes, and otherwise the full list is downloaded again.
        /// </summary>
        public async Task<ObservableCollection<Circulares>> ReadCirculares(string AlumnoId, Usuario usuarioHeredado, bool local = false)
        {

            // The connection and its single transaction last only for this call, and every return
            // path commits or rolls back before it is disposed.
            using (DataBase = new SQLiteConnection(Platform, Path, SQLite.Net.Interop.SQLiteOpenFlags.ReadWrite | SQLite.Net.Interop.SQLiteOpenFlags.Create, true))
            {
                await ComprobarEstadoTransaccion().ConfigureAwait(false);
                DataBase.BeginTransaction();


                if (HijoSelected != null && HijoSelected.PadreId != null && HijoSelected.PadreId != "")
                {
                    AsignarUsuarioPadre(HijoSelected.PadreId);
                }
                usuarioHeredado = Usuario;

                ObservableCollection<Circulares> circlSinc = null;
                // This path only reads, but it still commits to close the transaction opened
                // above.
                if (!Conexion || local)
                {
                    try
                    {
                        var circulares = this.DataBase.Table<Circulares>().Where(s => s.AlumnoId == AlumnoId).ToList();
                        circlSinc = new ObservableCollection<Circulares>(circulares);
                        if (HijoSelected != null)
                        {
                            HijoSelected.Circulares = circlSinc;
                            HijoSelected.LeerCircularesLeidas(DataBase, HijoSelected.PersonaId);
                        }
                        DataBase.Commit();
                        return circlSinc;
                    }
                    catch (Exception)
                    {
                        // On failure the caller gets an empty collection instead of an exception.
                        DataBase.Rollback();

                        return new ObservableCollection<Circulares>();
                    }
                }
                EstadoCirculares estado = null;


                // There is one FechasSincro row per student, holding both the circulares and the
                // boletines sync dates.
                FechasSincro fechasSincr = this.DataBase.Table<FechasSincro>().Where(fe => fe.PersonaId == AlumnoId).FirstOrDefault(); // Buscar una fecha de sincronización del alumno con este ID


                // This same timestamp drives the 15-day check and becomes the new sync date.
                DateTime fecha = await ObtenerFechaNTP().ConfigureAwait(false); // Obtener fecha y hora de hoy
                try
                {


                    // MinValue means circulares were never synced, even though ReadBoletines may
                    // already have created this row.
                    if (fechasSincr != null && fechasSincr.FechaSincroCircularesHijo != DateTime.MinValue) // Si encuentra una fecha de sincronización del alumno, y es distinto de mínimo...
                    {
                        // Obtenemos la diferencia entre la fecha de última sincronización y la fecha de hoy

                        TimeSpan tiempoTranscurrido = fecha - fechasSincr.FechaSincroCircularesHijo;

                        // Si hace menos de 15 días ...
                        if (tiempoTranscurrido.Days < 15)
                        {
                            // Days counts whole days only, so 14 days and 23 hours still takes
                            // this path while exactly 15 days does not. A sync date later than now
                            // gives a negative span, which also takes this path.
                            string url = (string.Format(Resources.UrlObtenerEstadoCirculares + "?fecha={0}&alumnoId={1}", FormatDate(fechasSincr.FechaSincroCircularesHijo), AlumnoId));

                            // A null result leaves the cache and the sync date unchanged, and no
                            // full download is tried. The cached rows are returned below.
                            estado = await CallURL<EstadoCirculares>(url, "GET", Usuario).ConfigureAwait(false);

                            if (estado != null)
                            {
                                try
                                {
                                    if (estado.CircularesNuevas != null && estado.CircularesNuevas.Count > 0)
                                    {


                                        foreach (Circulares circular in estado.CircularesNuevas)
                                        {
                                            lock (locker)
                                            {
                                                // Deleting and then inserting acts as an upsert
                                                // keyed by both Id and AlumnoId, so the same
                                                // circular can be stored for several students.
                                                DataBase.CreateCommand("DELETE FROM Circulares where Id = ? AND AlumnoId = ?", circular.Id, AlumnoId).ExecuteNonQuery();
                                            }
                                            circular.AlumnoId = AlumnoId;
                                            InsertDB(circular);
                                        }


                                    }
                                }
                                catch (Exception ex) { }

                                // Edited circulares are replaced in the same way as new ones. A
                                // failure here stops only the rest of this list.
                                try
                                {
                                    if (estado.CircularesEditadas != null && estado.CircularesEditadas.Count > 0)
                                    {


                                        foreach (Circulares circular in estado.CircularesEditadas)
                                        {
                                            lock (locker)
                                            {
                                                DataBase.CreateCommand("DELETE FROM Circulares where Id = ? AND AlumnoId = ?", circular.Id, AlumnoId).ExecuteNonQuery();
                                            }
                                            circular.AlumnoId = AlumnoId;
                                            InsertDB(circular);
                                        }


                                    }
                                }
                                catch (Exception ex) { }


                                // This loop has no try of its own. An exception here skips the
                                // sync date update and falls through to the final read.
                                if (estado.CircularesEliminadas != null && estado.CircularesEliminadas.Count > 0)
                                {


                                    foreach (string circularIdEliminada in estado.CircularesEliminadas)
                                    {
                                        lock (locker)
                                        {
                                            DataBase.CreateCommand("DELETE FROM Circulares where Id = ? AND AlumnoId = ?", circularIdEliminada, AlumnoId).ExecuteNonQuery();
                                        }


                                    }
                                }



                                // The date advances even if the new or edited lists failed part
                                // way through.
                                fechasSincr.FechaSincroCircularesHijo = fecha;
                                UpdateDB(fechasSincr);


                            }
                            // The incremental path always returns here and never reaches the full
                            // download.
                            try
                            {
                                var circulares = this.DataBase.Table<Circulares>().Where(s => s.AlumnoId == AlumnoId).ToList();
                                circlSinc = new ObservableCollection<Circulares>(circulares);
                                if (HijoSelected != null)
                                {
                                    HijoSelected.Circulares = circlSinc;

                                }
                                DataBase.Commit();

                                return circlSinc;
                            }
                            catch (Exception)
                            {
                                // This commits rather than rolls back, so changes already applied
                                // are kept.
                                DataBase.Commit();

                                return new ObservableCollection<Circulares>();
                            }

                        }
                    }
                    // Reached when there is no sync date, circulares were never synced, or the
                    // last sync is 15 or more days old.
                    string urlCirculares = (string.Format(Resources.UrlObtenerCirculares + "?AlumnoId={0}", AlumnoId));
                    circlSinc = await CallURL<ObservableCollection<Circulares>>(urlCirculares, "GET", Usuario).ConfigureAwait(false);
                    // The student's rows are cleared only once a response has arrived. An empty
                    // list therefore empties the cache, while a null response leaves it alone.
                    if (circlSinc != null)
                    {
                        lock (locker)
                        {
                            DataBase.CreateCommand("DELETE FROM Circulares where AlumnoId = ?", AlumnoId).ExecuteNonQuery();
                        }
                        if (fechasSincr != null)
                        {
                            fechasSincr.FechaSincroCircularesHijo = fecha;
                            UpdateDB(fechasSincr);
                        }
                        else
                        {
                            fechasSincr = new FechasSincro();
                            fechasSincr.PersonaId = AlumnoId;
                            fechasSincr.FechaSincroCircularesHijo = fecha;
                            InsertDB(fechasSincr);
                        }


                    }
                }
                catch (Exception ex) { }


                // Only the full download reaches this point with a non-null list.
                if (circlSinc != null && circlSinc.Count > 0)
                {
                    try
                    {
                        // An insert failure abandons the remaining rows, and those already
                        // inserted are still committed.
                        foreach (Circulares circular in circlSinc)
                        {
                            circular.AlumnoId = AlumnoId;
                            InsertDB(circular);
                        }
                    }
                    catch { }

                }
                // The result is read back from the database, so it reflects what was stored rather
                // than the server payload.
                try
                {
                    var circulares = this.DataBase.Table<Circulares>().Where(s => s.AlumnoId == AlumnoId).ToList();
                    circlSinc = new ObservableCollection<Circulares>(circulares);
                    if (HijoSelected != null)
                    {
                        HijoSelected.Circulares = circlSinc;
                        HijoSelected.LeerCircularesLeidas(DataBase, HijoSelected.PersonaId);
                    }
                    DataBase.Commit();
                    return circlSinc;
                }
                catch (Exception)
                {
                    // Commits to keep the rows written so far even though the read failed.
                    DataBase.Commit();
                    if (HijoSelected != null)
                    {
                        HijoSelected.Circulares = new ObservableCollection<Circulares>();
                        HijoSelected.LeerCircularesLeidas(DataBase, HijoSelected.PersonaId);
                    }
                    return new ObservableCollection<Circulares>();
                }
            }

        }


        /// <summary>
        /// Does nothing for a circular that is already read. The local flag and counters are
        /// updated before the server is told.
        /// </summary>
        public async Task LeerCircularesHijo(Circulares circular, Personas hijo)
        {
            if (!circular.Leida)
            {
                circular.Leida = true;
                UpdateDB(circular);
                hijo.LeerCircularesVistas();
                string url = (string.Format(Resources.UrlMarcarCircularVista + "?circularId={0}&alumnoId={1}", circular.Id, hijo.PersonaId));
                await CallURL<List<bool>>(url, "POST", Usuario, null, true, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Unlike circulares, boletines have no offline branch and no incremental sync. The full
        /// list is always requested, and the cache is kept if the request returns null.
        /// </summary>
        public async Task<ObservableCollection<Boletines>> ReadBoletines(string AlumnoId, Usuario usuarioHeredado)
        {

            using (DataBase = new SQLiteConnection(Platform, Path, SQLite.Net.Interop.SQLiteOpenFlags.ReadWrite | SQLite.Net.Interop.SQLiteOpenFlags.Create, true))
            {
                await ComprobarEstadoTransaccion().ConfigureAwait(false);
                DataBase.BeginTransaction();


                if (HijoSelected != null && HijoSelected.PadreId != null && HijoSelected.PadreId != "")
                {
                    AsignarUsuarioPadre(HijoSelected.PadreId);
                }
                usuarioHeredado = Usuario;

                ObservableCollection<Boletines> bolSinc = null;

                // The same per-student row as in ReadCirculares. Only FechaSincroBoletinesHijo is
                // written here.
                FechasSincro fechasSincr = this.DataBase.Table<FechasSincro>().Where(fe => fe.PersonaId == AlumnoId).FirstOrDefault(); // Buscar una fecha de sincronización del alumno con este ID



                DateTime fecha = await ObtenerFechaNTP().ConfigureAwait(false); // Obtener fecha y hora de hoy
                try
                {
                    string urlBoletines = (string.Format(Resources.UrlObtenerBoletines + "?AlumnoId={0}", AlumnoId));
                    bolSinc = await CallURL<ObservableCollection<Boletines>>(urlBoletines, "GET", Usuario).ConfigureAwait(false);
                    if (bolSinc != null)
                    {
                        lock (locker)
                        {
                            // Clearing before reinserting drops boletines the server no longer
                            // lists.
                            DataBase.CreateCommand("DELETE FROM Boletines where AlumnoId = ?", AlumnoId).ExecuteNonQuery();
                        }
                        if (fechasSincr != null)
                        {
                            fechasSincr.FechaSincroBoletinesHijo = fecha;
                            UpdateDB(fechasSincr);
                        }
                        else
                        {
                            fechasSincr = new FechasSincro();
                            fechasSincr.PersonaId = AlumnoId;
                            fechasSincr.FechaSincroBoletinesHijo = fecha;
                            InsertDB(fechasSincr);
                        }


                    }
                }
                catch (Exception ex) { }

                if (bolSinc != null && bolSinc.Count > 0)
                {
                    try
                    {
                        foreach (Boletines boletin in bolSinc)
                        {
                            boletin.AlumnoId = AlumnoId;
                            InsertDB(boletin);
                        }
                    }
                    catch { }

                }
                try
                {
                    var boletines = this.DataBase.Table<Boletines>().Where(s => s.AlumnoId == AlumnoId).ToList();
                    bolSinc = new ObservableCollection<Boletines>(boletines);
                    if (HijoSelected != null)
                    {
                        HijoSelected.Boletines = bolSinc;
                        HijoSelected.LeerBoletinesNoVistos(DataBase, HijoSelected.PersonaId);
                    }
                    DataBase.Commit();
                    return bolSinc;
                }
                catch (Exception)
                {
                    // Commits so any boletines already inserted are kept.
                    DataBase.Commit();
                    if (HijoSelected != null)
                    {
                        HijoSelected.Boletines = new ObservableCollection<Boletines>();
                        HijoSelected.LeerBoletinesNoVistos(DataBase, HijoSelected.PersonaId);
                    }
                    return new ObservableCollection<Boletines>();
                }
            }


        }
    }
}
