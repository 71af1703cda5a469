using EvteNix.Entities;
using EvteNix.Models;
using EvteNix.Providers;
using EvteNix.StaticClass;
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
        NTPClient client = new NTPClient();
        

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

        #region Propiedades
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propiedad) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propiedad)); }

        public enum DataProvider { Local, Server, Rest, Both }
        public static int appStatusDB;
        private readonly object locker = new object();

        public Usuario Usuario { get { return _usuario; } set { _usuario = value; OnPropertyChanged(nameof(Usuario)); } }
        public Personas HijoSelected { get { return _hijoSelected; } set { _hijoSelected = value; OnPropertyChanged(nameof(HijoSelected)); } }
        private SQLiteConnection _conexionOperacion;
        public SQLiteConnection DataBase { get { return _conexionOperacion != null && !_conexionOperacion.IsClosed ? _conexionOperacion : _dataBase; } set { _conexionOperacion = value; } }
        public ISQLitePlatform Platform { get { return _platform; } set { _platform = value; } }
        public string Path { get { return _path; } set { _path = value; } }
        public bool Conexion { get { return _conexion; } set { _conexion = value; } }
        public CancellationTokenSource Cts { get { return _cts; } set { _cts = value; } }
        public bool PBSendingRequest { get { return _pbSendingRequest; } set { _pbSendingRequest = value; OnPropertyChanged(nameof(PBSendingRequest)); } }
        public bool CargandoMensajes { get { return _cargandoMensajes; } set { _cargandoMensajes = value; OnPropertyChanged(nameof(CargandoMensajes)); } }
        public bool Synchronizing { get; set; }
        public string TokenUsuario { get { return Usuario?.Token; } }
        public Usuario UsuarioConfig { get { return _usuarioSelected; } set { _usuarioSelected = value; } }
        public bool PasswordChange { get; set; }
        public bool ResetearDatos { get { return _resetearDatos; } set { _resetearDatos = value; } }
        public bool GetTime { get { return _getTime; } set { _getTime = value; } }
        public DateTime FechaSincronizacionTemp { get { return _fechaSincronizacionTemp; } set { _fechaSincronizacionTemp = value; } }
        public int MensajesSinLeer { get { return _mensajesSinLeer; } set { _mensajesSinLeer = value; OnPropertyChanged(nameof(MensajesSinLeer)); } }
        public int ReunionesNuevas { get { return _reunionesNuevas; } set { _reunionesNuevas = value; OnPropertyChanged(nameof(ReunionesNuevas)); } }
        public int RecibosNuevos { get { return _recibosNuevos; } set { _recibosNuevos = value; OnPropertyChanged(nameof(RecibosNuevos)); } }
        public int NotificacionesTotales { get { return _notificacionesTotales; } }
        public int AnteriorPagina { get { return anteriorPagina; } set { anteriorPagina = value; } }
        public ObservableCollection<Mensajes> AnterioresMensajes { get { return _anterioresMensajes; } set { _anterioresMensajes = value; } }
        public ObservableCollection<Recibos> AnterioresRecibos { get { return _anterioresRecibos; } set { _anterioresRecibos = value; } }
        public List<Group<GenericItem>> GroupTareas { get { return _groupTareas; } set { _groupTareas = value; OnPropertyChanged(nameof(GroupTareas)); } }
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
                                    token = TokenUsuario;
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
            var usuariosTemp = await CallURL<List<Usuario>>("api/User/GetUserExists?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, true, false);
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
                        usuarioHeredado = await CallURL<Usuario>("api/User/Login?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, true, false);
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
                                    resultado = 1;
                                }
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
                var usuariosTemp = await CallURL<List<Usuario>>("api/User/GetUserExists?userCode=" + AllStatic.Encode(usuario.Usercode) + "&pass=" + AllStatic.Encode(usuario.Pass) + "&domain=" + usuario.Domain, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, true, false);
                if (usuariosTemp != null)
                {
                    var usuarioTemp = usuariosTemp.Where(s => s.UrlAplicacion.Equals(usuario.UrlAplicacion)).FirstOrDefault();
                    if (usuarioTemp != null)
                    {
                        usuario.LastUpdate = Config.LastUpdate;
                        Usuario usuarioHeredado = await CallURL<Usuario>("api/User/LoginConUltimaActualizacion", "POST", usuario, null, true, false);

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
                                        var resultadocheck = await CallURL<SincronizationUpdate>("api/User/GetUltimaActualizacionGeneral", "POST", usuarioHeredado, null, true, false);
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
                                                    string fotoSinEspacios = null;
                                                    if (hijo.Foto != null)
                                                    {
                                                        fotoSinEspacios = string.Concat(hijo.Foto.Where(
                                                        c => !Char.IsWhiteSpace(c)));
                                                    }

                                                    byte[] sByte = Encoding.UTF8.GetBytes(hijo.Persona + fotoSinEspacios);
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
                                        if (Usuario.Foto?.File != Usuario.FotoMasculina || Usuario.Foto?.File != Usuario.FotoFemenina || Usuario.Foto?.File != Usuario.FotoPadre || Usuario.Foto?.File != Usuario.FotoMadre || Usuario.Foto?.File != Usuario.FotoHombre || Usuario.Foto?.File != Usuario.FotoMujer || Usuario.Foto?.File != Usuario.LogoColegio)
                                        {
                                            try
                                            {
                                                _dataBase.Insert(Usuario);
                                                _dataBase.Update(Usuario);
                                            }
                                            catch { }
                                        }

                                        GetAllNotificaciones(AllStatic.traerMensajes);
                                        Avisos.FechaRecuperada = DateTime.MinValue;
                                        Avisos.FechaSeleccionarInicio = AllStatic.FechaNTP;
                                        Avisos.FechaSeleccionarInicio = AllStatic.InicioSemana(Avisos.FechaSeleccionarInicio);
                                        Avisos.FechaSeleccionarFin = Avisos.FechaSeleccionarInicio.AddDays(6);

                                        resultado = usuarioHeredado.Token != null;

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
                        else
                        {
                            resultado = false;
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
                        Task<bool> tareaContador = ActualizarContadoresAsync(Usuario);
                        Task tareaComprobarHerencia = ComprobarUsuariosHeredados();
                        Task<bool> tareaFotos = ActualizarFotosMostrarCalendarioAsync(Usuario);
                        await Task.WhenAll(tareaenviarInformeCliente, tareaContador, tareaComprobarHerencia, tareaFotos);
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
            bool resultado = false;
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
                                    _dataBase.Update(tarea);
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
                                    _dataBase.Update(foro);
                                }
                            }
                            catch
                            { }
                        }
                    }
                }

                resultado = true;
                return resultado;
            }
            catch { }
            return resultado;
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
            bool resultado = false;
            try
            {



                MensajesContadores mensajesLeidosNoLeidos = await CallURL<MensajesContadores>("api/Contador/MensajesCount?id=" + usuarioHeredado.UserId + "&userType=" + usuarioHeredado.UserType + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (mensajesLeidosNoLeidos != null)
                {
                    MensajesSinLeer = mensajesLeidosNoLeidos.MensajesNoLeidos;
                    usuarioHeredado.MensajesNuevos = mensajesLeidosNoLeidos.MensajesNoLeidos;
                    Usuario.MensajesNovistos = mensajesLeidosNoLeidos.MensajesNoLeidos + mensajesLeidosNoLeidos.MensajesNoRespondidos;

                }

                EventosContador eventosLeidosNoLeidos = await CallURL<EventosContador>("api/Contador/EventosCount?id=" + usuarioHeredado.UserId + "&userType=" + usuarioHeredado.UserType + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (eventosLeidosNoLeidos != null)
                {
                    usuarioHeredado.ReunionesNuevas = eventosLeidosNoLeidos.EventosNoLeidos;
                    ReunionesNuevas = usuarioHeredado.ReunionesNuevas;
                    Usuario.ReunionesNovistas = eventosLeidosNoLeidos.EventosPasados;
                }

                RecibosContador recibosLeidosNoLeidos = await CallURL<RecibosContador>("api/Contador/RecibosCount?id=" + usuarioHeredado.UserId + "&userType=" + usuarioHeredado.UserType + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (recibosLeidosNoLeidos != null)
                {
                    usuarioHeredado.RecibosNuevos = recibosLeidosNoLeidos.RecibosNoVistos;
                    RecibosNuevos = usuarioHeredado.RecibosNuevos;
                }

                ActividadesPersonaContador actividadesPendientes = await CallURL<ActividadesPersonaContador>("api/Contador/ActividadesCount?id=" + usuarioHeredado.UserId + "&userType=" + usuarioHeredado.UserType + "&Token=" + usuarioHeredado.Token, "GET", usuarioHeredado);
                if (actividadesPendientes != null)
                {
                    usuarioHeredado.ActividadesNuevas = actividadesPendientes.ActividadesPendientes;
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
                        if (contadorAlumno == null)
                        {
                            contadorAlumno = new Contador { PersonaId = usuarioHeredado.HijoUsuario.PersonaId };
                            usuarioHeredado.Contadores.Add(contadorAlumno);
                        }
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
                                if (valor == 0) _dataBase.Insert(contadorAlumno);
                            }
                            catch
                            { }
                        }

                        AsignarContadoresHijo(usuarioHeredado.HijoUsuario, usuarioHeredado);

                    }
                }
                resultado = true;
                return resultado;
            }
            catch { }
            return resultado;
        }

        private async Task<bool> ActualizarContadoresHijoAsync(Personas hijo, Usuario usuarioHeredado)
        {
            bool resultado = false;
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
                    if (contadorAlumno == null)
                    {
                        contadorAlumno = new Contador { PersonaId = hijo.PersonaId };
                        usuarioHeredado.Contadores.Add(contadorAlumno);
                    }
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
                            if (_dataBase.Update(contadorAlumno) == 0) _dataBase.Insert(contadorAlumno);
                        }
                        catch
                        { }
                    }

                    AsignarContadoresHijo(hijo, usuarioHeredado);
                }
                resultado = true;
                return resultado;
            }
            catch { }
            return resultado;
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
                    recibos = valoresContadores.Where<EstadosInt>(con => con.Key == (int)EstadosContadores.ReciboSinLeer).FirstOrDefault();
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
                    actividades = valoresContadores.Where<EstadosInt>(con => con.Key == (int)EstadosContadores.ActividadSinFirmar).FirstOrDefault();
                }

                if ((actividades != null) && (hijo.ActividadesNoVistas < 1))
                {
                    hijo.ActividadesNoVistas = actividades.Value;
                }

                hijo.LeerNotificacionesTotales();
                LeerNotificacionesTotalesPadre();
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
                        usuarioHeredado.HijoUsuario = Usuario.PK_Colegio?.HijosColegio?.FirstOrDefault(h => h.PersonaId == usuarioHeredado.HijoUsuario?.PersonaId) ?? usuarioHeredado.HijoUsuario;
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
            var usuariosTemp = await CallURL<List<Usuario>>("api/User/GetUserExists?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, true, false);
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
                    var usuarioSeleccionado = await CallURL<Usuario>("api/User/Login?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, true, false);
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
                                    _dataBase.Update(Usuario);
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
            var usuariosTemp = await CallURL<List<Usuario>>("api/User/GetUserExists?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, true, false);
            bool resultado = false;
            if (usuariosTemp != null)
            {
                try
                {
                    Usuario usuarioTemp = usuariosTemp.Where(s => s.Id.Equals(usuarioConfig.Id)).FirstOrDefault();
                    if (usuarioTemp != null && usuarioTemp.Value == true)
                    {
                        Usuario usuarioSeleccionado = await CallURL<Usuario>("api/User/Login?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, true, false);
                        if (usuarioSeleccionado != null)
                        {
                            if (usuarioSeleccionado.Usercode.Equals(Usuario.Usercode) && usuarioSeleccionado.Pass.Equals(Usuario.Pass))
                            {
                                Usuario.UrlAplicacion = urlAplicacion;
                                Usuario.DominioAplicacion = dominioAplicacion;
                                try
                                {
                                    _dataBase.Update(Usuario);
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
                        Usuario usuarioSeleccionado = await CallURL<Usuario>("api/User/Login?userCode=" + AllStatic.Encode(usuario) + "&pass=" + AllStatic.Encode(password) + "&domain=" + dominioAplicacion, "GET", new Usuario() { Usercode = null, Pass = null, Constring = null }, null, true, false);
                        if (usuarioSeleccionado != null)
                        {
                            if (usuarioSeleccionado.Usercode.Equals(Usuario.Usercode) && usuarioSeleccionado.Pass.Equals(Usuario.Pass))
                            {
                                Usuario.UrlAplicacion = urlAplicacion;
                                Usuario.DominioAplicacion = dominioAplicacion;
                                try
                                {
                                    _dataBase.Update(Usuario);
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
                        var mensajesPermiso = usuarioHeredado.Permisos.Where(c => c.Key == (int)EstadosContadores.MensajeNuevo).FirstOrDefault();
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
                        var reunionesPermiso = usuarioHeredado.Permisos.Where(c => c.Key == (int)EstadosContadores.ReunionNueva).FirstOrDefault();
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
                        var cumpleanosPermiso = usuarioHeredado.Permisos.Where(c => c.Key == (int)EstadosContadores.CumpleannosSinRevisar).FirstOrDefault();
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
                        var recibosPermiso = usuarioHeredado.Permisos.Where(c => c.Key == (int)EstadosContadores.ReciboSinLeer).FirstOrDefault();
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
                        var actividadesPermiso = usuarioHeredado.Permisos.Where(c => c.Key == (int)EstadosContadores.ActividadSinFirmar).FirstOrDefault();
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

        #region Base de datos y sesion
        public async Task conectarDb(ISQLitePlatform platform, string path)
        {
            Platform = platform;
            Path = path;
            _dataBase = new SQLiteConnection(platform, path);
            foreach (var tipo in new[] { typeof(Usuario), typeof(Personas), typeof(Colegios), typeof(Contador), typeof(Tareas), typeof(Foro), typeof(FechasSincro),
                typeof(Avisos), typeof(Circulares), typeof(Boletines), typeof(Autorizaciones), typeof(Entrevistas), typeof(Reuniones), typeof(EventoPersonalPeriodicidad),
                typeof(IncidenciasAlumno), typeof(ActividadesPersona), typeof(Recibos), typeof(ReciboConcepto), typeof(Cumpleannos), typeof(Mensajes),
                typeof(ModeloCalificacionesAlumnoEvaluacionMovilidad), typeof(ModeloEvaluacionesAlumnoCalificacionesMovilidad), typeof(CalificacionesCuadernoMateria), typeof(Configuracion) })
            {
                _dataBase.CreateTable(tipo);
            }
            Conexion = true;
            var guardados = _dataBase.Table<Usuario>().ToList();
            var usuarioGuardado = guardados.LastOrDefault(u => u.Conectado) ?? guardados.LastOrDefault(u => u.RecordarUsuario);
            if (usuarioGuardado != null)
            {
                CargarDatosUsuario(usuarioGuardado);
            }
            await Task.CompletedTask;
        }

        private void CargarDatosUsuario(Usuario usuario)
        {
            usuario.PK_Persona = _dataBase.Table<Personas>().Where(p => p.PersonaId == usuario.PersonaId).FirstOrDefault();
            usuario.PK_Colegio = _dataBase.Table<Colegios>().Where(c => c.ColegioId == usuario.ColegioId && c.PersonaId == usuario.PersonaId).FirstOrDefault() ?? new Colegios();
            usuario.PK_Colegio.HijosColegio = new ObservableCollection<Personas>(_dataBase.Table<Personas>().Where(p => p.PadreId == usuario.PersonaId).ToList());
            usuario.Hijos = usuario.PK_Colegio.HijosColegio;
            Usuario = usuario;
        }

        public async Task GuardarDatosUsuario()
        {
            foreach (var otro in _dataBase.Table<Usuario>().Where(u => u.Conectado && u.IdLocal != Usuario.IdLocal).ToList())
            {
                otro.Conectado = false;
                UpdateDB(otro);
            }
            Usuario.Conectado = true;
            if (Usuario.IdLocal == 0)
            {
                InsertDB(Usuario);
            }
            else
            {
                UpdateDB(Usuario);
            }
            if (Usuario.PK_Persona != null)
            {
                Usuario.PK_Persona.PersonaId = Usuario.PK_Persona.PersonaId ?? Usuario.PersonaId;
                GuardarPersona(Usuario.PK_Persona);
            }
            if (Usuario.PK_Colegio != null)
            {
                Usuario.PK_Colegio.PersonaId = Usuario.PersonaId;
                var colegio = _dataBase.Table<Colegios>().Where(c => c.ColegioId == Usuario.PK_Colegio.ColegioId && c.PersonaId == Usuario.PersonaId).FirstOrDefault();
                Usuario.PK_Colegio.IdLocal = colegio != null ? colegio.IdLocal : 0;
                if (colegio == null) InsertDB(Usuario.PK_Colegio); else UpdateDB(Usuario.PK_Colegio);
                foreach (var hijo in Usuario.PK_Colegio.HijosColegio ?? new ObservableCollection<Personas>())
                {
                    hijo.PadreId = Usuario.PersonaId;
                    GuardarPersona(hijo);
                }
            }
            await Task.CompletedTask;
        }

        private void GuardarPersona(Personas persona)
        {
            var guardada = _dataBase.Table<Personas>().Where(p => p.PersonaId == persona.PersonaId).FirstOrDefault();
            persona.IdLocal = guardada != null ? guardada.IdLocal : 0;
            if (guardada == null) InsertDB(persona); else UpdateDB(persona);
        }

        public async Task CerrarSesion()
        {
            Usuario.Conectado = false;
            UpdateDB(Usuario);
            HijoSelected = null;
            await Task.CompletedTask;
        }

        private async Task UsuariosConSesionActiva(Usuario usuario)
        {
            CargarDatosUsuario(usuario);
            await Task.CompletedTask;
        }

        public ObservableCollection<Usuario> ObtenerUsuariosPersonaLoggeada()
        {
            return ObtenerUsuariosPersonaLoggeadaWithoutDb();
        }

        private ObservableCollection<Usuario> ObtenerUsuariosPersonaLoggeadaWithoutDb()
        {
            var usuarios = _dataBase.Table<Usuario>().Where(u => u.Usercode == Usuario.Usercode && !u.EsHijo).ToList()
                .GroupBy(u => u.UrlAplicacion).Select(cuenta => cuenta.FirstOrDefault(u => u.IdLocal == Usuario.IdLocal) ?? cuenta.Last()).ToList();
            foreach (var usuario in usuarios)
            {
                usuario.PK_Colegio = _dataBase.Table<Colegios>().Where(c => c.ColegioId == usuario.ColegioId && c.PersonaId == usuario.PersonaId).FirstOrDefault();
            }
            return new ObservableCollection<Usuario>(usuarios);
        }

        private bool eliminarEnCascada(Usuario usuario)
        {
            if (usuario.IdLocal == Usuario.IdLocal)
            {
                return false;
            }
            return _dataBase.Delete(usuario) == 1;
        }

        private int InsertDB(object objeto)
        {
            lock (locker)
            {
                return DataBase.Insert(objeto);
            }
        }

        private int UpdateDB(object objeto)
        {
            lock (locker)
            {
                return DataBase.Update(objeto);
            }
        }

        private void TransferInfoUsuarioHeredadoMainUsuario(Usuario usuario, Usuario usuarioHeredado)
        {
            usuario.Token = usuarioHeredado.Token;
            usuario.Id = usuarioHeredado.Id;
            usuario.PersonaId = usuarioHeredado.PersonaId;
            usuario.UserId = usuarioHeredado.UserId;
            usuario.UserType = usuarioHeredado.UserType;
            usuario.ColegioId = usuarioHeredado.ColegioId;
            usuario.IdiomaId = usuarioHeredado.IdiomaId;
            usuario.UrlBaseStorage = usuarioHeredado.UrlBaseStorage;
            usuario.SubidasVisibility = usuarioHeredado.SubidasVisibility;
            usuario.SincronizacionStatus = usuarioHeredado.SincronizacionStatus;
            usuario.UltimaSincronizacion = usuarioHeredado.UltimaSincronizacion;
            usuario.Permisos = usuarioHeredado.Permisos;
            usuario.Contadores = usuarioHeredado.Contadores;
            usuario.HijoUsuario = usuarioHeredado.HijoUsuario;
            usuario.PK_Persona = usuarioHeredado.PK_Persona;
            usuario.PK_Colegio = usuarioHeredado.PK_Colegio;
            usuario.Hijos = usuarioHeredado.PK_Colegio?.HijosColegio;
            usuario.FotoMasculina = usuarioHeredado.FotoMasculina;
            usuario.FotoFemenina = usuarioHeredado.FotoFemenina;
            usuario.FotoPadre = usuarioHeredado.FotoPadre;
            usuario.FotoMadre = usuarioHeredado.FotoMadre;
            usuario.FotoHombre = usuarioHeredado.FotoHombre;
            usuario.FotoMujer = usuarioHeredado.FotoMujer;
            usuario.LogoColegio = usuarioHeredado.LogoColegio;
            Config.LastUpdate = DateTime.Now;
            AsignarPermisosUsuario(usuario);
        }

        private void Dispose()
        {
            _cts?.Dispose();
            _cts = null;
        }

        private string getAdapter()
        {
            var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .OrderBy(i => i.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
            var adaptador = interfaces.FirstOrDefault();
            return adaptador != null ? adaptador.NetworkInterfaceType.ToString() : AllStatic.NONE;
        }

        private void UsuarioActivarSincronizar(Usuario usuario)
        {
            usuario.Sincronizar = true;
            if (usuario.IdLocal != 0) UpdateDB(usuario);
        }

        private void UsuarioDesactivarSincronizar(Usuario usuario)
        {
            if (usuario == null) return;
            usuario.Sincronizar = false;
            if (usuario.IdLocal != 0) UpdateDB(usuario);
        }

        private async Task<bool> ActualizarCalendarioEscolarAsync()
        {
            var colegio = Usuario.PK_Colegio;
            if (colegio == null)
            {
                return false;
            }
            var guardado = _dataBase.Table<Colegios>().Where(c => c.ColegioId == colegio.ColegioId && c.PersonaId == Usuario.PersonaId).FirstOrDefault();
            await Task.CompletedTask;
            return guardado != null && guardado.CalendarioEscolarId != colegio.CalendarioEscolarId;
        }

        private async Task<bool> ActualizarFotosMostrarCalendarioAsync(Usuario usuario)
        {
            var personas = new List<Personas>();
            if (usuario.PK_Persona != null) personas.Add(usuario.PK_Persona);
            if (usuario.PK_Colegio?.HijosColegio != null) personas.AddRange(usuario.PK_Colegio.HijosColegio);
            foreach (var persona in personas)
            {
                Foto foto = await CallURL<Foto>("api/User/GetFoto?id=" + persona.PersonaId + "&type=" + persona.TipoPersonaS + "&Token=" + usuario.Token, "GET", usuario);
                if (foto != null && !string.IsNullOrWhiteSpace(foto.File))
                {
                    persona.Foto = foto.File;
                    if (persona == usuario.PK_Persona) usuario.Foto = foto;
                }
            }
            return true;
        }

        private void GetAllNotificaciones(bool traerMensajes)
        {
            LeerNotificacionesTotalesPadre(traerMensajes);
        }

        private void LeerNotificacionesTotalesPadre(bool contarMensajes = true)
        {
            int total = ReunionesNuevas + RecibosNuevos + (contarMensajes ? MensajesSinLeer : 0);
            foreach (var hijo in Usuario?.PK_Colegio?.HijosColegio ?? new ObservableCollection<Personas>())
            {
                hijo.LeerNotificacionesTotales();
                total += hijo.NotificacionesTotales;
            }
            _notificacionesTotales = total;
            OnPropertyChanged(nameof(NotificacionesTotales));
            if (Usuario?.PK_Persona != null) Usuario.PK_Persona.NotificacionesTotales = total;
        }

        private async Task<bool> enviarInformeCliente(Usuario usuario)
        {
            var informe = new ErrorLog() { ErrorResult = getAdapter() + "|" + (Usuario.UltimaSincronizacion?.ToString("u") ?? "") };
            var respuesta = await CallURL<List<bool>>("api/User/GetLastLogFileStatus?id=" + usuario.PersonaId + "&Token=" + usuario.Token, "POST", usuario, informe);
            return respuesta != null && respuesta.Count > 0 && respuesta[0];
        }

        private async Task GetUsuariosHeredados(Usuario usuario)
        {
            var heredados = await CallURL<ObservableCollection<Usuario>>("api/User/GetUsuariosHeredados?id=" + usuario.PersonaId + "&Token=" + usuario.Token, "GET", usuario);
            if (heredados != null)
            {
                usuario.UsuariosHeredados = heredados;
            }
        }

        private async Task KeepAliveAsync(Usuario usuarioHeredado)
        {
            var renovado = await CallURL<Usuario>("api/User/LoginConUltimaActualizacion", "POST", usuarioHeredado, null, true, false);
            if (renovado != null && renovado.Token != null)
            {
                usuarioHeredado.Token = renovado.Token;
            }
        }

        private async Task GetLogColegio(Usuario usuarioHeredado)
        {
            // The linked login's own sync: its token, context, school, person and children.
            await ObtenerLoginHeredadoSincro(usuarioHeredado);
        }

        private async Task ComprobarEstadoTransaccion()
        {
            if (DataBase != null && DataBase.IsInTransaction)
            {
                DataBase.Commit();
            }
            await Task.CompletedTask;
        }

        private void AsignarUsuarioPadre(string padreId)
        {
            if (string.IsNullOrEmpty(padreId) || Usuario == null || Usuario.PersonaId == padreId)
            {
                return;
            }
            var padre = _dataBase.Table<Usuario>().Where(u => u.PersonaId == padreId && !u.EsHijo).FirstOrDefault();
            if (padre != null)
            {
                CargarDatosUsuario(padre);
            }
        }

        private async Task<DateTime> getFechaSincroAviso(string alumnoId)
        {
            var fecha = DataBase.Table<FechasSincro>().Where(f => f.PersonaId == alumnoId).FirstOrDefault();
            await Task.CompletedTask;
            return fecha != null ? fecha.FechaSincroAvisosHijo : DateTime.MinValue;
        }
        #endregion

        #region Auxiliares
        public MainViewModel()
        {
            EvteNix.Synchronizations.Settings.Temporizador = Sincronizartemp;
        }

        private string FormatDate(DateTime fecha)
        {
            return fecha.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        private string FormatDateNormalSinHoras(DateTime fecha)
        {
            return fecha.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        private string FormatDateNormalEscape(DateTime fecha)
        {
            return Uri.EscapeDataString(fecha.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        }

        private string FormatUrlAplicacion(string urlAplicacion)
        {
            return urlAplicacion.Trim().ToLowerInvariant().Replace("/api/", "").TrimEnd('/');
        }

        private string ObtenerGuidAleatorio()
        {
            return Guid.NewGuid().ToString();
        }

        private string ObtenerStringInicioRuta()
        {
            return "Colegio (salida)";
        }

        private string ObtenerStringFinalRuta()
        {
            return "Colegio (llegada)";
        }

        private T TratarJSON<T>(object json) where T : new()
        {
            if (json == null)
            {
                return new T();
            }
            return JsonConvert.DeserializeObject<T>(json as string ?? JsonConvert.SerializeObject(json)) ?? new T();
        }

        private void InsertCategoriaPreferencias(string categoria)
        {
            if (categoria == "EstadoTareas")
            {
                EvteNix.IServices.CategoriaPreferencias.RealUltimaSincroTareas = DateTime.Now.ToString("u");
            }
        }

        private async Task<DateTime?> ObtenerUltimaSincroTareas()
        {
            var fecha = DataBase.Table<FechasSincro>().Where(f => f.PersonaId == Usuario.PersonaId).FirstOrDefault();
            DateTime ultima;
            await Task.CompletedTask;
            return fecha != null && DateTime.TryParse(fecha.UltimaSincroTareas, out ultima) ? ultima : (DateTime?)null;
        }

        private async Task<string> ObtenerTokenAzure(Usuario usuario)
        {
            var token = await CallURL<TokenStorageFoto>(EvteNix.Properties.Resources.UrlObtenerTokenStorage, "GET", usuario);
            return token != null ? token.Token : "";
        }

        private void GetAzureTime() { PedirHoraNTP(); }

        private void GetAppleTime() { PedirHoraNTP(); }

        private void GetGoogleTime() { PedirHoraNTP(); }

        private async void PedirHoraNTP()
        {
            GetTime = true;
            var hora = await client.ObtenerHora(150);
            if (GetTime)
            {
                // Every time server is the one of the setting: when it doesn't answer, the local clock is used at once.
                FechaSincronizacionTemp = hora ?? DateTime.Now;
                AllStatic.FechaNTP = FechaSincronizacionTemp;
                GetTime = false;
            }
        }

        private void ObtenerFechaExp(Usuario usuario)
        {
            var partes = usuario.Token?.Split('.');
            if (partes == null || partes.Length != 3)
            {
                return;
            }
            var carga = partes[1].Replace('-', '+').Replace('_', '/');
            carga = carga.PadRight(carga.Length + (4 - carga.Length % 4) % 4, '=');
            var exp = Newtonsoft.Json.Linq.JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(carga))).Value<long?>("exp");
            if (exp != null)
            {
                usuario.FechaExp = DateTimeOffset.FromUnixTimeSeconds(exp.Value).LocalDateTime;
            }
        }

        private Personas ObtenerDatosHijo(Personas hijo, Usuario usuarioHeredado)
        {
            var guardado = _dataBase.Table<Personas>().Where(p => p.PersonaId == hijo.PersonaId).FirstOrDefault();
            if (guardado != null && string.IsNullOrEmpty(hijo.Foto))
            {
                hijo.Foto = guardado.Foto;
            }
            AsignarContadoresHijo(hijo, usuarioHeredado);
            return hijo;
        }

        private async Task ObtenerDatosContexto(string url, Usuario usuario)
        {
            var contexto = await CallURL<Contexto>(url + "?aplicacionId=" + EvteNix.Properties.Resources.AplicacionId, "GET", usuario, null, true, true, usuario.Token);
            if (contexto != null)
            {
                usuario.PK_Persona = contexto.Persona;
                usuario.PK_Colegio = contexto.Colegio;
                usuario.PersonaId = contexto.Persona?.PersonaId;
                UpdateDB(usuario);
                PasswordChange = true;
            }
        }

        private void ResetDB(Usuario usuario)
        {
            foreach (var tabla in new[] { "Avisos", "Circulares", "Boletines", "Autorizaciones", "Entrevistas", "IncidenciasAlumno", "Tareas", "FechasSincro", "Colegios" })
            {
                _dataBase.Execute("DELETE FROM " + tabla);
            }
            ResetearDatos = false;
        }

        private void DeleteDB(Personas persona)
        {
            DataBase.Execute("DELETE FROM Personas WHERE PersonaId = ?", persona.PersonaId);
        }

        private ObservableCollection<Entrevistas> FetchInterviews(string alumnoId, Usuario usuarioHeredado)
        {
            var entrevistas = new ObservableCollection<Entrevistas>(_dataBase.Table<Entrevistas>().Where(e => e.AlumnoId == alumnoId).OrderBy(e => e.FechaInicio));
            if (HijoSelected != null && HijoSelected.PersonaId == alumnoId)
            {
                HijoSelected.Entrevistas = entrevistas;
            }
            return entrevistas;
        }

        private void LoadBulkData(List<Entrevistas> entrevistas, string alumnoId)
        {
            foreach (var entrevista in entrevistas ?? new List<Entrevistas>())
            {
                entrevista.AlumnoId = alumnoId;
                DataBase.Execute("DELETE FROM Entrevistas WHERE Id = ? AND AlumnoId = ?", entrevista.Id, alumnoId);
                InsertDB(entrevista);
            }
        }

        private void DeleteInterviews(List<string> eliminadas, string alumnoId)
        {
            foreach (var id in eliminadas ?? new List<string>())
            {
                DataBase.Execute("DELETE FROM Entrevistas WHERE Id = ? AND AlumnoId = ?", id, alumnoId);
            }
        }

        private ObservableCollection<Reuniones> FetchMeetings(Usuario usuario)
        {
            var reuniones = new ObservableCollection<Reuniones>(_dataBase.Table<Reuniones>().Where(r => r.PadreId == usuario.PersonaId).OrderBy(r => r.FechaInicio));
            usuario.Reuniones = reuniones;
            return reuniones;
        }

        private void LoadMeetingsBulkData(List<Reuniones> reuniones, Usuario usuario)
        {
            foreach (var reunion in reuniones ?? new List<Reuniones>())
            {
                reunion.PadreId = usuario.PersonaId;
                reunion.ReunionPadreId = reunion.ReunionPadreId ?? reunion.Id;
                DataBase.Execute("DELETE FROM Reuniones WHERE Id = ? AND PadreId = ?", reunion.Id, usuario.PersonaId);
                InsertDB(reunion);
            }
        }

        private void DeleteMeetings(List<string> eliminadas, string personaId)
        {
            foreach (var id in eliminadas ?? new List<string>())
            {
                DataBase.Execute("DELETE FROM Reuniones WHERE ReunionPadreId = ? AND PadreId = ?", id, personaId);
            }
        }
        #endregion
    }
}
