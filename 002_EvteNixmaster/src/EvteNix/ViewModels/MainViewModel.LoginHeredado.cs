/*
 * Signs in a secondary ("heredado") account next to the main Usuario and keeps its data in the
 * local database. ObtenerLoginHeredado finds the account by name, password and app URL, or creates
 * a new record. It gets a token from the fixed login URL, saves the account, then syncs it,
 * updates counters and updates child photos inside one DataBase transaction.
 * ObtenerLoginHeredadoSincro gets a token only if none is stored, then pulls the server context
 * (school, person, permissions, children) and saves each item locally. LoginUsuarioConfigurable
 * logs in a given Usuario without a transaction and reports whether PasswordChange was raised. All
 * three share DataBase, Usuario and the class's sync flags.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using EvteNix.Entities;
using EvteNix.Properties;
using System.Runtime.CompilerServices;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        #region Entidades Compartidas

        /// <summary>
        /// Refreshes an inherited user from the server. The user is linked to the main account,
        /// logs in if needed, and the context is fetched and stored. Nothing is fetched or saved
        /// past a failed login, and nothing past the token step is saved when the context call
        /// returns null.
        /// </summary>
        private async Task ObtenerLoginHeredadoSincro(Usuario usuarioHeredado)
        {
            // An IdUsuario below 1 means the record is not yet tied to an owner, so it takes the
            // main user's IdLocal.
            if (usuarioHeredado.IdUsuario < 1)
            {
                usuarioHeredado.IdUsuario = Usuario.IdLocal;
            }
            // An empty UrlConfiguracion means no login has completed for this user, so a token and
            // configuration URL are requested first. A null response ends the method with nothing
            // else changed.
            if (string.IsNullOrEmpty(usuarioHeredado.UrlConfiguracion))
            {
                //Obtener STOKEN PARA EL USUARIO, ES  DECIR ESTE ES SU PRIMER LOGEO
                var login = new LoginUsuario(usuarioHeredado.NombreUsuario, usuarioHeredado.Password, usuarioHeredado.UrlAplicacion, "");
                var token = await CallURL<Login>(Resources.URLFijaLogin, "POST", usuarioHeredado, login, true, false, null, null);
                if (token != null)
                {
                    usuarioHeredado.Token = token.Token;
                    usuarioHeredado.UrlConfiguracion = token.UrlSc;
                    ObtenerFechaExp(usuarioHeredado);
                }
                else
                {
                    return;
                }
            }

            this.GetTimeInternet();

            //OBTENER EL CONTEXTO HIJO,CONFIGURACION Y DATOS DEL COLEGIO DEL USUARIO HEREDADO
            var urlObtenerContexto = string.Format(Resources.UrlObtenerContexto + "?aplicacionId={0}",
                Resources.AplicacionId);
            // The context call carries the user's token. If it returns null, none of the steps
            // below run and Conexion is left unchanged.
            var contexto = await CallURL<Contexto>(urlObtenerContexto, "GET", usuarioHeredado, null, true, true, usuarioHeredado.Token, null);
            if (contexto != null)
            {
                //VALIDACION DE COLEGIO CONFIGURADO O CALENDARIO CON AUTORIZACIONES DIFERENTES 
                var newCalendarioEscolarId = contexto.Colegio.CalendarioEscolarId;
                // Local data is reset when both calendar ids are set and differ, or when
                // ResetearDatos forces it. For example, stored "A" and new "B" resets, while
                // stored empty and new "B" does not reset and just stores "B". The lock keeps
                // ResetDB from overlapping other code that locks on locker.
                if (((usuarioHeredado.CalendarioEscolarId != newCalendarioEscolarId &&
                    !string.IsNullOrEmpty(newCalendarioEscolarId) &&
                    !string.IsNullOrEmpty(usuarioHeredado.CalendarioEscolarId)))
                    || ResetearDatos)

                {
                    lock (locker)
                    {
                        this.ResetDB(usuarioHeredado);
                    }
                }

                //OBTENER DATOS DE LA PERSONA
                var persona = contexto.Persona;

                //OBTENER DATOS DEL COLEGIO CONFIGURADO
                var colegio = contexto.Colegio;
                // The school is stamped with the person's id so the lookup below and the stored
                // row are specific to this person.
                colegio.PersonaId = persona.PersonaId;

                //ASIGNAR CALENDARIO ESCOLAR ID A USUARIO
                usuarioHeredado.CalendarioEscolarId = colegio.CalendarioEscolarId;

                //COMPROBAR LA EXITECNIA DE COLEGIO PARA ACTUALIZAR O INSERTAR
                Colegios existColegio = null;
                try
                {
                    // If the query throws, existColegio stays null and the school is inserted as
                    // new.
                    existColegio = DataBase.Table<Colegios>().Where(p => p.ColegioId == colegio.ColegioId && p.PersonaId == persona.PersonaId).FirstOrDefault();
                }
                catch (Exception e)
                {
                }

                try
                {
                    if (existColegio != null)
                    {
                        // Copying IdLocal from the stored row makes UpdateDB write over that row
                        // instead of adding another.
                        colegio.IdLocal = existColegio.IdLocal;
                        UpdateDB(colegio);
                    }
                    else
                    {
                        InsertDB(colegio);
                    }
                }
                catch (Exception e)
                {
                }

                //OBTENER LOS PERMISOS DEL USUARIO
                if (contexto.Permisos != null && contexto.Permisos.Count > 0)
                {
                    // Permissions are replaced only when the server sends a non-empty list,
                    // otherwise the previous ones are kept. AsignarPermisosUsuario runs in both
                    // cases.
                    usuarioHeredado.Permisos = new ObservableCollection<Permisos>(contexto.Permisos);
                }
                this.AsignarPermisosUsuario(usuarioHeredado);

                //ASIGNAR DATOS DEL COLEGIO Y PERSONA AL USUARIO HEREDADO
                usuarioHeredado.PK_Colegio = colegio;
                usuarioHeredado.ColegioId = colegio.ColegioId;
                usuarioHeredado.PK_Colegio.PersonaId = contexto.Persona.PersonaId;
                usuarioHeredado.PersonaId = contexto.Persona.PersonaId;
                usuarioHeredado.IdiomaId = contexto.Persona.IdiomaId;
                persona.TipoUsuario = persona.RolBaseId;
                usuarioHeredado.PK_Persona = persona;
                usuarioHeredado.UrlBaseStorage = contexto.Config.UrlBaseStorage;

                //OBTENER COLEGIO CON BASE DE DATOS
                var colegios = this.DataBase.Table<Colegios>().Where(p => p.PersonaId == usuarioHeredado.PersonaId);
                // Built from the local table after the upsert above, so the list holds this school
                // plus any others already stored for the person.
                usuarioHeredado.PK_Persona.Colegios = new ObservableCollection<Colegios>(colegios);

                //VALIDAR QUE SI ES PADRE O ALUMNO
                if (usuarioHeredado.PK_Persona.TipoUsuario == (int)TiposPersona.Alumno || usuarioHeredado.PK_Persona.TipoUsuario == (int)TiposPersona.AlumnoColaborador)
                {
                    // EsAlumno is set only for Alumno or AlumnoColaborador, based on RolBaseId
                    // copied into TipoUsuario above. It is never set back to false here.
                    usuarioHeredado.EsAlumno = true;
                }

                //COMPROBAR LA EXISTENCIA DE LA PERSONA MODIFICADA PARA 
                var existPersona = this.DataBase.Table<Personas>().Where(p => p.PersonaId == persona.PersonaId).FirstOrDefault();
                try
                {
                    if (existPersona == null)
                    {
                        this.InsertDB(persona);
                    }
                    else
                    {
                        this.UpdateDB(persona);
                    }
                }
                catch (Exception e) { }

                //SI ES ALUMNO OBTENER LOS DATOS DEL ALUMNO
                if (usuarioHeredado.EsAlumno)
                {
                    // A student is their own child record. The value returned by ObtenerDatosHijo
                    // is not used in this branch.
                    this.ObtenerDatosHijo(usuarioHeredado.PK_Persona, usuarioHeredado);
                }
                else //OBTENRE LOS DATOS DE ALUMNO DE COLEGIO
                {
                    // Non-students (parents) get their list of children from the server with the
                    // user's token.
                    var resultHijosColegios = await CallURL<HijosColegio>(Resources.UrlObtenerHijosColegio, "GET", usuarioHeredado, null, true, true, usuarioHeredado.Token, null);

                    // Both the main user's list and the inherited user's list are created if
                    // missing, because each child is added to both.
                    if (Usuario.PK_Colegio.HijosColegio == null)
                    {
                        Usuario.PK_Colegio.HijosColegio = new ObservableCollection<Personas>();
                    }
                    if (usuarioHeredado.PK_Colegio.HijosColegio == null)
                    {
                        usuarioHeredado.PK_Colegio.HijosColegio = new ObservableCollection<Personas>();
                    }

                    if (resultHijosColegios != null)
                    {
                        foreach (var hijo in resultHijosColegios.hijos_colegio)
                        {

                            hijo.PadreId = usuarioHeredado.PK_Persona.PersonaId;
                            // The server's Id becomes PersonaId, so the database lookup below
                            // matches by the same key, and PadreId links the child to this parent.
                            hijo.PersonaId = hijo.Id;
                            // The main user's list receives whatever ObtenerDatosHijo returns for
                            // the child, while the inherited user's list receives the child object
                            // itself.
                            this.Usuario.PK_Colegio.HijosColegio.Add(this.ObtenerDatosHijo(hijo, usuarioHeredado));
                            usuarioHeredado.PK_Colegio.HijosColegio.Add(hijo);
                            //VALIDACION PARA INSERTAR O ACTUALIZAR EN BASE DE DATOS
                            var hijoColegioExist = this.DataBase.Table<Personas>().Where(hij => hij.PersonaId == hijo.PersonaId).FirstOrDefault();
                            try
                            {
                                if (hijoColegioExist == null)
                                {
                                    this.InsertDB(hijo);
                                }
                                else
                                {
                                    // An existing child row is replaced by deleting it and
                                    // inserting it again rather than by UpdateDB.
                                    this.DeleteDB(hijo);
                                    this.InsertDB(hijo);
                                }
                            }
                            catch (Exception e) { }

                        }
                    }
                }


                //ULTIMA SINCRONIZACION
                usuarioHeredado.FechaSincro = FechaSincronizacionTemp;
                try
                {
                    // Both flags are saved to true together with the sync date in one UpdateDB
                    // call.
                    usuarioHeredado.BorrarColegiosTable = true;
                    usuarioHeredado.BorrarAutorizacionesTable = true;
                    UpdateDB(usuarioHeredado);
                }
                catch (Exception e)
                {
                }

                // Conexion is set true only on this path, after the context was received.
                Conexion = true;
            }
        }

        /// <summary>
        /// Returns true after login, save, sync, counters and photos succeed. Returns false after a
        /// rollback when the login fails or when the stored match has the same IdUsuario as the
        /// main user.
        /// </summary>
        public async Task<bool> ObtenerLoginHeredado(string usuario, string password, string urlAplicacion)
        {
            urlAplicacion = this.FormatUrlAplicacion(urlAplicacion);
            // Only the username is lowercased. Password and URL are compared exactly as they are
            // after FormatUrlAplicacion.
            usuario = usuario.ToLower();
            // The previous transaction state is checked before a new one starts, so the rollbacks
            // and commits below apply to this transaction.
            await ComprobarEstadoTransaccion();
            DataBase.BeginTransaction();

            var update = false;
            Usuario usuarioHeredado = null;
            Login stoken = null;

            try
            {
                // A match needs name, password and app URL all to be equal.
                usuarioHeredado = DataBase.Table<Usuario>().Where(p => p.NombreUsuario == usuario && p.Password == password && p.UrlAplicacion == urlAplicacion).FirstOrDefault();
            }
            catch (Exception e)
            {
                DataBase.Rollback();
            }

            if (usuarioHeredado != null)
            {
                // A match with a different owner id is updated in place. A match with the main
                // user's own id stops the method with false.
                if (usuarioHeredado.IdUsuario != Usuario.IdUsuario)
                {
                    update = true;
                }
                else
                {
                    DataBase.Rollback();
                    return false;
                }

            }
            else
            {
                // No match means a new record, inserted further down.
                usuarioHeredado = new Usuario();
            }
            //Obtener STOKEN PARA EL USUARIO, ES  DECIR ESTE ES SU PRIMER LOGEO
            var login = new LoginUsuario(usuario, password, urlAplicacion, "");

            stoken = await CallURL<Login>(Resources.URLFijaLogin, "POST", usuarioHeredado, login, true, false, null, null);
            if (stoken != null)
            {
                usuarioHeredado.Token = stoken.Token;
                usuarioHeredado.UrlConfiguracion = stoken.UrlSc;
                ObtenerFechaExp(usuarioHeredado);
            }
            else
            {
                DataBase.Rollback();
                return false;
            }

            if (stoken != null)
            {
                usuarioHeredado.NombreUsuario = usuario;
                usuarioHeredado.Password = password;
                usuarioHeredado.UrlAplicacion = urlAplicacion;
                // Both accounts get IdUsuario set to the main user's IdLocal and both are flagged
                // UsuarioHeredado, which ties the pair together.
                usuarioHeredado.IdUsuario = this.Usuario.IdLocal;
                this.Usuario.IdUsuario = this.Usuario.IdLocal;
                usuarioHeredado.UsuarioHeredado = true;
                this.Usuario.UsuarioHeredado = true;

                try
                {
                    // A new record is inserted and a found one is updated, then the main user is
                    // saved. Errors here are swallowed, so the sync steps still run.
                    if (!update)
                    {
                        this.InsertDB(usuarioHeredado);
                        
                    }
                    else
                    {
                        this.UpdateDB(usuarioHeredado);
                    }
                    this.UpdateDB(this.Usuario);
                }
                catch (Exception e)
                {
                }

                // Sync, counters and photos run one after another inside the open transaction. The
                // commit comes only after all three.
                await this.SincronizarUsuarioHeredado(usuarioHeredado);

                await this.ActualizarContadoresAsync(usuarioHeredado);
                
                await this.ActualizarFotosHijoAsync(usuarioHeredado);

                DataBase.Commit();

                return true;
            }
            else
            {
                DataBase.Commit();
                return false;
            }
        }

        /// <summary>
        /// Logs the given Usuario in directly, with no local lookup and no transaction.
        /// PasswordChange is cleared first, so true means one of the context, sync or counter calls
        /// set it again. A failed login returns false.
        /// </summary>
        public async Task<bool> LoginUsuarioConfigurable(string usuario, string password, string urlAplicacion,
            Usuario usuarioConfig)
        {
            urlAplicacion = FormatUrlAplicacion(urlAplicacion);
            usuario = usuario.ToLower();
            var login = new LoginUsuario(usuario, password, urlAplicacion, "");
            var signin = await CallURL<Login>(Resources.URLFijaLogin, "POST", usuarioConfig, login);
            if (signin != null)
            {
                PasswordChange = false;
                usuarioConfig.Token = signin.Token;
                ObtenerFechaExp(usuarioConfig);
                usuarioConfig.NombreUsuario = usuario;
                usuarioConfig.Password = password;
                usuarioConfig.UrlAplicacion = urlAplicacion;
                usuarioConfig.IdUsuario = Usuario.IdLocal;
                usuarioConfig.UrlConfiguracion = signin.UrlSc;
                
                // The context is loaded before sync and counters, so those calls see the new token
                // and configuration URL.
                await ObtenerDatosContexto(Resources.UrlObtenerContexto, usuarioConfig);
                await SincronizarUsuarioHeredado(usuarioConfig);
                await ActualizarContadoresAsync(usuarioConfig);

                if (PasswordChange)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        #endregion
    }
}
