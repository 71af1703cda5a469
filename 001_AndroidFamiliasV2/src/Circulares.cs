/*
 * Lists the selected child's circulars and opens a circular's file when it is tapped, downloading
 * it first if needed. getCirculares asks the view model to read the circulars, then copies
 * HijoSelected.Circulares into a CircularesListAdapter. A tap marks the circular as read and
 * refreshes the row, then opens the local file or calls downloadCircularTask to write it under the
 * EducamosFam folder. The mIsLoading flag blocks back presses and resume reloads while work is
 * running, and mIsDoOnResume skips the resume right after OnCreate.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using System.Collections.Generic;
using EvteNix.Entities;
using Android.Content.PM;
using System;
using Java.IO;
using System.Linq;
using Android.Graphics;
using System.Threading.Tasks;
using Android.Views;
namespace AndroidFamiliasV2
{
	[Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait)]
	public class CircularesActivity : Activity
	{
		private ListView mCircularesList;
		private View mLoading;
		/// <summary>
		/// Position of the tapped row in the adapter's mCirculares.
		/// </summary>
		private int mLastCircularSelected;
		public bool mIsLoading;
		private bool mIsDoOnResume;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			SetContentView(Resource.Layout.Circulares);
			configureActionbar();
			setupViews();
			getCirculares();
		}

		public void setupViews()
		{
			mCircularesList = FindViewById<ListView>(Resource.Id.circularesList);
			mCircularesList.ItemClick += OnListItemClick;
			mLoading = FindViewById(Resource.Id.loading);
		}

		public void OnListItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			mLastCircularSelected = e.Position;
			downloadCircular();
		}

		/// <summary>
		/// Marks the circular as read before anything else and redraws the list so its row loses
		/// the bold style. A circular with no Fichero shows an alert. With no local copy, the file
		/// is downloaded only when online. An existing file is opened directly.
		/// </summary>
		private async Task downloadCircular()
		{
			mIsLoading = true;
			var circular = ((CircularesListAdapter)mCircularesList.Adapter).mCirculares.ElementAt(mLastCircularSelected);
			StaticMainViewModel.mainViewModel.LeerCircularesHijo(circular, StaticMainViewModel.mainViewModel.HijoSelected);
			((CircularesListAdapter)mCircularesList.Adapter).NotifyDataSetChanged();
			if (!string.IsNullOrEmpty(circular.Fichero))
			{
				if (!FilesHelper.existFile(this, circular.Fichero))
				{
					if (InternetHelper.checkInternet(this))
					{
						// Awaited so that mIsLoading is cleared only after the download finishes.
						await downloadCircularTask(circular);
					}
					else
					{
						AlertHelper.showGeneralAlertDialog(this, Resource.String.no_exist_this_circular_without_internet, Resource.String.failed_circular, Resource.String.close);
					}
				}
				else
				{
					if (!circular.Leida)
					{
						StaticMainViewModel.mainViewModel.LeerCircularesHijo(circular, StaticMainViewModel.mainViewModel.HijoSelected);
					}
					FilesHelper.openCircular(circular, this);
					((CircularesListAdapter)mCircularesList.Adapter).NotifyDataSetChanged();
				}
			}
			else
			{
				AlertHelper.showGeneralAlertDialog(this, Resource.String.failed_circular_no_file, Resource.String.failed_circular, Resource.String.close);
			}
			mIsLoading = false;
		}

		/// <summary>
		/// Checks existence again before downloading. After a non-empty download is written, an
		/// unread circular is marked read and the file is opened. Any exception, including a file
		/// name that resolves outside the folder, shows the failure alert, and the finally block
		/// hides the spinner.
		/// </summary>
		private async Task downloadCircularTask(Circulares circular)
		{
			try
			{
				mIsLoading = true;
				mLoading.Visibility = ViewStates.Visible;
				// Uses external storage when it is mounted, otherwise the app's private files
				// directory.
				var sdPath = Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted) ? Android.OS.Environment.ExternalStorageDirectory : FilesDir;
				var filePath = getPathInsideFolder(new Java.IO.File(sdPath, "EducamosFam"), circular.Fichero);
				if (!FilesHelper.existFile(this, circular.Fichero))
				{
					var pdfFile = await StaticMainViewModel.mainViewModel.ObtenerCircular(circular);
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
							os.Close();
						}
						if (!circular.Leida)
						{
							StaticMainViewModel.mainViewModel.LeerCircularesHijo(circular, StaticMainViewModel.mainViewModel.HijoSelected);
						}
						FilesHelper.openCircular(circular, this);
					}
					else
					{
						AlertHelper.showGeneralAlertDialog(this, Resource.String.failed_open_circular, Resource.String.failed_circular, Resource.String.close);
					}
				}

			}
			catch (Exception)
			{
				AlertHelper.showGeneralAlertDialog(this, Resource.String.failed_open_circular, Resource.String.failed_circular, Resource.String.close);
			}
			finally
			{
				mIsLoading = false;
				mLoading.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// Canonicalizes both paths and throws unless the file resolves strictly inside folder. For
		/// example, "a/../../b" climbs out of the folder and is rejected.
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

		public void configureActionbar()
		{
			ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;
			ActionBar.SetCustomView(Resource.Layout.Custom_action_bar);
			ActionBar.CustomView.FindViewById<TextView>(Resource.Id.action_bar_title).Text = GetString(Resource.String.circulares_parents);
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
		/// Ignored during a load. With the detail view visible, back hides it and reloads;
		/// otherwise the activity finishes and HijoSelected is cleared.
		/// </summary>
		public override void OnBackPressed()
		{
			if (!mIsLoading)
			{
				if (FindViewById(Resource.Id.view).Visibility == ViewStates.Visible)
				{
					FindViewById(Resource.Id.view).Visibility = ViewStates.Gone;
					getCirculares();
				}
				else
				{
					base.OnBackPressed();
					StaticMainViewModel.mainViewModel.HijoSelected = null;
				}
			}
		}

		/// <summary>
		/// The final argument asks for offline reading when there is no connection. The list is
		/// then taken from HijoSelected.Circulares, which must be set before this runs.
		/// </summary>
		public async Task getCirculares()
		{
			mIsLoading = true;
			mLoading.Visibility = ViewStates.Visible;
			await StaticMainViewModel.mainViewModel.ReadCirculares(StaticMainViewModel.mainViewModel.HijoSelected.PersonaId, StaticMainViewModel.mainViewModel.Usuario, !InternetHelper.checkInternet(this));
			if (StaticMainViewModel.mainViewModel.HijoSelected.Circulares != null && 0 < StaticMainViewModel.mainViewModel.HijoSelected.Circulares.Count)
			{
				mCircularesList.Visibility = ViewStates.Invisible;
				if (mCircularesList.Adapter == null)
				{
					// The first load creates the adapter; later loads replace its list and notify
					// the ListView.
					mCircularesList.Adapter = new CircularesListAdapter(this, StaticMainViewModel.mainViewModel.HijoSelected.Circulares.ToList());
				}
				else
				{
					((CircularesListAdapter)mCircularesList.Adapter).setCirculares(StaticMainViewModel.mainViewModel.HijoSelected.Circulares.ToList());
				}
				putRoseton();
			}
			else
			{
				mLoading.Visibility = ViewStates.Gone;
				FindViewById(Resource.Id.noHayElementos).Visibility = ViewStates.Visible;
				FindViewById<TextView>(Resource.Id.noHayElementos_tv).Text = GetString(Resource.String.circulares_not_exist);
			}
			mIsLoading = false;
		}

		public void putRoseton()
		{
			FindViewById(Resource.Id.roseton).Visibility = ViewStates.Visible;
			mLoading.Visibility = ViewStates.Gone;
			mCircularesList.Visibility = ViewStates.Visible;
		}

		/// <summary>
		/// Returns false when the whole list fits on screen: the last item is visible and its
		/// bottom is within the list height.
		/// </summary>
		public bool hasListViewScroll()
		{
			var lastItem = mCircularesList.LastVisiblePosition;
			if (lastItem == mCircularesList.Count - 1 && mCircularesList.GetChildAt(lastItem - mCircularesList.FirstVisiblePosition).Bottom <= mCircularesList.Height)
			{
				return false;
			}
			return true;
		}

		protected override void OnResume()
		{
			// Skips the first resume, since OnCreate already loads, and any resume during a load
			// or while the detail view is open.
			if (!mIsLoading && mIsDoOnResume && FindViewById(Resource.Id.view).Visibility != ViewStates.Visible)
			{
				getCirculares();
			}
			mIsDoOnResume = true;
			base.OnResume();
		}
	}

	/// <summary>
	/// GetItem and GetItemId are placeholders; the activity reads mCirculares directly by position.
	/// </summary>
	class CircularesListAdapter : BaseAdapter
	{
		private Context mContext;
		public List<Circulares> mCirculares;
		public CircularesListAdapter(Context context, List<Circulares> circularesList)
		{
			mContext = context;
			mCirculares = circularesList;
		}

		public void setCirculares(List<Circulares> circularesList)
		{
			mCirculares = circularesList;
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
			get { return mCirculares.Count(); }
		}

		/// <summary>
		/// Recycled rows are cleared before filling. The publication date has its first letter
		/// capitalized, and unread circulars are drawn in bold in both fields.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			if (convertView == null)
			{
				convertView = ((LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.Circulares_item, null);
			}
			var circular = mCirculares.ElementAt(position);
			convertView.FindViewById<TextView>(Resource.Id.title).Text = "";
			convertView.FindViewById<TextView>(Resource.Id.date).Text = "";
			convertView.FindViewById<TextView>(Resource.Id.title).Text = circular.Asunto;
			if (!string.IsNullOrEmpty(circular.FechaPublicacionFormat))
			{
				convertView.FindViewById<TextView>(Resource.Id.date).Text = circular.FechaPublicacionFormat.Substring(0, 1).ToUpper() + circular.FechaPublicacionFormat.Substring(1, circular.FechaPublicacionFormat.Length - 1);
			}
			convertView.FindViewById<TextView>(Resource.Id.title).Typeface = circular.Leida ? Typeface.Default : Typeface.DefaultBold;
			convertView.FindViewById<TextView>(Resource.Id.date).Typeface = circular.Leida ? Typeface.Default : Typeface.DefaultBold;
			return convertView;
		}
	}
}
