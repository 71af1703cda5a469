/*
 * Image view that keeps its drawable's aspect ratio: it takes the width offered by the parent and
 * derives the height from the drawable's intrinsic size.
 */
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Android.Views;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace AndroidFamiliasV2
{
	public class RosetonImageView : ImageView {

		private Context mContext;
		private View mView;

		public RosetonImageView(Context context) : base(context) {
			this.mContext = context;
		}

		public RosetonImageView(Context context, IAttributeSet attrs) : base(context, attrs) {
			this.mContext = context;
		}

		public RosetonImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			this.mContext = context;
		}

		private void init(Context context) {
			this.mContext = context;
		}

		protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) {
			Drawable mDrawable = this.Drawable;

			if (mDrawable != null) {
				int mWidth = Android.Views.View.MeasureSpec.GetSize(widthMeasureSpec);
				int diw = mDrawable.IntrinsicWidth;
				if (diw > 0) {
					// Height scales with width using integer arithmetic; a 1080 px width with a
					// 540 x 270 drawable gives 1080 * 270 / 540 = 540. Without a drawable, or with
					// no positive intrinsic width, normal measuring is used.
					int mHeight = mWidth * mDrawable.IntrinsicHeight / diw;
					SetMeasuredDimension(mWidth, mHeight);
				}
				else
					base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
			}
			else
				base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
		}
	}
}
