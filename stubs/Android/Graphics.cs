// Stand-in for Mono.Android written for this project: Android.Graphics(.Drawables), Android.Text(.Method).
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        public Color(int argb) { this.argb = argb; }
        public int ToArgb() => argb;
        public static Color Black => new Color(unchecked((int)0xFF000000));

        /// <summary>"#RRGGBB", "#AARRGGBB" or "#RGB", as Color.parseColor.</summary>
        public static Color ParseColor(string colorString)
        {
            var h = colorString.Trim().TrimStart('#');
            // Three-digit codes are expanded here although Android's parseColor rejects them, and
            // color names such as red, which Android accepts, throw here.
            if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
            if (h.Length == 6) h = "FF" + h;
            return h.Length == 8 && uint.TryParse(h, NumberStyles.HexNumber, null, out var v) ? new Color((int)v) : throw new ArgumentException("Unknown color: " + colorString);
        }
        public override string ToString() => "#" + argb.ToString("X8");
    }

    public class Typeface : Java.Lang.Object
    {
        Typeface(bool bold) { IsBold = bold; }
        public bool IsBold { get; }
        public static Typeface Default { get; } = new Typeface(false);
        public static Typeface DefaultBold { get; } = new Typeface(true);
    }

    public class Bitmap : Java.Lang.Object
    {
        internal Bitmap(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// Only the size is kept: the bitmap holds no pixels, so nothing is actually scaled.
        /// </summary>
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(dstWidth, dstHeight);
    }

    /// <summary>Reads image sizes from PNG (IHDR), JPEG (SOF) and GIF headers; bytes that are none of these are not an image (null).</summary>
    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; }
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => DecodeByteArray(data, offset, length, null);
        public static Task<Bitmap> DecodeByteArrayAsync(byte[] data, int offset, int length, Options opts = null) => Task.Run(() => DecodeByteArray(data, offset, length, opts));

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length, Options opts)
        {
            var size = Size(data.AsSpan(offset, length).ToArray());
            if (opts != null) { opts.OutWidth = size?.w ?? -1; opts.OutHeight = size?.h ?? -1; }
            if (size == null || opts != null && opts.InJustDecodeBounds) return null;
            int s = 1; while (opts != null && s * 2 <= opts.InSampleSize) s *= 2;
            return new Bitmap((size.Value.w + s - 1) / s, (size.Value.h + s - 1) / s);
        }

        public static Bitmap DecodeFile(string pathName) { var b = System.IO.File.ReadAllBytes(pathName); return DecodeByteArray(b, 0, b.Length); }

        static (int w, int h)? Size(byte[] b)
        {
            int Be(int i) => (b[i] << 8) | b[i + 1];
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return ((Be(16) << 16) | Be(18), (Be(20) << 16) | Be(22));
            if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return (b[6] | (b[7] << 8), b[8] | (b[9] << 8));
            for (int i = 2; b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length;)
            {
                int m = b[i + 1];
                if (b[i] != 0xFF || m == 0xFF) i++;
                else if (m == 0x01 || m >= 0xD0 && m <= 0xD8) i += 2;
                else if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) return (Be(i + 7), Be(i + 5));
                else i += 2 + Be(i + 2);
            }
            return null;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public virtual int IntrinsicWidth => -1;
        public virtual int IntrinsicHeight => -1;
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
        public Bitmap Bitmap { get; }
        public override int IntrinsicWidth => Bitmap.Width;
        public override int IntrinsicHeight => Bitmap.Height;
    }
}

namespace Android.Text
{
    public interface ISpanned : Java.Lang.ICharSequence { }

    public static class Html
    {
        sealed class Spanned : Java.Lang.Object, ISpanned
        {
            readonly string text;
            public Spanned(string text) { this.text = text; }
            public override string ToString() => text;
        }

        /// <summary>The text without its tags: whitespace collapsed, &lt;br&gt; a newline, paragraphs apart by a blank line, entities decoded.</summary>
        public static ISpanned FromHtml(string source)
        {
            // The result is plain text; on Android the returned Spanned also keeps styling spans
            // such as bold and links.
            var s = Regex.Replace(Regex.Replace(source ?? "", @"\s+", " "), @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(Regex.Replace(s, @"</?(p|div)\b[^>]*>", "\n\n", RegexOptions.IgnoreCase), "<[^>]*>", "");
            s = Regex.Replace(Regex.Replace(System.Net.WebUtility.HtmlDecode(s), @" *\n *", "\n"), @"\n{3,}", "\n\n");
            return new Spanned(s.Trim('\n'));
        }
    }

    public static class TextUtils
    {
        public sealed class TruncateAt : Java.Lang.Object
        {
            TruncateAt() { }
            public static readonly TruncateAt Start = new(), Middle = new(), End = new();
        }
    }
}

namespace Android.Text.Method
{
    public interface ITransformationMethod { }
    public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod { }
}
