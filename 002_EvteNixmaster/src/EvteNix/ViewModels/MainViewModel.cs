using EvteNix.Entities;
using EvteNix.Models;
using EvteNix.Providers;
using EvteNix.Utils;
using Newtonsoft.Json;
using PCLStorage;
using SQLite.Net;
using SQLite.Net.Interop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EvteNix.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        NTPClient client;
        

        #region Privados
        private string _folder;
        private Usuario _usuario;
        private ModeloEvaluacionesAlumnoCalificacionesMovilidad _evaluacionSelected;
        private CancellationTokenSource _cts;
        private ModeloCalificacionesAlumnoEvaluacionMovilidad _materiaSelected;
        private Usuario _usuarioSelected;
        private ObservableCollection<Usuario> _listUsuariosHeredados;
        private SQLiteConnection _dataBase;
        private ISQLitePlatform _platform;
        private List<Group<GenericItem>> _groupTareas;
        private string _path;
        private int _countPaginacion;
        private bool _conexion;
        private bool _pbSendingRequest;
        private int _mensajesSinLeer;
        private string _mensajesSinLeerFormat;
        private int anteriorPagina;
        private ObservableCollection<Mensajes> _anterioresMensajes;
        private ObservableCollection<Recibos> _anterioresRecibos;
        private ObservableCollection<Avisos> _avisosFecha;
        private ObservableCollection<IncidenciasAlumno> _incidenciasSeleccionadas;
        private Mensajes _mensajeSelected;
        private int _reunionesNuevas;
        private bool _getTime;
        private DateTime _fechaSincronizacionTemp;
        private string _reunionesNuevasFormat;
        private Entities.Reuniones _reunionSelected;
        private int _recibosNuevos;
        private string _recibosNuevosFormat;
        private Entities.Recibos _reciboSelected;
        private int _notificacionesTotales;
        private bool _cargandoMensajes;
        private bool _cargandoRecibos;
        private Contexto _contexto;
        private bool _resetearDatos;
        private bool _cambioCalendarioEscolar;
        private Personas _hijoSelected;
        private Avisos _avisoSelected;
        private Tareas _tareaSelected;
        private Entrevistas _entrevistaSelected;
        private IncidenciasAlumno _incidenciaSelected;
        private Autorizaciones _autorizacionSelected;
        private ActividadesPersona _actividadSelected;
        private RutaAlumno _rutaSelected;
        private bool _primerIniciarSesion;

        #endregion

        #region Llamada al Webservice
        public async Task<T> CallURL<T>(string url, string tipo, Usuario usuario, object objectParameters = null, bool usarUrlConfig = true, bool usarToken = true, string token = null, CancellationTokenSource cts = null)
        {
            T resultadoDevolver = default(T);

            int control = 0;
            while (Conexion == true && control == 0)
            {
                control = 1;
                string URLENCODE = url;
                try
                {
                    // Call asynchronous network methods in a try/catch block to handle exceptions
                    try
                    {
                        URLENCODE = URLENCODE.Replace(" ", "%20");
                        URLENCODE = URLENCODE.Replace("'", "%27");
                        URLENCODE = URLENCODE.Replace("é", "%C3%A9");
                        URLENCODE = URLENCODE.Replace("á", "%C3%A1");
                        URLENCODE = URLENCODE.Replace("ó", "%C3%B3");
                        URLENCODE = URLENCODE.Replace("í", "%C3%AD");
                        URLENCODE = URLENCODE.Replace("ú", "%C3%BA");
                        URLENCODE = URLENCODE.Replace("ñ", "%C3%B1");
                        Uri u = null;
                        if (usarUrlConfig)
                        {
                            u = new Uri((new Config()).UrlServicioCole() + URLENCODE);
                        }
                        else
                        {
                            u = new Uri(URLENCODE);
                        }

                        System.Net.HttpWebRequest request = null;
                        System.Net.WebResponse webResponse = null;
                        try
                        {
                            request = System.Net.WebRequest.Create(u) as System.Net.HttpWebRequest;
                            request.Method = tipo;

                            request.ContentType = "application/json; charset=utf-8";
                            request.Accept = "*/*";
                            if (usarToken)
                            {
                                if (token == null)
                                {
                                    token = BookBuilderToken;
                                }
                                if (usuario.UsercodePruebas == true)
                                {
                                    request.Headers["UsuarioWS"] = usuario.Usercode + "|SEGII";
                                }
                                else
                                {
                                    request.Headers["UsuarioWS"] = usuario.Usercode + "|" + usuario.Domain;
                                }
                                request.Headers["TokenWS"] = token;
                            }
                            else
                            {
                                request.Headers["UsuarioWS"] = usuario.Usercode + "|SEGIIWindows";
                            }
                            if (objectParameters != null)
                            {
                                Byte[] sentBuffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(objectParameters));
                                Stream requestStream = await request.GetRequestStreamAsync();
                                await requestStream.WriteAsync(sentBuffer, 0, sentBuffer.Length);
                                await requestStream.FlushAsync();
                                requestStream.Dispose();
                            }

                            if (cts != null)
                            {
                                try
                                {
                                    webResponse = await request.GetResponseAsync().WithCancellation(cts.Token);
                                }
                                catch (Exception e)
                                {
                                    Dispose();
                                    Synchronizing = false;
                                    System.Diagnostics.Debug.WriteLine(e.Message);
                                    return default(T);
                                }
                            }

                            if (cts == null)
                            {
                                _cts = new CancellationTokenSource();
                                try
                                {
                                    webResponse = await request.GetResponseAsync().WithCancellation(_cts.Token);
                                }
                                catch (Exception e)
                                {
                                    Dispose();
                                    Synchronizing = false;
                                    System.Diagnostics.Debug.WriteLine(e.Message);
                                    return default(T);
                                }
                            }

                        }
                        catch (Exception exception)
                        {
#if DEBUG
                            System.Diagnostics.Debug.WriteLine(@"ERROR {0} ", exception.Message);
#endif
                        }
                        finally
                        {
                            request = null;
                            URLENCODE = null;
                        }

                        using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)webResponse)
                        {
                            Stream stream1 = response.GetResponseStream();
                            StreamReader reader = new System.IO.StreamReader(stream1);
                            String responseString = reader.ReadToEnd();
                            try
                            {
                                if (url.Contains("GetLastLogFileStatus"))
                                {

                                    resultadoDevolver = JsonConvert.DeserializeObject<T>(responseString);
                                }
                                else
                                {
                                    resultadoDevolver = JsonConvert.DeserializeObject<T>(responseString);
                                    if (resultadoDevolver == null)
                                    {
                                        try
                                        {

                                            StatusLogAPP respuestaError = JsonConvert.DeserializeObject<StatusLogAPP>(responseString);
                                            if (respuestaError != null)
                                            {
                                                IEnumerable<StatusError> errores = respuestaError.ErrorList.Where(S => S.ErrorCode == 8632 || S.ErrorCode == 8631 || S.ErrorCode == 8629);
                                                respuestaError.ErrorList = errores.ToList<StatusError>();
                                                if (respuestaError.ErrorList.Count > 0)
                                                {
                                                    resultadoDevolver = JsonConvert.DeserializeObject<T>(responseString);
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            System.Diagnostics.Debug.WriteLine("Error: " + url + "Tipo: " + tipo);
                                        }

                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine(e.Message + " ");
                            }
                        }
                    }
                    catch
                    {
                    }

                    return resultadoDevolver;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(@"ERROR {0} ", ex.Message);
                    client = null;

                    return resultadoDevolver;
                }
            }
            return resultadoDevolver;
        }
        #endregion
        #region Login
        public async Task<int> IniciarSesion(string usuario, string password, string urlAplicacion, string dominioAplicacion = "")
        {
            var usuariosTemp = await CallURL<List<Usuario>>("api/User/GetUserExists?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, false, false);
            int resultado = 0;
            if (usuariosTemp != null)
            {
                Usuario usuarioTemp = null;
                try
                {
                    usuarioTemp = usuariosTemp.Where(s => s.UrlAplicacion.Equals(urlAplicacion)).FirstOrDefault();
                }
                catch (Exception ex)
                { }
                if (usuarioTemp != null)
                {
                    resultado = 2;
                }
                else
                {
                    Usuario usuarioHeredado = new Usuario();
                    try
                    {
                        usuarioHeredado = await CallURL<Usuario>("api/User/Login?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, false, false);
                    }
                    catch (Exception e)
                    { }
                    if (usuarioHeredado != null)
                    {
                        var guardado = _dataBase.Insert(usuarioHeredado);
                        if (guardado == 1)
                        {
                            try
                            {
                                var usuarioInsertado = _dataBase.Table<Usuario>().Where(v => v.Usercode == usuarioHeredado.Usercode && v.UrlAplicacion == urlAplicacion).FirstOrDefault();
                                if (usuarioInsertado != null)
                                {
                                    Usuario = usuarioInsertado;
                                    AsignarPermisosUsuario(Usuario);
                                }
                                resultado = 1;
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        resultado = 3;
                    }
                }

            }
            else
            {
                resultado = 3;
            }
            return resultado;
        }
        #endregion

        #region Sincronizacion
        public async Task<bool> Logear(Usuario usuario)
        {
            bool resultado = true;
            try
            {
                var usuariosTemp = await CallURL<List<Usuario>>("api/User/GetUserExists?userCode=" + AllStatic.Encode(usuario.Usercode) + "&pass=" + AllStatic.Encode(usuario.Pass) + "&domain=" + usuario.Domain, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, false, false);
                if (usuariosTemp != null)
                {
                    var usuarioTemp = usuariosTemp.Where(s => s.UrlAplicacion.Equals(usuario.UrlAplicacion)).FirstOrDefault();
                    if (usuarioTemp != null)
                    {
                        usuario.LastUpdate = Config.LastUpdate;
                        Usuario usuarioHeredado = await CallURL<Usuario>("api/User/LoginConUltimaActualizacion", "POST", usuario, null, false, false);

                        if (usuarioHeredado != null)
                        {
                            if (usuarioHeredado.Pass != null)
                            {
                                if (usuarioHeredado.Token == null)
                                {
                                    resultado = false;
                                }
                              
                                if (usuarioHeredado.SincronizacionStatus == 2)
                                {
                                    if (usuarioHeredado.Update == false)
                                    {
                                        usuarioHeredado.LastUpdate = Config.LastUpdate;
                                        var resultadocheck = await CallURL<SincronizationUpdate>("api/User/GetUltimaActualizacionGeneral", "POST", usuarioHeredado, null, false, false);
                                        if (resultadocheck != null)
                                        {
                                            if (resultadocheck.Status == true)
                                            {
                                                usuarioHeredado.Update = true;
                                            }
                                        }
                                    }

                                    if (usuarioHeredado.Update == true)
                                    {
                                        TransferInfoUsuarioHeredadoMainUsuario(usuario, usuarioHeredado);

                                        IEnumerable<byte> bytesHijos = null;
                                        if (usuario.Hijos != null)
                                        {
                                            foreach (Personas hijo in usuario.Hijos)
                                            {
                                                if (hijo.Sexo == "Masculino")
                                                {
                                                    byte[] sByte = Encoding.UTF8.GetBytes(hijo.Persona + hijo.Foto);
                                                    bytesHijos = bytesHijos != null ? bytesHijos.Concat(sByte) : sByte;
                                                }

                                                if (hijo.Sexo == "Femenino")
                                                {
                                                    string templ = null;
                                                    if (hijo.Foto != null)
                                                    {
                                                        templ = string.Concat(hijo.Foto.Where(
                                                        c => !Char.IsWhiteSpace(c)));
                                                    }

                                                    byte[] sByte = Encoding.UTF8.GetBytes(hijo.Persona + templ);
                                                    bytesHijos = bytesHijos != null ? bytesHijos.Concat(sByte) : sByte;
                                                }
                                            }
                                        }



                                        AllStatic.BytesModelUsuario = Encoding.UTF8.GetBytes(Usuario.FotoMasculina + Usuario.FotoFemenina + Usuario.FotoPadre + Usuario.FotoMadre + Usuario.FotoHombre + Usuario.FotoMujer + Usuario.LogoColegio);
                                        AllStatic.BytesFotosHijos = bytesHijos != null ? bytesHijos.ToArray<byte>() : new byte[0];

                                        bool cambiosEnCalendarioEscolar = false;
                                        bool respuestaFotos = false;
                                        bool respuestaContadores = false;
                                        try
                                        {
                                            Task<bool> tareaCalendarioEscolar = ActualizarCalendarioEscolarAsync();
                                            Task<bool> tareaFotos = ActualizarFotosMostrarCalendarioAsync(usuario);
                                            Task<bool> tareaContador = ActualizarContadoresAsync(usuario);
                                            Task tareaComprobarHerencia = ComprobarUsuariosHeredados();
                                            await Task.WhenAll(tareaCalendarioEscolar, tareaFotos, tareaContador, tareaComprobarHerencia);
                                            cambiosEnCalendarioEscolar = tareaCalendarioEscolar.Result;
                                            respuestaFotos = tareaFotos.Result;
                                            respuestaContadores = tareaContador.Result;
                                        }
                                        catch (Exception e)
                                        {
                                            Debug.WriteLine(e.ToString());
                                        }
                                        Dispath.Dispath.BeginInvokeOnMainThread(() => UsuarioActivarSincronizar(usuario));
                                        if (Usuario.Foto != Usuario.FotoMasculina || Usuario.Foto != Usuario.FotoFemenina || Usuario.Foto != Usuario.FotoPadre || Usuario.Foto != Usuario.FotoMadre || Usuario.Foto != Usuario.FotoHombre || Usuario.Foto != Usuario.FotoMujer || Usuario.Foto != Usuario.LogoColegio)
                                        {
                                            try
                                            {
                                                var guardado = _dataBase.Insert(Usuario);
                                                var valor = _dataBase.Update(Usuario);
                                            }
                                            catch { }
                                        }

                                        GetAllNotificaciones(AllStatic.traerMensajes);
                                        Avisos.FechaRecuperada = DateTime.MinValue;
                                        Avisos.FechaSeleccionarInicio = AllStatic.FechaNTP;
                                        Avisos.FechaSeleccionarInicio = AllStatic.InicioSemana(Avisos.FechaSeleccionarInicio);
                                        Avisos.FechaSeleccionarFin = Avisos.FechaSeleccionarInicio.AddDays(6);

                                        resultado = true;

                                    }
                                    else
                                    {
                                        usuarioHeredado.Sincronizar = false;
                                        Dispath.Dispath.BeginInvokeOnMainThread(() => UsuarioActivarSincronizar(usuario));
                                    }

                                }
                                else
                                {
                                    resultado = false;
                                }
                                Dispath.Dispath.BeginInvokeOnMainThread(() => Usuario.ActualizaPropAutorizaciones());
                                Dispath.Dispath.BeginInvokeOnMainThread(() => Usuario.ActualizaPropEntrevistas());
                            }
                            else
                            {
                                resultado = false;
                            }
                        }

                    }
                }
                else
                {
                    resultado = false;
                    Dispath.Dispath.BeginInvokeOnMainThread(() => UsuarioDesactivarSincronizar(usuario));
                }
            }
            catch
            {
                resultado = false;
                Dispath.Dispath.BeginInvokeOnMainThread(() => UsuarioDesactivarSincronizar(usuario));
            }

            return resultado;
        }

        public async Task<bool> Sincronizar()
        {
            bool informacionServidor = false;
            try
            {
                Synchronizing = true;
                informacionServidor = await Logear(Usuario);
                Synchronizing = false;
            }
            catch
            {
            }
            return informacionServidor;
        }
        #endregion

        #region Actualizar Datos
        public async Task ActualizarDatosAsync()
        {
            try
            {
                if (Usuario != null)
                {
                    string adapter = getAdapter();
                    if (adapter != AllStatic.NONE)
                    {
                        Task<bool> tareaenviarInformeCliente = enviarInformeCliente(Usuario);
                        Task<bool> tareaContadorComprobarHerencia = ActualizarContadoresAsync(Usuario);
                        Task tareaComprobarHerencia = ComprobarUsuariosHeredados();
                        await Task.WhenAll(tareaenviarInformeCliente, tareaContadorComprobarHerencia, tareaComprobarHerencia);
                        if (tareaComprobarHerencia.IsCompleted == true)
                        {
                            if (Usuario.UsuariosHeredados != null)
                            {
                                foreach (var u in Usuario.UsuariosHeredados)
                                {
                                    if (u.Sincronizar == false && u.Token != null)
                                    {
                                        if ((u.ReunionesNuevas == 0 || u.ReunionesNuevas == null) && (u.RecibosNuevos == 0 || u.RecibosNuevos == null) && (u.MensajesNuevos == 0 || u.MensajesNuevos == null))
                                        {
                                            Task tareaSincronizarHijo = SincronizarUsuarioHeredado(u);
                                            Task<bool> tareaActualizarFotos = ActualizarFotosHijoAsync(u);
                                            Task<bool> tareaActualizarContadores = ActualizarContadoresHijoAsync(u.HijoUsuario, u);
                                            await Task.WhenAll(tareaSincronizarHijo, tareaActualizarFotos, tareaActualizarContadores);
                                        }
                                    }
                                }
                            }

                        }

                        Task.Factory.StartNew(async () =>
                        {
                            if (client.GetTime == true || Usuario.UltimaSincronizacion == null)
                            {
                                FechaSincronizacionTemp = AllStatic.FechaNTP;
                            }
                        });
                    }
                    else
                    {
                        Debug.WriteLine("No hay servicios conectados;");
                    }

                }
            }
            catch
            {
            }


        }


        #region Fotos
        private async Task<bool> ActualizarFotosHijoAsync(Usuario usuarioHeredado)
        {
            bool thread = false;
            try
            {
                if (usuarioHeredado.Foto == null)
                {
                    ObtenerFotoHijoAsync(usuarioHeredado.HijoUsuario, usuarioHeredado);
                }
                else if (string.IsNullOrWhiteSpace(usuarioHeredado.Foto.File))
                {
                    ObtenerFotoHijoAsync(usuarioHeredado.HijoUsuario, usuarioHeredado);
                }
                TareasContador tareasContador = await CallURL<TareasContador>("api/Contador/Tareas?id=" + usuarioHeredado.HijoUsuario.PersonaId + "&gruposMatriculaId=-1&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (tareasContador != null)
                {
                    var tareasAntesDeCambios = _dataBase.Table<Tareas>().Where<Tareas>(a => a.AlumnoId == usuarioHeredado.HijoUsuario.PersonaId);
                    var foroAntesDeCambios = _dataBase.Table<Foro>().Where<Foro>(a => a.FromPersonaId == usuarioHeredado.HijoUsuario.PersonaId);
                    foreach (var tarea in tareasAntesDeCambios)
                    {
                        var tareasViejas = _dataBase.Table<Tareas>().Where<Tareas>(a => a.EpgId == tarea.EpgId);
                        if (tareasViejas != null)
                        {
                            foreach (var tareaVieja in tareasViejas)
                            {
                                _dataBase.Delete(tareaVieja);
                            }

                        }
                    }

                    foreach (var tarea in tareasContador.Tareas)
                    {
                        tarea.Guardar = true;
                        foreach (var foro in tareasContador.Foros)
                        {
                            if ((tarea.EpgId == foro.EpgId) && (tarea.RecipientsPersonaId == foro.FromPersonaId))
                            {
                                foro.Guardar = true;
                                foro.Adjunto = 0;
                                break;
                            }
                        }
                    }
                    foreach (var tarea in tareasContador.Tareas)
                    {
                        if (tarea.Guardar == true)
                        {
                            try
                            {
                                var guardado = _dataBase.Insert(tarea);
                                if (guardado != 1)
                                {
                                    var valor = _dataBase.Update(tarea);
                                }
                            }
                            catch
                            { }
                        }
                    }

                    foreach (var foro in foroAntesDeCambios)
                    {
                        var foroViejas = _dataBase.Table<Foro>().Where<Foro>(a => a.EpgId == foro.EpgId && a.FromPersonaId == foro.FromPersonaId);
                        if (foroViejas != null)
                        {
                            foreach (var foroVieja in foroViejas)
                            {
                                _dataBase.Delete(foroVieja);
                            }
                        }
                    }

                    foreach (var foro in tareasContador.Foros)
                    {
                        if (foro.Guardar == true)
                        {
                            try
                            {
                                var guardado = _dataBase.Insert(foro);
                                if (guardado != 1)
                                {
                                    var valor = _dataBase.Update(foro);
                                }
                            }
                            catch
                            { }
                        }
                    }
                }

                thread = true;
                return thread;
            }
            catch { }
            return thread;
        }


        private async Task ObtenerFotoHijoAsync(Personas hijo, Usuario usuarioHeredado)
        {
            try
            {
                Foto fotoHijo = await CallURL<Foto>("api/User/GetFoto?id=" + hijo.PersonaId + "&type=" + hijo.TipoPersonaS + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                usuarioHeredado.Foto = fotoHijo;
                var p = new Photos();
                p.GuardarFotoUsuario(usuarioHeredado);
            }
            catch { }
        }
        #endregion
        #region Guardar en BBDD
        private void ResetearContadores()
        {
            MensajesSinLeer = 0;
            ReunionesNuevas = 0;
            Usuario.CumpleannosCount = 0;
            RecibosNuevos = 0;
            Usuario.ActividadesCount = 0;
        }
        private async Task<bool> ActualizarContadoresAsync(Usuario usuarioHeredado)
        {
            bool thread = false;
            try
            {



                MensajesContadores mensajesLeidosNoLeidos = await CallURL<MensajesContadores>("api/Contador/MensajesCount?id=" + usuarioHeredado.UserId + "&userType=" + usuarioHeredado.UserType + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (mensajesLeidosNoLeidos != null)
                {
                    MensajesSinLeer = mensajesLeidosNoLeidos.MensajesNoLeidos;
                    usuarioHeredado.MensajesNuevos = usuarioHeredado.MensajesNuevos + mensajesLeidosNoLeidos.MensajesNoLeidos;
                    Usuario.MensajesNovistos = mensajesLeidosNoLeidos.MensajesNoLeidos + mensajesLeidosNoLeidos.MensajesNoRespondidos;

                }

                EventosContador eventosLeidosNoLeidos = await CallURL<EventosContador>("api/Contador/EventosCount?id=" + usuarioHeredado.UserId + "&userType=" + usuarioHeredado.UserType + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (eventosLeidosNoLeidos != null)
                {
                    usuarioHeredado.ReunionesNuevas = usuarioHeredado.ReunionesNuevas + eventosLeidosNoLeidos.EventosNoLeidos;
                    ReunionesNuevas = usuarioHeredado.ReunionesNuevas;
                    Usuario.ReunionesNovistas = eventosLeidosNoLeidos.EventosPasados;
                }

                RecibosContador recibosLeidosNoLeidos = await CallURL<RecibosContador>("api/Contador/RecibosCount?id=" + usuarioHeredado.UserId + "&userType=" + usuarioHeredado.UserType + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (recibosLeidosNoLeidos != null)
                {
                    usuarioHeredado.RecibosNuevos = usuarioHeredado.RecibosNuevos + recibosLeidosNoLeidos.RecibosNoVistos;
                    RecibosNuevos = usuarioHeredado.RecibosNuevos;
                }

                ActividadesPersonaContador actividadesPendientes = await CallURL<ActividadesPersonaContador>("api/Contador/ActividadesCount?id=" + usuarioHeredado.UserId + "&userType=" + usuarioHeredado.UserType + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (actividadesPendientes != null)
                {
                    usuarioHeredado.ActividadesNuevas = usuarioHeredado.ActividadesNuevas + actividadesPendientes.ActividadesPendientes;
                    Usuario.ActividadesCount = usuarioHeredado.ActividadesNuevas;
                }

                if (usuarioHeredado.HijoUsuario != null)
                {
                    ContadorMensajesAlumno mensajesAlumnoLeidoNoLeidos = await CallURL<ContadorMensajesAlumno>("api/Contador/MensajesAlumnoCount?id=" + usuarioHeredado.HijoUsuario.PersonaId + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                    if (mensajesAlumnoLeidoNoLeidos != null)
                    {
                        usuarioHeredado.MensajesNuevos = usuarioHeredado.MensajesNuevos + mensajesAlumnoLeidoNoLeidos.MensajesNoVistos;
                    }

                    Contadores contados = await CallURL<Contadores>("api/Contador/ContadoresAprendizaje?id=" + usuarioHeredado.HijoUsuario.PersonaId + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                    if (contados != null)
                    {
                        if (usuarioHeredado.Contadores == null)
                        {
                            usuarioHeredado.Contadores = new ObservableCollection<Contador>();
                        }

                        Contador contadorAlumno = usuarioHeredado.Contadores.Where<Contador>(a => a.PersonaId == usuarioHeredado.HijoUsuario.PersonaId).FirstOrDefault();
                        string jsonContadoresAGuardar = Newtonsoft.Json.JsonConvert.SerializeObject(contados, Newtonsoft.Json.Formatting.Indented);
                        if (jsonContadoresAGuardar == null)
                        {
                            contadorAlumno.StringJsonContadoresAprendizaje = jsonContadoresAGuardar;
                            contadorAlumno.StringJsonContadoresViejos = contadorAlumno.StringJsonContadoresAprendizaje;
                            contadorAlumno.Guardar = true;
                        }
                        else
                        {
                            if ((contadorAlumno.StringJsonContadoresAprendizaje == null) || (contadorAlumno.StringJsonContadoresAprendizaje != jsonContadoresAGuardar))
                            {
                                contadorAlumno.StringJsonContadoresViejos = contadorAlumno.StringJsonContadoresAprendizaje;
                                contadorAlumno.StringJsonContadoresAprendizaje = jsonContadoresAGuardar;
                                contadorAlumno.Guardar = true;
                            }
                        }

                        if (contadorAlumno.Guardar == true)
                        {
                            try
                            {
                                var valor = _dataBase.Update(contadorAlumno);
                            }
                            catch
                            { }
                        }

                        AsignarContadoresHijo(usuarioHeredado.HijoUsuario, usuarioHeredado);

                    }
                }
                thread = true;
                return thread;
            }
            catch { }
            return thread;
        }

        private async Task<bool> ActualizarContadoresHijoAsync(Personas hijo, Usuario usuarioHeredado)
        {
            bool thread = false;
            try
            {
                Contadores contados = await CallURL<Contadores>("api/Contador/ContadoresAprendizaje?id=" + hijo.PersonaId + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (contados != null)
                {
                    if (usuarioHeredado.Contadores == null)
                    {
                        usuarioHeredado.Contadores = new ObservableCollection<Contador>();
                    }

                    Contador contadorAlumno = usuarioHeredado.Contadores.Where<Contador>(a => a.PersonaId == hijo.PersonaId).FirstOrDefault();
                    string jsonContadoresAGuardar = Newtonsoft.Json.JsonConvert.SerializeObject(contados, Newtonsoft.Json.Formatting.Indented);
                    if (jsonContadoresAGuardar == null)
                    {
                        contadorAlumno.StringJsonContadoresAprendizaje = jsonContadoresAGuardar;
                        contadorAlumno.StringJsonContadoresViejos = contadorAlumno.StringJsonContadoresAprendizaje;
                        contadorAlumno.Guardar = true;
                    }
                    else
                    {
                        if ((contadorAlumno.StringJsonContadoresAprendizaje == null) || (contadorAlumno.StringJsonContadoresAprendizaje != jsonContadoresAGuardar))
                        {
                            contadorAlumno.StringJsonContadoresViejos = contadorAlumno.StringJsonContadoresAprendizaje;
                            contadorAlumno.StringJsonContadoresAprendizaje = jsonContadoresAGuardar;
                            contadorAlumno.Guardar = true;
                        }
                    }

                    if (contadorAlumno.Guardar == true)
                    {
                        try
                        {
                            _dataBase.Update(contadorAlumno);
                        }
                        catch
                        { }
                    }

                    AsignarContadoresHijo(hijo, usuarioHeredado);
                }
                thread = true;
                return thread;
            }
            catch { }
            return thread;
        }

        private void AsignarContadoresHijo(Personas hijo, Usuario usuarioHeredado)
        {
            Contador contadores = null;
            if (usuarioHeredado.Contadores != null)
            {
                contadores = usuarioHeredado.Contadores.Where<Contador>(con => con.PersonaId == hijo.PersonaId).FirstOrDefault();
            }

            if (contadores != null)
            {
                ObservableCollection<EstadosInt> valoresContadores = null;
                if (contadores != null)
                {
                    valoresContadores = new ObservableCollection<EstadosInt>(contadores.Contadores);
                }

                EstadosInt avisos = null;
                if (valoresContadores != null)
                {
                    avisos = valoresContadores.Where<EstadosInt>(con => con.Key == 207).FirstOrDefault();
                }

                if (avisos != null)
                {
                    hijo.AvisosVistos = avisos.Value;
                }

                EstadosInt calificaciones = null;
                if (valoresContadores != null)
                {
                    calificaciones = valoresContadores.Where<EstadosInt>(con => con.Key == 158).FirstOrDefault();
                }

                if (calificaciones != null)
                {
                    hijo.CalificacionesVistas = calificaciones.Value;
                }

                EstadosInt boletines = null;
                if (valoresContadores != null)
                {
                    boletines = valoresContadores.Where<EstadosInt>(con => con.Key == 403).FirstOrDefault();
                }

                if (boletines != null)
                {
                    hijo.BoletinesNoLeidos = boletines.Value;
                }

                EstadosInt recibos = null;
                if (valoresContadores != null)
                {
                    recibos = valoresContadores.Where<EstadosInt>(con => con.Key == 304).FirstOrDefault();
                }

                if (recibos != null)
                {
                    hijo.RecibosNoVistos = recibos.Value;
                }

                EstadosInt tareas = null;
                if (valoresContadores != null)
                {
                    tareas = valoresContadores.Where<EstadosInt>(con => con.Key == 307).FirstOrDefault();
                }

                if (tareas != null)
                {
                    hijo.TareasYExamenesVistos = tareas.Value;
                }

                EstadosInt circulares = null;
                if (valoresContadores != null)
                {
                    circulares = valoresContadores.Where<EstadosInt>(con => con.Key == 157).FirstOrDefault();
                }

                if ((circulares != null) && (hijo.CircularesNoLeidas < 1))
                {
                    hijo.CircularesNoLeidas = circulares.Value;
                }

                EstadosInt entrevistas = null;
                if (valoresContadores != null)
                {
                    entrevistas = valoresContadores.Where<EstadosInt>(con => con.Key == 156).FirstOrDefault();
                }

                if (entrevistas != null)
                {
                    hijo.EntrevistasNoVistas = entrevistas.Value;
                }

                EstadosInt incidencias = null;
                if (valoresContadores != null)
                {
                    incidencias = valoresContadores.Where<EstadosInt>(con => con.Key == 153).FirstOrDefault();
                }

                if (incidencias != null)
                {
                    hijo.IncidenciasNoVistas = incidencias.Value;
                }

                EstadosInt autorizaciones = null;
                if (valoresContadores != null)
                {
                    autorizaciones = valoresContadores.Where<EstadosInt>(con => con.Key == 173).FirstOrDefault();
                }

                if ((autorizaciones != null) && (hijo.AutorizacionesNoVistas < 1))
                {
                    hijo.AutorizacionesNoVistas = autorizaciones.Value;
                }

                EstadosInt actividades = null;
                if (valoresContadores != null)
                {
                    actividades = valoresContadores.Where<EstadosInt>(con => con.Key == 305).FirstOrDefault();
                }

                if ((actividades != null) && (hijo.ActividadesNoVistas < 1))
                {
                    hijo.ActividadesNoVistas = actividades.Value;
                }

                hijo.LeerNotificacionesTotales();
            }
        }
        #endregion
        #region Usuarios Heredados     

        private async Task ComprobarUsuariosHeredados()
        {
            if (Usuario != null)
            {
                if (Usuario.UsuariosHeredados == null)
                {
                    await GetUsuariosHeredados(Usuario);
                }
                else
                {
                    var oldUsuariosHeredados = new ObservableCollection<Usuario>(Usuario.UsuariosHeredados);
                    await GetUsuariosHeredados(Usuario);
                    foreach (var u in oldUsuariosHeredados)
                    {
                        _dataBase.Delete(u);
                    }
                    if (Usuario.UsuariosHeredados != null)
                    {
                        Usuario.TieneHijos = true;
                        Usuario.UsuariosHeredados = new ObservableCollection<Usuario>(Usuario.UsuariosHeredados.OrderBy(usu => usu.Order));
                    }
                }
                if (Usuario.UsuariosHeredados != null)
                {
                    foreach (var usuarioHeredado in Usuario.UsuariosHeredados)
                    {
                        usuarioHeredado.IdUsuarioPadre = Usuario.Id;
                        if (string.IsNullOrWhiteSpace(usuarioHeredado.Usercode))
                        {
                            usuarioHeredado.Usercode = Usuario.Usercode;
                        }
                        var guardado = _dataBase.Insert(usuarioHeredado);
                        if (guardado == 1)
                        {
                            usuarioHeredado.EsHijo = true;
                            Usuario.TieneHijos = true;
                            usuarioHeredado.Sincronizar = false;

                        }
                    }
                }
            }
        }

        private async Task SincronizarUsuarioHeredado(Usuario usuarioHeredado)
        {
            await KeepAliveAsync(usuarioHeredado);
            await GetLogColegio(usuarioHeredado);
            ////nuevo añadido para los permisos en los usuarios heredados
            AsignarPermisosUsuario(usuarioHeredado);
        }

        public async Task<bool> AnadirUsuarioColegioConfig(string usuario, string password, string urlAplicacion, string dominioAplicacion = "")
        {
            var usuariosTemp = await CallURL<List<Usuario>>("api/User/GetUserExists?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, false, false);
            bool resultado = false;
            if (usuariosTemp != null)
            {
                var usuarioTemp = usuariosTemp.Where(s => s.UrlAplicacion.Equals(urlAplicacion)).FirstOrDefault();
                if (usuarioTemp != null)
                {
                    resultado = false;
                }
                else
                {
                    var usuarioSeleccionado = await CallURL<Usuario>("api/User/Login?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, false, false);
                    if (usuarioSeleccionado != null)
                    {
                        if (usuarioSeleccionado.Usercode.Equals(Usuario.Usercode) && usuarioSeleccionado.Pass.Equals(Usuario.Pass))
                        {
                            Usuario.UrlAplicacion = urlAplicacion.Replace("/api/", "");
                            Usuario.DominioAplicacion = dominioAplicacion;
                            try
                            {
                                var guardado = _dataBase.Insert(Usuario);
                                if (guardado == 1)
                                {
                                    var valor = _dataBase.Update(Usuario);
                                    var enviarUsuario = _dataBase.Table<Usuario>().Where(a => a.Id == Usuario.Id).FirstOrDefault();
                                    if (enviarUsuario != null)
                                    {
                                        UsuarioConfig = enviarUsuario;
                                        ResetearContadores();
                                    }


                                    resultado = true;
                                }
                                else
                                {
                                    resultado = false;
                                }
                            }
                            catch (Exception e)
                            {
                                resultado = false;
                            }
                        }
                    }
                    usuarioSeleccionado = null;
                }
                usuarioTemp = null;
            }
            usuariosTemp = null;
            return resultado;
        }

        public async Task<bool> EditarUsuarioColegioConfig(string usuario, string password, string urlAplicacion, Usuario usuarioConfig, string dominioAplicacion = "")
        {
            var usuariosTemp = await CallURL<List<Usuario>>("api/User/GetUserExists?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, false, false);
            bool resultado = false;
            if (usuariosTemp != null)
            {
                try
                {
                    Usuario usuarioTemp = usuariosTemp.Where(s => s.Id.Equals(usuarioConfig.Id)).FirstOrDefault();
                    if (usuarioTemp != null && usuarioTemp.Value == true)
                    {
                        Usuario usuarioSeleccionado = await CallURL<Usuario>("api/User/Login?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, false, false);
                        if (usuarioSeleccionado != null)
                        {
                            if (usuarioSeleccionado.Usercode.Equals(Usuario.Usercode) && usuarioSeleccionado.Pass.Equals(Usuario.Pass))
                            {
                                Usuario.UrlAplicacion = urlAplicacion;
                                Usuario.DominioAplicacion = dominioAplicacion;
                                try
                                {
                                    var valor = _dataBase.Update(Usuario);
                                    {
                                        resultado = true;
                                    }
                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }
                    }
                    else
                    {
                        Usuario usuarioSeleccionado = await CallURL<Usuario>("api/User/Login?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, false, false);
                        if (usuarioSeleccionado != null)
                        {
                            if (usuarioSeleccionado.Usercode.Equals(Usuario.Usercode) && usuarioSeleccionado.Pass.Equals(Usuario.Pass))
                            {
                                Usuario.UrlAplicacion = urlAplicacion;
                                Usuario.DominioAplicacion = dominioAplicacion;
                                try
                                {
                                    var valor = _dataBase.Update(Usuario);
                                    {
                                        resultado = true;
                                    }
                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                { }
            }
            usuariosTemp = null;


            return resultado;
        }

        public bool EliminarUsuarioColegioConfig(Usuario usuario)
        {
            try
            {
                return eliminarEnCascada(usuario);
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Login sin conexion
        public async Task<bool> IniciarSesionSinConexion(string usuario, string password, string urlAplicacion, string dominioAplicacion = "")
        {
            bool resultado = false;

            var usuariosTemp = _dataBase.Table<Usuario>().Where(v => v.Usercode == usuario).Where(v => v.Pass == password).Where(v => v.UrlAplicacion == urlAplicacion).FirstOrDefault();
            if (usuariosTemp != null)
            {
                await UsuariosConSesionActiva(usuariosTemp);
                resultado = true;
            }

            usuariosTemp = null;

            return resultado;
        }
        #endregion

        #region Permisos
        public void AsignarPermisosUsuario(Usuario usuarioHeredado)
        {
            try
            {
                if (usuarioHeredado.Permisos != null && usuarioHeredado.Permisos.Count > 0)
                {

                    try
                    {
                        var mensajesPermiso = usuarioHeredado.Permisos.Where(c => c.Key == 174).FirstOrDefault();
                        if (mensajesPermiso != null && mensajesPermiso.Value != null && mensajesPermiso.Value.Count > 0)
                        {

                            usuarioHeredado.MensajesVisibility = mensajesPermiso.Value[0];
                            if (usuarioHeredado.MensajesVisibility.Value == true)
                            {
                                Usuario.MensajesVisibility = true;
                            }
                        }
                        else
                        {
                            usuarioHeredado.MensajesVisibility = false;
                        }
                    }
                    catch (Exception ex)
                    { }

                    try
                    {
                        var reunionesPermiso = usuarioHeredado.Permisos.Where(c => c.Key == 155).FirstOrDefault();
                        if (reunionesPermiso != null && reunionesPermiso.Value != null && reunionesPermiso.Value.Count > 0)
                        {
                            usuarioHeredado.ReunionesVisibility = reunionesPermiso.Value[0];
                            if (usuarioHeredado.ReunionesVisibility.Value == true)
                            {
                                Usuario.ReunionesVisibility = true;
                            }
                        }
                        else
                        {
                            usuarioHeredado.ReunionesVisibility = false;
                        }
                    }
                    catch (Exception ex)
                    { }

                    try
                    {
                        var cumpleanosPermiso = usuarioHeredado.Permisos.Where(c => c.Key == 306).FirstOrDefault();
                        if (cumpleanosPermiso != null && cumpleanosPermiso.Value != null && cumpleanosPermiso.Value.Count > 0)
                        {
                            usuarioHeredado.CumpleannosVisibility = cumpleanosPermiso.Value[0];
                            if (usuarioHeredado.CumpleannosVisibility.Value == true)
                            {
                                Usuario.CumpleannosVisibility = true;
                            }
                        }
                        else
                        {
                            usuarioHeredado.CumpleannosVisibility = false;
                        }
                    }
                    catch (Exception ex)
                    { }

                    try
                    {
                        var recibosPermiso = usuarioHeredado.Permisos.Where(c => c.Key == 304).FirstOrDefault();
                        if (recibosPermiso != null && recibosPermiso.Value != null && recibosPermiso.Value.Count > 0)
                        {
                            usuarioHeredado.RecibosVisibility = recibosPermiso.Value[0];
                            if (usuarioHeredado.RecibosVisibility.Value == true)
                            {
                                Usuario.RecibosVisibility = true;
                            }
                        }
                        else
                        {
                            usuarioHeredado.RecibosVisibility = false;
                        }
                    }
                    catch (Exception ex)
                    { }

                    try
                    {
                        var actividadesPermiso = usuarioHeredado.Permisos.Where(c => c.Key == 305).FirstOrDefault();
                        if (actividadesPermiso != null && actividadesPermiso.Value != null && actividadesPermiso.Value.Count > 0)
                        {
                            usuarioHeredado.ActividadesVisibility = actividadesPermiso.Value[0];
                            if (usuarioHeredado.ActividadesVisibility.Value == true)
                            {
                                Usuario.ActividadesVisibility = true;
                            }
                        }
                        else
                        {
                            usuarioHeredado.ActividadesVisibility = false;
                        }
                    }
                    catch (Exception ex)
                    { }

                }
                else
                {
                    usuarioHeredado.MensajesVisibility = false;
                    usuarioHeredado.ReunionesVisibility = false;
                    usuarioHeredado.CumpleannosVisibility = false;
                    usuarioHeredado.RecibosVisibility = false;
                    usuarioHeredado.ActividadesVisibility = false;
                }
            }
            catch (Exception ex)
            { }

        }
        #endregion
        #endregion
    }
}
