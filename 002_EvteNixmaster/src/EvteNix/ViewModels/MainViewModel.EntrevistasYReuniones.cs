/*
 * Keeps a local SQLite store of interviews, meetings and messages in step with a web service. The
 * public Fetch methods either read the local store directly or first run a Load method. A Load
 * method opens a connection into the shared DataBase field and uses a stored per-person sync date
 * to choose a full download or a change-only download. It applies the server's rows inside one
 * transaction, saves a new sync date and then reads the local store. Sincronizartemp tries three
 * time sources in turn, and the message code marks items read locally and, when connected, on the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvteNix.Entities;
using EvteNix.Properties;
using SQLite.Net;
using SQLite.Net.Interop;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel :INotifyPropertyChanged
	{
        /// <summary>
        /// Each time source gets up to 200 one-millisecond delays for GetTime to turn false. The
        /// next source is tried only while the flag is still set, and if none clears it the local
        /// clock becomes the sync time.
        /// </summary>
        private async Task Sincronizartemp()
        {
            GetAzureTime();
            int i = 0;
            while (GetTime && i < 200)
            {
                await Task.Delay(1);
                ++i;
            }

            if (GetTime)
            {
                GetAppleTime();
                i = 0;
                while (GetTime && i < 200)
                {
                    await Task.Delay(1);
                    ++i;
                }
            }

            if (GetTime)
            {
                GetGoogleTime();
                i = 0;
                while (GetTime && i < 200)
                {
                    await Task.Delay(1);
                    ++i;
                }
            }

            if (GetTime)
            {
                FechaSincronizacionTemp = DateTime.Now;
                GetTime = false;
            }

        }

        #region Fetch
        /// <summary>
        /// Local skips the network entirely; any other provider goes through LoadInterviews, which
        /// also ends by reading the local store.
        /// </summary>
        public async Task<ObservableCollection<Entrevistas>> FetchInterviews(
               string alumnoId, Usuario usuarioHeredado, DataProvider dataProvider)
        {
            if (dataProvider == DataProvider.Local)
                return FetchInterviews(alumnoId, usuarioHeredado);
            return await LoadInterviews(alumnoId, usuarioHeredado);
        }

        private async Task<ObservableCollection<Entrevistas>> LoadInterviews(
                 string alumnoId, Usuario usuarioHeredado)
        {
            using (DataBase = new SQLiteConnection(
                       Platform, Path,
                       SQLiteOpenFlags.ReadWrite |
                       SQLiteOpenFlags.Create))
            {
                DataBase.BeginTransaction();
                var fecha = DataBase.Table<FechasSincro>().Where(
                    fe => fe.PersonaId == alumnoId).FirstOrDefault();
                string baseurl;
                // With no stored sync record for this student, the whole list is requested; the
                // date set here only fills the query string.
                if (fecha == null)
                {
                    fecha = new FechasSincro();
                    fecha.PersonaId = alumnoId;
                    fecha.FechaSincroEntrevistasHijo = DateTime.Now;
                    baseurl = Resources.UrlObtenerEntrevistas;
                }
                else
                    baseurl = Resources.UrlObtenerEstadoEntrevistas;

                // For example, alumnoId 42 gives baseurl?alumnoId=42&fecha= followed by
                // FormatDate's text for the stored date.
                string url = string.Format(baseurl + @"?alumnoId={0}&fecha={1}",
                    alumnoId,
                    FormatDate(fecha.FechaSincroEntrevistasHijo));

                if (baseurl == Resources.UrlObtenerEntrevistas)
                {
                    var result = await CallURL<List<Entrevistas>>(
                            url, "GET", Usuario, null, true, true
                        );
                    // A null reply returns the local copy at once, before Commit and without
                    // touching the sync date, so the next call asks for the same range again.
                    if (result == null) return FetchInterviews(alumnoId, usuarioHeredado);
                    LoadBulkData(result, alumnoId);
                }
                else
                {
                    var result = await CallURL<EstadoEntrevistas>(
                        url, "GET", Usuario, null, true, true
                    );
                    if (result == null) return FetchInterviews(alumnoId, usuarioHeredado);
                    // New and edited interviews both go through LoadBulkData, while deleted ones
                    // are removed for this student.
                    LoadBulkData(result?.EntrevistasNuevas, alumnoId);
                    LoadBulkData(result?.EntrevistasEditadas, alumnoId);
                    DeleteInterviews(result.EntrevistasEliminadas, alumnoId);
                }
                // The next change-only request starts from the time ObtenerFechaNTP returns rather
                // than from the device clock.
                fecha.FechaSincroEntrevistasHijo = await ObtenerFechaNTP();
                // Update returns the number of rows changed; zero means the record is new, so it
                // is inserted instead.
                if (DataBase.Update(fecha) == 0) DataBase.Insert(fecha);
                DataBase.Commit();

                return FetchInterviews(alumnoId, usuarioHeredado);
            }
        }

        public async Task<ObservableCollection<Reuniones>> FetchMeetings(
                       Usuario usuario, DataProvider dataProvider)
        {
            if (dataProvider == DataProvider.Local)
                return FetchMeetings(usuario);
            return await LoadMeetings(usuario);
        }

        private async Task<ObservableCollection<Reuniones>> LoadMeetings(
                       Usuario usuario)
        {
            using (DataBase = new SQLiteConnection(
                       Platform, Path,
                       SQLiteOpenFlags.ReadWrite |
                       SQLiteOpenFlags.Create))
            {
                DataBase.BeginTransaction();
                // Meetings share the FechasSincro table and the FechaSincroEntrevistasHijo field,
                // keyed on the user's PersonaId rather than a student id.
                var fecha = DataBase.Table<FechasSincro>().Where(
                    fe => fe.PersonaId == usuario.PersonaId).FirstOrDefault();

                string baseurl;
                if (fecha == null)
                {
                    fecha = new FechasSincro();
                    fecha.PersonaId = usuario.PersonaId;
                    fecha.FechaSincroEntrevistasHijo = DateTime.Now;
                    baseurl = Resources.UrlObtenerReuniones;
                }
                else
                    baseurl = Resources.UrlObtenerEstadoReuniones;

                // Unlike the interview request, only the date goes into the query string.
                string url = string.Format(baseurl + @"?fecha={0}",
                    FormatDate(fecha.FechaSincroEntrevistasHijo));

                if (baseurl == Resources.UrlObtenerReuniones)
                {
                    var result = await CallURL<List<Reuniones>>(
                            url, "GET", Usuario, null, true, true
                        );
                    if (result == null) return FetchMeetings(usuario);
                    LoadMeetingsBulkData(result, usuario);
                }
                else
                {
                    var result = await CallURL<EstadoReuniones>(
                        url, "GET", Usuario, null, true, true
                    );
                    if (result == null) return FetchMeetings(usuario);
                    LoadMeetingsBulkData(result.ReunionesNuevas, usuario);
                    LoadMeetingsBulkData(result?.ReunionesEditadas, usuario);
                    DeleteMeetings(result.ReunionesEliminadas,
                                   usuario.PersonaId);
                }
                // Meetings stamp the device clock here, not ObtenerFechaNTP.
                fecha.FechaSincroEntrevistasHijo = DateTime.Now;
                if (DataBase.Update(fecha) == 0) DataBase.Insert(fecha);
                DataBase.Commit();
            }

            return FetchMeetings(usuario);
        }
        #endregion

        #region Mensajes
        private async Task MarcarMensajesLeidos(List<Mensajes> mensajes, bool conexion)
		{
            using (DataBase = new SQLiteConnection(
                       Platform, Path,
                       SQLiteOpenFlags.ReadWrite |
                       SQLiteOpenFlags.Create))
            {
                await ComprobarEstadoTransaccion();
				DataBase.BeginTransaction();
                if (mensajes != null && mensajes.Count > 0)

                {
                    List<EmailId> idMensajes = new List<EmailId>();
                    foreach (Mensajes item in mensajes)
                    {
                        idMensajes.Add(new EmailId(item.UniqueId, item.ChangeKey));
                        // Only messages that are still unread lower MensajesSinLeer, so an
                        // already-read message is not counted twice. For example, three messages
                        // with one unread lower the counter by one.
                        if (!item.Leido)
                            MensajesSinLeer = MensajesSinLeer - 1;
                        item.Leido = true;
                        UpdateDB(item);
                    }
                    // The server is told only when conexion is true, and its List<bool> reply is
                    // not inspected; local rows are marked read either way.
                    if (conexion)
						await CallURL<List<bool>>(
							Resources.UrlMarcarMensajesLeidos, "POST", Usuario, idMensajes, true, true
						);
				}
				// A null or empty list still opens and commits an empty transaction and still
				// refreshes the notification totals.
				DataBase.Commit();
                LeerNotificacionesTotalesPadre();
            }
        }

        #endregion
    }
}
