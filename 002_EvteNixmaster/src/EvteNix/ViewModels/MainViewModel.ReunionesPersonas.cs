/*
 * Builds the list of meetings shown for every visible user tied to the logged-in person, either
 * only from the local SQLite tables or after syncing those tables with the server. One connection,
 * kept in the shared DataBase field, and one open transaction cover the whole run. The offline
 * path only reads, while the online path chooses per user between a delta fetch of changes since
 * the stored sync time and a full reload that wipes and rewrites that user's rows. Recurring
 * meetings are expanded into one stored or listed row per occurrence, linked back to their parent
 * through ReunionPadreId. The result is assigned to Usuario.Reuniones and also returned as a
 * separate collection, and an exception anywhere yields an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using DDay.iCal;
using EvteNix.Entities;
using EvteNix.Properties;
using EvteNix.Utils;
using Newtonsoft.Json;
using System.Linq;
using EvteNix.StaticClass;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using SQLite.Net;
using PCLStorage;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        
        /// <summary>
        /// Returns meetings from all visible users, sorted by FechaInicio. local forces the offline
        /// path even when Conexion is true. Rows are partitioned per user by PadreId, which is set
        /// to that user's PersonaId on every parent row written here, so the same meeting can be
        /// stored once for each user.
        /// </summary>
        private async Task<ObservableCollection<Reuniones>> ObtieneReunionesPersonasUser(bool local = false)
        {
            // The connection is assigned to the DataBase field rather than to a local, so anything
            // using DataBase during this call sees this same connection and transaction. It is
            // disposed when the block ends, including on every early return.
            using (DataBase = new SQLite.Net.SQLiteConnection(Platform, Path, SQLite.Net.Interop.SQLiteOpenFlags.ReadWrite | SQLite.Net.Interop.SQLiteOpenFlags.Create))
            {

                // All writes below run inside this transaction. The online path commits after each
                // successful delta sync and again at the end, while the offline path only reads
                // and never commits.
                DataBase.BeginTransaction();
                ObservableCollection<Reuniones> reuniones = null;
                // Offline path, taken when there is no connection or the caller asks for local
                // data. Nothing is fetched from the server and nothing is written.
                if (!Conexion || local)
                {
                    List<Reuniones> rList = new List<Reuniones>();
                    List<Reuniones> rListPeriodicas = new List<Reuniones>();
                    try
                    {
                        // Only users whose ReunionesVisibility is true contribute meetings; the
                        // others are skipped on both paths.
                        foreach (var usuarioEx in ObtenerUsuariosPersonaLoggeadaWithoutDb())
                        {
                            if (usuarioEx.ReunionesVisibility.Value)
                            {
                                // This reads parents and stored occurrences alike, because both
                                // carry this user's PadreId.
                                reuniones = new ObservableCollection<Reuniones>(
                                   DataBase.Table<Reuniones>().Where(s => s.PadreId == usuarioEx.PersonaId));

                                // The ObservableCollection constructor never returns null, so the
                                // Count test alone decides whether this user adds anything.
                                if (reuniones != null && reuniones.Count > 0)
                                {

                                    foreach (var reunion in reuniones)
                                    {
                                        // A parent stores its own Id in ReunionPadreId and an
                                        // occurrence stores its parent's Id there, so matching on
                                        // ReunionPadreId gives a parent and all its occurrences
                                        // the same periodicity record.
                                        reunion.EventoPersonalPeriodicidad = DataBase.Table<EventoPersonalPeriodicidad>()
                                            .Where(s => s.ReunionId == reunion.ReunionPadreId && s.PadreId ==usuarioEx.PersonaId).FirstOrDefault();
                                    }

                                    rList.AddRange(reuniones);

                                    // Sorting again after each user's rows are appended keeps
                                    // rList ordered by start across all users. OrderBy is stable,
                                    // so meetings with equal starts keep the order in which the
                                    // users were visited.
                                    rList = rList.OrderBy(reu => reu.FechaInicio).ToList();
                                }
                            }
                        }
                        

                        // Usuario.Reuniones and the returned value are two distinct collections
                        // over the same Reuniones objects, so adding or removing in one does not
                        // change the other.
                        Usuario.Reuniones = new ObservableCollection<Reuniones>(rList);
                        return new ObservableCollection<Reuniones>(rList);
                    }
                    catch
                    {
                        // Any failure while reading yields an empty list and leaves
                        // Usuario.Reuniones as it was.
                        return new ObservableCollection<Reuniones>();
                    }
                }


               
                try
                {
                    FechasSincro fechasSincro;
                    // rList accumulates across all users, while rListPeriodicas is cleared for
                    // each user and holds only the occurrences generated in memory during that
                    // user's pass.
                    List<Reuniones> rList = new List<Reuniones>();
                    List<Reuniones> rListPeriodicas = new List<Reuniones>();
                    foreach (var usuarioEx in ObtenerUsuariosPersonaLoggeadaWithoutDb())
                    {
                        if (usuarioEx.ReunionesVisibility.Value)
                        {
                            rListPeriodicas.Clear();
                            // The per-person sync record decides between delta sync and full
                            // reload; when no record exists, a full reload is forced.
                            fechasSincro = DataBase.Table<FechasSincro>().Where(fe => fe.PersonaId == usuarioEx.PersonaId).FirstOrDefault();
                        
                            EstadoReuniones reu = null;
                            // Delta sync runs only when a sync time exists and fewer than 15 whole
                            // days have passed. A gap of 10 days 3 hours gives Days 10 and takes
                            // this branch, while 15 days 2 hours gives 15 and falls through to the
                            // full reload. A stored time in the future gives negative Days and
                            // also takes this branch.
                            if (fechasSincro != null && fechasSincro.FechaSincroReunionesPadre != DateTime.MinValue && System.DateTime.Now.Subtract(fechasSincro.FechaSincroReunionesPadre).Days < 15)
                            {
                                // The server is asked only for changes made since the stored sync
                                // time, which is passed through FormatDate as the fecha query
                                // value.
                                string url = string.Format(Resources.UrlObtenerEstadoReuniones + "?fecha={0}", FormatDate(fechasSincro.FechaSincroReunionesPadre));
                                reu = await CallURL<EstadoReuniones>(url, "GET", usuarioEx);

                                // A null response skips all writes and leaves the sync time
                                // unchanged, so the next call asks again from the same point. The
                                // local rows are still read and listed below.
                                if (reu != null)
                                {

                                    #region nuevas
                                    // New meetings are handled exactly like edited ones. Anything
                                    // already stored under this Id for this user is removed first,
                                    // so receiving the same meeting twice does not duplicate it.
                                    if (reu.ReunionesNuevas != null && reu.ReunionesNuevas.Count > 0)
                                    {

                                        foreach (var item in reu.ReunionesNuevas)
                                        {
                                            try
                                            {
                                                // The deletes remove attendees, the periodicity, the
                                                // parent row, and then every occurrence generated
                                                // from this meeting, which are the rows whose
                                                // ReunionPadreId is this Id. Each delete is scoped
                                                // to this user's PadreId.
                                                DataBase.CreateCommand("DELETE FROM Asistente where ReunionId = ? AND PadreId = ?", item.Id, usuarioEx.PersonaId).ExecuteNonQuery();
                                                DataBase.CreateCommand("DELETE FROM EventoPersonalPeriodicidad where ReunionId = ? AND PadreId = ?", item.Id, usuarioEx.PersonaId).ExecuteNonQuery();
                                                DataBase.CreateCommand("DELETE FROM Reuniones where Id = ? AND PadreId = ?", item.Id, usuarioEx.PersonaId).ExecuteNonQuery();
                                                DataBase.CreateCommand("DELETE FROM Reuniones where ReunionPadreId = ? AND PadreId = ?", item.Id, usuarioEx.PersonaId).ExecuteNonQuery();

                                                // These values are set before the periodicity and
                                                // the occurrences are built from item.
                                                // ReunionPadreId equal to Id marks the row as a
                                                // parent rather than a generated occurrence.
                                                item.PadreId = usuarioEx.PersonaId;
                                                item.ReunionPadreId = item.Id;

                                                // Only meetings that carry a periodicity get
                                                // occurrences. A one-off meeting ends up as the
                                                // single row inserted after this block.
                                                if (item.EventoPersonalPeriodicidad != null)
                                                {
                                                    item.EventoPersonalPeriodicidad.ReunionId = item.Id;
                                                    item.EventoPersonalPeriodicidad.PadreId = usuarioEx.PersonaId;
                                                    DataBase.Insert(item.EventoPersonalPeriodicidad);


                                                    // This branch handles IFinalizacionPorFecha
                                                    // explicitly false. The expansion window ends at
                                                    // IFechaFinalizacion if one is given, and otherwise
                                                    // one year after FechaFin; both are strings parsed
                                                    // with DateTime.Parse. When the flag is true or
                                                    // null, the else-if below expands the rule only if
                                                    // IFechaFinalizacion is set, so without an end date
                                                    // no occurrences are created.
                                                    if (item.EventoPersonalPeriodicidad.IFinalizacionPorFecha.HasValue && !item.EventoPersonalPeriodicidad.IFinalizacionPorFecha.Value)
                                                    {
                                                        IList<Occurrence> ocurrencias = null;
                                                        if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                        {
                                                            ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.EventoPersonalPeriodicidad.IFechaFinalizacion));

                                                        }
                                                        else
                                                        {
                                                            // With no end date, the window is capped at FechaFin
                                                            // plus one year, so an open-ended rule in
                                                            // ReglaRecurrencia still yields a finite list of
                                                            // occurrences starting from FechaInicio.
                                                            ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.FechaFin).AddYears(1));

                                                        }
                                                        foreach (var occurrence in ocurrencias)
                                                        {

                                                            // The occurrence start is turned into a plain
                                                            // DateTime by formatting it as yyyy-MM-ddTHH:mm:ss
                                                            // and parsing the text back.
                                                            DateTime fechaOcurrencia = DateTime.Parse(string.Format("{0:yyyy-MM-ddTHH:mm:ss}", occurrence.Period.StartTime));
                                                            bool rechazado = false;
                                                            DateTime? fechaRechazada = null;
                                                            if (item.FechasRechazadas != null && item.FechasRechazadas.Count > 0)
                                                            {
                                                                // FechasRechazadas holds DateTime values, so
                                                                // FirstOrDefault returns DateTime.MinValue, not
                                                                // null, when nothing matches. The nullable then
                                                                // holds MinValue, which is why the next test checks
                                                                // for it. Only the day is compared, so a rejected
                                                                // value at 00:00 marks an occurrence at 09:00 on the
                                                                // same day.
                                                                fechaRechazada = item.FechasRechazadas.Where(fec => fec.Date == fechaOcurrencia.Date).FirstOrDefault();
                                                            }
                                                            if (fechaRechazada != null && fechaRechazada.Value != DateTime.MinValue)
                                                            {
                                                                rechazado = true;
                                                            }
                                                            else
                                                            {
                                                                rechazado = false;

                                                            }
                                                            // Each occurrence is a copy of the parent with its
                                                            // own start, rejected flag, fresh random Id, and a
                                                            // ReunionPadreId pointing at the parent. The deletes
                                                            // by ReunionPadreId and the periodicity lookup both
                                                            // rely on that link.
                                                            var repet = item.Clone();
                                                            repet.FechaInicio = fechaOcurrencia;

                                                            repet.Rechazado = rechazado;
                                                            repet.Id = ObtenerGuidAleatorio();
                                                            repet.ReunionPadreId = item.Id;
                                                            rListPeriodicas.Add(repet);
                                                            // Occurrences are inserted here and also collected
                                                            // in rListPeriodicas. The delta path later lists
                                                            // them by reading the table again, not from that
                                                            // list.
                                                            DataBase.Insert(repet);

                                                        }

                                                    }
                                                    else if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                    {


                                                        // This branch is reached when IFinalizacionPorFecha
                                                        // is true or null and an end date exists. The inner
                                                        // null test always holds here, so the window always
                                                        // ends at IFechaFinalizacion.
                                                        IList<Occurrence> ocurrencias = null;
                                                        if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                        {
                                                            ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.EventoPersonalPeriodicidad.IFechaFinalizacion));

                                                        }
                                                        else
                                                        {
                                                            ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.FechaFin).AddYears(1));

                                                        }
                                                        foreach (var occurrence in ocurrencias)
                                                        {

                                                            // Uses the same conversion, day-only rejection
                                                            // check, and parent-linked copy as the branch above.
                                                            DateTime fechaOcurrencia = DateTime.Parse(string.Format("{0:yyyy-MM-ddTHH:mm:ss}", occurrence.Period.StartTime));
                                                            bool rechazado = false;
                                                            DateTime? fechaRechazada = null;
                                                            if (item.FechasRechazadas != null && item.FechasRechazadas.Count > 0)
                                                            {
                                                                fechaRechazada = item.FechasRechazadas.Where(fec => fec.Date == fechaOcurrencia.Date).FirstOrDefault();
                                                            }
                                                            if (fechaRechazada != null && fechaRechazada.Value != DateTime.MinValue)
                                                            {
                                                                rechazado = true;
                                                            }
                                                            else
                                                            {
                                                                rechazado = false;

                                                            }
                                                            var repet = item.Clone();
                                                            repet.FechaInicio = fechaOcurrencia;

                                                            repet.Rechazado = rechazado;
                                                            repet.Id = ObtenerGuidAleatorio();
                                                            repet.ReunionPadreId = item.Id;
                                                            rListPeriodicas.Add(repet);
                                                            DataBase.Insert(repet);

                                                        }


                                                    }

                                                }

                                                // The parent row is written last. The catch
                                                // rethrows, so an error on one meeting reaches the
                                                // outer catch and makes the whole call return an
                                                // empty list.
                                                DataBase.Insert(item);
                                            }
                                            catch (Exception ex)
                                            {
                                                throw;
                                            }

                                        }
                                    }


                                    #endregion
                                    #region editadas
                                    // An edited meeting is replaced wholesale: its old attendees,
                                    // periodicity, parent row and occurrences are deleted, and
                                    // then the new version is expanded again. Stored occurrence
                                    // Ids change on every edit because fresh random Ids are drawn.
                                    if (reu.ReunionesEditadas != null && reu.ReunionesEditadas.Count > 0)
                                    {

                                        foreach (var item in reu.ReunionesEditadas)
                                        {

                                            try
                                            {
                                                // These deletes are the same four as for new
                                                // meetings, scoped to this meeting's Id and this
                                                // user.
                                                DataBase.CreateCommand("DELETE FROM Asistente where ReunionId = ? AND PadreId = ?", item.Id, usuarioEx.PersonaId).ExecuteNonQuery();
                                                DataBase.CreateCommand("DELETE FROM EventoPersonalPeriodicidad where ReunionId = ? AND PadreId = ?", item.Id, usuarioEx.PersonaId).ExecuteNonQuery();
                                                DataBase.CreateCommand("DELETE FROM Reuniones where Id = ? AND PadreId = ?", item.Id, usuarioEx.PersonaId).ExecuteNonQuery();
                                                DataBase.CreateCommand("DELETE FROM Reuniones where ReunionPadreId = ? AND PadreId = ?", item.Id, usuarioEx.PersonaId).ExecuteNonQuery();

                                                item.PadreId = usuarioEx.PersonaId;
                                                item.ReunionPadreId = item.Id;

                                                if (item.EventoPersonalPeriodicidad != null)
                                                {
                                                    item.EventoPersonalPeriodicidad.ReunionId = item.Id;
                                                    item.EventoPersonalPeriodicidad.PadreId = usuarioEx.PersonaId;
                                                    DataBase.Insert(item.EventoPersonalPeriodicidad);

                                                    // The end-window rules are the same as for new
                                                    // meetings: an explicit false flag falls back to
                                                    // FechaFin plus one year, and otherwise an
                                                    // IFechaFinalizacion is required.
                                                    if (item.EventoPersonalPeriodicidad.IFinalizacionPorFecha.HasValue && !item.EventoPersonalPeriodicidad.IFinalizacionPorFecha.Value)
                                                    {
                                                        IList<Occurrence> ocurrencias = null;
                                                        if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                        {
                                                            ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.EventoPersonalPeriodicidad.IFechaFinalizacion));

                                                        }
                                                        else
                                                        {
                                                            ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.FechaFin).AddYears(1));

                                                        }
                                                        foreach (var occurrence in ocurrencias)
                                                        {
                                                            DateTime fechaOcurrencia = DateTime.Parse(string.Format("{0:yyyy-MM-ddTHH:mm:ss}", occurrence.Period.StartTime));
                                                            bool rechazado = false;
                                                            DateTime? fechaRechazada = null;
                                                            if (item.FechasRechazadas != null && item.FechasRechazadas.Count > 0)
                                                            {
                                                                fechaRechazada = item.FechasRechazadas.Where(fec => fec.Date == fechaOcurrencia.Date).FirstOrDefault();
                                                            }
                                                            if (fechaRechazada != null && fechaRechazada.Value != DateTime.MinValue)
                                                            {
                                                                rechazado = true;
                                                            }
                                                            else
                                                            {
                                                                rechazado = false;

                                                            }
                                                            // The copy gets the same start, rejected flag, fresh
                                                            // Id and parent link as in the new-meeting
                                                            // expansion.
                                                            var repet = item.Clone();
                                                            repet.FechaInicio = fechaOcurrencia;

                                                            repet.Rechazado = rechazado;
                                                            repet.Id = ObtenerGuidAleatorio();
                                                            repet.ReunionPadreId = item.Id;
                                                            rListPeriodicas.Add(repet);
                                                            DataBase.Insert(repet);
                                                        }

                                                    }
                                                    else if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                    {


                                                        IList<Occurrence> ocurrencias = null;
                                                        if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                        {
                                                            // This branch has the same guarantee as before: the
                                                            // inner test always passes, so the end bound is
                                                            // IFechaFinalizacion.
                                                            ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.EventoPersonalPeriodicidad.IFechaFinalizacion));

                                                        }
                                                        else
                                                        {
                                                            ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.FechaFin).AddYears(1));

                                                        }
                                                        foreach (var occurrence in ocurrencias)
                                                        {

                                                            DateTime fechaOcurrencia = DateTime.Parse(string.Format("{0:yyyy-MM-ddTHH:mm:ss}", occurrence.Period.StartTime));
                                                            bool rechazado = false;
                                                            DateTime? fechaRechazada = null;
                                                            if (item.FechasRechazadas != null && item.FechasRechazadas.Count > 0)
                                                            {
                                                                fechaRechazada = item.FechasRechazadas.Where(fec => fec.Date == fechaOcurrencia.Date).FirstOrDefault();
                                                            }
                                                            if (fechaRechazada != null && fechaRechazada.Value != DateTime.MinValue)
                                                            {
                                                                rechazado = true;
                                                            }
                                                            else
                                                            {
                                                                rechazado = false;

                                                            }
                                                            var repet = item.Clone();
                                                            repet.FechaInicio = fechaOcurrencia;

                                                            repet.Rechazado = rechazado;
                                                            repet.Id = ObtenerGuidAleatorio();
                                                            repet.ReunionPadreId = item.Id;
                                                            rListPeriodicas.Add(repet);
                                                            DataBase.Insert(repet);

                                                        }


                                                    }

                                                }

                                                // The parent row is inserted after its periodicity
                                                // and its occurrences, as it is for new meetings.
                                                DataBase.Insert(item);
                                            }
                                            catch (Exception ex)
                                            {
                                                // The rethrow ends the whole call through the outer
                                                // catch.
                                                throw;
                                            }

                                        }
                                    }
                                    #endregion
                                    #region eliminadas
                                    // ReunionesEliminadas holds bare ids, which are passed
                                    // straight in as the query parameter.
                                    if (reu.ReunionesEliminadas != null && reu.ReunionesEliminadas.Count > 0)
                                    {

                                        foreach (var item in reu.ReunionesEliminadas)
                                        {


                                            DataBase.CreateCommand("DELETE FROM Asistente where ReunionId = ? AND PadreId = ?", item, usuarioEx.PersonaId).ExecuteNonQuery();
                                            DataBase.CreateCommand("DELETE FROM EventoPersonalPeriodicidad where ReunionId = ? AND PadreId = ?", item, usuarioEx.PersonaId).ExecuteNonQuery();
                                            DataBase.CreateCommand("DELETE FROM Reuniones where Id = ? AND PadreId = ?", item, usuarioEx.PersonaId).ExecuteNonQuery();
                                            // This delete removes the occurrences generated from
                                            // the deleted meeting, which point back to it through
                                            // ReunionPadreId.
                                            DataBase.CreateCommand("DELETE FROM Reuniones where ReunionPadreId = ? AND PadreId = ?", item, usuarioEx.PersonaId).ExecuteNonQuery();
                                        }
                                    }
                                    #endregion
                                    // fechasSincro cannot be null here, because the branch
                                    // condition required it. The recorded time is the device's
                                    // local Now.
                                    fechasSincro.FechaSincroReunionesPadre = DateTime.Now;
                                    DataBase.Update(fechasSincro);
                                    // Committing here makes this user's delta durable before the
                                    // next user's network call. A new transaction opens at once so
                                    // the later writes and the final Commit still have one to run
                                    // in.
                                    DataBase.Commit();
                                    DataBase.BeginTransaction();
                                }


                                // The delta path lists whatever the table holds after the update,
                                // so generated occurrences come from the stored rows and
                                // rListPeriodicas is not added here.
                                reuniones = new ObservableCollection<Reuniones>(
                                    DataBase.Table<Reuniones>().Where(s => s.PadreId == usuarioEx.PersonaId));

                                if (reuniones != null && reuniones.Count > 0)
                                {
                                    foreach (var reunion in reuniones)
                                    {
                                        // Each row gets its periodicity attached in the same way
                                        // as on the offline path.
                                        reunion.EventoPersonalPeriodicidad = DataBase.Table<EventoPersonalPeriodicidad>()
                                            .Where(s => s.ReunionId == reunion.ReunionPadreId && s.PadreId == usuarioEx.PersonaId).FirstOrDefault();
                                    }

                                    rList.AddRange(reuniones);

                                    rList = rList.OrderBy(r => r.FechaInicio).ToList();
                                }
                            }
                            else
                            {
                                // The full reload asks for the meeting set as of now, regardless
                                // of any stored sync time.
                                string url = string.Format(Resources.UrlObtenerReuniones + "?fecha={0}", FormatDate(DateTime.Now));
                                reuniones = await CallURL<ObservableCollection<Reuniones>>(url, "GET", usuarioEx);

                                // This user's local rows are wiped only when the server answered.
                                // A null response keeps the old rows, adds nothing of this user to
                                // rList, and leaves the sync time unchanged. A non-null empty list
                                // still wipes the rows.
                                if (reuniones != null)
                                {
                                    // Every row of this user is removed, including occurrences and
                                    // meetings the server no longer returns.
                                    DataBase.CreateCommand("DELETE FROM Asistente where PadreId = ?", usuarioEx.PersonaId).ExecuteNonQuery();
                                    DataBase.CreateCommand("DELETE FROM EventoPersonalPeriodicidad where PadreId = ?", usuarioEx.PersonaId).ExecuteNonQuery();
                                    DataBase.CreateCommand("DELETE FROM Reuniones where PadreId = ?", usuarioEx.PersonaId).ExecuteNonQuery();
                                }

                                if (reuniones != null && reuniones.Count > 0)
                                {
                                    foreach (var item in reuniones)
                                    {
                                        item.PadreId = usuarioEx.PersonaId;
                                        item.ReunionPadreId = item.Id;
                                        // Unlike the delta path, the parent is inserted before its
                                        // periodicity and occurrences. Any later failure for this
                                        // meeting is rethrown.
                                        DataBase.Insert(item);

                                        try
                                        {
                                            if (item.EventoPersonalPeriodicidad != null)
                                            {
                                                item.EventoPersonalPeriodicidad.ReunionId = item.Id;
                                                item.EventoPersonalPeriodicidad.PadreId = usuarioEx.PersonaId;
                                                DataBase.Insert(item.EventoPersonalPeriodicidad);

                                                // The end-window rules are the same as on the delta
                                                // path.
                                                if (item.EventoPersonalPeriodicidad.IFinalizacionPorFecha.HasValue && !item.EventoPersonalPeriodicidad.IFinalizacionPorFecha.Value)
                                                {
                                                    IList<Occurrence> ocurrencias = null;
                                                    if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                    {
                                                        ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.EventoPersonalPeriodicidad.IFechaFinalizacion));

                                                    }
                                                    else
                                                    {
                                                        ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.FechaFin).AddYears(1));

                                                    }
                                                    foreach (var occurrence in ocurrencias)
                                                    {
                                                        DateTime fechaOcurrencia = DateTime.Parse(string.Format("{0:yyyy-MM-ddTHH:mm:ss}", occurrence.Period.StartTime));
                                                        bool rechazado = false;
                                                        DateTime? fechaRechazada = null;
                                                        if (item.FechasRechazadas != null && item.FechasRechazadas.Count > 0)
                                                        {
                                                            fechaRechazada = item.FechasRechazadas.Where(fec => fec.Date == fechaOcurrencia.Date).FirstOrDefault();
                                                        }
                                                        if (fechaRechazada != null && fechaRechazada.Value != DateTime.MinValue)
                                                        {
                                                            rechazado = true;
                                                        }
                                                        else
                                                        {
                                                            rechazado = false;

                                                        }
                                                        // Occurrences are both stored and kept in
                                                        // rListPeriodicas, because this path builds its
                                                        // result from memory rather than by reading the
                                                        // table again.
                                                        var repet = item.Clone();
                                                        repet.FechaInicio = fechaOcurrencia;

                                                        repet.Rechazado = rechazado;
                                                        repet.Id = ObtenerGuidAleatorio();
                                                        repet.ReunionPadreId = item.Id;
                                                        rListPeriodicas.Add(repet);
                                                        DataBase.Insert(repet);
                                                    }

                                                }
                                                else if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                {
                                                    IList<Occurrence> ocurrencias = null;
                                                    if (item.EventoPersonalPeriodicidad.IFechaFinalizacion != null)
                                                    {
                                                        ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.EventoPersonalPeriodicidad.IFechaFinalizacion));

                                                    }
                                                    else
                                                    {
                                                        ocurrencias = Utils.Utils.OcurrenceDates(item.FechaInicio, item.EventoPersonalPeriodicidad.ReglaRecurrencia, DateTime.Parse(item.FechaFin).AddYears(1));

                                                    }
                                                    foreach (var occurrence in ocurrencias)
                                                    {
                                                        // Uses the same conversion and day-only rejection
                                                        // check as the branch above.
                                                        DateTime fechaOcurrencia = DateTime.Parse(string.Format("{0:yyyy-MM-ddTHH:mm:ss}", occurrence.Period.StartTime));
                                                        bool rechazado = false;
                                                        DateTime? fechaRechazada = null;
                                                        if (item.FechasRechazadas != null && item.FechasRechazadas.Count > 0)
                                                        {
                                                            fechaRechazada = item.FechasRechazadas.Where(fec => fec.Date == fechaOcurrencia.Date).FirstOrDefault();
                                                        }
                                                        if (fechaRechazada != null && fechaRechazada.Value != DateTime.MinValue)
                                                        {
                                                            rechazado = true;
                                                        }
                                                        else
                                                        {
                                                            rechazado = false;

                                                        }
                                                        var repet = item.Clone();
                                                        repet.FechaInicio = fechaOcurrencia;

                                                        repet.Rechazado = rechazado;
                                                        repet.Id = ObtenerGuidAleatorio();
                                                        repet.ReunionPadreId = item.Id;
                                                        rListPeriodicas.Add(repet);
                                                        DataBase.Insert(repet);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // The rethrow aborts the whole call, which then
                                            // returns an empty list.
                                            throw;
                                        }
                                    }

                                    // The result for this user is the server meetings plus the
                                    // occurrences generated in this pass, then merged and sorted
                                    // by start together with earlier users.
                                    rList.AddRange(reuniones);
                                    rList.AddRange(rListPeriodicas);

                                    rList = rList.OrderBy(r => r.FechaInicio).ToList();
                                }

                                // The sync time is recorded for any successful fetch, even an
                                // empty one, so a call within the next 15 days takes the delta
                                // path.
                                if (reuniones != null)
                                {
                                    if (fechasSincro != null)
                                    {
                                        fechasSincro.FechaSincroReunionesPadre = DateTime.Now;
                                        DataBase.Update(fechasSincro);
                                    }
                                    else
                                    {
                                        // On the first sync for this person, the record is created
                                        // that later calls use to choose the delta path.
                                        fechasSincro = new FechasSincro();
                                        fechasSincro.PersonaId = usuarioEx.PersonaId;
                                        fechasSincro.FechaSincroReunionesPadre = DateTime.Now;
                                        DataBase.Insert(fechasSincro);
                                    }
                                }
                            }
                        }

                    }
                    // Commits every write made since the last commit. If anything threw earlier,
                    // this line is never reached.
                    DataBase.Commit();
                 
                    // As on the offline path, two distinct collections sharing the same items are
                    // produced.
                    Usuario.Reuniones = new ObservableCollection<Reuniones>(rList);
                    return new ObservableCollection<Reuniones>(rList);
                }
                catch (Exception ex)
                {
                    // Any failure, whether network, parsing, or a rethrown insert error, ends here
                    // with an empty list. Usuario.Reuniones is left untouched, and writes made
                    // since the last Commit are never committed.
                    return new ObservableCollection<Reuniones>();
                }
            }
        }
    }
}
