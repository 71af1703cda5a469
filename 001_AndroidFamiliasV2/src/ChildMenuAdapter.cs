using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using EvteNix.Entities;

namespace AndroidFamiliasV2
{
    /// <summary>
    /// Adapter over the shared mEntries list, so every child gets the same cells in the same order;
    /// only the counts shown depend on mAlumno.
    /// </summary>
    public class ChildMenuAdapter : BaseAdapter
    {
        // The child's screens: position in MyGridChildMenuHelper (icon and text), the screen, and its count of news.
        public static readonly List<Tuple<int, Type, Func<Personas, int>>> mEntries = new List<Tuple<int, Type, Func<Personas, int>>>()
        {
            Tuple.Create(0, typeof(AvisosActivity), (Func<Personas, int>)(h => h.AvisosVistos)),
            Tuple.Create(1, typeof(CalificacionesActivity), (Func<Personas, int>)(h => h.CalificacionesVistas)),
            Tuple.Create(2, typeof(TareasExamenesActivity), (Func<Personas, int>)(h => h.TareasYExamenesVistos)),
            Tuple.Create(3, typeof(CircularesActivity), (Func<Personas, int>)(h => h.CircularesNoLeidas)),
            Tuple.Create(4, typeof(IncidenciasActivity), (Func<Personas, int>)(h => h.IncidenciasNoVistas)),
            Tuple.Create(5, typeof(AutorizacionesActivity), (Func<Personas, int>)(h => h.AutorizacionesNoVistas)),
            Tuple.Create(6, typeof(AutobusActivity), (Func<Personas, int>)(h => 0)),
            Tuple.Create(7, typeof(ActividadesActivity), (Func<Personas, int>)(h => h.ActividadesNoVistas)),
            Tuple.Create(8, typeof(EntrevistasActivity), (Func<Personas, int>)(h => h.EntrevistasNoVistas)),
            Tuple.Create(11, typeof(RecibosActivity), (Func<Personas, int>)(h => h.RecibosNoVistos)),
        };
        private readonly Activity mContext;
        private readonly Personas mAlumno;

        public ChildMenuAdapter(Activity context, Personas alumno)
        {
            mContext = context;
            mAlumno = alumno;
        }

        public override int Count { get { return mEntries.Count; } }

        /// <summary>
        /// Returns the position itself. Callers map a position to a screen with getScreen instead.
        /// </summary>
        public override Java.Lang.Object GetItem(int position) { return position; }

        public override long GetItemId(int position) { return position; }

        public Type getScreen(int position) { return mEntries[position].Item2; }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // A recycled convertView is reused as is, so every field below must be set on each
            // call.
            View view = convertView ?? ((LayoutInflater)mContext.GetSystemService(Android.Content.Context.LayoutInflaterService)).Inflate(Resource.Layout.child_grid_layout, null);
            var entry = mEntries[position];
            view.FindViewById<ImageView>(Resource.Id.my_menu_grid_icon).SetImageResource(MyGridChildMenuHelper.getMenuIcon(entry.Item1));
            view.FindViewById<TextView>(Resource.Id.my_menu_grid_text).Text = mContext.GetString(MyGridChildMenuHelper.getTextMenu(entry.Item1));
            int count = entry.Item3(mAlumno);
            // Counts of zero or less clear the text instead of showing "0", so a recycled cell
            // keeps no earlier count.
            view.FindViewById<TextView>(Resource.Id.my_menu_grid_count).Text = count > 0 ? NotificationsHelper.getRealNotifications(count.ToString()) : "";
            return view;
        }
    }
}
