/*
 * Lists the user's meetings and lets the user accept or reject the tapped one from a detail panel.
 * LoadMeetings asks the shared view model for the meetings, then builds a new ReunionesListAdapter
 * from Usuario.Reuniones, or shows an empty message; the first load runs on a separate thread and
 * passes its view changes through RunOnUiThread. Accepting or rejecting flips the meeting's
 * Rechazado state through the view model, redraws the panel and reloads the list from the Rest
 * provider. mIsLoading blocks taps and back while a load or an update is running.
 */
using System;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using EvteNix.Entities;
using EvteNix.ViewModels;
using Android.Content.PM;
using System.Threading.Tasks;

namespace AndroidFamiliasV2
{
    [Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ReunionesActivity : Activity
    {
        ListView              mReunionesList;
        View                  mLoading;
        /// <summary>
        /// Adapter position of the last tapped meeting; both the detail panel and the accept/reject
        /// button use it.
        /// </summary>
        Int32                 mLastReunionSelected;
        Boolean               mIsLoading;
        Boolean               mIsDoOnResume;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Reuniones);
            configureActionbar();
            setupViews();

            // The first load runs on its own Java thread and asks the Both provider; that is why
            // LoadMeetings passes all view changes through RunOnUiThread.
            new Java.Lang.Thread(() => LoadMeetings(MainViewModel.DataProvider.Both)).Start();
        }

        public void setupViews()
        {
            mReunionesList                  = FindViewById<ListView>(Resource.Id.reuniones_list);
            mReunionesList.ItemClick        += OnListItemClick;

            mLoading                        = FindViewById(Resource.Id.general_loading);

            FindViewById(Resource.Id.reuniones_ok).Click += (e, v) =>
            {
                // The button always acts on the last tapped meeting, and the panel holding it is
                // only shown after a tap has set that position.
                aceptarRechazarReunion(mLastReunionSelected);
            };
        }

