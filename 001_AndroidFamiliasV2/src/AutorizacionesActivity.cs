/*
 * Shows the selected child's authorizations as a list and, when a row is tapped, a detail panel
 * with title, date and place, description, an authorize button and a download button. All data
 * comes from the shared StaticMainViewModel.mainViewModel: getAutorizaciones asks it to load
 * HijoSelected's authorizations and then fills or refreshes the list adapter. The detail panel,
 * the download and the authorize action all read the item at mLastAutorizacionSelected from the
 * adapter's list, so they act on the last tapped row, or row 0 before any tap. mIsLoading blocks
 * back navigation while a request runs, and the detail panel's visibility decides whether back or
 * resume reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using EvteNix.ViewModels;
using EvteNix.Entities;
using Android.Content.PM;

namespace AndroidFamiliasV2
{
	[Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait)]
	public class AutorizacionesActivity : Activity
	{
		private ListView mAutorizacionesList;
		private View mLoading;
		/// <summary>
		/// Index into the adapter's current list; the detail panel, download and authorize action
		/// all use it, and a list reload does not reset it.
		/// </summary>
		private int    mLastAutorizacionSelected = 0;
		/// <summary>
		/// True while a load, download or authorize request runs; OnBackPressed ignores back
		/// presses and OnResume skips its reload while it is set.
		/// </summary>
		public bool    mIsLoading                = false;
		/// <summary>
		/// Stays false until the first OnResume, so the resume that follows OnCreate, which has
		/// already started a load, does not fetch the list again.
		/// </summary>
		private bool   mIsDoOnResume             = false;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			SetContentView(Resource.Layout.AutorizacionesLayout);

			// getAutorizaciones uses mLoading and mAutorizacionesList, so setupViews must run
			// before it.
			configureActionbar();
			setupViews();
			getAutorizaciones();
		}

		public void setupViews()
		{
			mAutorizacionesList = FindViewById<ListView>(Resource.Id.autorizaciones_list);
			mAutorizacionesList.ItemClick += OnListItemClick;
			mLoading = FindViewById(Resource.Id.loading_view);

			FindViewById<TextView>(Resource.Id.container_info_detail_autorización_button_text).Text = GetString(Resource.String.autorizaciones_button_autorizar);
			// The handlers start the async actions and return at once; each action shows and hides
			// the loading overlay itself.
			FindViewById(Resource.Id.container_info_detail_autorización_button).Click += (object e, EventArgs v) =>
			{
				autorizarAutorizacion();
			};
			FindViewById(Resource.Id.container_info_detail_descargar_button).Click += (object e, EventArgs v) =>
			{
				descargarAdjunto();
			};
		}

		public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// The position refers to the adapter's list as it is now, which a later
			// getAutorizaciones call may replace.
			mLastAutorizacionSelected = e.Position;
			configureAutorizacion();
		}

		private void configureAutorizacion()
		{
			// ElementAt throws if the stored position is outside the adapter's current list.
			Autorizaciones autorizacion = ((AutorizacionesListAdapter)mAutorizacionesList.Adapter).mAutorizaciones.ElementAt(mLastAutorizacionSelected);
			// Each text field is set to an empty string when its value is null or empty, so the
			// panel never keeps text from the previously shown item.
			if (!string.IsNullOrEmpty(autorizacion.Titulo))
			{
				FindViewById<TextView>(Resource.Id.container_info_autorizaciones_title).Text = autorizacion.Titulo;
			}
			else
			{
				FindViewById<TextView>(Resource.Id.container_info_autorizaciones_title).Text = "";
			}

			if (!string.IsNullOrEmpty(autorizacion.FechaYLugar))
			{
				FindViewById<TextView>(Resource.Id.container_info_date).Text = autorizacion.FechaYLugar;
			}
			else
			{
				FindViewById<TextView>(Resource.Id.container_info_date).Text = "";
			}

			if (!string.IsNullOrEmpty(autorizacion.Descripcion))
			{
				FindViewById<TextView>(Resource.Id.container_info_detail_description).Text = autorizacion.Descripcion;
			}
			else
			{
				FindViewById<TextView>(Resource.Id.container_info_detail_description).Text = "";
			}
			// The authorize button is hidden once the item is authorized, and the download button
			// appears only when RutaAdjunto is not empty.
			FindViewById(Resource.Id.container_info_detail_autorización_button).Visibility = autorizacion.Autorizada ? ViewStates.Gone : ViewStates.Visible;
			FindViewById<TextView>(Resource.Id.container_info_detail_autorización_button_text).Text = GetString(Resource.String.autorizaciones_button_autorizar);
			FindViewById(Resource.Id.container_info_detail_descargar_button).Visibility = !string.IsNullOrEmpty(autorizacion.RutaAdjunto) ? ViewStates.Visible : ViewStates.Gone;
			// Showing container_info_detail is the state that OnBackPressed and OnResume check to
			// decide whether the detail is open.
			FindViewById(Resource.Id.container_info_detail).Visibility = ViewStates.Visible;
		}

		public async Task descargarAdjunto()
		{
			mIsLoading = true;
			mLoading.Visibility = ViewStates.Visible;
			Autorizaciones autorizacion = ((AutorizacionesListAdapter)mAutorizacionesList.Adapter).mAutorizaciones.ElementAt(mLastAutorizacionSelected);
			try
			{
				// The file goes under external storage when it is mounted, otherwise under the
				// app's FilesDir; for example, RutaAdjunto "permiso.pdf" gives a path ending in
				// "/EducamosFam/permiso.pdf".
				bool hasExternalSD = Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted);
				string filePath = hasExternalSD ? Android.OS.Environment.ExternalStorageDirectory + "/EducamosFam/" + autorizacion.RutaAdjunto : FilesDir + "/EducamosFam/" + autorizacion.RutaAdjunto;

				// When FilesHelper already finds the attachment, it is opened without any network
				// call.
				if (FilesHelper.existFile(this, autorizacion.RutaAdjunto))
				{
					FilesHelper.openAutorizacionDocumento(autorizacion, this);
				}
				else
				{
					if (InternetHelper.checkInternet(this))
					{
						// Downloads by ActividadId; a null or empty result shows an error dialog,
						// and no file is written.
						byte[] buffer = await StaticMainViewModel.mainViewModel.ObtenerAutorizacion(autorizacion.ActividadId);
						if (buffer != null && buffer.Length > 0)
						{
							Java.IO.FileOutputStream foStream = new Java.IO.FileOutputStream(filePath);
							// The finally block closes the stream even if Write throws; that
							// exception then reaches the outer catch.
							try
							{
								foStream.Write(buffer);
								foStream.Flush();
							}
							finally
							{
								foStream.Close();
							}
							FilesHelper.openAutorizacionDocumento(autorizacion, this);
						}
						else
						{
							AlertHelper.showGeneralAlertDialog(this, Resource.String.gif_select_error_message, Resource.String.download_dialog_title, Resource.String.alert_accept);
						}
					}
					else
					{
						AlertHelper.showGeneralAlertDialog(this, Resource.String.error_internet_connection, Resource.String.download_dialog_title, Resource.String.alert_accept);
					}
				}
			}
			catch (Exception)
			{
				AlertHelper.showGeneralAlertDialog(this, Resource.String.gif_select_error_message, Resource.String.download_dialog_title, Resource.String.alert_accept);
			}
			// The overlay and flag are cleared on every path, after success or after the catch.
			mLoading.Visibility = ViewStates.Gone;
			mIsLoading = false;
		}

		public async Task autorizarAutorizacion()
		{
			// Without internet only an alert is shown, and mIsLoading is never set.
			if (InternetHelper.checkInternet(this))
			{
				mIsLoading = true;
				Autorizaciones autorizacion = ((AutorizacionesListAdapter)mAutorizacionesList.Adapter).mAutorizaciones.ElementAt(mLastAutorizacionSelected);
				mLoading.Visibility = ViewStates.Visible;
				// Sends the item together with the selected child's PersonaId; a false result
				// shows an error, but the steps below still run.
				if (!await StaticMainViewModel.mainViewModel.ActualizarEstadoAutorizacion(autorizacion, StaticMainViewModel.mainViewModel.HijoSelected.PersonaId))
				{
					AlertHelper.showGeneralAlertDialog(this, Resource.String.alert_error, Resource.String.entrevistas_button_confirm, Resource.String.alert_accept);
				}
				mLoading.Visibility = ViewStates.Gone;
				// Closes the detail and reloads the list whether or not the update succeeded, so
				// the list shows the state the view model now returns.
				FindViewById(Resource.Id.container_info_detail).Visibility = ViewStates.Gone;
				mIsLoading = false;
				getAutorizaciones();
			}
			else
			{
				AlertHelper.showGeneralAlertDialog(this, Resource.String.error_internet_connection, Resource.String.download_dialog_title, Resource.String.alert_accept);
			}
		}

		public void configureActionbar()
		{
			ActionBar.DisplayOptions = Android.App.ActionBarDisplayOptions.ShowCustom;
			ActionBar.SetCustomView(Resource.Layout.ActionbarLayout);
			((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title).Text = GetString(Resource.String.info_autorizaciones_title);
			((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title).Typeface = Typeface.DefaultBold;
			// The child's name appears as the subtitle only when a child is selected and the user
			// is not a student.
			if (StaticMainViewModel.mainViewModel.HijoSelected != null && !StaticMainViewModel.mainViewModel.Usuario.EsAlumno)
			{
				((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_subtitle).Text = StaticMainViewModel.mainViewModel.HijoSelected.Nombre;
				((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_subtitle).Visibility = ViewStates.Visible;
			}

			((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_animate).Visibility = ViewStates.Gone;
			((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_settings).Visibility = ViewStates.Gone;
			((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_back).Visibility = ViewStates.Visible;
			((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.actionbar_back).Click += (object e, EventArgs v) =>
			{
				// The custom back arrow goes through OnBackPressed, so it follows the same loading
				// and detail rules as the hardware key.
				OnBackPressed();
			};
		}

		public override void OnBackPressed()
		{
			// While a request runs, back presses are ignored.
			if (!mIsLoading)
			{
				// The first back closes the open detail and reloads the list; a back with the
				// detail closed leaves the screen and clears HijoSelected on the shared view
				// model.
				if (FindViewById(Resource.Id.container_info_detail).Visibility == ViewStates.Visible)
				{
					FindViewById(Resource.Id.container_info_detail).Visibility = ViewStates.Gone;
					getAutorizaciones();
				}
				else
				{
					base.OnBackPressed();
					StaticMainViewModel.mainViewModel.HijoSelected = null;
				}
			}
		}

		public async Task getAutorizaciones()
		{
			mIsLoading = true;
			mLoading.Visibility = ViewStates.Visible;
			// The second argument is true when checkInternet reports no connection. Results are
			// stored in HijoSelected.Autorizaciones rather than returned, and HijoSelected must be
			// non-null here.
			await StaticMainViewModel.mainViewModel.GetAutorizacionesHijoAsync(StaticMainViewModel.mainViewModel.HijoSelected.PersonaId, !InternetHelper.checkInternet(this), StaticMainViewModel.mainViewModel.Usuario);
			if (StaticMainViewModel.mainViewModel.HijoSelected.Autorizaciones != null && StaticMainViewModel.mainViewModel.HijoSelected.Autorizaciones.Count > 0)
			{
				// The list stays invisible while the adapter is filled; putRoseton makes it
				// visible again.
				mAutorizacionesList.Visibility = ViewStates.Invisible;
				// The adapter is created once; later loads swap its list through
				// setAutorizaciones, which notifies the ListView.
				if (mAutorizacionesList.Adapter == null)
				{
					mAutorizacionesList.Adapter = new AutorizacionesListAdapter(this, StaticMainViewModel.mainViewModel.HijoSelected.Autorizaciones.ToList());
				}
				else
				{
					((AutorizacionesListAdapter)mAutorizacionesList.Adapter).setAutorizaciones(StaticMainViewModel.mainViewModel.HijoSelected.Autorizaciones.ToList());
				}
				FindViewById(Resource.Id.error_container).Visibility = ViewStates.Gone;
				putRoseton();
			}
			else
			{
				// With a null or empty collection the list is hidden and the no-activities message
				// appears in the error container.
				mLoading.Visibility = ViewStates.Gone;
				mAutorizacionesList.Visibility = ViewStates.Gone;
				FindViewById(Resource.Id.error_container).Visibility = ViewStates.Visible;
				FindViewById<TextView>(Resource.Id.error_textview).Text = GetString(Resource.String.autorizaciones_noactividades);
			}
			mIsLoading = false;
		}

		public void putRoseton()
		{
			// Ends a successful load: shows the action buttons container, hides the overlay and
			// shows the list.
			FindViewById(Resource.Id.action_buttons_container).Visibility = ViewStates.Visible;
			mLoading.Visibility = ViewStates.Gone;
			mAutorizacionesList.Visibility = ViewStates.Visible;
		}

		public bool hasListViewScroll()
		{
			int lastVisibleItemPosition = mAutorizacionesList.LastVisiblePosition;
			// Returns false only when the last row is visible and its bottom fits within the list
			// height. GetChildAt takes an index among visible children, so with
			// FirstVisiblePosition 2 and LastVisiblePosition 6 it reads child 4.
			if (lastVisibleItemPosition == mAutorizacionesList.Count - 1 && mAutorizacionesList.GetChildAt(lastVisibleItemPosition - mAutorizacionesList.FirstVisiblePosition).Bottom <= mAutorizacionesList.Height)
			{
				return false;
			}
			return true;
		}

		protected override void OnResume()
		{
			// Reloads on return only after the first resume, only when idle, and only when the
			// detail panel is closed.
			if (!mIsLoading && mIsDoOnResume && FindViewById(Resource.Id.container_info_detail).Visibility != ViewStates.Visible)
			{
				getAutorizaciones();
			}
			mIsDoOnResume = true;
			base.OnResume();
		}
	}

	/// <summary>
	/// Adapter that draws title and date-place rows from a list the activity owns and reads by
	/// position.
	/// </summary>
	class AutorizacionesListAdapter : BaseAdapter
	{
		Android.Content.Context mContext;
		public List<Autorizaciones> mAutorizaciones;

		public AutorizacionesListAdapter(Android.Content.Context context, List<Autorizaciones> autorizacionesList)
		{
			mContext = context;
			mAutorizaciones = autorizacionesList;
		}

		/// <summary>
		/// Replaces the list reference and tells the ListView to redraw.
		/// </summary>
		public void setAutorizaciones(List<Autorizaciones> autorizacionesList)
		{
			mAutorizaciones = autorizacionesList;
			NotifyDataSetChanged();
		}
		/// <summary>
		/// Every row reports id 0 and GetItem returns null; callers read items from mAutorizaciones
		/// directly.
		/// </summary>
		public override long GetItemId(int position)
		{
			return 0;
		}

		public override Java.Lang.Object GetItem(int position)
		{
			return null;
		}

		public override int Count
		{
			get { return mAutorizaciones.Count(); }
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{

			if (convertView == null)
			{ // if it's not recycled, inflate the item layout
				// A recycled convertView is reused, and only a new row is inflated from the
				// layout.
				convertView = ((LayoutInflater)mContext.GetSystemService(Android.Content.Context.LayoutInflaterService)).Inflate(Resource.Layout.AutorizacionesListItemLayout, null);
			}

			Autorizaciones autorizacion = mAutorizaciones.ElementAt(position);

			// Both text fields are cleared before being set, so a recycled row never keeps the
			// previous item's text.
			convertView.FindViewById<TextView>(Resource.Id.autorizaciones_list_item_title).Text = "";
			convertView.FindViewById<TextView>(Resource.Id.autorizaciones_list_item_date).Text = "";

			convertView.FindViewById<TextView>(Resource.Id.autorizaciones_list_item_title).Text = autorizacion.Titulo;
			convertView.FindViewById<TextView>(Resource.Id.autorizaciones_list_item_date).Text = autorizacion.FechaYLugar;

			return convertView;
		}
	}
}
