/*
 * Shows the selected child's bus route as a vertical column of stop rows. OnCreate sets up the
 * action bar and views, then starts getRutaBus, which fetches the route through the shared
 * StaticMainViewModel and adds one ParadaView per stop to a LinearLayout. A one-shot
 * GlobalLayoutListener records the height of an indicator view, and that height is split among the
 * stops to size each row. The mIsLoading flag is set while a fetch runs, and it blocks back
 * navigation and repeated reloads from OnResume.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using EvteNix.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidFamiliasV2
{
	[Activity(Theme = "@style/educamos_phone_style", 
	 ScreenOrientation = ScreenOrientation.Portrait)]
	public class AutobusActivity : Activity {

		/// <summary>
		/// Container that receives one ParadaView per stop; it is emptied at the start of each
		/// fetch.
		/// </summary>
		private LinearLayout mBusList;
		private View mLoading;
		/// <summary>
		/// True from the start of getRutaBus until it finishes; OnBackPressed and OnResume do
		/// nothing while it is set.
		/// </summary>
		public bool mIsLoading;
		public ScrollView mScroll;
		/// <summary>
		/// Pixel height of mHeightIndicador, captured once after the first layout pass; it stays 0
		/// until then.
		/// </summary>
		public int mHeightOfRutes;
		public View mHeightIndicador;

		protected override void OnCreate (Bundle bundle){
			base.OnCreate (bundle);

			// Create your application here
			SetContentView(Resource.Layout.AutobusView);

			// The action bar and views must be set up before getRutaBus, which uses mBusList and
			// mLoading.
			configureActionbar();
			setupViews();
			// Not awaited: the method runs synchronously up to its first await, so the loading
			// view shows at once and the stops are added later.
			getRutaBus();
		}

		/// <summary>
		/// Funcion para añadir la lógica a las vistas positianadas en el layout
		/// </summary>
		public void setupViews() {

			mLoading = FindViewById(Resource.Id.loading);

			mBusList = (LinearLayout)FindViewById(Resource.Id.bus_list);

			mScroll = (ScrollView)FindViewById(Resource.Id.scroll_view);
			mHeightIndicador = FindViewById(Resource.Id.height_indicator);

			// Declared before assignment so the lambda can refer to the listener and detach it.
			GlobalLayoutListener gll = null;
			// Runs after layout, because Height is 0 before the view is laid out; removing the
			// listener keeps later layout passes from overwriting the captured value.
			gll = new GlobalLayoutListener(() => {
				mHeightOfRutes = mHeightIndicador.Height;
				mHeightIndicador.ViewTreeObserver.RemoveGlobalOnLayoutListener(gll);
			});

			mHeightIndicador.ViewTreeObserver.AddOnGlobalLayoutListener(gll);
		}

		public void configureActionbar() {

			ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
			ActionBar.SetCustomView(Resource.Layout.ActionBarMainView);
			RelativeLayout mRelativeLayout = (RelativeLayout)ActionBar.CustomView;
			mRelativeLayout.FindViewById<TextView>(Resource.Id.title).Text = GetString(Resource.String.menu_bus);
			mRelativeLayout.FindViewById<TextView>(Resource.Id.title).Typeface = Typeface.DefaultBold;

			// A parent user sees the selected child's name in the bar; a student user does not.
			if(!StaticMainViewModel.mainViewModel.Usuario.EsAlumno) {
				mRelativeLayout.FindViewById<TextView>(Resource.Id.alumno_name).Text = StaticMainViewModel.mainViewModel.HijoSelected.Nombre;
				mRelativeLayout.FindViewById<TextView>(Resource.Id.alumno_name).Visibility = ViewStates.Visible;
			}

			mRelativeLayout.FindViewById(Resource.Id.hamburguer_stoke).Visibility = ViewStates.Gone;
			mRelativeLayout.FindViewById(Resource.Id.technical_support).Visibility = ViewStates.Gone;
			mRelativeLayout.FindViewById(Resource.Id.back).Visibility = ViewStates.Visible;
			// The back button goes through OnBackPressed, so it is also ignored while loading.
			mRelativeLayout.FindViewById(Resource.Id.back).Click += delegate {
				OnBackPressed();
			};
		}

		/*OVERRIDE ACTIVITY CYCLE: START*/
		public override void OnBackPressed() {
			// Leaving is blocked while a fetch runs; after leaving, the selected child is cleared
			// from the shared view model.
			if (!mIsLoading) {
				base.OnBackPressed();
				StaticMainViewModel.mainViewModel.HijoSelected = null;
			}
		}

		/*GET RUTA BUS*/
		public async Task getRutaBus() {

			// Resets the screen before each fetch: it hides the roseton, drops old stop rows and
			// shows the loading view.
			FindViewById(Resource.Id.roseton).Visibility = ViewStates.Gone;
			mBusList.RemoveAllViews();
			mLoading.Visibility = ViewStates.Visible;
			mIsLoading = true;

			string mPersonaId = StaticMainViewModel.mainViewModel.HijoSelected.PersonaId;

			RutaAlumno mRutaAlumno = await StaticMainViewModel.mainViewModel.ObtenerRutaAlumno(mPersonaId);

			// A null route, or a route with no stops, shows the empty message instead.
			if(mRutaAlumno != null && 0 < mRutaAlumno.ParadaList.Count) {

				FindViewById<TextView>(Resource.Id.bus_title).Text = mRutaAlumno.RutaNombre;

				// Only ids 1 to 4 set a subtitle; any other value leaves the subtitle text as it
				// was.
				if(mRutaAlumno.TipoParadaRutaId == 1) {
					FindViewById<TextView>(Resource.Id.bus_subtitle).Text = this.GetString(Resource.String.str_bus_subtitle_1);
				} else if(mRutaAlumno.TipoParadaRutaId == 2) {
					FindViewById<TextView>(Resource.Id.bus_subtitle).Text = this.GetString(Resource.String.str_bus_subtitle_2);
				} else if(mRutaAlumno.TipoParadaRutaId == 3) {
					FindViewById<TextView>(Resource.Id.bus_subtitle).Text = this.GetString(Resource.String.str_bus_subtitle_3);
				} else if(mRutaAlumno.TipoParadaRutaId == 4) {
					FindViewById<TextView>(Resource.Id.bus_subtitle).Text = this.GetString(Resource.String.str_bus_subtitle_4);
				}

				// Each row gets an equal share of the measured height, but never less than the
				// height_parada dimension. For example, 1200 px over 8 stops gives 150 px; if
				// height_parada is 200 px, the rows are 200 px and the list scrolls. If layout had
				// not run yet, the share is 0 and the minimum applies.
				int mHeightParadaView = mHeightOfRutes / mRutaAlumno.ParadaList.Count;
				if(mHeightParadaView < this.Resources.GetDimensionPixelSize(Resource.Dimension.height_parada)) {
					mHeightParadaView = this.Resources.GetDimensionPixelSize(Resource.Dimension.height_parada);
				}

				for(int position = 0; position < mRutaAlumno.ParadaList.Count; position++) {

					LinearLayout.LayoutParams mLayoutParams = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, mHeightParadaView);
					ParadaList mParadaActual = mRutaAlumno.ParadaList.ElementAt(position);
					// The first stop has no previous neighbour and the last has no next one;
					// ParadaView uses the next stop to colour its lower line.
					ParadaList mParadaAnterior = position == 0 ? null : mRutaAlumno.ParadaList.ElementAt(position - 1);
					ParadaList mParadaPosterior = position == mRutaAlumno.ParadaList.Count - 1 ? null : mRutaAlumno.ParadaList.ElementAt(position + 1);
					// The total height is passed as well; ParadaView applies it to its inner
					// container, while this row's own LayoutParams use the per-stop height.
					ParadaView mParadaView = new ParadaView(this, mHeightOfRutes, position, position == mRutaAlumno.ParadaList.Count - 1, mParadaActual, mParadaAnterior, mParadaPosterior);
					mParadaView.LayoutParameters = mLayoutParams;

					mBusList.AddView(mParadaView);
				}

				putRoseton();
			}
			else {
				mLoading.Visibility = ViewStates.Gone;
				FindViewById(Resource.Id.empty_container).Visibility = ViewStates.Visible;
				FindViewById<TextView>(Resource.Id.empty_message).Text = this.GetString(Resource.String.str_bus_empty_message);
			}

			// Cleared on both branches, so back navigation and reloads are allowed again once the
			// result or the empty message is shown.
			mIsLoading = false;
		}

		/*HELPER*/
		public void putRoseton() {
			// Switches from loading to content: it hides the empty message, shows the roseton and
			// the stop list, and hides the loading view.
			FindViewById(Resource.Id.empty_container).Visibility = ViewStates.Gone;

			FindViewById(Resource.Id.roseton).Visibility = ViewStates.Visible;
			mBusList.Visibility = ViewStates.Visible;

			mLoading.Visibility = ViewStates.Gone;
		}

		private bool mIsDoOnResume = false;
		/// <summary>
		/// The first resume follows OnCreate, which already started a fetch, so only later resumes
		/// reload the route, and only when no fetch is running.
		/// </summary>
		protected override void OnResume(){
			if (!mIsLoading && mIsDoOnResume) {
				getRutaBus();
			}

			mIsDoOnResume = true;
			base.OnResume ();
		}
	}

	/// <summary>
	/// Row for one stop: it inflates ParadaItemView into itself and styles its lines, labels and
	/// marker from the stop's Posicionada and Notificada flags and its place in the route.
	/// </summary>
	public class ParadaView : RelativeLayout {

		private Context mContext;
		private View mView;
		public int mHeight;
		public int mPosition;
		public bool mIsLastPosition;
		public ParadaList mParada;
		public ParadaList mParadaAnterior;
		public ParadaList mParadaPosterior;

		/// <summary>
		/// All position and neighbour fields must be set before init, because init immediately
		/// calls configureView, which reads them.
		/// </summary>
		public ParadaView(Context context, int height, int position, bool isLastPosition, ParadaList parada, ParadaList paradaAnterior, ParadaList paradaPosterior) : base(context) {
			this.mContext = context;
			this.mHeight = height;
			this.mPosition = position;
			this.mIsLastPosition = isLastPosition;
			this.mParada = parada;
			this.mParadaAnterior = paradaAnterior;
			this.mParadaPosterior = paradaPosterior;
			init();
		}

		public ParadaView(Context context, IAttributeSet attrs) : base(context, attrs) {
			this.mContext = context;
			init();
		}

		public ParadaView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			this.mContext = context;
			init();
		}

		public void init() {
			this.mView = View.Inflate(mContext, Resource.Layout.ParadaItemView, this);

			// The inflated container's height is replaced by mHeight before the row is styled.
			RelativeLayout.LayoutParams mLayoutParams = (RelativeLayout.LayoutParams)this.mView.FindViewById(Resource.Id.parada_item_contanier).LayoutParameters;
			mLayoutParams.Height = this.mHeight;
			this.mView.FindViewById(Resource.Id.parada_item_contanier).LayoutParameters = mLayoutParams;

			configureView();
		}

		public void configureView() {

			// The connecting line above is hidden on the first stop and the one below on the last,
			// so a single-stop route shows neither.
			this.mView.FindViewById(Resource.Id.up_line).Visibility = mPosition == 0 ? ViewStates.Gone : ViewStates.Visible;
			this.mView.FindViewById(Resource.Id.down_line).Visibility = mIsLastPosition ? ViewStates.Gone : ViewStates.Visible;
			this.mView.FindViewById<TextView>(Resource.Id.parada_message).Text = mParada.ParadaNombre;

			// The label is the localized stop word plus the 1-based number, with ": " appended
			// only when a time follows; position 2 with a time gives the stop word, " 3: " and
			// then the time.
			this.mView.FindViewById<TextView>(Resource.Id.parada_name).Text = this.mContext.GetString(Resource.String.parada) + " " 
											+ (mPosition + 1) + ((String.IsNullOrEmpty(mParada.ParadaHora)) ? "" : ": ");

			this.mView.FindViewById<TextView>(Resource.Id.parada_hora).Text = (!String.IsNullOrEmpty(mParada.ParadaHora)) ? mParada.ParadaHora : "";

			// The stop with Posicionada set is drawn with larger text: 26 for the name and time
			// and 18 for the message, against 16 for all three otherwise.
			if(mParada.Posicionada) {
				this.mView.FindViewById<TextView>(Resource.Id.parada_name).TextSize = 26f;
				this.mView.FindViewById<TextView>(Resource.Id.parada_hora).TextSize = 26f;
				this.mView.FindViewById<TextView>(Resource.Id.parada_message).TextSize = 18f;
			}
			else {
				this.mView.FindViewById<TextView>(Resource.Id.parada_name).TextSize = 16f;
				this.mView.FindViewById<TextView>(Resource.Id.parada_hora).TextSize = 16f;
				this.mView.FindViewById<TextView>(Resource.Id.parada_message).TextSize = 16f;
			}

			// The lower line takes its colour from the next stop: one colour when that stop is
			// Notificada or Posicionada, another otherwise.
			if(mParadaPosterior != null) {
				if(mParadaPosterior.Notificada || mParadaPosterior.Posicionada) {
					this.mView.FindViewById(Resource.Id.down_line).SetBackgroundColor(Color.ParseColor("#50A134"));
				}
				else {
					this.mView.FindViewById(Resource.Id.down_line).SetBackgroundColor(Color.ParseColor("#3B6AB2"));
				}
			}

			if(mParada != null) {
				// The upper line depends only on this stop's Notificada flag, while the previous
				// row's lower line also counts Posicionada.
				if(mParada.Notificada) {
					this.mView.FindViewById(Resource.Id.up_line).SetBackgroundColor(Color.ParseColor("#50A134"));
				}
				else {
					this.mView.FindViewById(Resource.Id.up_line).SetBackgroundColor(Color.ParseColor("#3B6AB2"));
				}
			}

			if(mParada != null) {

				// Posicionada takes priority over Notificada for both the name colour and the
				// marker drawable.
				if(mParada.Posicionada) {
					this.mView.FindViewById<TextView>(Resource.Id.parada_name).SetTextColor(Color.ParseColor("#FFB500"));
				}
				else if(mParada.Notificada) {
					this.mView.FindViewById<TextView>(Resource.Id.parada_name).SetTextColor(Color.ParseColor("#50A134"));
				}
				else {
					this.mView.FindViewById<TextView>(Resource.Id.parada_name).SetTextColor(Color.ParseColor("#3B6AB2"));
				}

				// The marker shape depends on position (first, last or middle). The first-stop
				// check comes first, so a one-stop route gets the first-stop marker.
				if(mPosition == 0) {
					if(mParada.Posicionada) {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_yellow_init);
					} else if(mParada.Notificada) {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_green_init);
					} else {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_blue_init);
					}
				}
				else if(mIsLastPosition) {
					if(mParada.Posicionada) {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_yellow_final);
					} else if(mParada.Notificada) {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_green_final);
					} else {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_blue_final);
					}
				}
				else {
					if(mParada.Posicionada) {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_yellow);
					} else if(mParada.Notificada) {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_green);
					} else {
						this.mView.FindViewById(Resource.Id.bus_point).SetBackgroundResource(Resource.Drawable.parada_blue);
					}
				}
			}
		}
	}

	/// <summary>
	/// Wraps a managed Action as a Java global layout listener so a lambda can be registered with
	/// ViewTreeObserver; it derives from Java.Lang.Object in order to implement the Java interface.
	/// </summary>
	class GlobalLayoutListener : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener {

		System.Action on_global_layout;

		public GlobalLayoutListener (System.Action onGlobalLayout)
		{
			on_global_layout = onGlobalLayout;
		}

		public void OnGlobalLayout ()
		{
			on_global_layout ();
		}
	}
}
