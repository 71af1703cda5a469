/*
 * Settings screen that lists the school accounts saved for the logged-in person and lets the user
 * add, edit or remove them, or wipe and reload all data. refreshSchools rebuilds the list from the
 * shared view model as one TextView per account. Tapping an account fills the form and sets
 * mLastSchoolSelected, while the add button clears both. clickAcceptSchool then uses
 * mLastSchoolSelected to choose between adding and editing. The form and the list are swapped by
 * toggling four views together, and the same toggle appears in both back handlers and after a
 * successful save.
 */
namespace AndroidFamiliasV2
{
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.Graphics;
    using Android.OS;
    using Android.Runtime;
    using Android.Text;
    using Android.Text.Method;
    using Android.Views;
    using Android.Widget;
    using EvteNix.Entities;
    using System;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;

    [Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AjustesActivity : Activity
    {
        private View mLoading;
        /// <summary>
        /// The account being edited, or null when adding. A long press also sets it, so the removal
        /// dialog, which receives this activity, can tell which account was chosen.
        /// </summary>
        public Usuario mLastSchoolSelected;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.layout_ajustes);
            configureActionbar();
            setupViews();
            refreshSchools();
        }

        public void setupViews() {
            mLoading = FindViewById(Resource.Id.mLoading);

            // Clearing the fields and setting mLastSchoolSelected to null puts the form in add
            // mode before it is shown over the list.
            FindViewById(Resource.Id.layoutAnadirColegio).Click += (e, v) => {
                FindViewById<TextView>(Resource.Id.textViewUsuarioSelected).Text = "";
                FindViewById<TextView>(Resource.Id.textViewContrasenaSelected).Text = "";
                FindViewById<TextView>(Resource.Id.textViewColegioSelected).Text = "";
                mLastSchoolSelected = null;
                FindViewById(Resource.Id.layoutAnadirModificarColegio).Visibility = ViewStates.Visible;
                FindViewById(Resource.Id.layoutListaColegios).Visibility = ViewStates.Invisible;
                FindViewById(Resource.Id.layoutRuletaMenu).Visibility = ViewStates.Invisible;
                FindViewById(Resource.Id.mBgButton).Visibility = ViewStates.Visible;
            };

            FindViewById(Resource.Id.layoutActualizarDatos).Click += (e, v) =>
            {
                AlertDialog.Builder alertDialog = new AlertDialog.Builder(this);
                alertDialog.SetTitle(Resource.String.alert_actualizar_datos_title);
                alertDialog.SetMessage(Resource.String.alert_actualizar_datos_message);
                alertDialog.SetPositiveButton(Resource.String.si, delegate
                {
                    // Only with a connection: it sets ResetearDatos on the shared view model and
                    // restarts at LoginActivity.
                    if (InternetHelper.checkInternet(this))
                    {
                        StaticMainViewModel.mainViewModel.ResetearDatos = true;

                        Intent intent = new Intent(this, typeof(LoginActivity));
                        // ClearTask together with NewTask removes every activity in the task, so
                        // back cannot return to screens holding the old data.
                        intent.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
                        StartActivity(intent);
                        Finish();
                    }
                    else {
                        AlertHelper.showGeneralAlertDialog(this, Resource.String.no_acceso_internet, Resource.String.dialog_error_titulo, Resource.String.si);
                    }
                });
                alertDialog.SetNegativeButton(Resource.String.no, delegate
                {
                });
                // The dialog cannot be dismissed by tapping outside it; the user must pick yes or
                // no.
                alertDialog.SetCancelable(false);
                alertDialog.Show();
            };

            FindViewById(Resource.Id.mClickAceptar).Click += (e, v) => {
                clickAcceptSchool();
            };
            FindViewById<TextView>(Resource.Id.textViewContrasenaSelected).Typeface = Typeface.Default;
            // Masks the password field's text, including values copied in from a saved account.
            FindViewById<TextView>(Resource.Id.textViewContrasenaSelected).TransformationMethod = new PasswordTransformationMethod();
        }

