/*
 * Turns a list of ActividadesPersona into list rows, each showing the Actividad text and a date
 * string with its first letter upper-cased. The adapter keeps the caller's list by reference;
 * setActividades swaps in a new list and tells the attached view to redraw. GetItem and GetItemId
 * return no data, so callers read items from mActividades by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Widget;
using Android.Views;
using EvteNix.Entities;
using Android.Graphics;

namespace AndroidFamiliasV2
{
    class ActividadesListAdapter : BaseAdapter
    {
        Context     mContext;
        /// <summary>
        /// Public so callers can read the item behind a clicked position; Count and GetView index
        /// it directly.
        /// </summary>
        public List<ActividadesPersona> mActividades;

        public ActividadesListAdapter (Context context, List<ActividadesPersona> actividadesList)
        {
            mContext            = context;
            mActividades        = actividadesList;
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
                return mActividades.Count();
            }
        }

        public void setActividades(List<ActividadesPersona> actividadesList)
        {
            mActividades        = actividadesList;
            // Without this call the list view would keep drawing rows from the old list and the
            // old count.
            NotifyDataSetChanged();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (convertView == null)
            {
                LayoutInflater  inflater    = (LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService);
                // Only inflated when there is no recycled row to reuse; a recycled row keeps the
                // same layout and is refilled below.
                convertView                 = inflater.Inflate(Resource.Layout.actividad_item, null);
            }

            // Positions come from the list view and run from 0 to Count - 1; a position outside
            // the list throws.
            ActividadesPersona actividad    = mActividades.ElementAt(position);

            // A recycled row still holds the previous item's text, so both fields are cleared
            // before they are refilled.
            convertView.FindViewById<TextView>(Resource.Id.item_asunto).Text        = "";
            convertView.FindViewById<TextView>(Resource.Id.item_fecha).Text         = "";

            convertView.FindViewById<TextView>(Resource.Id.item_asunto).Text        = actividad.Actividad;
            // Upper-cases only the first character and appends the rest unchanged, so "lunes 3"
            // becomes "Lunes 3"; a null or empty date leaves the field blank.
            convertView.FindViewById<TextView>(Resource.Id.item_fecha).Text         = !string.IsNullOrEmpty(actividad.FechaLimiteInscripcionFormat) ? actividad.FechaLimiteInscripcionFormat.Substring(0, 1).ToUpper() + actividad.FechaLimiteInscripcionFormat.Substring(1, actividad.FechaLimiteInscripcionFormat.Length - 1) : "";

            return convertView;
        }
    }
}
