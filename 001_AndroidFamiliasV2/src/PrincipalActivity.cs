/*
 * Builds the main screen from the shared StaticMainViewModel.mainViewModel. On creation it
 * configures the lateral menu helper, wires the drawer and a custom action bar, and stacks one
 * ChildView per school child (or a single view for the user's own person) in the child container.
 * About a second later it subscribes to PropertyChanged on the user and its person, and then
 * starts a data refresh. Each change it receives reconfigures the menu, and photo or
 * notification-total changes also redraw the photo or the badge. Students (EsAlumno) get a locked
 * drawer, no photo or badge, and a close-session button instead. From the second OnResume onward,
 * the child views are rebuilt when their count no longer matches the model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.OS;
using EvteNix.Entities;
using Android.Util;
using Android.Graphics.Drawables;
using Android.Text;
using System.Threading.Tasks;
using Android.Runtime;

namespace AndroidFamiliasV2
{
	/// <summary>
	/// OnTouch passes touch events to the lateral menu helper, keyed by the touched view's id.
	/// </summary>
	[Activity(Theme = "@style/educamos_phone_style", ScreenOrientation = ScreenOrientation.Portrait)]
	public class PrincipalActivity : Activity, View.IOnTouchListener
	{
		/// <summary>
		/// Non-students toggle this drawer's start panel by tapping the action bar. For students it
		/// is locked closed in initPage.
		/// </summary>
		public DrawerLayout mDrawerLayout;
		private LinearLayout mDrawerList;
		private ActionBarDrawerToggle mDrawerToggle;
		private LateralMenuHelper mLateralMenuHelper;
		private LinearLayout mChildContainer;
        /// <summary>
        /// Holds the ChildView instances currently shown in mChildContainer, in the same order.
        /// loadChilds clears and refills it, and checkChilds compares its count with
        /// HijosColegio.Count.
        /// </summary>
        private List<ChildView> mChildsView = new List<ChildView>();
        private View mLoading;

        /// <summary>
        /// Stays false until the first OnResume ends, so OnResume's refresh block runs only on
        /// later resumes; the first resume follows OnCreate, which has just loaded everything.
        /// </summary>
        private bool mIsDoOnResume;

        protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			SetContentView (Resource.Layout.Principal);

            // The helper has to exist before initPage, because viewModelPropertyChange and
            // OnResume call into it.
            mLateralMenuHelper = new LateralMenuHelper(this);
            mLateralMenuHelper.configureOptions(null);
            // Must run before initPage: loadChilds uses mLoading and initPage locks mDrawerLayout,
            // and both are assigned here.
            setupViews();
            initPage();
        }

        /// <summary>
        /// Being async void, this returns to OnCreate at the first await. Action bar, drawer lock
        /// and children are set up at once. refreshData only runs after setPropertyChange has
        /// waited and subscribed, so the handlers are attached before the data refresh starts.
        /// </summary>
        public async void initPage(){
            configureActionbar();
            if (StaticMainViewModel.mainViewModel.Usuario.EsAlumno){
                mDrawerLayout.SetDrawerLockMode(DrawerLayout.LockModeLockedClosed);
            }

            // false marks the first load, which also positions the drawer panel.
            loadChilds(false);
            await setPropertyChange();
            refreshData();

        }

        /// <summary>
        /// For non-students offline (offline session or no connection), the menu, photo and badge
        /// are redrawn from the model as it stands. Online, ActualizarDatosAsync is started without
        /// awaiting, and the UI then follows the property-change handlers. Students refresh only
        /// when online.
        /// </summary>
        private void refreshData()
        {
            if (!StaticMainViewModel.mainViewModel.Usuario.EsAlumno)
            {
                if (StaticMainViewModel.isOfflineSession || !InternetHelper.checkInternet(this))
                {
                    mLateralMenuHelper.refreshAllProperties();
                    loadUserPhoto();
                    refreshNotifications();
                }
                else if (InternetHelper.checkInternet(this))
                {
                    StaticMainViewModel.mainViewModel.ActualizarDatosAsync();
                }
            }
            else
            {
                if (InternetHelper.checkInternet(this))
                {
                    StaticMainViewModel.mainViewModel.ActualizarDatosAsync();
                }
            }
        }

        /// <summary>
        /// Waits one second and then re-checks every link in the chain, since the model, user or
        /// person may be null after the wait. Without a person, no handler is attached.
        /// </summary>
        private async Task setPropertyChange(){
            if (StaticMainViewModel.mainViewModel != null)
            {
                await Task.Delay(1000);
                if (StaticMainViewModel.mainViewModel != null && 
                    StaticMainViewModel.mainViewModel.Usuario != null && 
                    StaticMainViewModel.mainViewModel.Usuario.PK_Persona != null){
                    StaticMainViewModel.mainViewModel.Usuario.PK_Persona.PropertyChanged+=viewModelPropertyChange;
                    StaticMainViewModel.mainViewModel.Usuario.PropertyChanged+=viewModelPropertyChange;   
                }
            }
        }

        /// <summary>
        /// Every named change is first passed to configureOptions. Only the photo and
        /// notification-total properties trigger extra work. For example, a
        /// PROPERTY_NOTIFICACIONES_TOTALES change runs configureOptions and then
        /// refreshNotifications.
        /// </summary>
        private void viewModelPropertyChange(object sender, PropertyChangedEventArgs e){
            if (e != null && e.PropertyName != null && sender != null){
                Log.Info ("UsuarioProperyChange", "PropertyName = " + e.PropertyName + " Sender = " + sender.ToString());

                if (mLateralMenuHelper != null)
                {
                    mLateralMenuHelper.configureOptions(e.PropertyName);
                } 

                if (e.PropertyName.Equals(StaticMainViewModel.PROPERTY_PHOTO))
                {
                    loadUserPhoto();
                }
                else if (e.PropertyName.Equals(StaticMainViewModel.PROPERTY_NOTIFICACIONES_TOTALES))
                { 
                    refreshNotifications();
                }
            }
        }

        /// <summary>
        /// Down resets all buttons and then calls clickButtons with the view id. Up resets and
        /// calls clickButton. Move and Cancel only reset. The method always returns true, so the
        /// view consumes every event, including actions not listed.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    mLateralMenuHelper.resetButtons(this);
                    mLateralMenuHelper.clickButtons(this, v.Id);
                    break;

                case MotionEventActions.Up:
                    mLateralMenuHelper.resetButtons(this);
                    mLateralMenuHelper.clickButton(this, v.Id);
                    break;

                case MotionEventActions.Move:
                    mLateralMenuHelper.resetButtons(this);
                    break;

                case MotionEventActions.Cancel:
                    mLateralMenuHelper.resetButtons(this);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Non-students: the photo is decoded to fit 51 by 68 dp, converted to pixels for this
        /// screen. Any decode exception leaves foto null, so the default profile drawable is shown
        /// instead. Callers do not await the returned Task.
        /// </summary>
        public async Task loadUserPhoto()
        {
            if (!StaticMainViewModel.mainViewModel.Usuario.EsAlumno)
            {   
                Bitmap foto = null;
                if (StaticMainViewModel.mainViewModel.Usuario.PK_Persona.Foto != null)
                {
                    try {
                        foto = await ImageHelper.decodeSampledBitmapFromResourceAsync (StaticMainViewModel.mainViewModel.Usuario.PK_Persona.Foto, ImageHelper.dpToPx (51, this), ImageHelper.dpToPx (68, this));
                    } catch (Exception) {
                    }
                }

                // The container is hidden and the image view is shown, whether or not decoding
                // succeeded.
                FindViewById(Resource.Id.userPhotoContainer).Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.userPhoto).Visibility = ViewStates.Visible;

                if (foto != null)
                {
                    FindViewById<ImageView>(Resource.Id.userPhoto).SetImageBitmap (foto);
                }
                else
                {
                    FindViewById<ImageView>(Resource.Id.userPhoto).SetImageResource (Resource.Drawable.profile_default);
                }
            }
            else
            {
                FindViewById(Resource.Id.userPhotoContainer).Visibility = ViewStates.Gone;
                FindViewById(Resource.Id.userPhoto).Visibility = ViewStates.Gone;
            }

        }

        /// <summary>
        /// Replaces the title with the custom layout, then fills the school name, using an empty
        /// string when Nombre is null.
        /// </summary>
        public void configureActionbar()
        {
            ActionBar.SetDisplayHomeAsUpEnabled(true);
            ActionBar.SetHomeButtonEnabled(true);
            ActionBar.DisplayOptions = ActionBarDisplayOptions.ShowCustom;

            ActionBar.SetCustomView(Resource.Layout.ActionbarLayout);

            if(StaticMainViewModel.mainViewModel.Usuario.EsAlumno)
            {
                FindViewById( Resource.Id.userPhotoContainer ).Visibility = StaticMainViewModel.mainViewModel.Usuario.EsAlumno ? ViewStates.Gone : ViewStates.Visible;
            }

            ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.school).Text = StaticMainViewModel.mainViewModel.Usuario.PK_Colegio.Nombre != null ? StaticMainViewModel.mainViewModel.Usuario.PK_Colegio.Nombre : "";

            // Non-students: tapping anywhere on the custom view opens the start drawer if it is
            // closed and closes it otherwise. Students get a visible close-session button instead.
            if (!StaticMainViewModel.mainViewModel.Usuario.EsAlumno) {
                ((RelativeLayout)ActionBar.CustomView).Click += (e, v) => {
                    if (!mDrawerLayout.IsDrawerOpen (Android.Support.V4.View.GravityCompat.Start))
                        mDrawerLayout.OpenDrawer (Android.Support.V4.View.GravityCompat.Start);
                    else
                        mDrawerLayout.CloseDrawer (Android.Support.V4.View.GravityCompat.Start);
                };
            } else {
                ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.close_session).Visibility = ViewStates.Visible;
                ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.close_session).Click += (e, v) => {
                    // The dialog cannot be dismissed by back or outside taps. Only the accept
                    // button calls closeSession; cancel does nothing.
                    AlertDialog.Builder alert = new AlertDialog.Builder (this);
                    alert.SetTitle(Resource.String.close_session);
                    alert.SetMessage(Resource.String.close_session_confirm);
                    alert.SetCancelable(false);
                    alert.SetPositiveButton(Resource.String.accept, delegate {
                        closeSession();
                    });
                    alert.SetNegativeButton(Resource.String.cancel, delegate {
                    });
                    alert.Show();
                };                
            }

        }

        /// <summary>
        /// The badge shows only when the total is above zero, with text from
        /// NotificationsHelper.getRealNotifications applied to the count as a string. At zero the
        /// badge is hidden and its text is left as it was.
        /// </summary>
        public void refreshNotifications()
        {
            if (!StaticMainViewModel.mainViewModel.Usuario.EsAlumno) {
                
                ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.userNotifiContainer).Visibility =
                    StaticMainViewModel.mainViewModel.NotificacionesTotales > 0 ? ViewStates.Visible : ViewStates.Gone;

                if (StaticMainViewModel.mainViewModel.NotificacionesTotales > 0)
                {
                    ((RelativeLayout)ActionBar.CustomView).FindViewById<TextView>(Resource.Id.notifi).Text = NotificationsHelper.getRealNotifications(StaticMainViewModel.mainViewModel.NotificacionesTotales.ToString());
                }

            } else {
                ((RelativeLayout)ActionBar.CustomView).FindViewById(Resource.Id.userNotifiContainer).Visibility = ViewStates.Gone;
            }
        }

        void setupViews()
        {
            // Later code depends on these fields: mDrawerLayout is used by initPage and the action
            // bar click handler, and mLoading by loadChilds.
            mDrawerLayout = FindViewById<DrawerLayout>(Resource.Id.drawer_layout);
            mDrawerList = FindViewById<LinearLayout>(Resource.Id.left_drawer);

            mDrawerLayout.SetDrawerShadow(Resource.Drawable.drawer_shadow, Android.Support.V4.View.GravityCompat.Start);

            // The same string resource is passed for both the open and close descriptions, and the
            // transparent colour id is passed as the image resource.
            mDrawerToggle = new MyActionBarDrawerToggle (this, mDrawerLayout, Android.Resource.Color.Transparent, Resource.String.open_drawer, Resource.String.open_drawer);
            mDrawerLayout.SetDrawerListener (mDrawerToggle);

            mLoading = FindViewById (Resource.Id.loading);

            // The update banner opens the store listing through a market URI, and its close button
            // hides the updateConstraint view.
            FindViewById<LinearLayout>(Resource.Id.updateContainer).Click += (e, v) => {
                var uri = "market://details?id=com.educamos.familiasv2";
                var intent = new Intent (Intent.ActionView, Android.Net.Uri.Parse (uri));
                this.StartActivity (intent);
            };

			FindViewById<ImageButton>(Resource.Id.updateClose).Click += (e, v) => {
				FindViewById<LinearLayout>(Resource.Id.updateConstraint).Visibility = ViewStates.Gone;
			};
        }

        public override bool OnOptionsItemSelected (IMenuItem item)
		{
			// The drawer toggle gets the first chance at the selected item (the home button);
			// unhandled items fall through to the base class.
			if (mDrawerToggle.OnOptionsItemSelected (item))
				return true;

			return base.OnOptionsItemSelected (item);
		}

		protected override void OnPostCreate (Bundle savedInstanceState)
		{
			base.OnPostCreate (savedInstanceState);
			// Brings the toggle's indicator in line with the drawer state after creation or
			// restore.
			mDrawerToggle.SyncState ();
		}

		public override void OnConfigurationChanged (Android.Content.Res.Configuration newConfig)
		{
			base.OnConfigurationChanged (newConfig);
			mDrawerToggle.OnConfigurationChanged (newConfig);
		}

		public override bool OnPrepareOptionsMenu (IMenu menu)
		{
			return base.OnPrepareOptionsMenu (menu);
		}

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			// Returns true without inflating anything, so the options menu has no items.
			return true;
		}

		/// <summary>
		/// Waits for CerrarSesion to finish before closing this activity and opening the login
		/// screen.
		/// </summary>
		public async void closeSession(){
            await StaticMainViewModel.mainViewModel.CerrarSesion();
			Finish ();
			StartActivity (typeof(LoginActivity));
		}

		/// <summary>
		/// Rebuilds the child views from scratch. isCallBefore is false on the first load and true
		/// when called from checkChilds, and it is passed on to each ChildView. Parents with a
		/// non-empty HijosColegio get one view per child. Otherwise the user's PK_Persona gets a
		/// single view and the down arrow is hidden. If PK_Persona is null too, nothing is added.
		/// </summary>
		public void loadChilds(bool isCallBefore)
		{
            mLoading.Visibility = ViewStates.Visible;

            mChildContainer = FindViewById<LinearLayout>(Resource.Id.childContainer);

			// The container stays invisible and the loading view stays shown while views are
			// removed and re-added.
			mChildContainer.Visibility = ViewStates.Invisible;
			mChildContainer.RemoveAllViews ();
            mChildsView.Clear();

            bool added = false;

            // One LayoutParams instance is shared by every child view added below.
            LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams (ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

            if (StaticMainViewModel.mainViewModel.Usuario.PK_Colegio.HijosColegio != null && 0 < StaticMainViewModel.mainViewModel.Usuario.PK_Colegio.HijosColegio.Count && !StaticMainViewModel.mainViewModel.Usuario.EsAlumno) {
                foreach (Personas hijo in StaticMainViewModel.mainViewModel.Usuario.PK_Colegio.HijosColegio) {
                    added = true;
                    var child = new ChildView (this, hijo, isCallBefore);
                    child.LayoutParameters = lp;
                    mChildContainer.AddView (child);
                    mChildsView.Add (child);
                }
            }
            else if(StaticMainViewModel.mainViewModel.Usuario.PK_Persona != null) {
                FindViewById(Resource.Id.downArrow_image).Visibility = ViewStates.Gone;
                Personas hijo = StaticMainViewModel.mainViewModel.Usuario.PK_Persona;
                added = true;
                var child = new ChildView (this, hijo, isCallBefore);
                child.LayoutParameters = lp;
                mChildContainer.AddView (child);
                mChildsView.Add (child);
            }

            // First load only: the drawer gets a top margin equal to the action bar height. It
            // sits below the scroll when children were added, and otherwise aligns to the parent
            // bottom.
            if (!isCallBefore) {
                ScrollView scroll = FindViewById<ScrollView>(Resource.Id.scroll);

                RelativeLayout.LayoutParams paramsDrawer = (RelativeLayout.LayoutParams)FindViewById(Resource.Id.left_drawer).LayoutParameters;
                paramsDrawer.TopMargin = Resources.GetDimensionPixelSize(Resource.Dimension.space_actionbar_height);
                paramsDrawer.LeftMargin = 0;
                paramsDrawer.RightMargin = 0;
                paramsDrawer.BottomMargin = 0;

                if (added)
                    paramsDrawer.AddRule(LayoutRules.Below, Resource.Id.scroll);
                else
                    paramsDrawer.AddRule(LayoutRules.AlignParentBottom, 1);

                FindViewById(Resource.Id.left_drawer).LayoutParameters = paramsDrawer;

                FindViewById(Resource.Id.left_drawer).Visibility = ViewStates.Visible;
            }

            mChildContainer.Visibility = ViewStates.Visible;
            mLoading.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Collapses the menu of every child except the one passed in, matching by mAlumno
        /// reference, and clears its clicked state.
        /// </summary>
        public void resetChilds(ChildView child)
        {
            foreach (ChildView children in mChildsView) {
                if (child.mAlumno != children.mAlumno)
                {
                    children.mMenu.Visibility = ViewStates.Gone;
                    children.isClicked = false;
                    children.refreshAlumnoName();
                }
            }
        }

        /// <summary>
        /// Rebuilds only when HijosColegio is non-empty and its count differs from the views shown.
        /// For example, 2 views and 3 children reload with isCallBefore true and then refresh the
        /// data.
        /// </summary>
        public void checkChilds(){
            if (StaticMainViewModel.mainViewModel.Usuario.PK_Colegio.HijosColegio != null && 
                0 < StaticMainViewModel.mainViewModel.Usuario.PK_Colegio.HijosColegio.Count &&
                mChildsView.Count != StaticMainViewModel.mainViewModel.Usuario.PK_Colegio.HijosColegio.Count)
            {
                loadChilds(true);
                refreshData();
            }
        }

        /// <summary>
        /// Only children whose menu already has an adapter are refreshed; the adapter is cast to
        /// ChildMenuAdapter.
        /// </summary>
        public void refreshChilds(){
            foreach (ChildView children in mChildsView) {
                if (children.mMenu.Adapter != null)
                {
					((ChildMenuAdapter)children.mMenu.Adapter).NotifyDataSetChanged ();
                    children.refreshAlumnoName();
                }
            }
        }

        /// <summary>
        /// refreshChilds runs on every resume, including the first. The child check, menu and badge
        /// refresh only run on later resumes, for non-students with a loaded user.
        /// </summary>
        protected override void OnResume()
        {
            if (mIsDoOnResume)
            {
                if (StaticMainViewModel.mainViewModel.Usuario != null)
                {
                    if (!StaticMainViewModel.mainViewModel.Usuario.EsAlumno && mLateralMenuHelper != null)
                    {
                        checkChilds();
                        mLateralMenuHelper.refreshAllProperties();
                        refreshNotifications();
                    }
                }
            }
            refreshChilds();
            mIsDoOnResume = true;

            base.OnResume();
        }

        /// <summary>
        /// Back moves the whole task to the background instead of finishing, so this screen
        /// survives.
        /// </summary>
        public override void OnBackPressed(){
            MoveTaskToBack(true);
        }

        /// <summary>
        /// Invalidates the options menu on drawer open and close, so OnPrepareOptionsMenu runs
        /// again.
        /// </summary>
        internal class MyActionBarDrawerToggle : ActionBarDrawerToggle
		{
			PrincipalActivity owner;

			public MyActionBarDrawerToggle (PrincipalActivity activity, DrawerLayout layout, int imgRes, int openRes, int closeRes)
				: base (activity, layout, imgRes, openRes, closeRes)
			{
				owner = activity;
				
			}

			public override void OnDrawerClosed (View drawerView)
			{
                owner.InvalidateOptionsMenu ();
			}

			public override void OnDrawerOpened (View drawerView)
			{
                owner.InvalidateOptionsMenu ();
			}

        }

    }


    /// <summary>
    /// Shared constants: role codes 1 to 5, one string key, and a list of language ids.
    /// </summary>
    class Constants
    {
        /// <summary>
        /// The role codes are distinct integers, one per role name.
        /// </summary>
        public static int SUPERVISOR = 1;
        public static int PROFESOR = 2;
        public static int ALUMNO = 3;
        public static int PADRE = 4;
        public static int ALUMNO_EMANCIPADO = 5;

        public static string SHOW_ALERT_MESSAGES = "com.educamos.padres.show_alert_messages";

        public static List<int> idLangsLATAM = new List<int>() { 7};
    }
}
