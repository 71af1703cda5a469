/*
 * Fetches home-screen counters for an inherited user and adds them to the view model's totals or
 * to one child's counters. It also syncs inherited user records stored in the local database.
 * listarMisContadores fetches the counters and adds five state values to the totals. It then calls
 * LeerNotificacionesTotalesPadre, and after that calls AsignarContadoresHijo for each matching
 * child. AsignarContadoresHijoHome makes the same fetch but adds the values to a given child.
 * SincronizarUsuarioHeredadoLogin posts a login, then posts the first linked student to the login
 * URL with its school id appended, then requests the child list; its errors are swallowed, and the
 * bool methods return false on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using EvteNix.Entities;
using System.Windows.Input;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.ComponentModel;
using PCLStorage;
using Newtonsoft.Json.Linq;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns true once the counters are merged and false if anything throws, for example a
        /// null PK_Colegio. Values are added with += to the existing totals rather than replacing
        /// them, so a second call adds the same counts again.
        /// </summary>
        public async Task<bool> listarMisContadores(Usuario usuarioHeredado)
        {
            try
            {
                Contador contadoresUsuario = null;
                ObservableCollection<EstadosInt> estadosContadores = null;
                EstadosInt contMensajesSinLeer = null;
                EstadosInt contReunionesNuevas = null;
                EstadosInt contNacimiento = null;
                EstadosInt contActividades = null;
                EstadosInt contRecibos = null;

                // The fetched list is stored on the inherited user and replaces its previous
                // Contadores.
                usuarioHeredado.Contadores = await CallURL<ObservableCollection<Contador>>(Properties.Resources.UrlObtenerContadoresHome, "GET", usuarioHeredado);

                if (usuarioHeredado.Contadores != null && usuarioHeredado.Contadores.Count > 0)
                {
                    // Only the first Contador whose Key equals ContMensajesSinLeer is used, and
                    // its nested EstadosInt list carries all five state counts. If that entry is
                    // absent, estadosContadores stays null and every increment below is skipped.
                    contadoresUsuario = usuarioHeredado.Contadores.Where(cont => cont.Key == (int)UsuariosPropiedades.ContMensajesSinLeer).FirstOrDefault();
                    if (contadoresUsuario != null)
                    {
                        estadosContadores = new ObservableCollection<EstadosInt>(contadoresUsuario.Contadores);
                    }
                }

                if (estadosContadores != null)
                {
                    contMensajesSinLeer = estadosContadores.Where(con => con.Key == (int)EstadosContadores.MensajeNuevo).FirstOrDefault();
                }

                if (contMensajesSinLeer != null)
                {
                    // Example: if MensajesSinLeer is 3 and the entry's Value is 2, it becomes 5.
                    MensajesSinLeer += contMensajesSinLeer.Value;
                }

                if (estadosContadores != null)
                {
                    contReunionesNuevas = estadosContadores.Where(con => con.Key == (int)EstadosContadores.ReunionNueva).FirstOrDefault();
                }

                if (contReunionesNuevas != null)
                {
                    ReunionesNuevas += contReunionesNuevas.Value;
                }

                if (estadosContadores != null)
                {
                    contNacimiento = estadosContadores.Where(con => con.Key == (int)EstadosContadores.CumpleannosSinRevisar).FirstOrDefault();
                }

                if (contNacimiento != null)
                {
                    // Birthday and activity counts are added to fields of the Usuario property,
                    // not to view model properties like the other three.
                    Usuario.CumpleannosCount += contNacimiento.Value;
                }

                if (estadosContadores != null)
                {
                    contRecibos = estadosContadores.Where(con => con.Key == (int)EstadosContadores.ReciboSinLeer).FirstOrDefault();
                }

                if (contRecibos != null)
                {
                    RecibosNuevos += contRecibos.Value;
                }

                if (estadosContadores != null)
                {
                    contActividades = estadosContadores.Where(con => con.Key == (int)EstadosContadores.ActividadSinFirmar).FirstOrDefault();
                }

                if (contActividades != null)
                {
                    Usuario.ActividadesCount += contActividades.Value;
                }
                
                // Called only after all five increments, so it runs with the merged totals in
                // place.
                LeerNotificacionesTotalesPadre();

                // Loops over the inherited user's children but looks each one up in the current
                // Usuario's school list by PersonaId. A child with no match passes null to
                // AsignarContadoresHijo.
                foreach (Personas hijoHeredado in usuarioHeredado.PK_Colegio.HijosColegio)
                {
                    Personas hijo = Usuario.PK_Colegio.HijosColegio.Where(hij => hij.PersonaId == hijoHeredado.PersonaId).FirstOrDefault();
                    AsignarContadoresHijo(hijo, usuarioHeredado);
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Same lookup as listarMisContadores, but the five values are added to the given child. A
        /// null hijo skips every increment, yet the fetch still happens and the method returns
        /// true.
        /// </summary>
        public async Task<bool> AsignarContadoresHijoHome(Personas hijo, Usuario usuarioHeredado)
        {
            try
            {
                usuarioHeredado.Contadores = await CallURL<ObservableCollection<Contador>>(Properties.Resources.UrlObtenerContadoresHome, "GET", usuarioHeredado);

                ObservableCollection<EstadosInt> estadosContadores = null;
                EstadosInt contMensajesSinLeer = null;
                EstadosInt contReunionesNuevas = null;
                EstadosInt contNacimiento = null;
                EstadosInt contActividades = null;
                EstadosInt contRecibos = null;

                // Contadores is used here without a null check, so a null result throws into the
                // catch and the method returns false.
                Contador contadoresUsuario = usuarioHeredado.Contadores.Where(cont => cont.Key == (int)UsuariosPropiedades.ContMensajesSinLeer).FirstOrDefault();

                if (contadoresUsuario != null)
                {
                    estadosContadores = new ObservableCollection<EstadosInt>(contadoresUsuario.Contadores);
                }

                if (estadosContadores != null)
                {
                    contMensajesSinLeer = estadosContadores.Where(con => con.Key == (int)EstadosContadores.MensajeNuevo).FirstOrDefault();
                }

                if (contMensajesSinLeer != null && hijo != null)
                {
                    // Example: a child with 1 unread message and a Value of 4 ends with 5.
                    hijo.MensajesSinLeer += contMensajesSinLeer.Value;
                }

                if (estadosContadores != null)
                {
                    contReunionesNuevas = estadosContadores.Where(con => con.Key == (int)EstadosContadores.ReunionNueva).FirstOrDefault();
                }

                if (contReunionesNuevas != null && hijo != null)
                {
                    hijo.ReunionesNuevas += contReunionesNuevas.Value;
                }

                if (estadosContadores != null)
                {
                    contNacimiento = estadosContadores.Where(con => con.Key == (int)EstadosContadores.CumpleannosSinRevisar).FirstOrDefault();
                }

                if (contNacimiento != null && hijo != null)
                {
                    hijo.CumpleannosCount += contNacimiento.Value;
                }

                if (estadosContadores != null)
                {
                    contRecibos = estadosContadores.Where(con => con.Key == (int)EstadosContadores.ReciboSinLeer).FirstOrDefault();
                }

                if (contRecibos != null && hijo != null)
                {
                    hijo.RecibosNuevos += contRecibos.Value;
                }

                if (estadosContadores != null)
                {
                    contActividades = estadosContadores.Where(con => con.Key == (int)EstadosContadores.ActividadSinFirmar).FirstOrDefault();
                }

                if (contActividades != null && hijo != null)
                {
                    hijo.ActividadesCount += contActividades.Value;
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public async Task SincronizarUsuariosHeredados()
        {
            // Selects local rows that share the current user's IdUsuario and are flagged
            // UsuarioHeredado, excluding the current row by IdLocal.
            List<Usuario> usuariosHeredados = DataBase.Table<Usuario>().Where(p => p.IdUsuario == Usuario.IdUsuario && p.UsuarioHeredado == true && p.IdLocal != Usuario.IdLocal).ToList();

            if (usuariosHeredados != null && usuariosHeredados.Count > 0)
            {
                foreach (var usuarioHeredado in usuariosHeredados)
                {
                    // Rows with the same PersonaId as the current user are skipped. The rest are
                    // synced one at a time in list order, because each call is awaited before the
                    // next starts.
                    if (usuarioHeredado.PersonaId != Usuario.PersonaId)
                    {
                        await SincronizarUsuarioHeredado(usuarioHeredado);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is returned and every exception is swallowed, so the caller cannot tell whether
        /// the sync succeeded.
        /// </summary>
        public async Task SincronizarUsuarioHeredadoLogin(Usuario usuarioHeredado)
        {
            try
            {
                // The login body uses the inherited user's UserName as Email, the GUID from the
                // Configuracion row with key 1, and the app's push token.
                Login user = new Login()
                {
                    Email = usuarioHeredado.UserName,
                    GUID = DataBase.Get<Configuracion>(1).GUID,
                    TokenPush = App.TokenPush
                };

                // Posted with no user context. A null result ends the method without any further
                // calls.
                Login login = await CallURL<Login>(Properties.Resources.UrlLogin, "POST", null, JsonConvert.SerializeObject(user));
                if (login != null)
                {
                    var colegio = DataBase.Table<Colegios>().Where(col => col.ColegioId == usuarioHeredado.PK_Colegio.ColegioId).FirstOrDefault();
                    var persona = DataBase.Table<Personas>().Where(col => col.PersonaId == usuarioHeredado.PersonaId).FirstOrDefault();

                    // Only the first entry of AlumnosVinculados is used, and its school id is
                    // appended to the login URL. An empty list throws and ends in the catch.
                    Contexto contexto = await CallURL<Contexto>(Properties.Resources.UrlLogin + "/" + login.AlumnosVinculados[0].PK_Colegio.ColegioId, "POST", login.AlumnosVinculados[0]);
                    if (contexto != null)
                    {
                        // The children request is made with the context's Usuario and only when
                        // the second post returned a context.
                        await CallURL<HijosColegio>(Properties.Resources.UrlObtenerHijosColegio, "GET", contexto.Usuario);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
