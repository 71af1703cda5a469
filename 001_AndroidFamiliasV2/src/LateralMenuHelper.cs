/*
 * Drives the side menu of PrincipalActivity: its five rows, their labels with pending counts, the
 * label highlight color and what a tap on a row does. Two tables keyed by row id link each row to
 * its label and to the activity it starts. A null activity closes the session instead.
 * configureOptions hides every row from a student user and then refreshes the counts from the
 * shared view model.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;

namespace AndroidFamiliasV2
{
    public class LateralMenuHelper
    {
        // Each entry of the lateral menu: the row, its text and the screen it opens (null: close the session).
        private static readonly Dictionary<int, Type> mScreens = new Dictionary<int, Type>()
        {
            { Resource.Id.activities, typeof(ActividadesActivity) },
            { Resource.Id.reunions, typeof(ReunionesActivity) },
            { Resource.Id.receivers, typeof(RecibosActivity) },
            { Resource.Id.settings, typeof(AjustesActivity) },
            { Resource.Id.my_space, null },
        };
        /// <summary>
        /// Has the same five row ids as keys as mScreens. The constructor and configureOptions loop
        /// over these keys, and resetButtons recolors the label ids stored as values.
        /// </summary>
        private static readonly Dictionary<int, int> mTexts = new Dictionary<int, int>()
        {
            { Resource.Id.activities, Resource.Id.activities_text },
            { Resource.Id.reunions, Resource.Id.reunions_text },
            { Resource.Id.receivers, Resource.Id.receivers_text },
            { Resource.Id.settings, Resource.Id.settings_text },
            { Resource.Id.my_space, Resource.Id.close_session_text },
        };
        private readonly PrincipalActivity mActivity;

        public LateralMenuHelper(PrincipalActivity activity)
        {
            mActivity = activity;
            foreach (int id in mTexts.Keys)
            {
                // The activity itself receives the touch events of every row.
                activity.FindViewById(id).SetOnTouchListener(activity);
            }
        }

        public void configureOptions(string propertyName)
        {
            var usuario = StaticMainViewModel.mainViewModel.Usuario;
            foreach (int id in mTexts.Keys)
            {
                // Every key is also in mScreens, so only EsAlumno decides: a non-student sees all
                // rows, a student sees none.
                mActivity.FindViewById(id).Visibility = mScreens.ContainsKey(id) && !usuario.EsAlumno ? ViewStates.Visible : ViewStates.Gone;
            }
            refreshAllProperties();
        }

        public void refreshAllProperties()
        {
            var viewModel = StaticMainViewModel.mainViewModel;
            // Only three labels get counts; the settings and close-session labels keep their
            // layout text. Example: RecibosNuevos 120 gives the receivers string followed by "
            // (99+)".
            setText(Resource.Id.reunions_text, Resource.String.reunions, viewModel.ReunionesNuevas);
            setText(Resource.Id.receivers_text, Resource.String.receivers, viewModel.RecibosNuevos);
            setText(Resource.Id.activities_text, Resource.String.activities, viewModel.Usuario.ActividadesCount);
        }

        private void setText(int textId, int stringId, int count)
        {
            mActivity.FindViewById<TextView>(textId).Text = mActivity.GetString(stringId) + (count > 0 ? " (" + NotificationsHelper.getRealNotifications(count.ToString()) + ")" : "");
        }

        public void resetButtons(PrincipalActivity activity)
        {
            foreach (int textId in mTexts.Values)
            {
                activity.FindViewById<TextView>(textId).SetTextColor(activity.Resources.GetColor(Resource.Color.menu_lateral_text_color));
            }
        }

        public void clickButtons(PrincipalActivity activity, int viewId)
        {
            if (mTexts.ContainsKey(viewId))
            {
                // Only a row listed in mTexts gets highlighted; resetButtons is what returns every
                // label to the normal color.
                activity.FindViewById<TextView>(mTexts[viewId]).SetTextColor(activity.Resources.GetColor(Resource.Color.menu_lateral_text_color_selected));
            }
        }

        public void clickButton(PrincipalActivity activity, int viewId)
        {
            if (!mScreens.ContainsKey(viewId))
            {
                return;
            }
            // The drawer closes for every known row, including close session.
            activity.mDrawerLayout.CloseDrawer(Android.Support.V4.View.GravityCompat.Start);
            if (mScreens[viewId] == null)
            {
                activity.closeSession();
                return;
            }
            // Cleared here, unlike ChildView's grid menu, which selects a child before it starts a
            // screen.
            StaticMainViewModel.mainViewModel.HijoSelected = null;
            activity.StartActivity(mScreens[viewId]);
        }
    }
}
