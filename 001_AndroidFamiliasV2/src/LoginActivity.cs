/*
 * Launcher screen that collects user name, password and school address, signs the user in and
 * opens PrincipalActivity. On create it finds the views, then asynchronously reuses or creates the
 * shared MainViewModel, connects its SQLite database and makes the attachment folder. It then
 * either prefills the form or logs in at once from the stored user. Sign-in goes through
 * IniciarSesion and Sincronizar when a network is present, and through IniciarSesionSinConexion
 * otherwise. Each success path saves the remember choice, applies the language and finishes this
 * activity.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Android.Text.Method;

using EvteNix.Entities;
using SQLite.Net.Platform.XamarinAndroid;
using EvteNix.ViewModels;
using System.Threading.Tasks;
using System.IO;
using Android.Util;
using SQLite.Net.Interop;
using static Android.Views.View;

namespace AndroidFamiliasV2
{
    [Activity(MainLauncher = true, Icon = "@drawable/ic_launcher", Theme = "@android:style/Theme.Holo.Light.NoActionBar", ScreenOrientation =ScreenOrientation.Portrait)]
    public class LoginActivity : FragmentActivity
    {
        private EditText mTextPassword;
        private EditText mTextUserName;
        private EditText mTextSchool;
        private CheckBox mRemember;
        private Button mButtonEnter;
        private View mLoading;

        /// <summary>
        /// Looks up each view by id; the password field gets the default typeface and a password
        /// transformation so typed characters are masked.
        /// </summary>
        private void setupViews()
        {
            this.mTextPassword = (EditText)FindViewById(Resource.Id.textEditPassword);
            this.mTextUserName = FindViewById<EditText>(Resource.Id.textEditUserName);
            this.mTextSchool = FindViewById<EditText>(Resource.Id.textSchool);
            this.mButtonEnter = FindViewById<Button>(Resource.Id.buttonEnter);
            this.mRemember = FindViewById<CheckBox>(Resource.Id.checkboxRemember);
            this.mLoading = FindViewById(Resource.Id.loading_layout);
            this.mTextPassword.Typeface = Typeface.Default;
            this.mTextPassword.TransformationMethod = new PasswordTransformationMethod();
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_login);

            setupViews();
            // initApp is started without waiting, so OnCreate returns while the database is still
            // being connected.
            initApp();
        }

        private async Task initApp()
        {
            // An existing shared view model is kept, so returning to this screen does not discard
            // the loaded user.
            StaticMainViewModel.mainViewModel = StaticMainViewModel.mainViewModel != null ? StaticMainViewModel.mainViewModel : new MainViewModel();
            // Padres.sqlite lives in the app's personal folder; it must be connected before
            // checkedRemember reads the stored user.
            await StaticMainViewModel.mainViewModel.conectarDb(new SQLitePlatformAndroidN(), Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "Padres.sqlite"));
            FilesHelper.createDedicatedFolder(this);
            checkedRemember();

            // The click handler is attached only after the database connects and checkedRemember
            // runs, so taps before then do nothing.
            this.mButtonEnter.Click += (e, v) =>
            {
                if (checkFields())
                {

                    mLoading.Visibility = ViewStates.Visible;
                    login();
                }
                
            };

        }
        private bool checkFields()
        {
           // Text is not trimmed here, so a whitespace-only field passes and is sent as empty
           // after login trims it.
           if (this.mTextUserName.Text == null || this.mTextUserName.Text.Equals("") ||
                 this.mTextPassword.Text == null || this.mTextPassword.Text.Equals("") ||
                 this.mTextSchool.Text == null || this.mTextSchool.Text.Equals(""))
            {
                AlertHelper.showGeneralAlertDialog(this, Resource.String.fieldsEmpty, Resource.String.accept, Resource.String.exception);
                return false;
            }
            return true;
        }
        private void checkedRemember()
        {
            Usuario mUsuario = StaticMainViewModel.mainViewModel.Usuario;
            
            // A remembered user who is not connected gets user name and school prefilled but no
            // password. A connected user is prefilled including the password and logged in at
            // once. Otherwise the form starts empty with the loading view hidden.
            if (mUsuario != null && mUsuario.RecordarUsuario && !mUsuario.Conectado)
            {
                this.mTextUserName.Text = mUsuario.NombreUsuario;
                this.mTextSchool.Text = mUsuario.UrlAplicacion;
                this.mRemember.Checked = true;
                this.mLoading.Visibility = ViewStates.Gone;
            }
            else if (mUsuario != null && mUsuario.Conectado)
            {
                this.mLoading.Visibility = ViewStates.Visible;
                this.mTextUserName.Text = mUsuario.NombreUsuario;
                this.mTextPassword.Text = mUsuario.Password;
                this.mTextSchool.Text = mUsuario.UrlAplicacion;
                this.mRemember.Checked = true;
                login();

            }
            else {
                this.mLoading.Visibility = ViewStates.Gone; 
            }
        }

        private async Task goActivityLogin()
        {
            Usuario usuario = StaticMainViewModel.mainViewModel.Usuario;
            // Users whose person type is ALUMNO or ALUMNO_EMANCIPADO are flagged EsAlumno and
            // saved before the language is applied.
            if (Constants.ALUMNO == usuario.PK_Persona.TipoUsuario 
             || Constants.ALUMNO_EMANCIPADO == usuario.PK_Persona.TipoUsuario)
            {
                usuario.EsAlumno = true;
                await StaticMainViewModel.mainViewModel.GuardarDatosUsuario();
            }

            #region Cambiar Idioma
            Languages.changeLanguage(this, usuario.IdiomaId);
            #endregion

            StartActivity(typeof(PrincipalActivity));
        }
        private async Task login()
        {
           
            if (InternetHelper.checkInternet(this))
            {
                var startSession = await StaticMainViewModel.mainViewModel.IniciarSesion(this.mTextUserName.Text.Trim(), 
                                                                                         this.mTextPassword.Text.Trim(),
                                                                                         this.mTextSchool.Text.Trim(), "");
                // IniciarSesion returns a code: 1 syncs and reports the sync result, 0 and 3
                // report failure, and 2 shows the noSchoolSelected warning and syncs after Accept.
                // Any other code leaves the loading view showing with no message.
                if (1 == startSession)
                {
                    resultLogin(await StaticMainViewModel.mainViewModel.Sincronizar());
                }
                else if (startSession == 0 || startSession == 3)
                {
                    resultLogin(false);
                }
                else if (2 == startSession)
                {
                    this.mLoading.Visibility = ViewStates.Gone;
                    new AlertDialog.Builder(this)
                        .SetTitle(Resource.String.warningTitle)
                        .SetMessage(Resource.String.noSchoolSelected)
                        .SetPositiveButton(Resource.String.accept, new EventHandler<DialogClickEventArgs>((e, v) => {
                            changeSchoolCalendar();
                            // The loading view was hidden to show the warning, so it is shown
                            // again while the sync runs.
                            mLoading.Visibility = ViewStates.Visible;
                        }))
                        .SetCancelable(false)
                        .Show();
                }
            }
            else
            {
                // Without a network, the offline sign-in is tried with the same trimmed fields;
                // success follows the same save, navigate and finish steps as resultLogin.
                bool sesionIniciada = await StaticMainViewModel.mainViewModel.IniciarSesionSinConexion(this.mTextUserName.Text.Trim(), this.mTextPassword.Text.Trim(), this.mTextSchool.Text.Trim(), "");

                if (sesionIniciada)
                {
                    StaticMainViewModel.mainViewModel.Usuario.RecordarUsuario = this.mRemember.Checked;
                    await StaticMainViewModel.mainViewModel.GuardarDatosUsuario();
                    goActivityLogin();
                    this.Finish();
                }
                else
                {
                    this.mLoading.Visibility = ViewStates.Gone;
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.loginBad, Resource.String.accept, Resource.String.exception);
                }
            }
        }

        private async Task changeSchoolCalendar()
        {
            var sync = await StaticMainViewModel.mainViewModel.Sincronizar();
            resultLogin(sync);
        }

        /// <summary>
        /// Shared end of the online paths: false hides the loading view and shows loginBad. True
        /// stores the remember checkbox on the user, saves it, opens the main screen and finishes
        /// this activity, so Back does not return to login.
        /// </summary>
        private async Task resultLogin(Boolean sync)
        {
            if (!sync)
            {
                this.mLoading.Visibility = ViewStates.Gone;
                AlertHelper.showGeneralAlertDialog(this, Resource.String.loginBad, Resource.String.accept, Resource.String.exception);
            }
            else
            {
                StaticMainViewModel.mainViewModel.Usuario.RecordarUsuario = this.mRemember.Checked;
                await StaticMainViewModel.mainViewModel.GuardarDatosUsuario();
                goActivityLogin();
                this.Finish();
            }

        }



    }
}
