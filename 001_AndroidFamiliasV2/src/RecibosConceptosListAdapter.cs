/*
 * List adapter that shows each receipt concept as one row with its name and display-formatted
 * amount. It inflates a row layout only when no recycled row is passed in, then rebinds the text
 * of whichever row it uses.
 */
namespace AndroidFamiliasV2
{
    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.OS;
    using Android.Runtime;
    using Android.Text;
    using Android.Text.Method;
    using Android.Views;
    using Android.Widget;
    using EvteNix.Entities;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    class RecibosConceptosListAdapter : BaseAdapter
    {
        Context mContext;
        /// <summary>
        /// GetItem returns null and GetItemId returns 0 for every row, so code that needs a row's
        /// data must index this list directly.
        /// </summary>
        public List<ReciboConcepto> mReciboConceptoList;

        public RecibosConceptosListAdapter(Context context, List<ReciboConcepto> reciboConceptoList) {
            mContext = context;
            mReciboConceptoList = reciboConceptoList;
        }

        public override long GetItemId(int position) {
            return 0;
        }

        public override Java.Lang.Object GetItem(int position) {
            return null;
        }

        public override int Count {
            get {
                return mReciboConceptoList.Count();
            }
        } 

        public override View GetView(int position, View convertView, ViewGroup parent) {
            if (convertView == null) {
                // A recycled convertView is reused as is. Every field is set below on each call,
                // so no data from a previous row remains.
                convertView = ((LayoutInflater)mContext.GetSystemService(Context.LayoutInflaterService)).Inflate(Resource.Layout.layout_item_recibo_concepto, null);
            }

            ReciboConcepto reciboConcepto = mReciboConceptoList.ElementAt(position);

            convertView.FindViewById<TextView>(Resource.Id.textViewTipoPago).Text = reciboConcepto.NombreConcepto;
            convertView.FindViewById<TextView>(Resource.Id.textViewPrecio).Text = reciboConcepto.ImportePresentacion;

            // The typefaces are reset on every bind, so recycled rows and new rows look the same.
            convertView.FindViewById<TextView>(Resource.Id.textViewTipoPago).Typeface = Typeface.Default;
            convertView.FindViewById<TextView>(Resource.Id.textViewPrecio).Typeface = Typeface.Default;

            return convertView;
        }
    }
}
