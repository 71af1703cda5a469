/*
 * Decodes a Base64 image into a bitmap that is no smaller than the requested size, and converts dp
 * to pixels. The first decode reads only the dimensions. The sample size then doubles while the
 * halved image still covers both requested sides.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;

namespace AndroidFamiliasV2
{
    public static class ImageHelper
    {
        public static async Task<Bitmap> decodeSampledBitmapFromResourceAsync(string foto, int reqWidth, int reqHeight)
        {
            byte[] bytes = Convert.FromBase64String(foto);
            var options = new BitmapFactory.Options { InJustDecodeBounds = true };
            await BitmapFactory.DecodeByteArrayAsync(bytes, 0, bytes.Length, options);
            options.InSampleSize = 1;
            // Example: for a 400x300 image and an 80x80 request, 200x150 passes, giving 2. Then
            // 300/4 = 75 is below 80, so it stops at 2 and decodes 200x150.
            while (options.OutHeight / (options.InSampleSize * 2) >= reqHeight && options.OutWidth / (options.InSampleSize * 2) >= reqWidth)
            {
                options.InSampleSize *= 2;
            }
            options.InJustDecodeBounds = false;
            return await BitmapFactory.DecodeByteArrayAsync(bytes, 0, bytes.Length, options);
        }

        public static int dpToPx(int dp, Context ctx)
        {
            return (int)Math.Round(dp * ctx.Resources.DisplayMetrics.Density);
        }
    }
}
