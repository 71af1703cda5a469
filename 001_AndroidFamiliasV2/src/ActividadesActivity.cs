/*
 * Shows the school activities of the logged-in user, or of the selected child when
 * StaticMainViewModel.mainViewModel.HijoSelected is set, and lets the user sign that person up for
 * one. OnCreate builds the action bar and views, then getActividades loads the list through the
 * shared view model. Tapping a row opens a detail panel filled by configureActividad, and its
 * sign-up button calls inscribirseActividad, which reloads the list afterwards. mIsLoading is
 * raised around each request so that the back button and OnResume do nothing while a request runs.
 * HijoSelected is shared view-model state that this screen reads throughout and clears when the
 * user leaves.
 */
namespace AndroidFamiliasV2
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Views;
    using Android.Widget;
    using EvteNix.Entities;

    [Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait )]
    public class ActividadesActivity : Activity
    {
        private ListView mActividadesList;
        private View mLoading;
        /// <summary>
        /// Row position of the last tapped activity. configureActividad and inscribirseActividad
        /// both index the adapter's list with it, so it must be valid for the list currently shown.
        /// </summary>
        private int mLastActividadSelected;
        /// <summary>
        /// True while a load or sign-up request is in progress; OnBackPressed and OnResume check it
        /// before acting.
        /// </summary>
        public bool mIsLoading;
        /// <summary>
        /// Stays false until the first OnResume, so the resume that follows OnCreate does not
        /// repeat the load that OnCreate already started.
        /// </summary>
        private bool mIsDoOnResume;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.layout_actividades);
            configureActionbar();
            // setupViews must run before getActividades, because it assigns mLoading and
            // mActividadesList, which the load uses straight away.
            setupViews();
            getActividades();
        }

        public void setupViews()
        {
            mActividadesList = FindViewById<ListView>(Resource.Id.mActividadesList);
            mActividadesList.ItemClick += OnListItemClick;

            mLoading = FindViewById(Resource.Id.mLoading);

            // The sign-up button acts on whichever row mLastActividadSelected points at, so it
            // only makes sense after a row has been tapped.
            FindViewById(Resource.Id.layoutInscribirMenor).Click += (e, v) =>
            {
                inscribirseActividad();
            };
        }

        public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e) {
            mLastActividadSelected = e.Position;
            configureActividad();
        }

        private void configureActividad() {
            // The activity is read back from the adapter's own list by position, so the row shown
            // and the data used stay the same list.
            ActividadesPersona actividad = ((ActividadesListAdapter)mActividadesList.Adapter).mActividades.ElementAt(mLastActividadSelected);

            if (!string.IsNullOrEmpty(actividad.Actividad)) FindViewById<TextView>(Resource.Id.textViewNombreActividadSeleccionada).Text = actividad.Actividad;
            else FindViewById<TextView>(Resource.Id.textViewNombreActividadSeleccionada).Text = "";

            // Upper-cases only the first character: "abc" becomes "A" + "bc" = "Abc". A
            // one-character string also works, because Substring(1, 0) is empty.
            if (!string.IsNullOrEmpty(actividad.FechaLimiteInscripcionFormat)) FindViewById<TextView>(Resource.Id.textViewLimiteFecha).Text = actividad.FechaLimiteInscripcionFormat.Substring(0, 1).ToUpper() + actividad.FechaLimiteInscripcionFormat.Substring(1, actividad.FechaLimiteInscripcionFormat.Length - 1);
            else FindViewById<TextView>(Resource.Id.textViewLimiteFecha).Text = "";

            if (!string.IsNullOrEmpty(actividad.DescripcionActividad)) FindViewById<TextView>(Resource.Id.textViewDescripcionActividad).Text = actividad.DescripcionActividad;
            else FindViewById<TextView>(Resource.Id.textViewDescripcionActividad).Text = "";

            // The sign-up button is hidden for activities the person is already enrolled in.
            FindViewById(Resource.Id.layoutInscribirMenor).Visibility = (actividad.Inscrito) ? ViewStates.Gone : ViewStates.Visible;

            FindViewById(Resource.Id.mLayoutActividadExtendida).Visibility = ViewStates.Visible;
        }

        public async void inscribirseActividad() {
            mIsLoading = true;

            ActividadesPersona actividad = ((ActividadesListAdapter)mActividadesList.Adapter).mActividades.ElementAt(mLastActividadSelected);

            mLoading.Visibility = ViewStates.Visible;
            // The sign-up is sent for the selected child if there is one, otherwise for the
            // logged-in user. A false result shows an error dialog.
            if (!await StaticMainViewModel.mainViewModel.InscribirseEvento(actividad.IdConcepto, (StaticMainViewModel.mainViewModel.HijoSelected == null ? StaticMainViewModel.mainViewModel.Usuario.PersonaId : StaticMainViewModel.mainViewModel.HijoSelected.PersonaId))) {
                AlertHelper.showGeneralAlertDialog(this, Resource.String.error_inscribir_actividad, Resource.String.aceptar, Resource.String.dialog_error_titulo);
            }
            // Whether the sign-up succeeded or not, the spinner and the detail panel are closed
            // and the list is reloaded, so each row's Inscrito state is read again.
            mLoading.Visibility = ViewStates.Gone;

            FindViewById(Resource.Id.mLayoutActividadExtendida).Visibility = ViewStates.Gone;
            mIsLoading = false;
            getActividades();
        }

        public void configureActionbar()
        {
            ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
            ActionBar.SetCustomView(Resource.Layout.actionbar_layout);
            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewTitulo).Text = GetString(Resource.String.idioma_text_menu_items_menu_activitis);
            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewTitulo).Typeface = Android.Graphics.Typeface.DefaultBold;
            // The child's name appears in the action bar only when a child is selected and the
            // logged-in user is not a student.
            if (StaticMainViewModel.mainViewModel.HijoSelected != null && !StaticMainViewModel.mainViewModel.Usuario.EsAlumno) {
                ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewSeleccionarHijo).Text = StaticMainViewModel.mainViewModel.HijoSelected.Nombre;
                 ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.textViewSeleccionarHijo).Visibility = ViewStates.Visible;
            }
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.layoutAntes).Visibility = ViewStates.Gone;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.layoutFoto).Visibility = ViewStates.Gone;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.layoutAtras).Visibility = ViewStates.Visible;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.layoutAtras).Click += (e,v) => {
                OnBackPressed();
            };
        }

        public override void OnBackPressed() {
            // While a request is running, the back button is ignored entirely.
            if (!mIsLoading) {
                // The first back press only closes an open detail panel and reloads the list,
                // without leaving the screen.
                if (FindViewById(Resource.Id.mLayoutActividadExtendida).Visibility == ViewStates.Visible) {
                    FindViewById(Resource.Id.mLayoutActividadExtendida).Visibility = ViewStates.Gone;
                    getActividades();
                    return;
                }
                base.OnBackPressed();
                
                // The child selection is cleared on leaving, so the next screen that reads the
                // view model sees no child selected.
                StaticMainViewModel.mainViewModel.HijoSelected = null;
            }
        }

        /// <summary>
        /// Fetches the events for the current person, then shows either the list or the empty
        /// message. The call passes true as its last argument when InternetHelper reports no
        /// connection.
        /// </summary>
        public async Task getActividades() {

            mIsLoading = true;

            mLoading.Visibility = ViewStates.Visible;
            await StaticMainViewModel.mainViewModel.GetEventosIndividual((StaticMainViewModel.mainViewModel.HijoSelected == null ? StaticMainViewModel.mainViewModel.Usuario.PersonaId : StaticMainViewModel.mainViewModel.HijoSelected.PersonaId), StaticMainViewModel.mainViewModel.Usuario, !InternetHelper.checkInternet(this));

            //Datos del usuario raíz
            if (StaticMainViewModel.mainViewModel.HijoSelected == null &&
                StaticMainViewModel.mainViewModel.Usuario.Actividades != null &&
                0 < StaticMainViewModel.mainViewModel.Usuario.Actividades.Count) {

                // The list stays hidden while its data is swapped; putRoseton makes it visible
                // again.
                mActividadesList.Visibility = ViewStates.Invisible;
                // The adapter is created on the first load only. Later loads hand the new list to
                // setActividades on the existing adapter.
                if (mActividadesList.Adapter == null) {
                    // In this branch HijoSelected is null, so the ternary always picks
                    // Usuario.Actividades.
                    mActividadesList.Adapter = new ActividadesListAdapter(this, ((StaticMainViewModel.mainViewModel.HijoSelected == null) ? StaticMainViewModel.mainViewModel.Usuario.Actividades.ToList() : StaticMainViewModel.mainViewModel.HijoSelected.Actividades.ToList()));
                } else {
                    ((ActividadesListAdapter)mActividadesList.Adapter).setActividades(((StaticMainViewModel.mainViewModel.HijoSelected == null) ? StaticMainViewModel.mainViewModel.Usuario.Actividades.ToList() : StaticMainViewModel.mainViewModel.HijoSelected.Actividades.ToList()));
                }

                putRoseton();
                
            } else if (StaticMainViewModel.mainViewModel.HijoSelected != null &&
                StaticMainViewModel.mainViewModel.HijoSelected.Actividades != null &&
                0 < StaticMainViewModel.mainViewModel.HijoSelected.Actividades.Count) {

                mActividadesList.Visibility = ViewStates.Invisible;
                if (mActividadesList.Adapter == null) {
                    // In this branch HijoSelected is non-null, so the ternary always picks
                    // HijoSelected.Actividades.
                    mActividadesList.Adapter = new ActividadesListAdapter(this, ((StaticMainViewModel.mainViewModel.HijoSelected == null) ? StaticMainViewModel.mainViewModel.Usuario.Actividades.ToList() : StaticMainViewModel.mainViewModel.HijoSelected.Actividades.ToList()));
                } else {
                    ((ActividadesListAdapter)mActividadesList.Adapter).setActividades(((StaticMainViewModel.mainViewModel.HijoSelected == null) ? StaticMainViewModel.mainViewModel.Usuario.Actividades.ToList() : StaticMainViewModel.mainViewModel.HijoSelected.Actividades.ToList()));
                }
                putRoseton();
                
            } else // no hay datos
            {
                // This branch is reached when the relevant activity list is null or has no
                // entries.
                mLoading.Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.mEmptyText).Visibility = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.emptyText).Text = GetString(Resource.String.idioma_actividades_no_hay);
            }

            mIsLoading = false;
        }

        /// <summary>
        /// Switches from the loading or empty state to the filled state: it hides the empty text
        /// and the spinner and shows the menu and the list.
        /// </summary>
        public void putRoseton() {
            FindViewById(Resource.Id.mEmptyText).Visibility = ViewStates.Gone;
            FindViewById(Resource.Id.layoutRuletaMenu).Visibility = ViewStates.Visible;
            mLoading.Visibility = ViewStates.Gone;
            mActividadesList.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Returns false only when the last row is on screen and its bottom edge fits inside the
        /// list. For example, with Count 5, LastVisiblePosition 4 and FirstVisiblePosition 1, it
        /// checks child index 3.
        /// </summary>
        public bool hasListViewScroll() {
            int lastItem = mActividadesList.LastVisiblePosition;
            if (lastItem == mActividadesList.Count - 1 && mActividadesList.GetChildAt(lastItem - mActividadesList.FirstVisiblePosition).Bottom <= mActividadesList.Height) {
                return false;
            } else {
                return true;
            }
        }

        protected override void OnResume() {
            // On returning to this screen, the list is reloaded unless a request is running or the
            // detail panel is open.
            if (!mIsLoading && mIsDoOnResume && FindViewById(Resource.Id.mLayoutActividadExtendida).Visibility != ViewStates.Visible) {
                getActividades();
            }

            mIsDoOnResume = true;
            base.OnResume();
        }
    }
}