        public void refreshSchools() {
            LinearLayout layoutColeosListadoSave = FindViewById<LinearLayout>(Resource.Id.layoutColeosListadoSave);
            // Existing rows are removed first, so rebuilding after a save does not duplicate
            // accounts.
            layoutColeosListadoSave.RemoveAllViews();
            ObservableCollection<Usuario> schools = StaticMainViewModel.mainViewModel.ObtenerUsuariosPersonaLoggeada();

            // One LayoutParams object is shared by every row: margin3 on the left, top and right,
            // and 0 at the bottom.
            LinearLayout.LayoutParams lparams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
            lparams.SetMargins(Resources.GetDimensionPixelSize(Resource.Dimension.margin3), Resources.GetDimensionPixelSize(Resource.Dimension.margin3), Resources.GetDimensionPixelSize(Resource.Dimension.margin3), 0);

            if (schools != null) {
                foreach (Usuario col in schools) {
                    TextView colText = new TextView(this);
                    colText.Ellipsize = TextUtils.TruncateAt.End;
                    colText.SetTextColor(Resources.GetColor(Resource.Color.color_text));
                    colText.Text = col.PK_Colegio.Nombre;
                    colText.TextSize = 18f;
                    colText.Typeface = Typeface.Default;
                    colText.LayoutParameters = lparams;
                    // Each iteration's col is a fresh variable, so each handler fills the form
                    // with its own account's stored name, password and URL.
                    colText.Click += (e,v) => {
                        FindViewById<TextView>(Resource.Id.textViewUsuarioSelected).Text = col.NombreUsuario;
                        FindViewById<TextView>(Resource.Id.textViewContrasenaSelected).Text = col.Password;
                        FindViewById<TextView>(Resource.Id.textViewColegioSelected).Text = col.UrlAplicacion;
                        mLastSchoolSelected = col;
                        FindViewById(Resource.Id.layoutAnadirModificarColegio).Visibility = ViewStates.Visible;
                        FindViewById(Resource.Id.mBgButton).Visibility = ViewStates.Visible;
                        FindViewById(Resource.Id.layoutListaColegios).Visibility = ViewStates.Invisible;
                        FindViewById(Resource.Id.layoutRuletaMenu).Visibility = ViewStates.Invisible;
                    };
                    colText.LongClick += (e,v) => {
                        // A long press on the currently logged-in account does nothing; only other
                        // accounts can be offered for removal.
                        if (StaticMainViewModel.mainViewModel.Usuario.PersonaId != col.PersonaId) {
                            mLastSchoolSelected = col;
                            AlertHelper.showGeneralAlertRemoveSchool(this);
                        }
                    };
                    layoutColeosListadoSave.AddView(colText);
                }
            }
        }

