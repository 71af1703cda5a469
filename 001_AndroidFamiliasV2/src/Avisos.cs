/*
 * Shows the selected child's notices (avisos) for a single day: OnCreate builds the views, then
 * getAvisos loads the notices and configureAvisosPorFecha keeps only those matching mDate in a
 * ListView. Tapping a row opens a detail panel (viewAviso), where arrows step through the day's
 * notices and an icon downloads or opens the attachment. Every handler reads the adapter's public
 * mAvisos list by the index in mLastAvisoSelected. The mIsLoading flag is set around each
 * asynchronous load, and back presses are ignored while it is true. The adapter lists the notices,
 * showing unseen ones in bold.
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
using EvteNix.Entities;
using Java.IO;
using Android.Content.PM;
using Android.Graphics;
namespace AndroidFamiliasV2
{
	[Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait)]
	public class AvisosActivity : Activity, DatePickerDialog.IOnDateSetListener
	{
		/// <summary>
		/// Filled by setupViews; its adapter is an AvisosListAdapter once the day has notices.
		/// </summary>
		private ListView mAvisosList;
		private View mLoading;
		/// <summary>
		/// Index into the adapter's mAvisos of the notice shown in the detail panel; set by a row
		/// tap and moved by the arrow buttons.
		/// </summary>
		private int mLastAvisoSelected;
		/// <summary>
		/// Day being browsed; starts at the current time and is changed by the arrows or the date
		/// picker.
		/// </summary>
		private DateTime mDate = DateTime.Now;
		public bool mIsLoading;
		/// <summary>
		/// Stays false until the first OnResume, so the resume that follows OnCreate does not load
		/// a second time.
		/// </summary>
		private bool mIsDoOnResume;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			SetContentView(Resource.Layout.Avisos);
			configureActionbar();
			setupViews();
			// Writes the date label before the asynchronous load starts.
			configurePattern();
			getAvisos();
			// The returned Task is not awaited here, so errors reach the user only through the
			// alert inside downloadAdjuntoAviso.
			FindViewById(Resource.Id.iconoAdjuntoAviso).Click += delegate
			{
				downloadAdjuntoAviso();
			};
		}

		/// <summary>
		/// Opens the current notice's attachment, writing it to disk first if FilesHelper.existFile
		/// reports it missing and a connection is available. Any exception, including a rejected
		/// file name, ends in the generic failure alert. The finally block always hides the spinner
		/// and clears mIsLoading.
		/// </summary>
		public async Task downloadAdjuntoAviso()
		{
			try
			{
				var aviso = ((AvisosListAdapter)mAvisosList.Adapter).mAvisos.ElementAt(mLastAvisoSelected);
				mLoading.Visibility = ViewStates.Visible;
				mIsLoading = true;
				// Uses external storage when it is mounted, otherwise the app's private files
				// directory.
				var sdPath = Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted) ? Android.OS.Environment.ExternalStorageDirectory : FilesDir;
				var filePath = getPathInsideFolder(new Java.IO.File(sdPath, "EducamosFam"), aviso.RutaAdjunto);
				if (!FilesHelper.existFile(this, aviso.RutaAdjunto))
				{
					if(InternetHelper.checkInternet(this))
					{
						var pdfFile = await StaticMainViewModel.mainViewModel.ObtenerAvisos(aviso, StaticMainViewModel.mainViewModel.HijoSelected.PersonaId);
						// A null or empty download is reported as a failure, and no file is
						// created for it.
						if (pdfFile != null && pdfFile.Length != 0)
						{
							FileOutputStream os = new FileOutputStream(filePath);
							try
							{
								os.Write(pdfFile);
								os.Flush();
							}
							finally
							{
								// close the stream
								os.Close();
							}
							FilesHelper.openAviso(aviso,this);
						}
						else
						{
							AlertHelper.showGeneralAlertDialog(this, Resource.String.failed_open_aviso, Resource.String.failed_circular, Resource.String.close);
						}
					}
					else
					{
						AlertHelper.showGeneralAlertDialog(this, Resource.String.no_exist_this_circular_without_internet, Resource.String.failed_circular, Resource.String.close);
					}
				}
				else
				{
					FilesHelper.openAviso(aviso, this);
				}

			}
			catch (Exception)
			{
				AlertHelper.showGeneralAlertDialog(this, Resource.String.failed_open_aviso, Resource.String.failed_circular, Resource.String.close);
			}
			finally
			{
				mLoading.Visibility = ViewStates.Gone;
				mIsLoading = false;
			}
		}

		/// <summary>
		/// Resolves fileName inside folder and rejects any result that is not strictly below it.
		/// For example, "../x.pdf" canonicalizes to a path outside the folder and throws an
		/// IOException. Requiring the trailing separator also rejects a sibling folder whose name
		/// only starts with the same text.
		/// </summary>
		private static string getPathInsideFolder(Java.IO.File folder, string fileName)
		{
			var folderPath = folder.CanonicalPath;
			var path = new Java.IO.File(folder, fileName).CanonicalPath;
			if (!path.StartsWith(folderPath + Java.IO.File.Separator, StringComparison.Ordinal))
			{
				throw new Java.IO.IOException("Invalid file name: " + fileName);
			}
			return path;
		}

		public void setupViews()
		{
			mAvisosList = FindViewById<ListView>(Resource.Id.avisosList);
			mAvisosList.ItemClick += OnListItemClick;
			mLoading = FindViewById(Resource.Id.loading);
			FindViewById(Resource.Id.nextDate).Click += (s, args) =>
			{
				mDate = mDate.AddDays(1);
				configureAvisosPorFecha();
			};
			FindViewById(Resource.Id.prevDate).Click += (s, args) =>
			{
				mDate = mDate.AddDays(-1);
				configureAvisosPorFecha();
			};
			FindViewById(Resource.Id.date).Click += (s, args) =>
			{
				// DatePickerDialog months are zero-based, so March is passed as 2; OnDateSet adds
				// the one back.
				var datePicker = new DatePickerDialog(this,this, mDate.Year, mDate.Month-1, mDate.Day);
				datePicker.SetCancelable(false);
				datePicker.Show();
			};
			FindViewById(Resource.Id.backAviso).Click += (s, args) =>
			{
				// The back arrow is hidden at index 0 and the forward arrow at the last index (see
				// configureArrow), which keeps these steps inside the list.
				mLastAvisoSelected--;
				configureAviso();
			};
			FindViewById(Resource.Id.forwardAviso).Click += (s, args) =>
			{
				mLastAvisoSelected++;
				configureAviso();
			};
		}

		public void OnDateSet(DatePicker view, int year, int month, int day)
		{
			mDate = new System.DateTime(year, month + 1, day);
			configureAvisosPorFecha();
		}

		public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			mLastAvisoSelected = e.Position;
			configureAviso();
		}

		/// <summary>
		/// configureArrow runs first, so the arrows match the new index before the panel is filled.
		/// </summary>
		private void configureAviso()
		{
			configureArrow();
			var aviso = ((AvisosListAdapter)mAvisosList.Adapter).mAvisos.ElementAt(mLastAvisoSelected);
			StaticMainViewModel.mainViewModel.LeerAvisoVisto(aviso);
			// Reads the entry again from the adapter list after it is marked as seen.
			aviso = ((AvisosListAdapter)mAvisosList.Adapter).mAvisos.ElementAt(mLastAvisoSelected);
			FindViewById(Resource.Id.viewAviso).Visibility = ViewStates.Visible;
			FindViewById<TextView>(Resource.Id.avisoTexto).Text = aviso.TextoAviso;
			FindViewById<TextView>(Resource.Id.avisoAsunto).Text = aviso.Anuncio;
			// The attachment icon is shown only when the notice has a non-empty RutaAdjunto.
			FindViewById(Resource.Id.iconoAdjuntoAviso).Visibility = !string.IsNullOrEmpty(aviso.RutaAdjunto) ? ViewStates.Visible : ViewStates.Gone;
		}

		public void configureArrow()
		{
			FindViewById(Resource.Id.backAviso).Visibility = mLastAvisoSelected == 0 ? ViewStates.Gone : ViewStates.Visible;
			FindViewById(Resource.Id.forwardAviso).Visibility = mLastAvisoSelected == mAvisosList.Adapter.Count - 1 ? ViewStates.Gone : ViewStates.Visible;
		}

		public void configureActionbar()
		{
			ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
			ActionBar.SetCustomView(Resource.Layout.Custom_action_bar);
			ActionBar.CustomView.FindViewById<TextView>(Resource.Id.action_bar_title).Text = GetString(Resource.String.avisos);
			ActionBar.CustomView.FindViewById<TextView>(Resource.Id.action_bar_title).Typeface = Typeface.DefaultBold;
			if (StaticMainViewModel.mainViewModel.HijoSelected != null && !StaticMainViewModel.mainViewModel.Usuario.EsAlumno)
			{
				ActionBar.CustomView.FindViewById<TextView>(Resource.Id.child_selected_title).Text = StaticMainViewModel.mainViewModel.HijoSelected.Nombre;
				ActionBar.CustomView.FindViewById<TextView>(Resource.Id.child_selected_title).Visibility = ViewStates.Visible;
			}
			ActionBar.CustomView.FindViewById(Resource.Id.menu).Visibility = ViewStates.Gone;
			ActionBar.CustomView.FindViewById(Resource.Id.search).Visibility = ViewStates.Gone;
			ActionBar.CustomView.FindViewById(Resource.Id.back).Visibility = ViewStates.Visible;
			ActionBar.CustomView.FindViewById(Resource.Id.back).Click += (s, args) =>
			{
				OnBackPressed();
			};
		}

		/// <summary>
		/// While a load runs, back presses do nothing. With the detail panel open, back closes it
		/// and reloads so read state is redrawn. Otherwise the activity finishes and the selected
		/// child is cleared.
		/// </summary>
		public override void OnBackPressed()
		{
			if (!mIsLoading)
			{
				if (FindViewById(Resource.Id.viewAviso).Visibility == ViewStates.Visible)
				{
					FindViewById(Resource.Id.viewAviso).Visibility = ViewStates.Gone;
					if(mAvisosList.Adapter!=null)
					{
						((AvisosListAdapter)mAvisosList.Adapter).NotifyDataSetChanged();
					}
					getAvisos();
				}
				else
				{
					base.OnBackPressed();
					StaticMainViewModel.mainViewModel.HijoSelected = null;
				}
			}
		}

		/// <summary>
		/// The second argument is true when there is no connection. A non-empty result is then
		/// filtered to mDate through configureAvisosPorFecha; an empty one shows the "no notices"
		/// message.
		/// </summary>
		public async Task getAvisos()
		{
			mIsLoading = true;
			mLoading.Visibility = ViewStates.Visible;
			try
			{
				var avisosList = await StaticMainViewModel.mainViewModel.ObtenerAvisosBBDD(StaticMainViewModel.mainViewModel.HijoSelected.PersonaId, !InternetHelper.checkInternet(this));
				if (avisosList != null && 0 < avisosList.Count)
				{
					configureAvisosPorFecha();
				}
				else
				{
					mLoading.Visibility = ViewStates.Gone;
					FindViewById(Resource.Id.noHayElementos).Visibility = ViewStates.Visible;
					FindViewById<TextView>(Resource.Id.noHayElementos_tv).Text = GetString(Resource.String.avisos_not_exist);
				}
			}
			finally
			{
				mLoading.Visibility = ViewStates.Gone;
				mIsLoading = false;
			}
		}

		public void putRoseton()
		{
			FindViewById(Resource.Id.roseton).Visibility = ViewStates.Visible;
			mLoading.Visibility = ViewStates.Gone;
			mAvisosList.Visibility = ViewStates.Visible;
		}

		/// <summary>
		/// Returns false only when the last item is visible and its bottom fits within the list
		/// height. GetChildAt counts from the first visible row, so with rows 3 to 7 on screen,
		/// item 7 is child 4.
		/// </summary>
		public bool hasListViewScroll()
		{
			var lastItem = mAvisosList.LastVisiblePosition;
			if (lastItem == mAvisosList.Count - 1 && mAvisosList.GetChildAt(lastItem - mAvisosList.FirstVisiblePosition).Bottom <= mAvisosList.Height)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// The "D" format gives the culture's long date pattern; its first character is upper-cased
		/// because some cultures start it with a lowercase weekday.
		/// </summary>
		private void configurePattern()
		{
			var date = String.Format("{0:D}", mDate);
			if (!string.IsNullOrEmpty(date) && 0 < date.Length)
			{
				date = date.Substring(0, 1).ToUpper() + date.Substring(1, date.Length - 1);
			}
			FindViewById<TextView>(Resource.Id.date).Text = date;
		}

		/// <summary>
		/// Reuses the existing adapter when there is one and replaces its list. The list stays
		/// invisible while it is refilled, and putRoseton then shows it.
		/// </summary>
		private void configureAvisosPorFecha()
		{
			configurePattern();
			var avisosList = StaticMainViewModel.mainViewModel.ObtenerAvisosPorFecha(mDate);
			FindViewById(Resource.Id.roseton).Visibility = ViewStates.Invisible;
			if (avisosList != null && 0 < avisosList.Count)
			{
				FindViewById(Resource.Id.noHayElementos).Visibility = ViewStates.Gone;
				mAvisosList.Visibility = ViewStates.Invisible;
				if (mAvisosList.Adapter == null)
				{
					mAvisosList.Adapter = new AvisosListAdapter(this, avisosList.ToList());
				}
				else
				{
					((AvisosListAdapter)mAvisosList.Adapter).setAvisos(avisosList.ToList());
				}
				putRoseton();
			}
			else
			{
				FindViewById(Resource.Id.noHayElementos).Visibility = ViewStates.Visible;
				FindViewById<TextView>(Resource.Id.noHayElementos_tv).Text = GetString(Resource.String.avisos_not_exist);
				mLoading.Visibility = ViewStates.Gone;
				mAvisosList.Visibility = ViewStates.Invisible;
			}
		}

		protected override void OnResume()
		{
			// Reloads on return from another screen, but not while a load is running, on the first
			// resume, or while the detail panel is open.
			if (!mIsLoading && mIsDoOnResume && FindViewById(Resource.Id.viewAviso).Visibility != ViewStates.Visible)
			{
				getAvisos();
			}
			mIsDoOnResume = true;
			base.OnResume();
		}
	}
	/// <summary>
	/// GetItem and GetItemId return placeholders; callers read mAvisos directly by position.
	/// </summary>
	class AvisosListAdapter : BaseAdapter
	{
		private Context mContext;
		public List<Avisos> mAvisos;
		public AvisosListAdapter(Context context, List<Avisos> avisosList)
		{
			mContext = context;
			mAvisos = avisosList;
		}

		public void setAvisos(List<Avisos> avisosList)
		{
			mAvisos = avisosList;
			NotifyDataSetChanged();
		}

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
			get { return mAvisos.Count(); }
		}

		/// <summary>
		/// Reuses a recycled row when one is given. Unseen notices (Visto false) are drawn in bold.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			if (convertView == null)
			{
				convertView = ((LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.Avisos_item, null);
			}
			var aviso = mAvisos.ElementAt(position);
			convertView.FindViewById<TextView>(Resource.Id.title).Text = "";
			convertView.FindViewById<TextView>(Resource.Id.title).Text = aviso.Anuncio;
			convertView.FindViewById<TextView>(Resource.Id.title).Typeface = aviso.Visto ? Typeface.Default : Typeface.DefaultBold;
			return convertView;
		}
	}
}
