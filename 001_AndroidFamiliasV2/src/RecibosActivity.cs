/*
 * Shows the receipts of the user, or of the selected child, ten per page, and fetches the next
 * page when the list is scrolled to its bottom. getRecibos asks the shared view model for a page,
 * then rebuilds or refreshes RecibosListAdapter from the view model's Recibos collection and
 * decides through stopLoad whether more pages may exist. Tapping a row fills a detail panel over
 * the list; back first closes that panel and only then leaves the screen. mIsLoading is true for
 * the whole fetch and blocks clicks, back and new page requests.
 */
using System;
using System.Collections.ObjectModel;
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
    public class RecibosActivity : Activity, AbsListView.IOnScrollListener
    {
        ListView              mRecibosList;
        View                  mLoading;
        /// <summary>
        /// Adapter position of the last tapped receipt; configureReciboContainer reads it to fill
        /// the detail panel.
        /// </summary>
        Int32                 mLastReciboSelected;

        /// <summary>
        /// Total item count seen by the last load that scrolling triggered; OnScroll uses it so
        /// each distinct total starts at most one load.
        /// </summary>
        Int32                 m_PreviousTotalCount;
        /// <summary>
        /// Set by getRecibos once a page has been processed; true means no further page is
        /// requested on scroll.
        /// </summary>
        public Boolean        stopLoad;
        /// <summary>
        /// Spinner added as a list footer while a page is being fetched and removed afterwards.
        /// </summary>
        ProgressBar           mListFooter;

        Boolean               mIsLoading;
        /// <summary>
        /// Page number for the next request, starting at 1 and advanced after every fetch.
        /// </summary>
        Int32                 mActualPage = 1;

        RecibosListAdapter    mRecibosListAdapter;

      
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.Recibos);
            configureActionbar();
            // The views must be looked up here before getRecibos touches mRecibosList and
            // mLoading.
            setupViews();

            mLoading.Visibility    = ViewStates.Visible;
            // Not awaited, so OnCreate returns while the first page is still loading; the loading
            // view stays visible until putRoseton hides it.
            getRecibos();
        }

        public void setupViews()
        {
            mRecibosList              = FindViewById<ListView>(Resource.Id.recibos_list);
            mRecibosList.ItemClick    += OnListItemClick;
            // The activity is its own scroll listener; OnScroll is where further pages are
            // requested.
            mRecibosList.SetOnScrollListener(this);

            mListFooter           =   new ProgressBar(this);
            mListFooter.Indeterminate = true;

            mListFooter.SetBackgroundResource(Android.Resource.Color.Transparent);

            mLoading               = FindViewById(Resource.Id.general_loading);
        }

        #region Metodos para el manejo de paginacion

        public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Taps during a fetch are ignored, because the adapter list may be replaced at that
            // moment.
            if (!mIsLoading)
            {
                mLastReciboSelected = e.Position;
                configureReciboContainer();
            }
        }

        public void OnScrollStateChanged(AbsListView view, [GeneratedEnum] ScrollState scrollState)
        {
        }

        public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
        {
            // Nothing is loaded before the first page has set an adapter; getRecibos from OnCreate
            // handles that first page.
            if (totalItemCount == 0 || mRecibosList == null || mRecibosList.Adapter == null)
                return;

            // The list can report the same total many times while it sits at the bottom; this
            // keeps one total from asking for the same page twice.
            if (m_PreviousTotalCount == totalItemCount)
                return;

            // Fires when the last visible row reaches the total, e.g. rows 5 to 9 visible out of
            // 10 gives 5 + 5 >= 10.
            if (((firstVisibleItem + visibleItemCount) >= totalItemCount) && (!stopLoad && !mIsLoading))
            {
                m_PreviousTotalCount = totalItemCount;
                getRecibos();
            }
        }

        #endregion

        /// <summary>
        /// Muestra la vista con los detalles del recibo
        /// </summary>
        public void configureReciboContainer()
        {
            // Reads the receipt from the adapter's own list, so the position matches what the user
            // saw.
            Recibos recibo              = mRecibosListAdapter.mRecibosList.ElementAt(mLastReciboSelected);

            // The panel is reused for each tap, so old texts, fonts and the detail adapter are
            // reset before the new receipt is shown.
            FindViewById<TextView>(Resource.Id.recibos_concepto).Text        = "";
            FindViewById<TextView>(Resource.Id.recibos_formapago).Text       = "";
            FindViewById<TextView>(Resource.Id.recibos_fechacargo).Text      = "";
            FindViewById<ListView>(Resource.Id.recibo_detalle).Adapter       = null;

            FindViewById<TextView>(Resource.Id.recibos_concepto).Typeface    = Typeface.Default;
            FindViewById<TextView>(Resource.Id.recibos_formapago).Typeface   = Typeface.Default;
            FindViewById<TextView>(Resource.Id.recibos_fechacargo).Typeface  = Typeface.Default;
            FindViewById<TextView>(Resource.Id.recibos_estado).Typeface      = Typeface.Default;

            // The receipt number goes through Convert.ToInt32 before it is joined to the prefix,
            // so it appears in plain integer form.
            FindViewById<TextView>(Resource.Id.recibos_concepto).Text        = this.GetString(Resource.String.numero_recibo) + " " + recibo.prefijo + System.Convert.ToInt32(recibo.NumeroRecibo) + "  (" + recibo.ReducidoRemesa + ")";
            FindViewById<TextView>(Resource.Id.recibos_formapago).Text       = this.GetString(Resource.String.forma_pago) + " " + recibo.TipoPago;
            FindViewById<TextView>(Resource.Id.recibos_fechacargo).Text      = this.GetString(Resource.String.fecha_cargo) + " " + DateHelper.FormatDateTimeWithoutHour(recibo.FechaCargo);
            FindViewById<TextView>(Resource.Id.recibos_estado).Text          = recibo.Estado;

            FindViewById(Resource.Id.recibo_general_layout).Visibility      = ViewStates.Visible;

            // EstadoId 1 gets concordeLightColor; any other state gets aquaMarinaColor, the same
            // rule RecibosListAdapter uses for rows.
            if (1 == recibo.EstadoId)
            {
                FindViewById<TextView>(Resource.Id.recibos_estado).SetTextColor(this.Resources.GetColor(Resource.Color.concordeLightColor));
            }
            else
            {
                FindViewById<TextView>(Resource.Id.recibos_estado).SetTextColor(this.Resources.GetColor(Resource.Color.aquaMarinaColor));
            }

            // The concept list is filled only when there are concepts; otherwise it keeps the null
            // adapter set above and shows nothing.
            if (recibo.ReciboConcepto != null && 0 < recibo.ReciboConcepto.Count)
            {
                FindViewById<ListView>(Resource.Id.recibo_detalle).Adapter  = new RecibosConceptosListAdapter(this, recibo.ReciboConcepto);
            }
        }

        #region Metodos de configuracion de vistas

        public void configureActionbar()
        {
            ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
            ActionBar.SetCustomView(Resource.Layout.actionbar_layout);

            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title_text_view).Text = this.GetString(Resource.String.recibos);

            // The child's name is shown in the bar only when a child is selected and the signed-in
            // user is not a student.
            if (StaticMainViewModel.mainViewModel.HijoSelected != null && !StaticMainViewModel.mainViewModel.Usuario.EsAlumno)
            {
                ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_student_chat).Text    = StaticMainViewModel.mainViewModel.HijoSelected.Nombre;
                ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_student_chat).Visibility = ViewStates.Visible;
            }

            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title_text_view).Typeface   = Typeface.DefaultBold;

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
                // Back first closes an open detail panel and refreshes the list, and only leaves
                // the activity when no panel is open.
                if (FindViewById(Resource.Id.recibo_general_layout).Visibility == ViewStates.Visible)
                {
                    FindViewById(Resource.Id.recibo_general_layout).Visibility = ViewStates.Gone;
                    if (mRecibosListAdapter != null)
                        mRecibosListAdapter.NotifyDataSetChanged();
                }
                else
                {
                    base.OnBackPressed();
                    // Clears the shared child selection on leaving, so the next screen starts
                    // without a selected child.
                    StaticMainViewModel.mainViewModel.HijoSelected = null;
                }
            }
        }

        public async Task getRecibos() 
        {
            // The footer spinner shows at the list bottom while the page loads and is removed near
            // the end of this method.
            mRecibosList.AddFooterView(mListFooter);

            // Set before the await so clicks, back and scroll loads are blocked until the end of
            // the method.
            mIsLoading              = true;

            // Asks for page mActualPage with 10 items for the selected child, or for the user when
            // no child is selected; the last argument is true when there is no internet
            // connection.
            ObservableCollection<Recibos> recibos = await StaticMainViewModel.mainViewModel.ObtenerRecibosPorPaginacion(mActualPage, 10, (StaticMainViewModel.mainViewModel.HijoSelected == null ? StaticMainViewModel.mainViewModel.Usuario.PersonaId : StaticMainViewModel.mainViewModel.HijoSelected.PersonaId), StaticMainViewModel.mainViewModel.Usuario, (!InternetHelper.checkInternet(this)));

            if (recibos != null && 0 < recibos.Count)
            {
                stopLoad            = false;

                // cuando ya se obtuvieron registros configuramos el adaptador de la lista y mostramos el listView
                if (mRecibosListAdapter == null)
                {
                    mRecibosList.Visibility     = ViewStates.Invisible;

                    // The adapter is built from the view model's whole Recibos collection for the
                    // same person, not from the returned page alone.
                    mRecibosListAdapter         = new RecibosListAdapter(this, StaticMainViewModel.mainViewModel.HijoSelected == null ? StaticMainViewModel.mainViewModel.Usuario.Recibos.ToList() : StaticMainViewModel.mainViewModel.HijoSelected.Recibos.ToList());
                    mRecibosList.Adapter        = mRecibosListAdapter;
                }
                else
                {
                    // On later pages the adapter list is replaced only when the returned
                    // collection has more items than the adapter shows now.
                    if (recibos.Count > mRecibosListAdapter.Count)
                        mRecibosListAdapter.setRecibosList(StaticMainViewModel.mainViewModel.HijoSelected == null ? StaticMainViewModel.mainViewModel.Usuario.Recibos.ToList() : StaticMainViewModel.mainViewModel.HijoSelected.Recibos.ToList());
                }

                // Runs after every non-empty page and makes the list visible, since it was set
                // invisible when the adapter was first built.
                putRoseton();
            }
            else
            {
                stopLoad                = true;
            }

            if (mRecibosListAdapter != null)
            {
                // This test replaces the stopLoad value set above. Loading continues only while
                // the shown count is exactly 10 times the page number: on page 2, 20 items keep
                // loading and 17 stop it.
                if (10 * mActualPage == mRecibosListAdapter.Count)
                {
                    stopLoad            = false;
                }
                else
                {
                    stopLoad            = true;
                }
            }
            else
            {
                // A null adapter here means the first fetch returned nothing, so the no-records
                // message is shown instead of the list.
                stopLoad                = true;

                //No hay registros
                FindViewById(Resource.Id.general_message_layout).Visibility = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.general_message_text).Text = this.GetString(Resource.String.sin_registros);
            }

            mRecibosList.RemoveFooterView(mListFooter);

            mIsLoading              = false;
            // The page advances even when the fetch returned nothing; stopLoad already keeps
            // scrolling from asking again.
            mActualPage            += 1;
        }

        /// <summary>
        /// Ocultamos los relojes necesarios para mostrara a la lista con los recibos
        /// </summary>
        public void putRoseton()
        {
            // Shows back_activity, hides the loading view and reveals the list.
            FindViewById(Resource.Id.back_activity).Visibility   = ViewStates.Visible;

            mLoading.Visibility    = ViewStates.Gone;
            mRecibosList.Visibility  = ViewStates.Visible;
        }

        /// <summary>
        /// Retorno si hay mas tareas para cargar o se estan mostrando todas, no hay forma
        /// de saber si la actividad ha terminado de cargar todas las tareas ya que es asincrona
        /// </summary>
        /// <returns></returns>
        public Boolean hasListViewScroll()
        {
            // Returns false only when the last row is on screen and its bottom fits within the
            // list's height, that is, when the whole list fits with no need to scroll.
            Int32 lastItemVisible = mRecibosList.LastVisiblePosition;

            // GetChildAt takes an index among the visible child views, so the adapter position is
            // turned into that index by subtracting FirstVisiblePosition.
            if ((lastItemVisible == mRecibosList.Count - 1) && mRecibosList.GetChildAt(lastItemVisible - mRecibosList.FirstVisiblePosition).Bottom <= mRecibosList.Height)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
