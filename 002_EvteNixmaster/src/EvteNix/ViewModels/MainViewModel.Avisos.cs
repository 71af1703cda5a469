/*
 * Keeps each student's notices (Avisos) and circulars (Circulares) in a local SQLite database in
 * step with a remote service, and publishes the resulting collection on the selected child. Both
 * loaders open a new connection into the shared DataBase field and run inside one transaction.
 * Each chooses one of three paths: read only the local rows when offline or when asked to, apply a
 * server delta when the stored sync date is under 15 days old, or otherwise download the whole
 * list, replace the local rows and record the server time. The sync time comes from
 * ObtenerFechaNTP and is kept in one FechasSincro row per student, with a separate date for each
 * kind of item. ObtenerAvisosPorFecha and LeerAvisoVisto then work on the collection already
 * attached to HijoSelected.
 */
using System;
using SQLite.Net;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using EvteNix.Entities;
using PCLStorage;
using System.IO;
using EvteNix.Properties;
using System.Threading.Tasks;


namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the student's notices by the local, delta or full path below. Besides returning
        /// them, it assigns them to HijoSelected.Avisos and calls LeerAvisosVistos. On the full
        /// path a failed or null download yields null, not an empty collection.
        /// </summary>
        public async Task<ObservableCollection<Avisos>> ObtenerAvisosBBDD(string AlumnoId, 
            bool local = false)
        {
            // The connection is assigned to the DataBase field rather than to a local variable,
            // and it is disposed when this block ends, so every DataBase use below has to finish
            // inside the block.
            using (this.DataBase = new SQLiteConnection(this.Platform, this.Path, SQLite.Net.Interop.SQLiteOpenFlags.Create | SQLite.Net.Interop.SQLiteOpenFlags.ReadWrite))
            {
                // ComprobarEstadoTransaccion is awaited before BeginTransaction; the paths below
                // close the transaction with Commit or Rollback on this same connection.
                await ComprobarEstadoTransaccion();
                DataBase.BeginTransaction();

                // When the selected child carries a non-empty PadreId, AsignarUsuarioPadre runs
                // before Usuario is copied on the next line, so the copy reflects whatever that
                // call leaves in Usuario.
                if (HijoSelected != null && HijoSelected.PadreId != null && HijoSelected.PadreId != "")
                {
                    AsignarUsuarioPadre(HijoSelected.PadreId);
                }
                Usuario usuarioHeredado = Usuario;

                ObservableCollection<Avisos> avisos = null;
               
                // Offline (Conexion false) or with local set to true, no request is made and only
                // the rows already stored for AlumnoId are returned. A read failure rolls back and
                // returns an empty collection rather than null.
                if (!Conexion || local)
                {
                    try
                    {
                        avisos =
                          new ObservableCollection<Avisos>(DataBase.Table<Avisos>().Where
                          (s => s.AlumnoId == AlumnoId));
                        if(HijoSelected!=null)
                        {
                            HijoSelected.Avisos = avisos;
                            HijoSelected.LeerAvisosVistos();
                        }
                        DataBase.Commit();
                        return avisos;
                    }
                    catch (Exception e)
                    {
                        DataBase.Rollback();
                        return new ObservableCollection<Avisos>();
                    }
                }

                // One FechasSincro row per student (PersonaId) holds the sync dates for both
                // notices and circulars. Null here means this student has no row yet, which forces
                // the full download.
                FechasSincro fechaSincroAvisos =
                 DataBase.Table<FechasSincro>().Where(fe => (fe.PersonaId == AlumnoId)).FirstOrDefault();

                EstadoAvisos estadoAvisosHijo = null;
                // The server-side date, not the device clock, is compared with the stored sync
                // date and later saved as the new one, so both ends of the interval come from the
                // same source.
                DateTime FechaServidor = await ObtenerFechaNTP();
                try
                {
                    // Delta sync needs a stored date that is less than 15 whole days old. For
                    // example, stored 1 March 08:00 and server 14 March 20:00 gives 13 days, so
                    // the delta is used, while a 20-day gap falls through to the full download.
                    // TimeSpan.Days truncates, so a gap of 14 days and 23 hours still counts as
                    // 14.
                    if (fechaSincroAvisos != null
                        && fechaSincroAvisos.FechaSincroAvisosHijo != DateTime.MinValue
                        && (FechaServidor - fechaSincroAvisos.FechaSincroAvisosHijo).Days < 15)
                    {
                        string url = Resources.UrlObtenerEstadoAvisos +
                        "?fecha=" + FormatDate(fechaSincroAvisos.FechaSincroAvisosHijo)
                            + "&alumnoId=" + AlumnoId;
                        // The delta request sends the last sync date and the student. A null reply
                        // skips all local changes and leaves the sync date as it is; the method
                        // then just returns the stored rows.
                        estadoAvisosHijo =
                            await CallURL<EstadoAvisos>(url, "GET",
                               Usuario, null, true, true);

                        if(estadoAvisosHijo!=null)
                        {
                            if(estadoAvisosHijo.AvisosNuevos != null &&
                                estadoAvisosHijo.AvisosNuevos.Count > 0)
                            {
                                foreach (Avisos aviso in estadoAvisosHijo.AvisosNuevos)
                                {
                                    try
                                    {
                                        // A new notice is written by deleting any row with the
                                        // same Id for this student and then inserting the server
                                        // copy, so a notice already stored is replaced rather than
                                        // duplicated. A failure on one notice is swallowed and the
                                        // loop goes on to the next one.
                                        DataBase.CreateCommand(
                                            "DELETE FROM Avisos where Id = ? AND AlumnoId = ?",
                                            aviso.Id, AlumnoId).
                                        ExecuteNonQuery();
                                        aviso.AlumnoId = AlumnoId;
                                        InsertDB(aviso);
                                    }
                                    catch (Exception e)
                                    { }
                                }
                            }

                            // Edited notices are applied exactly like new ones: delete by Id and
                            // AlumnoId, then insert the server version.
                            if (estadoAvisosHijo.AvisosEditados != null &&
                               estadoAvisosHijo.AvisosEditados.Count > 0)
                            {
                                foreach (Avisos aviso in estadoAvisosHijo.AvisosEditados)
                                {
                                    try
                                    {
                                        DataBase.CreateCommand(
                                          "DELETE FROM Avisos where Id = ? AND AlumnoId = ?",
                                          aviso.Id, AlumnoId).
                                          ExecuteNonQuery();
                                        aviso.AlumnoId = AlumnoId;
                                        InsertDB(aviso);
                                    }
                                    catch (Exception e)
                                    { }
                                }
                            }

                            // Removed notices arrive as bare Id strings. This loop has no per-item
                            // catch, so a failure here goes to the outer catch and the sync date
                            // below is not advanced.
                            if (estadoAvisosHijo.AvisosEliminados != null &&
                              estadoAvisosHijo.AvisosEliminados.Count > 0)
                            {
                                foreach (string avisoId in estadoAvisosHijo.AvisosEliminados)
                                {
                                    DataBase.CreateCommand(
                                        "DELETE FROM Avisos where Id = ? AND AlumnoId = ?",
                                         avisoId, AlumnoId).
                                   ExecuteNonQuery();
                                }
                            }

                            // The sync date moves to the server time only after all three lists
                            // have been applied, so the next delta asks for changes made since
                            // this call.
                            fechaSincroAvisos.FechaSincroAvisosHijo = FechaServidor;
                            UpdateDB(fechaSincroAvisos);
                            DataBase.Commit();
                        }

                        try
                        {
                            // Whether or not a delta arrived, the result is read back from the
                            // local table, so it includes the changes just applied.
                            avisos =
                                new ObservableCollection<Avisos>(DataBase.Table<Avisos>().Where
                                (s => s.AlumnoId == AlumnoId));
                            if (HijoSelected != null)
                            {
                                HijoSelected.Avisos = avisos;
                                HijoSelected.LeerAvisosVistos();
                            }
                            DataBase.Commit();
                            return avisos;
                        }
                        catch (Exception e)
                        {
                            DataBase.Rollback();
                            return new ObservableCollection<Avisos>();
                        }
                    }
                    // Full download path, reached when no usable sync date exists. It
                    // authenticates with usuarioHeredado, the copy taken before the awaits above.
                    string urlAvisos = Resources.UrlObtenerAvisos +
                    "?AlumnoId=" + AlumnoId;
                    avisos =
                        await CallURL<ObservableCollection<Avisos>>(urlAvisos, "GET",
                           usuarioHeredado, null, true, true);
                    // Only a non-null reply clears the student's stored notices and records the
                    // server time. If the call returns null, the local rows stay, and the method
                    // commits and returns null.
                    if (avisos != null)
                    {
                        // Borrado de la base de datos local
                        DataBase.CreateCommand("DELETE FROM Avisos where AlumnoId = ?",AlumnoId).
                            ExecuteNonQuery();
                        if (fechaSincroAvisos != null)
                        {
                            fechaSincroAvisos.FechaSincroAvisosHijo = FechaServidor;
                            UpdateDB(fechaSincroAvisos);
                        }
                        else
                        {
                            // On the first sync for this student the FechasSincro row is created
                            // here. The circulars loader can then find it through the same
                            // PersonaId lookup and fill in its own date.
                            fechaSincroAvisos = new FechasSincro();
                            fechaSincroAvisos.PersonaId = AlumnoId;
                            fechaSincroAvisos.FechaSincroAvisosHijo = FechaServidor;
                            InsertDB(fechaSincroAvisos);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Sin conexion, con tabla sin datos
                }

                // The downloaded notices are stored after the delete above, with AlumnoId set on
                // each one before its insert. One try wraps the whole loop, so the first failed
                // insert stops the remaining ones, while the returned collection still holds them
                // all.
                if (avisos != null)
                {
                    try
                    {
                        foreach (Avisos aviso in avisos)
                        {
                            aviso.AlumnoId = AlumnoId;
                            InsertDB(aviso);
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }

                // Commits the deletion, the sync date and the inserts together. The child then
                // receives the downloaded list, or null when the download failed or returned
                // nothing.
                DataBase.Commit();
                if (HijoSelected != null)
                {
                    HijoSelected.Avisos = avisos;
                    HijoSelected.LeerAvisosVistos();
                }
                return avisos;
            }
        }

        /// <summary>
        /// Filters the selected child's notices to one calendar day by comparing only the Date
        /// part, so 5 May 17:40 matches every notice whose FechaLocalidad falls anywhere on 5 May.
        /// A null Avisos list gives an empty result, but HijoSelected itself must not be null.
        /// </summary>
        public ObservableCollection<Avisos> ObtenerAvisosPorFecha(DateTime fecha)
        {
            return new ObservableCollection<Avisos>((HijoSelected.Avisos ?? new ObservableCollection<Avisos>())
                .Where(s => s.FechaLocalidad.Date == fecha.Date));
        }

        /// <summary>
        /// Marks a notice as read only once: a notice that is already read causes no database write
        /// and no request.
        /// </summary>
        public async Task LeerAvisoVisto(Avisos aviso)
        {
            if (!aviso.Visto)
            {
                // The flag is stored locally and LeerAvisosVistos is rerun before the POST, so the
                // local change stays even if the request fails. An exception from CallURL still
                // reaches the caller after the local write.
                aviso.Visto = true;
                UpdateDB(aviso);
                HijoSelected.LeerAvisosVistos();
                await CallURL<List<bool>>(string.Format("api/App/MarcarAvisoVisto?avisoId={0}&alumnoId={1}", aviso.Id, aviso.AlumnoId),
                    "POST", Usuario, null, true, true);
            }
        }
             
        /// <summary>
        /// Does for circulars what ObtenerAvisosBBDD does for notices, with the same local, delta
        /// and full paths, the same 15-day limit and the same null result after a failed full
        /// download. The result goes to HijoSelected.Circulares, followed by a call to
        /// LeerCircularesVistas.
        /// </summary>
        private async Task<ObservableCollection<Circulares>> ObtenerCircularesBBDD(string AlumnoId,
           bool local = false)
        {
            // As in the notices loader, the DataBase field is replaced by this connection and is
            // only valid inside the block.
            using (this.DataBase = new SQLiteConnection(this.Platform, this.Path, SQLite.Net.Interop.SQLiteOpenFlags.Create | SQLite.Net.Interop.SQLiteOpenFlags.ReadWrite))
            {
                await ComprobarEstadoTransaccion();
                DataBase.BeginTransaction();

                if (HijoSelected != null && HijoSelected.PadreId != null && HijoSelected.PadreId != "")
                {
                    AsignarUsuarioPadre(HijoSelected.PadreId);
                }
                Usuario usuarioHeredado = Usuario;

                ObservableCollection<Circulares> circulares = null;

                // Offline or local reads return the stored circulars for AlumnoId, or an empty
                // collection after a rollback.
                if (!Conexion || local)
                {
                    try
                    {
                        circulares =
                          new ObservableCollection<Circulares>(DataBase.Table<Circulares>().Where
                          (s => s.AlumnoId == AlumnoId));
                        if (HijoSelected != null)
                        {
                            HijoSelected.Circulares = circulares;
                            HijoSelected.LeerCircularesVistas();
                        }
                        DataBase.Commit();
                        return circulares;
                    }
                    catch (Exception e)
                    {
                        DataBase.Rollback();
                        return new ObservableCollection<Circulares>();
                    }
                }

                // Reuses the FechasSincro row shared with notices but reads and writes only
                // FechaSincroCircularesHijo, so the two kinds of items keep separate sync dates.
                FechasSincro fechaSincroCirculares =
                 DataBase.Table<FechasSincro>().Where(fe => (fe.PersonaId == AlumnoId)).FirstOrDefault();

                EstadoCirculares estadoCircularesHijo = null;
                DateTime FechaServidor = await ObtenerFechaNTP();
                try
                {
                    // Same rule as for notices: a stored date less than 15 whole days older than
                    // the server time selects the delta request.
                    if (fechaSincroCirculares != null
                        && fechaSincroCirculares.FechaSincroCircularesHijo != DateTime.MinValue
                        && (FechaServidor - fechaSincroCirculares.FechaSincroCircularesHijo).Days < 15)
                    {
                        string url = Resources.UrlObtenerEstadoCirculares +
                        "?fecha=" + FormatDate(fechaSincroCirculares.FechaSincroCircularesHijo)
                            + "&alumnoId=" + AlumnoId;
                        estadoCircularesHijo =
                            await CallURL<EstadoCirculares>(url, "GET",
                               Usuario, null, true, true);

                        if (estadoCircularesHijo != null)
                        {
                            if (estadoCircularesHijo.CircularesNuevas != null &&
                                estadoCircularesHijo.CircularesNuevas.Count > 0)
                            {
                                foreach (Circulares circular in estadoCircularesHijo.CircularesNuevas)
                                {
                                    try
                                    {
                                        // New and edited circulars replace any stored row with the
                                        // same Id and AlumnoId; a failure on one item is skipped.
                                        DataBase.CreateCommand(
                                            "DELETE FROM Circulares where Id = ? AND AlumnoId = ?",
                                            circular.Id, AlumnoId).
                                        ExecuteNonQuery();
                                        circular.AlumnoId = AlumnoId;
                                        InsertDB(circular);
                                    }
                                    catch (Exception e)
                                    { }
                                }
                            }

                            if (estadoCircularesHijo.CircularesEditadas != null &&
                               estadoCircularesHijo.CircularesEditadas.Count > 0)
                            {
                                foreach (Circulares circular in estadoCircularesHijo.CircularesEditadas)
                                {
                                    try
                                    {
                                        DataBase.CreateCommand(
                                          "DELETE FROM Circulares where Id = ? AND AlumnoId = ?",
                                          circular.Id, AlumnoId).
                                          ExecuteNonQuery();
                                        circular.AlumnoId = AlumnoId;
                                        InsertDB(circular);
                                    }
                                    catch (Exception e)
                                    { }
                                }
                            }

                            // Deleted circular Ids have no per-item catch, so a failure lands in
                            // the outer catch without advancing the sync date.
                            if (estadoCircularesHijo.CircularesEliminadas != null &&
                              estadoCircularesHijo.CircularesEliminadas.Count > 0)
                            {
                                foreach (string circularId in estadoCircularesHijo.CircularesEliminadas)
                                {
                                    DataBase.CreateCommand(
                                        "DELETE FROM Circulares where Id = ? AND AlumnoId = ?",
                                         circularId, AlumnoId).
                                   ExecuteNonQuery();
                                }
                            }

                            fechaSincroCirculares.FechaSincroCircularesHijo = FechaServidor;
                            UpdateDB(fechaSincroCirculares);
                            DataBase.Commit();
                        }

                        try
                        {
                            circulares =
                                new ObservableCollection<Circulares>(DataBase.Table<Circulares>().Where
                                (s => s.AlumnoId == AlumnoId));
                            if (HijoSelected != null)
                            {
                                HijoSelected.Circulares = circulares;
                                HijoSelected.LeerCircularesVistas();
                            }
                            DataBase.Commit();
                            return circulares;
                        }
                        catch (Exception e)
                        {
                            DataBase.Rollback();
                            return new ObservableCollection<Circulares>();
                        }
                    }
                    // Full circular download, using usuarioHeredado. A non-null reply replaces all
                    // stored circulars for the student and records the server time.
                    string urlCirculares = Resources.UrlObtenerCirculares +
                    "?AlumnoId=" + AlumnoId;
                    circulares =
                        await CallURL<ObservableCollection<Circulares>>(urlCirculares, "GET",
                           usuarioHeredado, null, true, true);
                    if (circulares != null)
                    {
                        // Borrado de la base de datos local
                        DataBase.CreateCommand("DELETE FROM Circulares where AlumnoId = ?", AlumnoId).
                            ExecuteNonQuery();
                        if (fechaSincroCirculares != null)
                        {
                            fechaSincroCirculares.FechaSincroCircularesHijo = FechaServidor;
                            UpdateDB(fechaSincroCirculares);
                        }
                        else
                        {
                            fechaSincroCirculares = new FechasSincro();
                            fechaSincroCirculares.PersonaId = AlumnoId;
                            fechaSincroCirculares.FechaSincroCircularesHijo = FechaServidor;
                            InsertDB(fechaSincroCirculares);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Sin conexion, con tabla sin datos
                }

                // Stores the downloaded circulars; the first failed insert ends the loop.
                if (circulares != null)
                {
                    try
                    {
                        foreach (Circulares circular in circulares)
                        {
                            circular.AlumnoId = AlumnoId;
                            InsertDB(circular);
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }

                // Commits, then publishes the result on the child; the result is null if the full
                // download failed or returned nothing.
                DataBase.Commit();
                if (HijoSelected != null)
                {
                    HijoSelected.Circulares = circulares;
                    HijoSelected.LeerCircularesVistas();
                }
                return circulares;
            }
        }
    }
}
