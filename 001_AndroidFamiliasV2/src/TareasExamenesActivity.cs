/*
 * Lists the selected child's homework and exams grouped under day headers, with a detail panel for
 * the tapped item. getTareasExamenes loads the items through StaticMainViewModel, buckets them by
 * calendar day in a SortedDictionary and flattens that into a list of DateTime headers, each
 * followed by its Tareas. TareasExamenesListAdapter draws these as two row types. After loading,
 * putRoseton shows the list and configurePosition scrolls to today, the next later day or
 * yesterday. Student users get a per-row button; its click reaches OnClick through the activity,
 * toggles the seen state and reloads.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using EvteNix.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;

namespace AndroidFamiliasV2
{
	[Activity(Theme = "@style/educamos_phone_style", 
	 ScreenOrientation = ScreenOrientation.Portrait)]
	public class TareasExamenesActivity : Activity, View.IOnClickListener {

		private ListView mTareasExamenesList;
		private View mLoading;
		public bool mIsLoading;
		private TextView mTareaTitulo;
		private TextView mTareaMateria;
		private TextView mTareaDescription;
		private View mTareaContentContainer;
		/// <summary>
		/// Tasks keyed by date with the time cut off, kept in ascending order; it is rebuilt on
		/// each load and reused by configurePosition to find the day to scroll to.
		/// </summary>
		private SortedDictionary<DateTime, List<Tareas>> mDictTareasExamenes = new SortedDictionary<DateTime, List<Tareas>>();

		protected override void OnCreate (Bundle bundle){
			base.OnCreate (bundle);

			// Create your application here
			SetContentView(Resource.Layout.TareasExamenesView);

			configureActionbar();
			setupViews();
			getTareasExamenes();
		}

		/// <summary>
		/// Funcion para añadir la lógica a las vistas positianadas en el layout
		/// </summary>
		public void setupViews() {

			mTareaDescription = (TextView)FindViewById(Resource.Id.tarea_description);
			mTareaTitulo = (TextView)FindViewById(Resource.Id.tarea_titulo);
			mTareaMateria = (TextView)FindViewById(Resource.Id.tarea_materia);

			mTareasExamenesList = (ListView)FindViewById(Resource.Id.tareas_examenes_list);
			mTareasExamenesList.ItemClick += OnListItemClick;

			mTareaContentContainer = FindViewById(Resource.Id.tarea_content_container);

			mLoading = FindViewById(Resource.Id.loading);
		}

		/// <summary>
		/// Header rows are DateTime values and are ignored; for a task row, the detail panel is
		/// filled and shown. The type prefix is added only for TipoTareaId 1 or 2.
		/// </summary>
		public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e) {

			var mListAdapter = (TareasExamenesListAdapter)mTareasExamenesList.Adapter;
			if (mListAdapter.mObjects.ElementAt(e.Position) is Tareas) {
				var mTarea = (Tareas)mListAdapter.mObjects.ElementAt(e.Position);

				String mTipoTareaName = "";
				if (mTarea.TipoTareaId == 1) {
					mTipoTareaName = GetString(Resource.String.str_menu_tareas) + " ";
				}
				else if (mTarea.TipoTareaId == 2) {
					mTipoTareaName = GetString(Resource.String.str_menu_examenes) + " ";
				}

				mTareaContentContainer.Visibility = ViewStates.Visible;

				mTareaTitulo.Text = mTipoTareaName + mTarea.NombreCompleto;
				mTareaMateria.Text = mTarea.NombreClaseMateria;
				mTareaDescription.Text = mTarea.Descripcion;
			}
		}

		public void configureActionbar() {

			ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
			ActionBar.SetCustomView(Resource.Layout.ActionBarMainView);
			RelativeLayout mRelativeLayout = (RelativeLayout)ActionBar.CustomView;
			mRelativeLayout.FindViewById<TextView>(Resource.Id.title).Text = GetString(Resource.String.str_tareas_examenes_title);
			mRelativeLayout.FindViewById<TextView>(Resource.Id.title).Typeface = Typeface.DefaultBold;

			// This also checks that a child is selected before showing the name.
			if(StaticMainViewModel.mainViewModel.HijoSelected != null && !StaticMainViewModel.mainViewModel.Usuario.EsAlumno) {
				mRelativeLayout.FindViewById<TextView>(Resource.Id.alumno_name).Text = StaticMainViewModel.mainViewModel.HijoSelected.Nombre;
				mRelativeLayout.FindViewById<TextView>(Resource.Id.alumno_name).Visibility = ViewStates.Visible;
			}

			mRelativeLayout.FindViewById(Resource.Id.hamburguer_stoke).Visibility = ViewStates.Gone;
			mRelativeLayout.FindViewById(Resource.Id.technical_support).Visibility = ViewStates.Gone;
			mRelativeLayout.FindViewById(Resource.Id.back).Visibility = ViewStates.Visible;
			mRelativeLayout.FindViewById(Resource.Id.back).Click += delegate {
				OnBackPressed();
			};
		}

		/// <summary>
		/// Función para maracar la Tarea como vista/No_vista
		/// </summary>
		public async Task refreshTarea(Tareas tarea) {
			// Toggles the seen flag to the opposite of its current value; on failure an alert is
			// shown, and the list is reloaded in both cases.
			mLoading.Visibility = ViewStates.Visible;

			if (!await StaticMainViewModel.mainViewModel.CambiarEstadoTarea(tarea, !tarea.Visto)) {
				AlertHelper.showGeneralAlertDialog(this, Resource.String.str_error_change_estado_tarea, 
				                                   Resource.String.str_accept, Resource.String.str_dialog_back);
			}

			getTareasExamenes();
		}

		/*OVERRIDE ACTIVITY CYCLE: START*/
		public override void OnBackPressed() {
			// While loading, back does nothing. If the detail panel is open, back closes it and
			// clears its title and subject; only otherwise does it leave the screen and clear the
			// selected child.
			if (!mIsLoading) {
				if(mTareaContentContainer.Visibility == ViewStates.Visible) {
					mTareaTitulo.Text = "";
					mTareaMateria.Text = "";
					mTareaContentContainer.Visibility = ViewStates.Gone;
				}
				else {
					base.OnBackPressed();
					StaticMainViewModel.mainViewModel.HijoSelected = null;
				}
			}
		}

		/*GET TAREAS Y EXAMENES LIST*/
		public async Task getTareasExamenes() {

			mLoading.Visibility = ViewStates.Visible;
			mIsLoading = true;

			string mPersonaId = StaticMainViewModel.mainViewModel.HijoSelected.PersonaId;
			// Loads in offline mode when InternetHelper reports no connection.
			ObservableCollection<Tareas> mTareasObject =  await StaticMainViewModel.mainViewModel.ObtenerTareas(
				mPersonaId, StaticMainViewModel.mainViewModel.Usuario, !InternetHelper.checkInternet(this));
			// The returned collection only gates this check; the rows are built from
			// HijoSelected.TareasYExamenes.
			if (mTareasObject != null && 0 < mTareasObject.Count 
				&& 0 < StaticMainViewModel.mainViewModel.HijoSelected.TareasYExamenes.Count) {

				// Kept invisible while the rows are rebuilt; putRoseton makes it visible again.
				mTareasExamenesList.Visibility = ViewStates.Invisible;
				mDictTareasExamenes.Clear();

				foreach (Tareas mTarea in StaticMainViewModel.mainViewModel.HijoSelected.TareasYExamenes) {
					// The time of day is dropped so tasks from the same day share one key and one
					// header.
					DateTime mDtActual = new DateTime(mTarea.Fecha.Year, mTarea.Fecha.Month, mTarea.Fecha.Day);
					if (mDictTareasExamenes.ContainsKey(mDtActual)) {
						mDictTareasExamenes[mDtActual].Add(mTarea);
					}
					else {
						mDictTareasExamenes.Add(mDtActual, new List<Tareas> { mTarea });
					}
				}

				List<object> mFinalList = new List<object>();
				// Because the dictionary is sorted, headers come out in ascending date order, each
				// followed by its tasks in the order they were added. For example, a Monday with
				// two tasks and a Tuesday with one give: Monday, task, task, Tuesday, task.
				for (int index = 0; index < mDictTareasExamenes.Keys.Count; index++) {
					var mDt = new List<DateTime>(mDictTareasExamenes.Keys)[index];
					mFinalList.Add(new DateTime(mDt.Year, mDt.Month, mDt.Day));

					foreach (Tareas mTarea in mDictTareasExamenes[mDt]) {
						mFinalList.Add(mTarea);
					}
				}

				// The adapter is created once; later loads swap its list and notify the ListView.
				if (mTareasExamenesList.Adapter == null) {
					mTareasExamenesList.Adapter = new TareasExamenesListAdapter(this, mFinalList);
				} 
				else {
					((TareasExamenesListAdapter)mTareasExamenesList.Adapter).setObjects(mFinalList);
				} 
					
				putRoseton();
			}
			else {
				// A null or empty result, or a child with no tasks, hides the loading view and
				// shows the empty message.
				mLoading.Visibility = ViewStates.Gone;
				FindViewById(Resource.Id.empty_container).Visibility = ViewStates.Visible;
				FindViewById<TextView>(Resource.Id.empty_message).Text = this.GetString(Resource.String.str_tareas_examenes_empty_message);
			}

			mIsLoading = false;
		}

		/// <summary>
		/// Scrolls to the best day: today if present, else the first day after today, else
		/// yesterday. If none of these exist, the target index is -1, which matches no header, so
		/// the list stays at row 0.
		/// </summary>
		public void configurePosition() {

			List<DateTime> mDates = new List<DateTime>(mDictTareasExamenes.Keys);
			int mPositionYesterday = -1;
			int mPositionToday = -1;
			int mPositionTomorrow = -1;

			DateTime mDtTodayTemp = DateTime.Now;
			DateTime mDtToday = new DateTime(mDtTodayTemp.Year, mDtTodayTemp.Month, mDtTodayTemp.Day);
			for (int index = 0; index < mDates.Count; index++) {

				// Each search keeps its first match only; the tomorrow search accepts any later
				// day, not just the next one.
				if (mPositionYesterday < 0 && mDates[index] == mDtToday.AddDays(-1)) {
					mPositionYesterday = index;
				}

				if (mPositionToday < 0 && mDates[index] == mDtToday) {
					mPositionToday = index;
				}

				if (mPositionTomorrow < 0 && mDates[index] >= mDtToday.AddDays(1)) {
					mPositionTomorrow = index;
				}
			}

			int mPositionDate = 0;
			if (mPositionToday > -1) {
				mPositionDate = mPositionToday;
			}
			else if (mPositionTomorrow > -1) {
				mPositionDate = mPositionTomorrow;
			}
			else {
				mPositionDate = mPositionYesterday;
			}

			int mPositionListView = 0;
			// Day index 0 is the first day, whose header is row 0, so the walk is skipped for it.
			if (mTareasExamenesList.Adapter != null && mPositionDate != 0) {
				int mCountElements = 0;
				int mCounter = 0;
				bool mIsSelectedPosition = false;

				// Converts the day index into a row index by counting header rows. Example: with
				// rows Monday, task, task, Tuesday, task and today Tuesday, the day index is 1,
				// found at row 3.
				foreach (var mObject in ((TareasExamenesListAdapter)mTareasExamenesList.Adapter).mObjects) {
					if (mObject is DateTime && !mIsSelectedPosition) {
						if (mCountElements == mPositionDate) {
							mPositionListView = mCounter;
							mIsSelectedPosition = true;
						}

						mCountElements++;
					}

					mCounter++;
				}
			}

			mTareasExamenesList.SetSelection(mPositionListView);
		}

		/*HELPER*/
		public void putRoseton() {
			// Must run after the adapter has its rows, since configurePosition reads the adapter's
			// list.
			FindViewById(Resource.Id.roseton).Visibility = ViewStates.Visible;
			mLoading.Visibility = ViewStates.Gone;
			mTareasExamenesList.Visibility = ViewStates.Visible;

			configurePosition();
		}

		/// <summary>
		/// Returns false only when the last row is on screen and its bottom edge fits inside the
		/// ListView, meaning the content needs no scrolling.
		/// </summary>
		public bool hasListViewScroll() {
			// get the last visible row in ListView
			int lastVisibleRow = mTareasExamenesList.LastVisiblePosition;

			// check if the last visible row is the last row in ListView
			if (lastVisibleRow == (mTareasExamenesList.Count - 1)) {
				// GetChildAt takes an index among the visible children, so the first visible
				// position is subtracted.
				View lastVisibleItem = mTareasExamenesList.GetChildAt(lastVisibleRow - mTareasExamenesList.FirstVisiblePosition);

				// check if the end of the last row is still visible
				if (lastVisibleItem != null && lastVisibleItem.Bottom <= mTareasExamenesList.Height) {
					// since the end of the last row is still visible, there is nothing more to show
					return false;
				}
			}

			// ListView still has content to be shown
			return true;
		}

		private bool mIsDoOnResume = false;
		/// <summary>
		/// Skips the first resume because OnCreate already loads; later resumes reload unless a
		/// load is running.
		/// </summary>
		protected override void OnResume(){
			if (!mIsLoading && mIsDoOnResume) {
				getTareasExamenes();
			}

			mIsDoOnResume = true;
			base.OnResume ();
		}

		/// <summary>
		/// The button's Tag holds the adapter position set in GetView and is read back through
		/// ToString and parsed. It points at a task row, never a header, since only item rows have
		/// the button.
		/// </summary>
		public void OnClick(View v) {
			if (v.Tag != null) {
				var mItemPos = Int32.Parse(v.Tag.ToString());
				var mListAdapter = (TareasExamenesListAdapter)mTareasExamenesList.Adapter;
				// Not awaited; refreshTarea runs until its first await and finishes later.
				refreshTarea((Tareas)mListAdapter.mObjects.ElementAt(mItemPos));
			}
		}
	}

	/// <summary>
	/// Adapter over a mixed list of DateTime headers and Tareas items; the activity reads the items
	/// directly through mObjects.
	/// </summary>
	class TareasExamenesListAdapter : BaseAdapter {

		private readonly Context mContext;
		public List<object> mObjects;

		public TareasExamenesListAdapter(Context context, List<object> objectList) {
			mContext = context;
			mObjects = objectList;
		}

		/// <summary>
		/// Replaces the whole list reference, then tells the ListView to redraw.
		/// </summary>
		public void setObjects(List<object> objectList) {
			mObjects = objectList;
			NotifyDataSetChanged();
		}

		/// <summary>
		/// Ids and items from the adapter API are not used; callers read mObjects instead.
		/// </summary>
		public override long GetItemId(int position) {
			return 0;
		}

		public override Java.Lang.Object GetItem(int position) {
			return null;
		}

		public override int Count {
			get { return mObjects.Count(); } 
		}

		public override View GetView(int position, View convertView, ViewGroup parent) {

			object obj = mObjects.ElementAt(position);

			// A new layout is inflated on every call and chosen by the element's type; elements of
			// any other type return convertView unchanged.
			if (obj is DateTime) {

				convertView = ((LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.TareasExamenesHeaderRowView, null);

				DateTime mFecha = (DateTime)obj;
				TextView mTextView = convertView.FindViewById<TextView>(Resource.Id.header);
				mTextView.Text = getHeaderName(mFecha);
			}
			else if (obj is Tareas) {

				convertView = ((LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.TareasExamenesItemRowView, null);

				Tareas mTareasExamenes = (Tareas)obj;

				String mTipoTareaName = "";
				if (mTareasExamenes.TipoTareaId == 1) {
					mTipoTareaName = mContext.GetString(Resource.String.str_menu_tareas) + " ";
				}
				else if (mTareasExamenes.TipoTareaId == 2) {
					mTipoTareaName = mContext.GetString(Resource.String.str_menu_examenes) + " ";
				}

				TextView mTextViewTitulo = convertView.FindViewById<TextView>(Resource.Id.tareas_examenes_titulo);
				mTextViewTitulo.Text = mTipoTareaName + mTareasExamenes.NombreCompleto;

				TextView mTextViewMateria = convertView.FindViewById<TextView>(Resource.Id.tareas_examenes_materia);
				mTextViewMateria.Text = mTareasExamenes.NombreClaseMateria;

				TextView mTextViewVisto = convertView.FindViewById<TextView>(Resource.Id.tareas_examenes_visto);
				// Both the colour and the label follow the Visto flag.
				mTextViewVisto.SetTextColor(mTareasExamenes.Visto ? mContext.Resources.GetColor(Resource.Color.tareas_examenes) : mContext.Resources.GetColor(Resource.Color.clear_orange));
				mTextViewVisto.Text = mTareasExamenes.Visto ? mContext.GetString(Resource.String.str_tareas_examenes_visto) : mContext.GetString(Resource.String.str_tareas_examenes_no_visto);

				// Only student users see the seen/not-seen button.
				if (StaticMainViewModel.mainViewModel.Usuario.EsAlumno) {
					convertView.FindViewById(Resource.Id.boton_visto_no_visto).Visibility = ViewStates.Visible;
				}
				else {
					convertView.FindViewById(Resource.Id.boton_visto_no_visto).Visibility = ViewStates.Gone;
				}

				// The position is stored so the activity's OnClick can find the task. The context
				// must be an activity implementing View.IOnClickListener, or the cast fails.
				convertView.FindViewById(Resource.Id.boton_visto_no_visto).Tag = position;

				convertView.FindViewById(Resource.Id.boton_visto_no_visto)
						   .SetOnClickListener((View.IOnClickListener)mContext);
			}

			return convertView;
		}

		/// <summary>
		/// Compares the header date, already at midnight, with today's midnight and its neighbours
		/// to return the today, yesterday or tomorrow string.
		/// </summary>
		public string getHeaderName(DateTime dt) {
			DateTime today = DateTime.Now;

			DateTime yesterday = new DateTime(today.Year, today.Month, today.Day);
			yesterday = yesterday.AddDays(-1);

			DateTime tomorrow = new DateTime(today.Year, today.Month, today.Day);
			tomorrow = tomorrow.AddDays(1);

			if (dt == new DateTime(today.Year, today.Month, today.Day)) {
				return mContext.GetString(Resource.String.str_today);
			}
			else if (dt == yesterday) {
				return mContext.GetString(Resource.String.str_yesterday);
			}
			else if (dt == tomorrow) {
				return mContext.GetString(Resource.String.str_tomorrow);
			}
			else {
				// Other days use the current culture's long date pattern with the first letter
				// uppercased, so a pattern that begins with a lowercase weekday name reads as
				// capitalised.
				string mFecha = string.Format("{0:D}", dt);
				if (!String.IsNullOrEmpty(mFecha) && 0 < mFecha.Length) {
					mFecha = mFecha.Substring(0, 1).ToUpper() + mFecha.Substring(1, mFecha.Length - 1);
				}
				return mFecha;
			}
		}
	}
}
