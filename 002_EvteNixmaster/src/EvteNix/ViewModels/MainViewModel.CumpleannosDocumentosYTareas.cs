/*
 * Loads birthdays and tasks for every user returned by ObtenerUsuariosPersonaLoggeadaWithoutDb and
 * fetches document bytes for circulars, bulletins, notices and authorizations. The loaders read
 * the local SQLite tables when there is no connection or when the caller asks for local data.
 * Otherwise they download per user, replace the matching local rows and return what was
 * downloaded. Both loaders store their connection in the shared DataBase field and await
 * ComprobarEstadoTransaccion before BeginTransaction. They then commit on success, or roll back
 * and return an empty collection on a caught exception. The document fetchers call
 * AsignarUsuarioPadre when the selected child has a parent id, then issue a GET with Usuario.
 */
using EvteNix.DataAccess;
using EvteNix.Entities;
using EvteNix.IServices;
using EvteNix.Properties;
using EvteNix.Utils;
using Newtonsoft.Json;
using PCLStorage;
using SQLite.Net;
using SQLite.Net.Interop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The result holds birthdays only for users whose CumpleannosVisibility is set. The same
        /// items are also placed in Usuario.Cumpleannos, as a separate collection from the returned
        /// one.
        /// </summary>
        public async Task<ObservableCollection<Entities.Cumpleannos>> CargarCumpleanos(bool local)
        {
            // The using block disposes this connection at the end, but the DataBase field keeps
            // referring to the disposed object afterwards.
            using (DataBase = new SQLiteConnection(
                 Platform,
                 Path,
                SQLiteOpenFlags.ReadWrite |
                 SQLiteOpenFlags.Create,
                 true))
            {
                await ComprobarEstadoTransaccion();
                DataBase.BeginTransaction();
                ObservableCollection<Cumpleannos> cumple;
                Usuario.LeerCumpleannosVistos();
                if (!Conexion || local)
                {
                    try
                    {
                        var cumpleTotal = new List<Cumpleannos>();
                        foreach (var usuarioEx in ObtenerUsuariosPersonaLoggeadaWithoutDb())
                        {
                            // If CumpleannosVisibility is a nullable bool without a value, Value
                            // throws, and the catch below rolls back and returns an empty list.
                            if (usuarioEx.CumpleannosVisibility.Value)
                            {
                                cumple = new ObservableCollection<Cumpleannos>(DataBase.Table<Cumpleannos>()
                                    .Where(s => s.PersonaId == usuarioEx.PersonaId));
                                if (cumple != null && cumple.Count > 0)
                                    cumpleTotal.AddRange(cumple);
                            }
                        }

                        Usuario.Cumpleannos = new ObservableCollection<Cumpleannos>(cumpleTotal);
                        DataBase.Commit();
                        return new ObservableCollection<Cumpleannos>(cumpleTotal);
                    }
                    catch (Exception)
                    {
                        // Any failure during the local read leaves Usuario.Cumpleannos unchanged
                        // and yields an empty collection rather than a partial one.
                        DataBase.Rollback();
                        return new ObservableCollection<Cumpleannos>();
                    }
                }
                else
                {
                    try
                    {
                        var cumpleTotal = new List<Cumpleannos>();
                        foreach (var usuarioEx in ObtenerUsuariosPersonaLoggeadaWithoutDb())
                        {
                            if (usuarioEx.CumpleannosVisibility.Value)
                            {
                                // Each user's birthdays are requested with that user's own
                                // credentials.
                                var descargados =
                                    await
                                        CallURL<ObservableCollection<Cumpleannos>>(
                                            Resources.UrlObtenerCumpleannos,
                                            "GET", usuarioEx, null, true);
                                cumple = new ObservableCollection<Cumpleannos>(DataBase.Table<Cumpleannos>()
                                    .Where(s => s.PersonaId == usuarioEx.PersonaId));
                                // Local rows are deleted only when the download returned something
                                // and rows exist. If the download is null, the stored rows
                                // survive, but cumple becomes null below, so nothing is added to
                                // the result for that user.
                                if (descargados != null && cumple != null && cumple.Count > 0)
                                {
                                    DataBase.CreateCommand("DELETE FROM Cumpleannos where PersonaId = ?", usuarioEx.PersonaId).ExecuteNonQuery();
                                }
                                cumple = descargados;

                                if (cumple != null && cumple.Count > 0)
                                {
                                    foreach (var cumpleanho in cumple)
                                    {
                                        // Downloaded items are stamped with the requesting user's
                                        // PersonaId and ColegioId so the PersonaId filter in the
                                        // local branch finds them later.
                                        cumpleanho.PersonaId = usuarioEx.PersonaId;
                                        cumpleanho.ColegioId = usuarioEx.ColegioId.ToString();
                                        if (!string.IsNullOrEmpty(cumpleanho.UrlPhoto))
                                        {
                                            // The image address is built by concatenating
                                            // UrlBaseStorage, the item's UrlPhoto and the token
                                            // returned by ObtenerTokenAzure.
                                            cumpleanho.Foto = await
                                                DataAccessEducamos.DownloadImageAsync(
                                                    Usuario.UrlBaseStorage + cumpleanho.UrlPhoto + await ObtenerTokenAzure(Usuario));
                                        }
                                        else
                                            cumpleanho.Foto = null;
                                        // An insert failure is swallowed per item, so that item is
                                        // still added to the result and the transaction continues.
                                        try
                                        {
                                            InsertDB(cumpleanho);
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    cumpleTotal.AddRange(cumple);
                                }
                            }
                        }
                        Usuario.Cumpleannos = new ObservableCollection<Cumpleannos>(cumpleTotal);
                        DataBase.Commit();
                        return new ObservableCollection<Cumpleannos>(cumpleTotal);
                    }
                    catch (Exception)
                    {
                        DataBase.Rollback();
                        return new ObservableCollection<Cumpleannos>();
                    }
                }
            }
        }

        /// <summary>
        /// Switches to the parent account when the selected child has a PadreId, then downloads the
        /// circular's bytes. For example, Circular.Id 42 requests UrlObtenerCircular followed by
        /// "?CircularId=42".
        /// </summary>
        public async Task<byte[]> ObtenerCircular(Circulares Circular)
        {
            // The null and empty checks together match string.IsNullOrEmpty; HijoSelected must not
            // be null or this line throws.
            if (HijoSelected.PadreId != null && HijoSelected.PadreId != "")
            {
                AsignarUsuarioPadre(HijoSelected.PadreId);
            }
            var url = string.Format(Resources.UrlObtenerCircular + "?CircularId={0}", Circular.Id);
            return await CallURL<byte[]>(url, "GET", Usuario, null, true);
        }

        public async Task<byte[]> ObtenerBoletines(Boletines boletin)
        {
            if (HijoSelected.PadreId != null && HijoSelected.PadreId != "")
            {
                AsignarUsuarioPadre(HijoSelected.PadreId);
            }
            // The query key is ClaseAlumnoBoletinId, not a general bulletin Id.
            var url = string.Format(Resources.UrlObtenerBoletin + "?boletinId={0}", boletin.ClaseAlumnoBoletinId);
            return await CallURL<byte[]>(url, "GET", Usuario, null, true);
        }

        public async Task<byte[]> ObtenerAvisos(Avisos aviso, string alumnoId)
        {
            if (HijoSelected.PadreId != null && HijoSelected.PadreId != "")
            {
                AsignarUsuarioPadre(HijoSelected.PadreId);
            }
            // Both the notice id and the student id go into the query string without encoding.
            var url = string.Format(Resources.UrlObtenerAviso + "?avisoId={0}&alumnoId={1}", aviso.Id, alumnoId);
            return await CallURL<byte[]>(url, "GET", Usuario, null, true);
        }

        public async Task<byte[]> ObtenerAutorizacion(string ActividadId)
        {
            if (HijoSelected.PadreId != null && HijoSelected.PadreId != "")
            {
                AsignarUsuarioPadre(HijoSelected.PadreId);
            }
            var url = string.Format(Resources.UrlObtenerAutorizacion + "?AutorizacionId={0}", ActividadId);
            return await CallURL<byte[]>(url, "GET", Usuario, null, true);
        }

        /// <summary>
        /// Unlike CargarCumpleanos, the connection is opened with SharedCache and released in the
        /// finally block below, which covers both branches and every early return.
        /// </summary>
        public async Task<ObservableCollection<Tareas>> CargarTareas(string alumnoId, Usuario usuarioHeredado, bool local)
        {
            try
            {
                DataBase = new SQLiteConnection(
                    Platform,
                    Path,
                    SQLiteOpenFlags.ReadWrite |
                    SQLiteOpenFlags.Create |
                    SQLiteOpenFlags.SharedCache,
                    false);

                await ComprobarEstadoTransaccion();
                DataBase.BeginTransaction();

                if (!Conexion || local)
                {
                    try
                    {
                        // The stored preference value is copied into the first FechasSincro row
                        // before the local tables are read.
                        var FechaSincro = CategoriaPreferencias.UltimaSincroTareas;
                        var tareaTotal = new List<Tareas>();
                        FechasSincro tempFecha = DataBase.Table<FechasSincro>().FirstOrDefault();
                        if (tempFecha != null) tempFecha.UltimaSincroTareas = FechaSincro;
                        DataBase.Update(tempFecha);
                        foreach (var usuarioEx in ObtenerUsuariosPersonaLoggeadaWithoutDb())
                        {
                            // Comparing with true treats a null SubidasVisibility as hidden.
                            if (usuarioEx.SubidasVisibility == true)
                            {
                                var tareaTotalTemp =
                                    new ObservableCollection<Tareas>(DataBase.Table<Tareas>()
                                        .Where(s => s.PersonaId == usuarioEx.PersonaId));
                                if (tareaTotalTemp != null && tareaTotalTemp.Count > 0)
                                {
                                    tareaTotal.AddRange(tareaTotalTemp);
                                }
                            }
                        }

                        DataBase.Commit();
                        return new ObservableCollection<Tareas>(tareaTotal);
                    }
                    catch
                    {
                        DataBase.Rollback();
                        return new ObservableCollection<Tareas>();
                    }
                }
                else
                {
                    // The sync date starts as DateTime.MinValue. The server date wins when it is
                    // present. The preference is parsed only when the server returns null and the
                    // preference is not "NO". Exceptions raised here and in the state request are
                    // outside the inner try, so they reach the caller without a Rollback.
                    var sincroTratar = new DateTime();
                    var FechaSincro = CategoriaPreferencias.UltimaSincroTareas;
                    var FechaSincroServer = await ObtenerUltimaSincroTareas();
                    if (FechaSincro != "NO" && FechaSincroServer == null)
                    {
                        sincroTratar = DateTime.Parse(FechaSincro);
                    }
                    else
                    {
                        if (FechaSincroServer != null)
                        {
                            sincroTratar = (DateTime)FechaSincroServer;
                        }
                    }
                    InsertCategoriaPreferencias("EstadoTareas");
                    // Asks the server for changes since sincroTratar, formatted by FormatDate.
                    var nuevasTareasTemp =
                        TratarJSON<EstadoTareas>(
                            await
                                CallURL<EstadoTareas>(
                                    string.Format(Resources.UrlObtenerEstadoTareas + "?fecha={0}", FormatDate(sincroTratar)), "GET",
                                    Usuario, null, true));
                    // TareasModificadas is converted into a single Tareas record, which is applied
                    // below to every task of every user.
                    var nuevosMovimientosTareas = TratarJSON<Tareas>(nuevasTareasTemp.TareasModificadas);

                    var tareaTotal = new ObservableCollection<Tareas>();
                    try
                    {
                        foreach (var usuarioEx in ObtenerUsuariosPersonaLoggeadaWithoutDb())
                        {
                            if (usuarioEx.SubidasVisibility == true)
                            {
                                var tareasUsuario = await
                                    CallURL<ObservableCollection<Tareas>>(
                                        string.Format(Resources.UrlObtenerTareas + "?alumnoId={0}", usuarioEx.PersonaId),
                                        "GET", usuarioEx, null, true);

                                // Tasks from other schools, and tasks with a null ColegioId, are
                                // dropped. The comparison uses the user's ColegioId as a string.
                                if (tareasUsuario != null && tareasUsuario.Count > 0)
                                    tareasUsuario = new ObservableCollection<Tareas>(tareasUsuario.Where(x => x.ColegioId != null && x.ColegioId == usuarioEx.ColegioId.ToString()));
                                foreach (var tarea in tareasUsuario ?? new ObservableCollection<Tareas>())
                                {
                                    // Each task is added to the result before any database work,
                                    // so tasks skipped by the continue below are still returned.
                                    tareaTotal.Add(tarea);
                                    tarea.PersonaId = usuarioEx.PersonaId;
                                    if (nuevasTareasTemp.IsError == false)
                                    {
                                        // Runs only when the state request reported no error and
                                        // named a changed task.
                                        if (nuevosMovimientosTareas.Id != null)
                                        {
                                            var comprobarExiste =
                                                DataBase.Table<Tareas>()
                                                    .FirstOrDefault(s => s.Id == nuevosMovimientosTareas.Id);
                                            // If the changed task exists locally and its EstadoId
                                            // is 0, its state and delivery date are updated in
                                            // place. Otherwise its row is deleted and the current
                                            // task's TareaLocalId is set to that Id.
                                            if (comprobarExiste != null && nuevosMovimientosTareas.EstadoId == 0)
                                            {
                                                DataBase.Execute("UPDATE Tareas SET EstadoTareaId=? where Id = ?",
                                                    nuevosMovimientosTareas.EstadoId, nuevosMovimientosTareas.Id);
                                                DataBase.Execute("UPDATE Tareas SET FechaEntrega=? where Id = ?",
                                                    nuevosMovimientosTareas.FechaEntrega, nuevosMovimientosTareas.Id);
                                            }
                                            else
                                            {
                                                DataBase.Execute("DELETE FROM Tareas WHERE Id=?", nuevosMovimientosTareas.Id);
                                                tarea.TareaLocalId = nuevosMovimientosTareas.Id;
                                            }
                                            // When the current task is the changed one and its
                                            // state is 0, it is not re-inserted, so the row
                                            // updated above stays as it is.
                                            if (nuevosMovimientosTareas.EstadoId == 0 && tarea.Id == nuevosMovimientosTareas.Id)
                                                continue;
                                        }
                                    }
                                    // A thumbnail is downloaded only when both UrlPhoto and
                                    // UrlThumbnail are present. With a photo but no thumbnail,
                                    // FotoThumb keeps whatever the server sent.
                                    if (!string.IsNullOrEmpty(tarea.UrlPhoto))
                                    {
                                        if (!string.IsNullOrEmpty(tarea.UrlThumbnail))
                                        {
                                            tarea.FotoThumb = await
                                                DataAccessEducamos.DownloadImageAsync(Usuario.UrlBaseStorage +
                                                                                      tarea.UrlThumbnail +
                                                                                      await ObtenerTokenAzure(Usuario));
                                        }
                                    }
                                    else
                                        tarea.FotoThumb = null;
                                    // The delete followed by the insert replaces any earlier copy
                                    // of the task for the same Id and PersonaId.
                                    DataBase.Execute("DELETE FROM Tareas WHERE Id = ? AND PersonaId = ?", tarea.Id, tarea.PersonaId);
                                    InsertDB(tarea);
                                }


                            }
                        }

                        // The "u" pattern writes yyyy-MM-dd HH:mm:ssZ from local time without
                        // converting it to UTC. This preference is the fallback sync date used
                        // above when the server returns none.
                        CategoriaPreferencias.UltimaSincroTareas = DateTime.Now.ToString("u");

                        // If no FechasSincro row exists, a new one is created for the current
                        // person. When Update affects zero rows, the row is inserted instead.
                        FechasSincro tempFecha = DataBase.Table<FechasSincro>().FirstOrDefault() ?? new FechasSincro { PersonaId = Usuario.PersonaId };
                        // The row stores the server's timestamp, while the preference above stores
                        // the device clock.
                        tempFecha.UltimaSincroTareas = nuevasTareasTemp.ServerDateTime.ToString();
                        if (DataBase.Update(tempFecha) == 0) InsertDB(tempFecha);

                        DataBase.Commit();

                        return new ObservableCollection<Tareas>(tareaTotal);

                    }
                    catch (Exception)
                    {
                        // A failure during the per-user sync discards all deletes, updates and
                        // inserts made in this transaction.
                        DataBase.Rollback();
                        return new ObservableCollection<Tareas>();
                    }
                }
            }
            finally
            {
                // Disposal happens after every return, including those from the catch blocks.
                if (DataBase != null)
                    DataBase.Dispose();
            }
        }
    }
}
