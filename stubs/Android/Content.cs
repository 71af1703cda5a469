// Stand-in for Mono.Android written for this project: Android.Content(.PM, .Res), Android.OS, Android.Runtime,
// Android.Util, Android.Net, Android.Webkit, Android.Media and the framework resources (Android.Resource).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;

namespace Android
{
    /// <summary>The framework's R; its two layouts are built in code (a row holding one TextView, id Text1).</summary>
    public sealed class Resource
    {
        public static class Color { public const int Transparent = 17170445; }
        public static class Layout { public const int SimpleListItem1 = 17367043, SelectDialogSingleChoice = 17367058; }
        public static class Id { public const int Content = 16908290, Text1 = 16908308; }
    }
}

namespace Android.Content
{
    using Android.Views;

    public abstract class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater", ConnectivityService = "connectivity";
        public Android.Content.Res.Resources Resources => Android.Content.Res.Resources.System;
        public Java.IO.File FilesDir => new Java.IO.File(Shell.Folder("files"));
        public string GetString(int resId) => AppRes.String(resId);
        public string GetText(int resId) => AppRes.String(resId);

        public Java.Lang.Object GetSystemService(string name) =>
            name == LayoutInflaterService ? new LayoutInflater(this) : name == ConnectivityService ? new Android.Net.ConnectivityManager() : null;

        public void StartActivity(Type type) => StartActivity(new Intent(this, type));

        /// <summary>An activity intent starts it; ACTION_VIEW of a file with a MIME type, or of a web/market address, is recorded as opened.</summary>
        public void StartActivity(Intent intent)
        {
            if (intent.Component != null) { Shell.Launch(intent.Component, intent, intent.Flags.HasFlag(ActivityFlags.ClearTask | ActivityFlags.NewTask)); return; }
            var data = intent.Data;
            if (intent.Action != Intent.ActionView || data == null || data.Scheme == "file" && intent.Type == null)
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            lock (Shell.Opened) Shell.Opened.Add(new OpenedFile(data.Scheme == "file" ? data.Path : data.ToString(), intent.Type));
        }
    }

    public class ActivityNotFoundException : Exception { public ActivityNotFoundException(string m) : base(m) { } }

    [Flags]
    public enum ActivityFlags { ClearTask = 0x8000, ExcludeFromRecents = 0x800000, NewTask = 0x10000000 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = type; }
        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public Type Component { get; }
        public ActivityFlags Flags { get; private set; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public override string ToString() => "Intent { " + (Component != null ? "cmp=" + Component.Name : $"act={Action} dat={Data} typ={Type}") + " }";
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Portrait = 1 }
}

namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object
    {
        /// <summary>
        /// Fixed to Spanish here; Android fills the locale from the device settings.
        /// </summary>
        public Java.Util.Locale Locale { get; set; } = new Java.Util.Locale("es");
    }

    /// <summary>The app's resources (values/*.xml, and values-LANG/*.xml for the configured locale); density 2.0.</summary>
    public class Resources : Java.Lang.Object
    {
        internal static Resources System { get; } = new Resources();
        public class NotFoundException : Exception { public NotFoundException(string m) : base(m) { } }
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
        public Configuration Configuration { get; private set; } = new Configuration();
        /// <summary>
        /// Only the locale is copied and the metrics argument is ignored; Android applies the whole
        /// configuration and the given metrics.
        /// </summary>
        public void UpdateConfiguration(Configuration config, Android.Util.DisplayMetrics metrics) => Configuration = new Configuration { Locale = config.Locale };
        public string GetString(int id) => AppRes.String(id);
        public Android.Graphics.Color GetColor(int id) => AppRes.Color(id);
        public int GetDimensionPixelSize(int id) { float f = AppRes.Dimen(id); int px = (int)(f + 0.5f); return px == 0 && f > 0 ? 1 : px; }
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public enum BuildVersionCodes { Lollipop = 21, M = 23, N = 24, Nougat = 24, O = 26, P = 28 }

    public static class Build
    {
        /// <summary>
        /// Always API 28 here, whatever the device; on Android it is the running device's API
        /// level.
        /// </summary>
        public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.P; }
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";
        /// <summary>
        /// Always reports mounted here; Android reports the storage's actual state.
        /// </summary>
        public static string ExternalStorageState => MediaMounted;
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Shell.Folder("sdcard"));
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        /// <summary>Only there for the generated Resource class: ids are read by reflection, nothing to update.</summary>
        public static void UpdateIdValues() { }
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
        int AttributeCount { get; }
        string GetAttributeName(int index);
        string GetAttributeValue(int index);
        string GetAttributeValue(string namespaceUri, string name);
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// Fixed values here, as for a 720×1280 screen at density 2; Android reports the device's
        /// own metrics.
        /// </summary>
        public float Density => 2f;
        public float ScaledDensity => 2f;
        public int WidthPixels => 720;
        public int HeightPixels => 1280;
    }

    /// <summary>Logcat: here the debug output only.</summary>
    public static class Log
    {
        /// <summary>
        /// Returns 0 here; Android's Log.i returns the number of bytes written.
        /// </summary>
        public static int Info(string tag, string msg) { System.Diagnostics.Debug.WriteLine("I/" + tag + ": " + msg); return 0; }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        /// <summary>"file://" and the path, encoded as Android's Uri.encode does.</summary>
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + string.Concat(System.Text.Encoding.UTF8.GetBytes(file.AbsolutePath)
            .Select(b => char.IsAsciiLetterOrDigit((char)b) || "_-!.~'()*/".Contains((char)b) ? ((char)b).ToString() : "%" + b.ToString("X2"))));
        public static Uri Parse(string uriString) => new Uri(uriString);
        public string Scheme => text.Contains(':') ? text[..text.IndexOf(':')] : null;
        /// <summary>
        /// For a non-file URI this is the whole text, not only the path part that Android's getPath
        /// returns.
        /// </summary>
        public string Path => Scheme == "file" ? System.Uri.UnescapeDataString(text[7..]) : text;
        public override string ToString() => text;
    }

    public enum ConnectivityType { Mobile = 0, Wifi = 1 }
    public enum TransportType { Cellular = 0, Wifi = 1, Vpn = 4 }

    /// <summary>Reports the device's online/offline switch (Shell.Online) as a Wi-Fi network; there is no VPN.</summary>
    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo GetNetworkInfo(ConnectivityType type) => new NetworkInfo { IsConnected = type == ConnectivityType.Wifi && Shell.Online };
        public Network[] GetAllNetworks() => Shell.Online ? new[] { new Network() } : new Network[0];
        public NetworkCapabilities GetNetworkCapabilities(Network network) => new NetworkCapabilities();
    }

    public class NetworkInfo : Java.Lang.Object { public bool IsConnected { get; internal set; } }
    public class Network : Java.Lang.Object { }
    public class NetworkCapabilities : Java.Lang.Object { public bool HasTransport(TransportType transportType) => transportType == TransportType.Wifi; }
}

namespace Android.Webkit
{
    public class MimeTypeMap : Java.Lang.Object
    {
        /// <summary>
        /// Only these extensions are known; Android's table has many more, so any other extension
        /// gives null here.
        /// </summary>
        static readonly Dictionary<string, string> types = new()
        {
            ["pdf"] = "application/pdf", ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
            ["txt"] = "text/plain", ["html"] = "text/html", ["zip"] = "application/zip", ["rtf"] = "application/rtf",
            ["doc"] = "application/msword", ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xls"] = "application/vnd.ms-excel", ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["ppt"] = "application/vnd.ms-powerpoint", ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        };
        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

        /// <summary>As Android: the extension of the URL's file name, or "" when the name has characters outside [A-Za-z0-9_.()%-].</summary>
        public static string GetFileExtensionFromUrl(string url)
        {
            var name = (url ?? "").Split('#')[0].Split('?')[0];
            name = name[(name.LastIndexOf('/') + 1)..];
            int dot = name.LastIndexOf('.');
            return dot >= 0 && name.All(c => char.IsAsciiLetterOrDigit(c) || "_.-()%".Contains(c)) ? name[(dot + 1)..] : "";
        }

        public string GetMimeTypeFromExtension(string extension) => types.GetValueOrDefault(extension?.ToLowerInvariant() ?? "");
    }
}

namespace Android.Media
{
    // The app only imports this namespace; this keeps it in existence.
    internal static class NamespaceHolder { }
}