        public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (!mIsLoading)
            {
                mLastReunionSelected = e.Position;
                configureViewReunion(e.Position);
            }
        }

        /// <summary>
        /// Muestra la vista con los detalles de la reunion
        /// </summary>
        public void configureViewReunion(Int32 position)
        {
            // Reads the meeting from the current adapter's list, so the position matches the row
            // the user saw.
            Reuniones reunion               = ((ReunionesListAdapter)mReunionesList.Adapter).mReunionesList.ElementAt(position);

            FindViewById<TextView>(Resource.Id.reunion_asunto_reunion).Text     = reunion.Asunto;
            // Upper-cases the first character of the date text and keeps the rest, so "martes 5"
            // becomes "Martes 5".
            FindViewById<TextView>(Resource.Id.reunion_fecha_reunion).Text      = reunion.FechaInicioFormat.Substring(0, 1).ToUpper() + reunion.FechaInicioFormat.Substring(1, reunion.FechaInicioFormat.Length - 1); 
            FindViewById<TextView>(Resource.Id.reunion_horainicio).Text         = this.GetString(Resource.String.horainicio) + " " + reunion.HoraInicioFinFormat;
            // A rejected meeting shows reunion_rechazada in aquaMarinaColor; otherwise
            // reunion_aceptada in concordeLightColor.
            FindViewById<TextView>(Resource.Id.reunion_estado_reunion).Text     = reunion.Rechazado ? this.GetString(Resource.String.reunion_rechazada) : this.GetString(Resource.String.reunion_aceptada);
            FindViewById<TextView>(Resource.Id.reunion_estado_reunion).SetTextColor(reunion.Rechazado ? this.Resources.GetColor(Resource.Color.aquaMarinaColor) : this.Resources.GetColor(Resource.Color.concordeLightColor));

            // Attendees and place are optional and their views are hidden when empty; the
            // description field stays visible but is blanked, so no text from the last meeting is
            // left.
            if (!string.IsNullOrEmpty(reunion.DescripcionAsistentes))
            {
                FindViewById(Resource.Id.reunion_asistentes).Visibility             = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.reunion_asistentes).Text         = reunion.DescripcionAsistentes;
            }
            else
            {
                FindViewById(Resource.Id.reunion_asistentes).Visibility             = ViewStates.Gone;
            }

            if (!string.IsNullOrEmpty(reunion.Lugar))
            {
                FindViewById(Resource.Id.reunion_lugar).Visibility                  = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.reunion_lugar).Text              = reunion.Lugar;
            }
            else
            {
                FindViewById(Resource.Id.reunion_lugar).Visibility                  = ViewStates.Gone;
            }

            if (!string.IsNullOrEmpty(reunion.Descripcion))
            {
                FindViewById<TextView>(Resource.Id.reunion_descripcion).Text       = reunion.Descripcion;
            }
            else
            {
                FindViewById<TextView>(Resource.Id.reunion_descripcion).Text       = "";
            }

            // Accepted meetings are drawn in bold and rejected ones in the plain font, matching
            // the list rows.
            FindViewById<TextView>(Resource.Id.reunion_asunto_reunion).Typeface = reunion.Rechazado ? Typeface.Default : Typeface.DefaultBold;
            FindViewById<TextView>(Resource.Id.reunion_fecha_reunion).Typeface  = reunion.Rechazado ? Typeface.Default : Typeface.DefaultBold;
            FindViewById<TextView>(Resource.Id.reunion_horainicio).Typeface     = reunion.Rechazado ? Typeface.Default : Typeface.DefaultBold;
            // The button offers the opposite of the current state: a rejected meeting offers
            // reunion_aceptar, an accepted one offers reunion_rechazar.
            FindViewById(Resource.Id.general_ok_image).SetBackgroundResource(reunion.Rechazado ? Resource.Drawable.ok : Resource.Drawable.reuniones_aceptar);
            FindViewById<TextView>(Resource.Id.reuniones_ok_text).Text          = reunion.Rechazado ? this.GetText(Resource.String.reunion_aceptar) : this.GetText(Resource.String.reunion_rechazar);
            FindViewById<TextView>(Resource.Id.reuniones_ok_text).SetTextColor(reunion.Rechazado ? this.Resources.GetColor(Resource.Color.concordeLightColor) : this.Resources.GetColor(Resource.Color.aquaMarinaColor));

            FindViewById(Resource.Id.reuniones_general_layout).Visibility      = ViewStates.Visible;
        }

        /// <param name="position">Posicion de la lista para editar</param>
        public async Task aceptarRechazarReunion(Int32 position)
        {
            // Reads the meeting before the update so the request acts on the row the user tapped.
            Reuniones reunion = ((ReunionesListAdapter)mReunionesList.Adapter).mReunionesList.ElementAt(position);

            // Blocks taps and back while the update request is running.
            mIsLoading              = true;
            mLoading.Visibility     = ViewStates.Visible;

            // The second argument is the inverse of Rechazado, so an accepted meeting is sent for
            // rejection and a rejected one for acceptance.
            Boolean isOk            = await StaticMainViewModel.mainViewModel.AceptarRechazarReuniones(reunion, (!reunion.Rechazado));

            if (!isOk)
            {
                // The error text is chosen from the meeting's Rechazado value as it stands after
                // the call; both dialogs use the same title and button.
                if (!reunion.Rechazado)
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.message_aceptar_reunion_error, Resource.String.reunion_aceptar, Resource.String.aceptar);
                }
                else
                {
                    AlertHelper.showGeneralAlertDialog(this, Resource.String.message_rechazar_reunion_error, Resource.String.reunion_aceptar, Resource.String.aceptar);
                }
            }

            mLoading.Visibility     = ViewStates.Gone;

            // Redraws the panel from the same position so the shown state and the button follow
            // the update.
            configureViewReunion(mLastReunionSelected);

            mIsLoading              = false;
            // LoadMeetings is async void and is not awaited, so this method ends while the list is
            // still reloading from the Rest provider.
            LoadMeetings(MainViewModel.DataProvider.Rest);
        }

        #region Metodos de configuracion de vistas

        public void configureActionbar()
        {
            ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
            ActionBar.SetCustomView(Resource.Layout.actionbar_layout);

            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title_text_view).Text = this.GetString(Resource.String.reuniones);

            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title_text_view).Typeface = Typeface.DefaultBold;

            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_logo_image_view).Visibility = ViewStates.Gone;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_menu_image_view).Visibility = ViewStates.Gone;
            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_back_mim_view).Visibility = ViewStates.Visible;

            ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_back_mim_view).Click += (e, v) =>
            {
                OnBackPressed();
            };
        }

        public override void OnBackPressed()
        {
            if (!mIsLoading)
            {
                // Back first closes an open detail panel, and only leaves the activity when no
                // panel is open; during a load it does nothing.
                if (FindViewById(Resource.Id.reuniones_general_layout).Visibility == ViewStates.Visible)
                    FindViewById(Resource.Id.reuniones_general_layout).Visibility = ViewStates.Gone;
                else
                    base.OnBackPressed();
            }
        }

        /// <summary>
        /// Se cargan las reuniones en la pantalla.
        /// </summary>
        public async void LoadMeetings(MainViewModel.DataProvider dataProvider)
        {
            // On the first load this flag is written from the background thread that started
            // LoadMeetings.
            mIsLoading              = true;

            RunOnUiThread(() =>
            {
                mLoading.Visibility = ViewStates.Visible;
            });

            // After this call the method reads the results from Usuario.Reuniones, not from a
            // return value.
            await StaticMainViewModel.mainViewModel.FetchMeetings(StaticMainViewModel.mainViewModel.Usuario, dataProvider);

            if (StaticMainViewModel.mainViewModel.Usuario.Reuniones != null && 0 < StaticMainViewModel.mainViewModel.Usuario.Reuniones.Count)
            {
                // cuando ya se obtuvieron registros configuramos el adaptador de la lista y mostramos el listView
                RunOnUiThread(() => {
                    mReunionesList.Visibility                   = ViewStates.Invisible;
                });
                RunOnUiThread(() => {
                    // A new adapter is built on each load from a copy of Usuario.Reuniones, so
                    // later changes to that collection show only after the next load.
                    mReunionesList.Adapter                      = new ReunionesListAdapter(this, StaticMainViewModel.mainViewModel.Usuario.Reuniones.ToList());
                });
                RunOnUiThread(() => {
                    putRoseton();
                });
            }
            else
            {
                // ocultamos el rueda loading y mostramos el textView con el mensaje que no hay nada que mostrar
                RunOnUiThread(() =>{
                    mLoading.Visibility          = ViewStates.Gone;
                });
                RunOnUiThread(() => {
                    // An empty or null meeting list hides the spinner and shows the sin_reuniones
                    // message in the shared message layout.
                    FindViewById(Resource.Id.general_message_layout).Visibility = ViewStates.Visible;
                });
                RunOnUiThread(() => {
                    FindViewById<TextView>(Resource.Id.general_message_text).Text = this.GetString(Resource.String.sin_reuniones);
                });
            }

            mIsLoading              = false;
        }

        /// <summary>
        /// Ocultamos los relojes necesarios para mostrara a la lista con los reunioness
        /// </summary>
        public void putRoseton()
        {
            // Shows back_activity, hides the loading view and reveals the list that was set
            // invisible before its adapter was attached.
            FindViewById(Resource.Id.back_activity).Visibility   = ViewStates.Visible;

            mLoading.Visibility    = ViewStates.Gone;
            mReunionesList.Visibility  = ViewStates.Visible;
        }

        /// <summary>
        /// Retorno si hay mas tareas para cargar o se estan mostrando todas, no hay forma
        /// de saber si la actividad ha terminado de cargar todas las tareas ya que es asincrona
        /// </summary>
        /// <returns></returns>
        public Boolean hasListViewScroll()
        {
            // Returns false only when the last row is on screen and its bottom fits within the
            // list's height, that is, when every row fits with no scroll.
            Int32 lastItemVisible = mReunionesList.LastVisiblePosition;

            // GetChildAt counts visible child views, so the adapter position is turned into a
            // child index by subtracting FirstVisiblePosition.
            if ((lastItemVisible == mReunionesList.Count - 1) && mReunionesList.GetChildAt(lastItemVisible - mReunionesList.FirstVisiblePosition).Bottom <= mReunionesList.Height)
            {
                return false;
            }

            return true;
        }

        protected override void OnResume()
        {
            mIsDoOnResume = true;

            base.OnResume();
        }

        #endregion
    }
}
