/*
 * Builds one child's entry in the side drawer: a name header with a notification count, a photo
 * and a grid menu. Tapping the name toggles the grid. Tapping a grid item selects this child in
 * the shared view model, closes the drawer and starts the screen that ChildMenuAdapter maps to
 * that position. The child's PropertyChanged events reload the photo or redraw the name, so the
 * header follows later changes to the Personas object.
 */
using System;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using EvteNix.Entities;

namespace AndroidFamiliasV2
{
    public class ChildView : LinearLayout
    {
        public Personas mAlumno;
        public GridView mMenu;
        public bool isClicked;
        private readonly PrincipalActivity mActivity;

        public ChildView(PrincipalActivity context, Personas hijo, bool isCallBefore) : base(context)
        {
            mActivity = context;
            mAlumno = hijo;
            Inflate(context, Resource.Layout.child_layout, this);
            mMenu = FindViewById<GridView>(Resource.Id.child_grid_menu);
            mMenu.Adapter = new ChildMenuAdapter(context, hijo);
            mMenu.ItemClick += (s, e) =>
            {
                // Set before StartActivity, so the selection already holds this child when the new
                // screen is created.
                StaticMainViewModel.mainViewModel.HijoSelected = mAlumno;
                mActivity.mDrawerLayout.CloseDrawer(Android.Support.V4.View.GravityCompat.Start);
                mActivity.StartActivity(((ChildMenuAdapter)mMenu.Adapter).getScreen(e.Position));
            };
            FindViewById(Resource.Id.child_name).Click += (s, e) =>
            {
                isClicked = !isClicked;
                mMenu.Visibility = isClicked ? ViewStates.Visible : ViewStates.Gone;
                mActivity.resetChilds(this);
            };
            hijo.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == StaticMainViewModel.PROPERTY_PHOTO) loadPhoto();
                else if (e.PropertyName == StaticMainViewModel.PROPERTY_NOTIFICACIONES_TOTALES) showAlumnoName();
            };
            // loadPhoto is not awaited, so the constructor can return while the photo is still
            // decoding; loadPhoto catches its own failures.
            refreshAlumnoName();
            loadPhoto();
        }

        public void refreshAlumnoName()
        {
            mAlumno.LeerNotificacionesTotales();
            showAlumnoName();
            if (mMenu.Adapter != null) ((ChildMenuAdapter)mMenu.Adapter).NotifyDataSetChanged();
        }

        private void showAlumnoName()
        {
            // Example: Nombre "Ana" with 150 notifications shows "Ana (99+)", with 3 shows "Ana
            // (3)", and with 0 just "Ana".
            FindViewById<TextView>(Resource.Id.child_name).Text = mAlumno.Nombre + (mAlumno.NotificacionesTotales > 0 ? " (" + NotificationsHelper.getRealNotifications(mAlumno.NotificacionesTotales.ToString()) + ")" : "");
        }

        private async Task loadPhoto()
        {
            ImageView photo = FindViewById<ImageView>(Resource.Id.child_photo);
            try
            {
                // A blank Foto skips decoding. The target is a 40 dp square, which is 80 px at
                // density 2.
                var bitmap = string.IsNullOrWhiteSpace(mAlumno.Foto) ? null : await ImageHelper.decodeSampledBitmapFromResourceAsync(mAlumno.Foto, ImageHelper.dpToPx(40, mActivity), ImageHelper.dpToPx(40, mActivity));
                if (bitmap != null)
                {
                    photo.SetImageBitmap(bitmap);
                    return;
                }
            }
            catch (Exception)
            {
            }
            // Reached when Foto is blank, when decoding gives null or when decoding throws, for
            // example on invalid Base64.
            photo.SetImageResource(Resource.Drawable.profile_default);
        }
    }
}
