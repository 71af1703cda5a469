/*
 * Turns a list of Reuniones into list rows with subject, date, start time and an accepted or
 * rejected state. Rejected meetings are drawn in the plain font and the state text in
 * aquaMarinaColor; others in bold with concordeLightColor, the same rules ReunionesActivity uses
 * in its detail panel. The activity reads mReunionesList directly by position; GetItem and
 * GetItemId return no data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Widget;
using Android.Views;
using EvteNix.Entities;
using Android.Graphics;
using EvteNix.ViewModels;

namespace AndroidFamiliasV2
{
    class ReunionesListAdapter : BaseAdapter
    {
        Context     mContext;
        /// <summary>
        /// Public so ReunionesActivity can read the meeting behind a tapped position; Count and
        /// GetView use the same list.
        /// </summary>
        public      List<Reuniones> mReunionesList;

        public ReunionesListAdapter (Context context, List<Reuniones> reunionesList)
        {
            mContext            = context;
            mReunionesList      = reunionesList;
        }

        /// <summary>
        /// Swaps the list reference and asks the list view to redraw rows and count.
        /// </summary>
        public void setReuniones(List<Reuniones> reunionesList)
        {
            mReunionesList = reunionesList;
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
            get
            {
                return mReunionesList.Count();
            }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (convertView == null)
            {
                LayoutInflater inflater = (LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService);
                // Only inflated when there is no recycled row; a reused row keeps this layout and
                // is refilled below.
                convertView = inflater.Inflate(Resource.Layout.reunion_element, null);
            }

            // The position must lie within the list; a position outside it throws.
            Reuniones reunion               = mReunionesList.ElementAt(position);

            // A recycled row keeps the previous meeting's texts, so the fields are cleared before
            // the new values are set.
            convertView.FindViewById<TextView>(Resource.Id.reunion_asunto).Text         = "";
            convertView.FindViewById<TextView>(Resource.Id.reunion_fecha).Text          = "";
            convertView.FindViewById<TextView>(Resource.Id.reunion_horario).Text        = "";
            convertView.FindViewById<TextView>(Resource.Id.reunion_estado).Text         = "";

            // Font follows the state: plain for rejected meetings, bold otherwise.
            convertView.FindViewById<TextView>(Resource.Id.reunion_asunto).Typeface     = reunion.Rechazado ? Typeface.Default : Typeface.DefaultBold;
            convertView.FindViewById<TextView>(Resource.Id.reunion_fecha).Typeface      = reunion.Rechazado ? Typeface.Default : Typeface.DefaultBold;
            convertView.FindViewById<TextView>(Resource.Id.reunion_horario).Typeface    = reunion.Rechazado ? Typeface.Default : Typeface.DefaultBold;

            convertView.FindViewById<TextView>(Resource.Id.reunion_asunto).Text         = reunion.Asunto;
            // The first character of the date text is upper-cased and the rest kept, so "jueves 7"
            // becomes "Jueves 7".
            convertView.FindViewById<TextView>(Resource.Id.reunion_fecha).Text          = reunion.FechaInicioFormat.Substring(0, 1).ToUpper() + reunion.FechaInicioFormat.Substring(1, reunion.FechaInicioFormat.Length - 1);
            convertView.FindViewById<TextView>(Resource.Id.reunion_horario).Text        = mContext.GetString(Resource.String.horainicio) + " " + reunion.HoraInicioFinFormat;
            // State text and colour are both chosen by Rechazado: reunion_rechazada in
            // aquaMarinaColor, otherwise reunion_aceptada in concordeLightColor.
            convertView.FindViewById<TextView>(Resource.Id.reunion_estado).Text         = reunion.Rechazado ? mContext.GetString(Resource.String.reunion_rechazada) : mContext.GetString(Resource.String.reunion_aceptada);
            convertView.FindViewById<TextView>(Resource.Id.reunion_estado).SetTextColor(reunion.Rechazado ? mContext.Resources.GetColor(Resource.Color.aquaMarinaColor) : mContext.Resources.GetColor(Resource.Color.concordeLightColor));

            return convertView;
        }
    }
}
