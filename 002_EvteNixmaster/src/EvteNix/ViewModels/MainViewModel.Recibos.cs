/*
 * Returns one page of receipts for the logged-in person or a selected child, and keeps the shared
 * collections on the view model in step with each request. Offline, or when local is requested, it
 * reads the SQLite tables using the Num sequence numbers stored earlier. Online, it calls the
 * paginated web service once per login, filters the result by the NTP date, renumbers it, writes
 * it back to SQLite and merges it into the collections. Everything runs inside one transaction on
 * the connection held in DataBase, committed before each normal return. AnteriorPagina and
 * AnterioresRecibos carry page state between calls, so pages are expected in ascending order
 * starting at 1.
 */
using DDay.iCal;
using EvteNix.Entities;
using Newtonsoft.Json;
using SQLite.Net;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO;
using System;
using System.Threading.Tasks;
using System.Xml.Serialization;
using PCLStorage;
using EvteNix.Utils;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        public async Task<ObservableCollection<Recibos>> ObtenerRecibosPorPaginacion(int paginaActual, int registrosPorPagina, string PersonaId, Usuario usuario, bool local)
        {
            // The connection is stored in the shared DataBase field, which the rest of the method
            // uses. The using block disposes it when the method returns.
            using (DataBase = new SQLiteConnection(this.Platform, this.Path, SQLite.Net.Interop.SQLiteOpenFlags.ReadWrite | SQLite.Net.Interop.SQLiteOpenFlags.Create))
            {
                // This is awaited before the transaction is opened.
                await ComprobarEstadoTransaccion();
                DataBase.BeginTransaction();
                // When a child is selected, the usuario argument is replaced by this.Usuario,
                // after assigning the parent user if the child has a PadreId.
                if (HijoSelected != null)
                {
                    if (HijoSelected.PadreId != null && HijoSelected.PadreId != "")
                    {
                        this.AsignarUsuarioPadre(HijoSelected.PadreId);
                    }
                    usuario = this.Usuario;
                }

                ObservableCollection<Recibos> recibos = null;
                // The local path reads only from the database.
                if (!Conexion || local)
                {
                    try
                    {
                        // This branch handles the logged-in person's own receipts. It merges the
                        // receipts of every logged user whose receipts are visible.
                        if (PersonaId == usuario.PersonaId)
                        {
                            var usuarios = ObtenerUsuariosPersonaLoggeadaWithoutDb();
                            // Page 1 starts a fresh list: the collections are cleared and
                            // AnteriorPagina is reset so that the page counts as new.
                            if (paginaActual == 1)
                            {
                                this.Usuario.Recibos.Clear();
                                if (HijoSelected != null)
                                {
                                    HijoSelected.Recibos.Clear();
                                }
                                this.AnteriorPagina = 0;
                            }
                            // This flag is computed once before the loop. Every visible user
                            // therefore appends on a new page, even after the first one has set
                            // AnteriorPagina.
                            bool paginaNueva = AnteriorPagina != paginaActual;

                            foreach (var usuarioEx in usuarios)
                            {
                                if (usuarioEx.RecibosVisibility.Value)
                                {
                                    if (paginaActual == 1)
                                    {
                                        usuarioEx.Recibos.Clear();
                                        if (HijoSelected != null)
                                        {
                                            HijoSelected.Recibos.Clear();
                                        }
                                        this.AnteriorPagina = 0;
                                    }

                                    // The Num window is ten rows wide. Page 1 gives 1..10, and
                                    // page 3 gives (3-1)*10+1 = 21 up to 30.
                                    int numPaginacion = paginaActual;
                                    if (numPaginacion > 1)
                                    {
                                        numPaginacion = (numPaginacion - 1) * 10 + 1;
                                    }
                                    int numPaginacionMas = numPaginacion + 9;

                                    TableQuery<Recibos> tabla = DataBase.Table<Recibos>().Where(s => s.PersonaId == usuarioEx.PersonaId &&
                                        s.Num >= numPaginacion && s.Num <= numPaginacionMas);

                                    recibos = new ObservableCollection<Recibos>(tabla);
                                    // Receipts dated in the future by the device clock are
                                    // dropped, and the rest are shown newest first.
                                    recibos = new ObservableCollection<Recibos>(recibos.Where(c => c.FechaCargo <= DateTime.Now).OrderByDescending(rec => rec.FechaCargo));
                                    foreach (var recibo in recibos)
                                    {
                                        // Concepts are loaded with a separate query for each
                                        // receipt.
                                        recibo.ReciboConcepto = DataBase.Table<ReciboConcepto>().Where(
                                            s => s.ReciboId == recibo.ReciboId).ToList();
                                    }

                                    if (recibos != null && recibos.Count > 0)
                                    {
                                        if (paginaNueva)
                                        {
                                            AnteriorPagina = paginaActual;
                                            this.Usuario.Recibos.AddRange(recibos);
                                        }
                                    }
                                }
                            }

                            DataBase.Commit();
                            // The shared Usuario.Recibos is returned rather than a copy.
                            return this.Usuario.Recibos;
                        }

                        if (paginaActual == 1)
                        {
                            if (HijoSelected != null)
                            {
                                HijoSelected.Recibos.Clear();
                            }
                            this.AnteriorPagina = 0;
                        }

                        // For a child, the window start uses registrosPorPagina, but its end is
                        // always start + 9. With 10 per page, page 2 gives 11..20.
                        int numPagina = paginaActual;
                        if (numPagina > 1)
                        {
                            numPagina = (numPagina - 1) * registrosPorPagina + 1;
                        }
                        int numPaginacionMasHijo = numPagina + 9;
                        TableQuery<Recibos> rec = DataBase.Table<Recibos>().Where(t => t.PersonaId == PersonaId &&
                            t.Num >= numPagina && t.Num <= numPaginacionMasHijo);
                        #region GUARDAR recibos y concepto
                        recibos = new ObservableCollection<Recibos>(rec);
                        recibos = new ObservableCollection<Recibos>(recibos.Where(c => c.FechaCargo <= DateTime.Now).OrderByDescending(r => r.FechaCargo));
                        foreach (var recibo in recibos)
                        {
                            recibo.ReciboConcepto = DataBase.Table<ReciboConcepto>().Where(
                                s => s.ReciboId == recibo.ReciboId).ToList();
                        }



                        if (recibos != null && recibos.Count > 0)
                        {
                            // The rows are appended only when the page differs from the last one
                            // appended. This avoids adding the same page twice.
                            if (AnteriorPagina != paginaActual)
                            {
                                AnteriorPagina = paginaActual;
                                if (PersonaId == usuario.PersonaId)
                                {
                                    if (Usuario.Recibos == null)
                                        Usuario.Recibos = new ObservableCollection<Recibos>();
                                    Usuario.Recibos.AddRange(recibos);
                                }
                                else
                                {
                                    if (HijoSelected != null)
                                    {
                                        if (HijoSelected.Recibos == null)
                                            HijoSelected.Recibos = new ObservableCollection<Recibos>();
                                        HijoSelected.Recibos.AddRange(recibos);
                                        // The selected child's seen state is refreshed after new
                                        // receipts are added.
                                        HijoSelected.LeerReciboVisto();
                                    }
                                }

                            }
                        }


                        #endregion
                        DataBase.Commit();
                        // This returns a copy of the child's list, or the freshly read page if no
                        // child is selected.
                        return new ObservableCollection<Recibos>(HijoSelected?.Recibos ?? recibos);
                    }
                    catch (Exception ex)
                    {
                        // Any failure on the local path rolls back and yields an empty collection.
                        DataBase.Rollback();
                        return new ObservableCollection<Recibos>();
                    }
                }

                // The online path filters by the NTP date instead of the device clock.
                var fechaActual = await ObtenerFechaNTP();
                if (Usuario.Recibos == null)
                {
                    Usuario.Recibos = new ObservableCollection<Recibos>();
                }


                // Page 1 resets the list and the page-tracking state, including AnterioresRecibos,
                // which the merge below compares against.
                if (paginaActual == 1)
                {
                    this.Usuario.Recibos.Clear();
                    this.AnterioresRecibos = new ObservableCollection<Recibos>();
                    if (HijoSelected != null)
                    {
                        HijoSelected.Recibos.Clear();
                    }
                    this.AnteriorPagina = 0;
                }

                var logins = ObtenerUsuariosPersonaLoggeadaWithoutDb();
                // For a child, only the passed usuario is queried, with HijoTemporalId set to the
                // child's id. This id is sent as hijoId and stored on the saved rows.
                if (usuario.PersonaId != PersonaId)
                {
                    logins = new ObservableCollection<Usuario>();
                    usuario.HijoTemporalId = PersonaId;
                    logins.Add(usuario);
                }
                foreach (var login in logins)
                {

                    // For the own path, HijoTemporalId is cleared so that the query asks for the
                    // login's own receipts. Logins with hidden receipts are skipped.
                    if (usuario.PersonaId == PersonaId)
                    {
                        usuario.HijoTemporalId = null;
                        if (!login.RecibosVisibility.Value)
                        {
                            continue;
                        }
                    }



                    try
                    {
                        if (usuario.PersonaId != PersonaId ||
                            (usuario.PersonaId == PersonaId && login.RecibosVisibility.Value == true))
                        {
                            //Recibo

                            var url = string.Format(Properties.Resources.UrlObtenerRecibosPorPaginas + "?paginaActual={0}&registrosPorPagina={1}&hijoId={2}", paginaActual, registrosPorPagina, usuario.HijoTemporalId);
                            // Each login makes its own authenticated call.
                            recibos = await CallURL<ObservableCollection<Recibos>>(url, "GET", login, null, true, true);

                        }


                        if (recibos != null && recibos.Count > 0)
                        {
                            recibos = new ObservableCollection<Recibos>(recibos.Where(c => c.FechaCargo <= fechaActual));
                            recibos = new ObservableCollection<Recibos>(recibos.OrderByDescending(rec => rec.FechaCargo));

                            // Num continues from the size of the list being built. If
                            // Usuario.Recibos already holds 10, the new rows are numbered 11, 12
                            // and so on, matching the window the local path reads for page 2.
                            var num = 1;
                            if (usuario.PersonaId != PersonaId)
                            {
                                if (HijoSelected != null)
                                {
                                    if (HijoSelected.Recibos == null)
                                        HijoSelected.Recibos = new ObservableCollection<Recibos>();
                                    num = HijoSelected.Recibos.Count() + 1;
                                }
                            }
                            else
                            {
                                num = Usuario.Recibos.Count() + 1;
                            }

                            foreach (var recibo in recibos)
                            {

                                // PersonaId is set to the child id when one is present, and
                                // otherwise to the login's person.
                                if (usuario.HijoTemporalId != null)
                                {
                                    recibo.PersonaId = usuario.HijoTemporalId;
                                }
                                else
                                {
                                    recibo.PersonaId = login.PersonaId;
                                }



                                //Para la relación madre-hijo,
                                DataBase.CreateCommand("DELETE FROM Recibos where ReciboId = ? AND PersonaId = ?",
                                    recibo.ReciboId, login.HijoTemporalId).ExecuteNonQuery();

                                // Each receipt is stored after the delete, so a receipt seen again
                                // is replaced rather than duplicated under the same key pair.
                                recibo.Num = num;
                                num++;
                                InsertDB(recibo);
                                if (recibo.ReciboConcepto != null && recibo.ReciboConcepto.Count > 0)
                                {
                                    foreach (var recConcepto in recibo.ReciboConcepto)
                                    {
                                        // Concepts are replaced the same way, keyed by their id
                                        // and PadreId. Each one is linked to its receipt and to
                                        // the login's HijoTemporalId.
                                        DataBase.CreateCommand("DELETE FROM ReciboConcepto where ReciboConceptoId = ? AND PadreId = ?",
                                         recConcepto.ReciboConceptoId, login.HijoTemporalId).ExecuteNonQuery();

                                        recConcepto.ReciboId = recibo.ReciboId;
                                        recConcepto.PadreId = login.HijoTemporalId;
                                        InsertDB(recConcepto);
                                    }
                                }

                            }
                        }

                        if (recibos != null && recibos.Count > 0)
                        {
                            if (PersonaId == usuario.PersonaId)
                            {
                                // A new page is appended whole. A page with fewer than 10 rows is
                                // the last one, so it is kept in AnterioresRecibos. Once
                                // AnteriorPagina is set, any later login processed for the same
                                // page takes the else branch.
                                if (AnteriorPagina != paginaActual)
                                {
                                    AnteriorPagina = paginaActual;
                                    this.Usuario.Recibos.AddRange(recibos);
                                    if (recibos.Count < 10)
                                    {
                                        AnterioresRecibos = recibos;
                                    }
                                }
                                else
                                {

                                    // When the same page is requested again and it has grown, only
                                    // receipts whose ReciboId is not in AnterioresRecibos are
                                    // added. For example, 7 earlier and 9 now adds the 2 new ones.
                                    if (recibos.Count > AnterioresRecibos.Count)
                                    {

                                        foreach (var recibo in recibos)
                                        {
                                            var exist = AnterioresRecibos.Where(rec => rec.ReciboId == recibo.ReciboId).FirstOrDefault();

                                            if (exist == null)
                                            {
                                                this.Usuario.Recibos.Add(recibo);
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // This is the same merge for the selected child's list.
                                if (HijoSelected != null)
                                {
                                    if (AnteriorPagina != paginaActual)
                                    {
                                        AnteriorPagina = paginaActual;
                                        this.HijoSelected.Recibos.AddRange(recibos);
                                        if (recibos.Count < 10)
                                        {
                                            AnterioresRecibos = recibos;
                                        }
                                    }
                                    else
                                    {

                                        if (recibos.Count > AnterioresRecibos.Count)
                                        {

                                            foreach (var recibo in recibos)
                                            {
                                                var exist = AnterioresRecibos.Where(rec => rec.ReciboId == recibo.ReciboId).FirstOrDefault();

                                                if (exist == null)
                                                {
                                                    this.HijoSelected.Recibos.Add(recibo);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exLogin)
                    {

                    }
                }

                DataBase.Commit();
                // The shared collection for the requested person is returned. If a child was
                // requested but none is selected, only the last fetched batch is returned.
                if (PersonaId == usuario.PersonaId)
                    return this.Usuario.Recibos;
                else
                {
                    if (HijoSelected != null)
                    {
                        HijoSelected.LeerReciboVisto();
                        return this.HijoSelected.Recibos;
                    }
                    else
                    {
                        return recibos;
                    }
                }
            }
        }
    }
}
