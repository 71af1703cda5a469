/*
 * Shows the selected child's interviews as a list and, on tap, a detail panel with subject, date,
 * time, status, attendees, place and description, plus a button that switches the interview
 * between confirmed and rejected. getEntrevistas asks the shared StaticMainViewModel.mainViewModel
 * to fetch HijoSelected's interviews from a given DataProvider, then builds a new
 * EntrevistasListAdapter from HijoSelected.Entrevistas. The detail and the toggle both read the
 * item at mLastEntrevistaSelected from that adapter's list. mIsLoading blocks taps and back
 * navigation while a request runs, and getEntrevistas posts its view changes through
 * RunOnUiThread.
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
	public class EntrevistasActivity : Activity
	{
		private ListView mEntrevistasList;
		private View mLoading;
		/// <summary>
		/// Index into the adapter's list of the last tapped row; the confirm button handler passes
		/// it to aceptarRechazarEntrevista.
		/// </summary>
		private int mLastEntrevistaSelected = 0;
		/// <summary>
		/// True during a fetch or a status change; OnListItemClick and OnBackPressed ignore input
		/// while it is set.
		/// </summary>
		private bool mIsLoading = false;
		private bool mIsDoOnResume = false;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			SetContentView(Resource.Layout.EntrevistasLayout);

			configureActionbar();
			setupViews();
			// The first load always asks the Server data provider.
			getEntrevistas(MainViewModel.DataProvider.Server);
		}

		public void setupViews()
		{
			mEntrevistasList = FindViewById<ListView>(Resource.Id.entrevistas_list);
			mEntrevistasList.ItemClick += OnListItemClick;
			mLoading = FindViewById(Resource.Id.loading_view);

			FindViewById(Resource.Id.container_info_detail_confirmar_button).Click += (object e, EventArgs v) =>
			{
				aceptarRechazarEntrevista(mLastEntrevistaSelected);
			};
		}

		public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// Taps are ignored while loading, so the selected position cannot change while a
			// request is running for it.
			if (!mIsLoading)
			{
				mLastEntrevistaSelected = e.Position;
				configureViewEntrevista(e.Position);
			}
		}

		public void configureViewEntrevista(int position)
		{
			// ElementAt throws if the position is outside the adapter's current list.
			Entrevistas entrevista = ((EntrevistasListAdapter)mEntrevistasList.Adapter).mEntrevistasList.ElementAt(position);

			FindViewById<TextView>(Resource.Id.container_info_entrevista_title).Text = entrevista.Asunto;
			// Capitalizes the first character, so "lunes 3 de mayo" becomes "Lunes 3 de mayo";
			// FechaInicioFormat must hold at least one character, because Substring(0, 1) throws
			// on an empty string.
			FindViewById<TextView>(Resource.Id.container_info_entrevista_date).Text = entrevista.FechaInicioFormat.Substring(0, 1).ToUpper() + entrevista.FechaInicioFormat.Substring(1, entrevista.FechaInicioFormat.Length - 1);
			// The time line is the entrevistas_ahora_a string, a space, then HoraInicioFinFormat.
			FindViewById<TextView>(Resource.Id.container_info_entrevista_time).Text = GetString(Resource.String.entrevistas_ahora_a) + " " + entrevista.HoraInicioFinFormat;
			// A rejected interview shows the not-confirmed text in red; any other interview shows
			// the confirmed text in light green.
			FindViewById<TextView>(Resource.Id.container_info_entrevista_sub_title).Text = entrevista.Rechazado ? GetString(Resource.String.entrevistas_list_item_no_confirmada) : GetString(Resource.String.entrevistas_list_item_confirmada);
			FindViewById<TextView>(Resource.Id.container_info_entrevista_sub_title).SetTextColor(entrevista.Rechazado? this.Resources.GetColor(Resource.Color.red): this.Resources.GetColor(Resource.Color.light_green));

			// The attendees and place rows are hidden when empty, while an empty description is
			// only blanked.
			if (!string.IsNullOrEmpty(entrevista.DescripcionAsistentes))
			{
				FindViewById(Resource.Id.container_info_entrevista_with).Visibility = ViewStates.Visible;
				FindViewById<TextView>(Resource.Id.container_info_entrevista_with).Text = entrevista.DescripcionAsistentes;
			}
			else
			{
				FindViewById(Resource.Id.container_info_entrevista_with).Visibility = ViewStates.Gone;
			}

			if (!string.IsNullOrEmpty(entrevista.Lugar))
			{
				FindViewById(Resource.Id.container_info_entrevista_where).Visibility = ViewStates.Visible;
				FindViewById<TextView>(Resource.Id.container_info_entrevista_where).Text = entrevista.Lugar;
			}
			else
			{
				FindViewById(Resource.Id.container_info_entrevista_where).Visibility = ViewStates.Gone;
			}

			if (!string.IsNullOrEmpty(entrevista.Descripcion))
			{
				FindViewById<TextView>(Resource.Id.container_info_entrevista_description).Text = entrevista.Descripcion;
			}
			else
			{
				FindViewById<TextView>(Resource.Id.container_info_entrevista_description).Text = "";
			}

			// Non-rejected interviews are drawn in bold and rejected ones in the default face, the
			// same rule the list rows use.
			FindViewById<TextView>(Resource.Id.container_info_entrevista_title).Typeface = entrevista.Rechazado ? Typeface.Default : Typeface.DefaultBold;
			FindViewById<TextView>(Resource.Id.container_info_entrevista_date).Typeface = entrevista.Rechazado ? Typeface.Default : Typeface.DefaultBold;
			FindViewById<TextView>(Resource.Id.container_info_entrevista_time).Typeface = entrevista.Rechazado ? Typeface.Default : Typeface.DefaultBold;

			// Tints the view with id actionbar in the activity layout gray for a rejected
			// interview and violet otherwise.
			FindViewById(Resource.Id.actionbar).SetBackgroundResource(entrevista.Rechazado ? Resource.Drawable.gray : Resource.Drawable.violet);

			// The button offers the opposite action: a rejected interview shows the confirm text
			// in green, and any other shows the reject text in red.
			FindViewById<TextView>(Resource.Id.container_info_entrevista_confirmar_button_txt).Text = entrevista.Rechazado ? GetText(Resource.String.entrevistas_button_confirm): GetText(Resource.String.entrevistas_button_reject);
			FindViewById<TextView>(Resource.Id.container_info_entrevista_confirmar_button_txt).SetTextColor(entrevista.Rechazado ? this.Resources.GetColor(Resource.Color.light_green) : this.Resources.GetColor(Resource.Color.red));
			// Students see the detail without the confirm or reject button.
			FindViewById(Resource.Id.container_info_detail_confirmar_button).Visibility = StaticMainViewModel.mainViewModel.Usuario.EsAlumno ? ViewStates.Gone : ViewStates.Visible;
			FindViewById(Resource.Id.container_info_entrevista_detail).Visibility = ViewStates.Visible;
		}

		public async Task aceptarRechazarEntrevista(int position)
		{
			// Without internet only an alert is shown, and no loading state is entered.
			if (InternetHelper.checkInternet(this))
			{
				Entrevistas entrevista = ((EntrevistasListAdapter)mEntrevistasList.Adapter).mEntrevistasList.ElementAt(position);
				mIsLoading = true;
				mLoading.Visibility = ViewStates.Visible;
				// The third argument is the negation of the current Rechazado flag, so it is true
				// for an interview that is now confirmed.
				if (!await StaticMainViewModel.mainViewModel.AceptarRechazarEntrevista(entrevista, StaticMainViewModel.mainViewModel.HijoSelected.PersonaId, !entrevista.Rechazado))
				{
					// The message depends on which change failed: error_norechazar_message when
					// the interview was not rejected, error_noconfirmar_message when it was.
					if (!entrevista.Rechazado)
					{
						AlertHelper.showGeneralAlertDialog(this, Resource.String.error_norechazar_message, Resource.String.entrevistas_button_confirm, Resource.String.alert_accept);
					}
					else
					{
						AlertHelper.showGeneralAlertDialog(this, Resource.String.error_noconfirmar_message, Resource.String.entrevistas_button_confirm, Resource.String.alert_accept);
					}
				}
				mLoading.Visibility = ViewStates.Gone;
				// Redraws the open detail from the same entity object before the reload, which
				// then refetches from Server and replaces the adapter while the detail stays open.
				configureViewEntrevista(mLastEntrevistaSelected);
				// The flag is cleared here, and getEntrevistas sets it again for the reload.
				mIsLoading = false;
				getEntrevistas(MainViewModel.DataProvider.Server);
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
			((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title).Text = GetString(Resource.String.info_entrevistas_title);
			((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.actionbar_title).Typeface = Typeface.DefaultBold;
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
				OnBackPressed();
			};
		}

		public override void OnBackPressed()
		{
			if (!mIsLoading)
			{
				// Back with the detail open only hides it, without reloading; back with it closed
				// leaves the screen and clears HijoSelected on the shared view model.
				if (FindViewById(Resource.Id.container_info_entrevista_detail).Visibility == ViewStates.Visible)
				{
					FindViewById(Resource.Id.container_info_entrevista_detail).Visibility = ViewStates.Gone;
				}
				else
				{
					base.OnBackPressed();
					StaticMainViewModel.mainViewModel.HijoSelected = null;
				}
			}
		}

		public async Task getEntrevistas(MainViewModel.DataProvider dataProvider)
		{
			mIsLoading = true;
			// Each view change is posted as its own RunOnUiThread action; the list is hidden until
			// putRoseton shows it.
			RunOnUiThread(() =>
			{
				mLoading.Visibility = ViewStates.Visible;
			});
			RunOnUiThread(() =>
			{
				mEntrevistasList.Visibility = ViewStates.Invisible;
			});

			// Results land in HijoSelected.Entrevistas rather than being returned, and
			// HijoSelected must be non-null here.
			await StaticMainViewModel.mainViewModel.FetchInterviews(StaticMainViewModel.mainViewModel.HijoSelected.PersonaId, StaticMainViewModel.mainViewModel.Usuario, dataProvider);

			if (StaticMainViewModel.mainViewModel.HijoSelected.Entrevistas != null && StaticMainViewModel.mainViewModel.HijoSelected.Entrevistas.Count > 0)
			{
				RunOnUiThread(() =>
				{
					mEntrevistasList.Visibility = ViewStates.Invisible;
				});
				RunOnUiThread(() =>
				{
					// A new adapter is built on every load from a fresh ToList copy, so the
					// adapter's list is separate from the view model's collection.
					mEntrevistasList.Adapter = new EntrevistasListAdapter(this, StaticMainViewModel.mainViewModel.HijoSelected.Entrevistas.ToList());
				});
				RunOnUiThread(() =>
				{
					putRoseton();
				});
			}
			else
			{
				// With a null or empty collection the overlay is hidden and the no-tasks message
				// is shown, while the list stays invisible.
				RunOnUiThread(() =>
				{
					mLoading.Visibility = ViewStates.Gone;
				});
				RunOnUiThread(() =>
				{
					FindViewById(Resource.Id.error_container).Visibility = ViewStates.Visible;
				});
				RunOnUiThread(() =>
				{
					FindViewById<TextView>(Resource.Id.error_textview).Text = GetString(Resource.String.entrevistas_notasks);
				});
			}
			// Cleared right after the fetch, on both the filled and the empty path.
			mIsLoading = false;
		}

		public void putRoseton()
		{
			// Ends a successful load: shows the action buttons container, hides the overlay and
			// shows the list.
			FindViewById(Resource.Id.action_buttons_container).Visibility = ViewStates.Visible;
			mLoading.Visibility = ViewStates.Gone;
			mEntrevistasList.Visibility = ViewStates.Visible;
		}

		public bool hasListViewScroll()
		{
			int lastVisibleItemPosition = mEntrevistasList.LastVisiblePosition;
			// Returns false only when the last row is visible and its bottom fits within the list
			// height; GetChildAt takes an index counted from FirstVisiblePosition.
			if (lastVisibleItemPosition == mEntrevistasList.Count - 1 && mEntrevistasList.GetChildAt(lastVisibleItemPosition - mEntrevistasList.FirstVisiblePosition).Bottom <= mEntrevistasList.Height)
			{
				return false;
			}
			return true;
		}

		protected override void OnResume()
		{
			// Unlike the load in OnCreate, resuming does not refetch; it only records that a
			// resume happened.
			mIsDoOnResume = true;
			base.OnResume();
		}
	}

	/// <summary>
	/// Adapter that draws each interview as subject, capitalized date, time and a colored status
	/// line, reading from a list the activity owns.
	/// </summary>
	class EntrevistasListAdapter : BaseAdapter
	{
		Android.Content.Context mContext;
		public List<Entrevistas> mEntrevistasList;

		public EntrevistasListAdapter(Android.Content.Context context, List<Entrevistas> entrevistasList)
		{
			mContext = context;
			mEntrevistasList = entrevistasList;
		}

		/// <summary>
		/// Replaces the list reference and tells the ListView to redraw.
		/// </summary>
		public void setEntrevistas(List<Entrevistas> entrevistasList)
		{
			mEntrevistasList = entrevistasList;
			NotifyDataSetChanged();
		}
		/// <summary>
		/// Every row reports id 0 and GetItem returns null; the activity reads mEntrevistasList
		/// directly by position.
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
			get { return mEntrevistasList.Count(); }
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{

			if (convertView == null)
			{ // if it's not recycled, inflate the item layout
				// A recycled convertView is reused, and only a new row is inflated from the
				// layout.
				convertView = ((LayoutInflater)mContext.GetSystemService(Android.Content.Context.LayoutInflaterService)).Inflate(Resource.Layout.EntrevistasListItemLayout, null);
			}

			Entrevistas entrevista = mEntrevistasList.ElementAt(position);

			// All four fields are cleared first, so a recycled row never keeps the previous
			// interview's text.
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_title).Text = "";
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_date).Text = "";
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_time).Text = "";
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_sub_title).Text = "";

			// Rejected rows use the default face and others bold, matching the detail panel.
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_title).Typeface = entrevista.Rechazado ? Typeface.Default : Typeface.DefaultBold;
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_date).Typeface = entrevista.Rechazado ? Typeface.Default : Typeface.DefaultBold;
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_time).Typeface = entrevista.Rechazado ? Typeface.Default : Typeface.DefaultBold;

			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_title).Text = entrevista.Asunto;
			// Same capitalization as the detail panel; an empty FechaInicioFormat makes Substring
			// throw here too.
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_date).Text = entrevista.FechaInicioFormat.Substring(0, 1).ToUpper() + entrevista.FechaInicioFormat.Substring(1, entrevista.FechaInicioFormat.Length - 1);
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_time).Text = mContext.GetString(Resource.String.entrevistas_ahora_a) + " " + entrevista.HoraInicioFinFormat;
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_sub_title).Text = entrevista.Rechazado ? mContext.GetString(Resource.String.entrevistas_list_item_no_confirmada) : mContext.GetString(Resource.String.entrevistas_list_item_confirmada);
			// Status color follows the detail rule: red for a rejected interview, light green
			// otherwise.
			convertView.FindViewById<TextView>(Resource.Id.entrevistas_list_item_sub_title).SetTextColor(entrevista.Rechazado ? mContext.Resources.GetColor(Resource.Color.red) : mContext.Resources.GetColor(Resource.Color.light_green));

			return convertView;
		}
	}
}
