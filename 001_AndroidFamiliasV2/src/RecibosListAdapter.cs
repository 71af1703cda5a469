/*
 * Turns a list of Recibos into list rows with receipt number, payment type, charge date and a
 * state coloured by EstadoId. RecibosActivity reads mRecibosList directly to fill its detail panel
 * and calls setRecibosList when a new page arrives; GetItem and GetItemId return no data.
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

namespace AndroidFamiliasV2
{
    class RecibosListAdapter : BaseAdapter
    {
        Context     mContext;
        /// <summary>
        /// Public so the activity can read the receipt at a tapped position; this list is also the
        /// source of Count.
        /// </summary>
        public      List<Recibos> mRecibosList;

        public RecibosListAdapter (Context context, List<Recibos> recibosList)
        {
            mContext            = context;
            mRecibosList        = recibosList;
        }

        /// <summary>
        /// Replaces the whole list reference and tells the list view to redraw, so rows and Count
        /// follow the new list.
        /// </summary>
        public void setRecibosList(List<Recibos> recibosList)
        {
            mRecibosList        = recibosList;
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
                // RecibosActivity compares this count to 10 times the page number to decide
                // whether another page may exist.
                return mRecibosList.Count();
            }
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            if (convertView == null)
            {
                LayoutInflater inflater = (LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService);
                // Only inflated when the list has no recycled row to give; recycled rows are
                // refilled below.
                convertView             = inflater.Inflate(Resource.Layout.recibo_element, null);
            }

            // The position must be within the list; a position outside it throws.
            Recibos recibo          = mRecibosList.ElementAt(position);

            // A recycled row keeps the previous receipt's texts and fonts, so all four fields are
            // cleared and set to the default font first.
            convertView.FindViewById<TextView>(Resource.Id.recibo_concepto).Text    = "";
            convertView.FindViewById<TextView>(Resource.Id.recibo_formapago).Text   = "";
            convertView.FindViewById<TextView>(Resource.Id.recibo_fechacargo).Text  = "";
            convertView.FindViewById<TextView>(Resource.Id.recibo_estado).Text      = "";

            convertView.FindViewById<TextView>(Resource.Id.recibo_concepto).Typeface    = Typeface.Default;
            convertView.FindViewById<TextView>(Resource.Id.recibo_formapago).Typeface   = Typeface.Default;
            convertView.FindViewById<TextView>(Resource.Id.recibo_fechacargo).Typeface  = Typeface.Default;
            convertView.FindViewById<TextView>(Resource.Id.recibo_estado).Typeface      = Typeface.Default;

            // Uses the same format as the activity's detail panel: the number goes through
            // Convert.ToInt32 before it is joined to the prefix.
            convertView.FindViewById<TextView>(Resource.Id.recibo_concepto).Text    = mContext.GetString(Resource.String.numero_recibo) + " " + recibo.prefijo + System.Convert.ToInt32(recibo.NumeroRecibo) + "  (" + recibo.ReducidoRemesa + ")";
            convertView.FindViewById<TextView>(Resource.Id.recibo_formapago).Text   = mContext.GetString(Resource.String.forma_pago) + " " + recibo.TipoPago;
            convertView.FindViewById<TextView>(Resource.Id.recibo_fechacargo).Text  = mContext.GetString(Resource.String.fecha_cargo) + " " + DateHelper.FormatDateTimeWithoutHour(recibo.FechaCargo);
            convertView.FindViewById<TextView>(Resource.Id.recibo_estado).Text      = recibo.Estado;

            // EstadoId 1 gives concordeLightColor; any other value gives aquaMarinaColor.
            if (1 == recibo.EstadoId)
            {
                convertView.FindViewById<TextView>(Resource.Id.recibo_estado).SetTextColor(mContext.Resources.GetColor(Resource.Color.concordeLightColor));
            }
            else
            {
                convertView.FindViewById<TextView>(Resource.Id.recibo_estado).SetTextColor(mContext.Resources.GetColor(Resource.Color.aquaMarinaColor));
            }
            return convertView;
        }
    }
}