        private bool checkFields() {
            // Fails when any of the three fields is null or empty. Only the first missing field,
            // in the order user, password, school, gets an alert.
            if (FindViewById<TextView>(Resource.Id.textViewUsuarioSelected).Text == null || FindViewById<TextView>(Resource.Id.textViewUsuarioSelected).Text.Equals("") ||
                FindViewById<TextView>(Resource.Id.textViewContrasenaSelected).Text == null || FindViewById<TextView>(Resource.Id.textViewContrasenaSelected).Text.Equals("") ||
                FindViewById<TextView>(Resource.Id.textViewColegioSelected).Text == null || FindViewById<TextView>(Resource.Id.textViewColegioSelected).Text.Equals("")) {
                if (string.IsNullOrEmpty(FindViewById<TextView>(Resource.Id.textViewUsuarioSelected).Text)) {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.idioma_login_campo_obligatorio_nombre, Resource.String.idioma_dialog_generic_title_error, Resource.String.aceptar);
                }
                else if (string.IsNullOrEmpty(FindViewById<TextView>(Resource.Id.textViewContrasenaSelected).Text)) {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.idioma_login_campo_obligatorio_contrasena, Resource.String.idioma_dialog_generic_title_error, Resource.String.aceptar);
                }
                else if (string.IsNullOrEmpty(FindViewById<TextView>(Resource.Id.textViewColegioSelected).Text)) {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.idioma_login_campo_obligatorio_colegio, Resource.String.idioma_dialog_generic_title_error, Resource.String.aceptar);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates the form and checks for a connection, then adds a new account or edits
        /// mLastSchoolSelected. On success it returns to the rebuilt list; on failure the form
        /// stays open with an error.
        /// </summary>
        private async Task clickAcceptSchool() {
            if (checkFields()) {
                if (InternetHelper.checkInternet(this)) {
                    string nombre = FindViewById<TextView>(Resource.Id.textViewUsuarioSelected).Text;
                    string password = FindViewById<TextView>(Resource.Id.textViewContrasenaSelected).Text;
                    string school = FindViewById<TextView>(Resource.Id.textViewColegioSelected).Text;

                    if (mLastSchoolSelected == null) {
                        mLoading.Visibility = ViewStates.Visible;
                        // Values are trimmed before they are sent. Adding and editing show
                        // different error strings on failure.
                        if (!await StaticMainViewModel.mainViewModel.AnadirUsuarioColegioConfig(nombre.Trim(), password.Trim(), school.Trim(), "")) {
                            AlertHelper.showGeneralAlertDialog(this, Resource.String.idioma_ajustes_error_2, Resource.String.idioma_dialog_generic_title_error, Resource.String.aceptar);
                        }
                        else {
                            FindViewById(Resource.Id.layoutAnadirModificarColegio).Visibility = ViewStates.Invisible;
                            FindViewById(Resource.Id.mBgButton).Visibility = ViewStates.Invisible;
                            FindViewById(Resource.Id.layoutListaColegios).Visibility = ViewStates.Visible;
                            FindViewById(Resource.Id.layoutRuletaMenu).Visibility = ViewStates.Visible;
                            refreshSchools();
                        }
                        // The spinner is hidden whether the request succeeded or failed.
                        mLoading.Visibility = ViewStates.Gone;

                    }
                    else {
                        mLoading.Visibility = ViewStates.Visible;
                        if (!await StaticMainViewModel.mainViewModel.EditarUsuarioColegioConfig(nombre.Trim(), password.Trim(), school.Trim(), mLastSchoolSelected, "")) {
                            AlertHelper.showGeneralAlertDialog(this, Resource.String.idioma_ajustes_error_1, Resource.String.idioma_dialog_generic_title_error, Resource.String.aceptar);
                        }
                        else {
                            FindViewById(Resource.Id.layoutAnadirModificarColegio).Visibility = ViewStates.Invisible;
                            FindViewById(Resource.Id.mBgButton).Visibility = ViewStates.Invisible;
                            FindViewById(Resource.Id.layoutListaColegios).Visibility = ViewStates.Visible;
                            FindViewById(Resource.Id.layoutRuletaMenu).Visibility = ViewStates.Visible;
                            refreshSchools();
                        }
                        mLoading.Visibility = ViewStates.Gone;
                    }
                }
                else {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.no_acceso_internet, Resource.String.idioma_dialog_generic_title_error, Resource.String.aceptar);
                }
            }
        }

        public void configureActionbar() {
            ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
            ActionBar.SetCustomView(Resource.Layout.actionbar_layout);
            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewTitulo).Text = GetString(Resource.String.idioma_text_menu_items_menu_opciones);
            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewTitulo).Typeface = Typeface.DefaultBold;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.layoutAntes).Visibility = ViewStates.Gone;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.layoutFoto).Visibility = ViewStates.Gone;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.layoutAtras).Visibility = ViewStates.Visible;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.layoutAtras).Click += (e,v) => {
                // The action bar arrow repeats the OnBackPressed logic: it closes the form if it
                // is open, otherwise it leaves the screen.
                if (FindViewById(Resource.Id.layoutAnadirModificarColegio).Visibility == ViewStates.Visible) {
                    FindViewById(Resource.Id.layoutAnadirModificarColegio).Visibility = ViewStates.Invisible;
                    FindViewById(Resource.Id.mBgButton).Visibility = ViewStates.Invisible;
                    FindViewById(Resource.Id.layoutListaColegios).Visibility = ViewStates.Visible;
                    FindViewById(Resource.Id.layoutRuletaMenu).Visibility = ViewStates.Visible;
                } else {
                    base.OnBackPressed();
                }
            };
        }

        public override void OnBackPressed() {
            // Back first closes an open add or edit form and shows the list again; only a second
            // press leaves the screen.
            if (FindViewById(Resource.Id.layoutAnadirModificarColegio).Visibility == ViewStates.Visible) {
                FindViewById(Resource.Id.layoutAnadirModificarColegio).Visibility = ViewStates.Invisible;
                FindViewById(Resource.Id.mBgButton).Visibility = ViewStates.Invisible;
                FindViewById(Resource.Id.layoutListaColegios).Visibility = ViewStates.Visible;
                FindViewById(Resource.Id.layoutRuletaMenu).Visibility = ViewStates.Visible;
            } else {
                base.OnBackPressed();
            }
        }
    }
}
