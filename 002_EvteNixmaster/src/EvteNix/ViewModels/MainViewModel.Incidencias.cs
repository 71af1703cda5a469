/*
 * Sends meeting and incident actions to the server through CallURL and mirrors the results into a
 * local SQLite database, opening a new connection into the shared DataBase field on each call from
 * Platform and Path. Meeting accept or reject and both justification calls treat the first element
 * of a returned List<bool> as the success flag. IncidenciasAlumno reads a student's incidents
 * locally when offline or asked to. Otherwise it syncs only the new, edited and deleted incidents
 * if the last sync is under 15 days old, or downloads everything and replaces the local rows.
 * Every successful path hands the resulting collection to HijoSelected and refreshes its
 * justification view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using EvteNix.Entities;
using SQLite.Net;
using PCLStorage;
using SQLite.Net.Interop;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using EvteNix.Properties;
using System.Net.Sockets;
namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {     
         /// <summary>
        /// Se acepta o se elimina una reunión
        /// </summary>
        /// <param name="reunion">reunión</param>
        /// <param name="rechazar">si rechaza o no</param>
        /// <returns>true, si la reunión ha sido aceptada o rechazada correctamente</returns>
		public async Task<bool> AceptarRechazarReuniones(Reuniones reunion, bool rechazar)
		{      
            // The query carries the parent meeting id and the start date without time; rechazar is
            // written through bool formatting, so it appears as True or False.
            string url = string.Format(Resources.UrlAceptarRechazarReunion + "?reunionId={0}&fecha={1}&rechazar={2}", reunion.ReunionPadreId, FormatDateNormalSinHoras(reunion.FechaInicio), rechazar);
            // A null or empty response falls through to return false without touching local data.
            List<bool> lresponse = await CallURL<List<bool>>(url, "GET", Usuario, null, true, true);
            if (lresponse != null && lresponse.Count > 0)
            {
                // Only a true first element changes the in-memory reunion and the local row; false
                // leaves both as they were.
                if (lresponse[0])
                {
                    //si me devuelve true, es que puedo quitarla
                    reunion.Rechazado = rechazar;

                    //actualizamos también en la tabla temporal de la reunión añadiendo un rechazado  
                    int rechazado = 0;
                    // The column is written as an integer flag, 1 for rejected and 0 for accepted.
                    if (rechazar == true)
                        rechazado = 1;
                    else
                        rechazado = 0;


                    // Other writers in this file take the same locker before replacing DataBase
                    // with a new connection.
                    lock (locker)
                    {
                        try
                        {
                            // The using disposes the connection when the block ends, but the
                            // DataBase field keeps referring to it afterwards.
                            using (DataBase = new SQLiteConnection(Platform, Path))
                            {
                                DataBase.BeginTransaction();
                                // Rows are matched by the local meeting Id and by PadreId equal to
                                // the current user's PersonaId, so only this user's copy of the
                                // meeting changes.
                                DataBase.CreateCommand("UPDATE Reuniones SET Rechazado = ? WHERE Id = ? AND PadreId = ?",
                                    rechazado, reunion.Id, Usuario.PersonaId).ExecuteNonQuery();
                                DataBase.Commit();
                            }
                        }
                        catch (Exception )
                        {
                        }
                    }


                    // The server result decides the return value; a failure in the local update is
                    // swallowed by the empty catch above.
                    return true;
                }

            }
            return false;
        }

        #region incidencias
        /// <summary>
        ///  función que devuelve las incidencias de un hijo
        /// </summary>
        /// <param name="alumnoId">id del alumno</param>
        /// <returns>observableCollection de incidencias</returns>
        public async Task<ObservableCollection<IncidenciasAlumno>> IncidenciasAlumno(string alumnoId, bool local = false)
        {           
            // The connection stays open for the whole method, and every return path either commits
            // or rolls back the transaction begun below.
            using (this.DataBase = new SQLiteConnection(Platform, Path))
            {
                //comprobamso la conexión en la BBDD
                await this.ComprobarEstadoTransaccion();

                // One transaction wraps all local reads, deletes and inserts made during this
                // call.
                DataBase.BeginTransaction();

                // When the selected child carries a parent id, Usuario is switched to that parent
                // before any server call.
                if (HijoSelected != null && HijoSelected.PadreId != null && HijoSelected.PadreId != "")
                {
                    AsignarUsuarioPadre(HijoSelected.PadreId);
                }

                // The full download below authenticates with this captured user, while the
                // incremental request uses Usuario directly.
                Usuario usuarioHeredado = Usuario;

                ObservableCollection<IncidenciasAlumno> lista = null;

                // The non-short-circuit | evaluates both operands; the local branch runs when
                // there is no connection or when local is true.
                if (!this.Conexion | local == true)
                {
                    try
                    {
                        //cogemos de la BD directamente
                        lista = new ObservableCollection<IncidenciasAlumno>(this.DataBase.Table<IncidenciasAlumno>().Where(s => s.AlumnoId == alumnoId));

                        // Clearing IsChecked makes sure no incident starts out selected in the
                        // view.
                        foreach (IncidenciasAlumno item in lista)
                        {
                            item.IsChecked = false;
                        }

                        //miramos si tenemos que poner la vista de cómo se ha justifcado
                        if (HijoSelected != null)
                        {
                            // The list is assigned first so the justification view is computed
                            // over these same items.
                            HijoSelected.Incidencias = lista;
                            lock (locker)
                            {
                                HijoSelected.JustificarIncidenciaVista(this.DataBase);
                            }
                        }
                        this.DataBase.Commit();
                        return (lista);
                    }
                    catch (Exception)
                    {
                        // Any failure reading the table rolls back and yields an empty collection
                        // rather than null.
                        this.DataBase.Rollback();
                        return (new ObservableCollection<IncidenciasAlumno>());
                    }
                }

                //comprobamos si necesitamos pedir al servidor informacion de la BDServidor
                //con saber la última vez que se sincronizo, trae lo que ha cambiado respecto a esa fecha
                FechasSincro incidenciasUltimaFecha = this.DataBase.Table<FechasSincro>().Where(fe => fe.PersonaId == alumnoId).FirstOrDefault();
                EstadoIncidenciasAlumno estadoIncidenciasAlumno = null;
                // This one NTP date serves both for the staleness check and as the new sync stamp.
                DateTime hoy = await this.ObtenerFechaNTP();

                try
                {
                    // An incremental sync needs a recorded date that is not DateTime.MinValue;
                    // otherwise control skips to the full download.
                    if (incidenciasUltimaFecha != null && incidenciasUltimaFecha.FechaSincroIncidenciasHijo != DateTime.MinValue)
                    {
                        TimeSpan numDias = hoy - incidenciasUltimaFecha.FechaSincroIncidenciasHijo;
                        // Days truncates, so a sync 14 days and 23 hours ago gives 14 and takes
                        // the incremental path, while exactly 15 days falls through to the full
                        // download.
                        if (numDias.Days < 15)
                        {
                            // The server is asked only for changes made since the stored sync
                            // date.
                            string url = string.Format(Resources.UrlObtenerEstadoIncidenciasAlumno + "?alumnoId={0}&fecha={1}", alumnoId, FormatDate(incidenciasUltimaFecha.FechaSincroIncidenciasHijo));
                            estadoIncidenciasAlumno = await CallURL<EstadoIncidenciasAlumno>(url, "GET", Usuario, null, true, true);

                            if (estadoIncidenciasAlumno != null)
                            {
                                try
                                {
                                    if (estadoIncidenciasAlumno.IncidenciasAlumnoNuevas != null && estadoIncidenciasAlumno.IncidenciasAlumnoNuevas.Count > 0)
                                    {
                                        // Deleting by detail id before inserting acts as an
                                        // upsert, so an item that already exists locally is not
                                        // duplicated.
                                        foreach (IncidenciasAlumno item in estadoIncidenciasAlumno.IncidenciasAlumnoNuevas)
                                        {
                                            //BORRAMOS la incidencia por si la tuvieramos creada
                                            this.DataBase.CreateCommand("DELETE FROM IncidenciasAlumno where IncidenciaAlumnoDetalleId = ? AND AlumnoId = ?", item.IncidenciaAlumnoDetalleId, alumnoId).ExecuteNonQuery();
                                            item.AlumnoId = alumnoId;
                                            this.InsertDB(item);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                try
                                {
                                    if (estadoIncidenciasAlumno.IncidenciasAlumnoEditadas != null && estadoIncidenciasAlumno.IncidenciasAlumnoEditadas.Count > 0)
                                    {
                                        foreach (IncidenciasAlumno item in estadoIncidenciasAlumno.IncidenciasAlumnoEditadas)
                                        {
                                            // Edited incidents are replaced the same way: the old
                                            // row is deleted by detail id and the server version
                                            // is inserted.
                                            this.DataBase.CreateCommand("DELETE FROM IncidenciasAlumno where IncidenciaAlumnoDetalleId = ? AND AlumnoId = ?", item.IncidenciaAlumnoDetalleId, alumnoId).ExecuteNonQuery();
                                            item.AlumnoId = alumnoId;
                                            this.InsertDB(item);
                                        }
                                    }
                                }
                                catch (Exception )
                                {
                                }

                                // Deletions are keyed by IncidenciaAlumnoId rather than the detail
                                // id, so every local row of that incident for this student is
                                // removed.
                                if (estadoIncidenciasAlumno.IncidenciasAlumnoEliminadas != null && estadoIncidenciasAlumno.IncidenciasAlumnoEliminadas.Count > 0)
                                {
                                    foreach (String item in estadoIncidenciasAlumno.IncidenciasAlumnoEliminadas)
                                    {
                                        this.DataBase.CreateCommand("DELETE FROM IncidenciasAlumno where IncidenciaAlumnoId = ? AND AlumnoId = ?", item, alumnoId).ExecuteNonQuery();
                                    }
                                }

                                //actualizamos la fecha con la que se ha sincronizado cada alumno
                                incidenciasUltimaFecha.FechaSincroIncidenciasHijo = hoy;
                                // The stamp moves forward only when the server answered; after a
                                // null answer the next call asks again from the same date.
                                this.UpdateDB(incidenciasUltimaFecha);

                            }
                            // This block runs whether or not the server answered, so the
                            // incremental path always returns the local table and never reaches
                            // the full download.
                            try
                            {
                                //Cogemos las que tiene de la base de datos
                                lista = new ObservableCollection<IncidenciasAlumno>(this.DataBase.Table<IncidenciasAlumno>().Where(s => s.AlumnoId == alumnoId));

                                foreach (IncidenciasAlumno item in lista)
                                {
                                    item.IsChecked = false;
                                }

                                //miramos si tenemos que poner la vista de cómo se ha justifcado
                                if (HijoSelected != null)
                                {
                                    HijoSelected.Incidencias = lista;
                                    HijoSelected.JustificarIncidenciaVista(this.DataBase);
                                }
                                this.DataBase.Commit();
                                return (lista);
                            }
                            catch (Exception)
                            {
                                // On failure the transaction is committed rather than rolled back,
                                // so the sync writes above persist, and an empty collection is
                                // returned.
                                this.DataBase.Commit();
                                return (new ObservableCollection<IncidenciasAlumno>());
                            }
                        }
                    }

                    // Reached when there is no stamp, the stamp is MinValue, or the last sync is
                    // 15 or more days old.
                    string url2 = string.Format(Resources.UrlObtenerIncidenciasAlumno + "?alumnoId={0}", alumnoId);
                    lista = await CallURL<ObservableCollection<IncidenciasAlumno>>(url2, "GET", usuarioHeredado, null, true, true);

                    if (lista != null)
                    {
                        // Local rows for this student are wiped only after a non-null download; a
                        // null answer keeps the previous rows.
                        this.DataBase.CreateCommand("DELETE FROM IncidenciasAlumno where AlumnoId = ?", alumnoId).ExecuteNonQuery();
                        // An existing sync record is updated in place; otherwise a new one is
                        // created for this student.
                        if (incidenciasUltimaFecha != null)
                        {
                            incidenciasUltimaFecha.FechaSincroIncidenciasHijo = hoy;
                            this.UpdateDB(incidenciasUltimaFecha);
                        }
                        else
                        {
                            incidenciasUltimaFecha = new FechasSincro();
                            incidenciasUltimaFecha.PersonaId = alumnoId;
                            incidenciasUltimaFecha.FechaSincroIncidenciasHijo = hoy;
                            this.InsertDB(incidenciasUltimaFecha);
                        }
                    }

                }
                catch (Exception )
                {
                }

                // The downloaded incidents are inserted after the delete above, so the table ends
                // up holding exactly the server's list.
                if (lista != null && lista.Count > 0)
                {

                    try
                    {
                        foreach (IncidenciasAlumno item in lista)
                        {
                            item.IsChecked = false;
                            item.AlumnoId = alumnoId;
                            this.InsertDB(item);
                        }
                    }
                    catch (Exception )
                    { 
                    }
                }

                // A single commit persists the delete, the stamp update and the inserts together.
                this.DataBase.Commit();

                // If the download returned null, HijoSelected.Incidencias is set to null and null
                // is returned to the caller.
                if (HijoSelected != null)
                {
                    HijoSelected.Incidencias = lista;
                    HijoSelected.JustificarIncidenciaVista(this.DataBase);
                }

                return (lista);
            }
        }

        /// <summary>
        /// Justifica una incidencias de alumno
        /// es necesaria la comprobación previa de la conexión de telefono
        /// </summary>
        /// <param name="incidenciaParaJustificarId">Id incidencia</param>
        /// <param name="personaQueJustificaId">padre que justifica</param>
        /// <param name="comentariosJustificacion">comentarios</param>
        /// <returns>true si ha ido todo bien, false si ha habido problemas</returns>
		public async Task<bool> JustificarIncidencia(string incidenciaParaJustificarId, string personaQueJustificaId, string comentariosJustificacion)
		{
			try
			{
                // The incident id, the justifying person and the comments travel together as the
                // POST body.
                JustificarIncidencia justificar = new JustificarIncidencia(incidenciaParaJustificarId, personaQueJustificaId, comentariosJustificacion);
                List<bool> lresponse = await CallURL<List<bool>>(Resources.UrlJustificarIncidencia, "POST", Usuario, justificar, true, true);
                if (lresponse != null && lresponse.Count > 0)
                {
                    // Success requires a non-empty response whose first element is true.
                    if (lresponse[0] == true)
                        return (true);
                }
                return false;
            }
            catch (Exception)
            {
                // Any exception, including a network failure inside CallURL, is reported as false.
                return false;
            }
        }

        /// <summary>
        /// Justifica las incidencias del alumno entre un rango de fechas
        /// solo lo puede hacer el padre
        /// </summary>
        /// <param name="alumnoId">alumno focalizado</param>
        /// <param name="fechaHoraDesde">desde que fecha</param>
        /// <param name="fechaHoraHasta">hasta que fecha</param>
        /// <returns>true si las incidencias se han justificado correctamente</returns>
		public async Task<bool> JustificarIncidenciasEntreFechas(string alumnoId, DateTime fechaHoraDesde, DateTime fechaHoraHasta, string comentarios)
        {
            // The student and the date range are bundled into one POST body.
            JustificarEntreFechas justificarEntreFechas = new JustificarEntreFechas(alumnoId, fechaHoraDesde, fechaHoraHasta, comentarios);
            // There is no try/catch here, so exceptions thrown by CallURL reach the caller, unlike
            // in JustificarIncidencia.
            List<bool> lresponse = await CallURL<List<bool>>(Resources.UrlJustificarEntreFechas, "POST", Usuario, justificarEntreFechas, true, true);
            if (lresponse != null && lresponse.Count > 0)
            {
                if (lresponse[0] == true)
                    return (true);
            }
            return false;
        }

        /// <summary>
        /// Marca como justificada una incidencia ya justificada en el servidor (también en la BBDD)
        /// y recuenta las incidencias pendientes del hijo
        /// </summary>
        /// <param name="incidencia">incidencia justificada</param>
        /// <param name="hijo">alumno de la incidencia</param>
        public void LeerIncidenciaJustificada(IncidenciasAlumno incidencia, Personas hijo)
        {
            // The in-memory flag is set before the database write, so it stays true even if the
            // update below fails.
            incidencia.Justificada = true;
            lock (locker)
            {
                try
                {
                    // A single UPDATE runs without an explicit transaction, serialized with the
                    // other writers by locker.
                    using (DataBase = new SQLiteConnection(Platform, Path))
                    {
                        // The row is matched by detail id and the child's PersonaId, so the same
                        // detail id stored for another child is left untouched.
                        DataBase.CreateCommand("UPDATE IncidenciasAlumno SET Justificada = 1 WHERE IncidenciaAlumnoDetalleId = ? AND AlumnoId = ?",
                            incidencia.IncidenciaAlumnoDetalleId, hijo.PersonaId).ExecuteNonQuery();
                        // The child's justification view is recomputed from the updated table, on
                        // the same connection.
                        hijo.JustificarIncidenciaVista(DataBase);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion
     }
}
