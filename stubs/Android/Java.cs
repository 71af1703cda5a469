// Stand-in for Mono.Android written for this project: Java.Lang, Java.IO, Java.Util, Java.Text.
using System;
using System.Collections.Generic;
using System.Globalization;
using SysIO = System.IO;

namespace Java.Lang
{
    public interface ICharSequence { }

    public class Object : IDisposable
    {
        readonly object boxed;
        public Object() { }
        Object(object value) { boxed = value; }
        public static implicit operator Object(int v) => new Object(v);
        public static implicit operator Object(string v) => v == null ? null : new Object(v);
        public override string ToString() => boxed != null ? Convert.ToString(boxed, CultureInfo.InvariantCulture) : base.ToString();
        public void Dispose() { }
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public class Thread : Object
    {
        readonly System.Threading.Thread thread;
        public Thread(Action run) { thread = new System.Threading.Thread(() => run()) { IsBackground = true }; }
        public void Start() => thread.Start();
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception { public IOException(string m) : base(m) { } }

    public class File : Java.Lang.Object
    {
        public static readonly string Separator = "/";
        public File(string path) { Path = path; }
        public File(File parent, string child) : this(parent.Path.TrimEnd('/') + "/" + child) { }
        public string Path { get; }
        public string AbsolutePath => SysIO.Path.GetFullPath(Path);
        /// <summary>
        /// Only the full path with any trailing slash cut off. Unlike Java's getCanonicalPath,
        /// symbolic links are not resolved.
        /// </summary>
        public string CanonicalPath => AbsolutePath.TrimEnd('/');
        public bool Exists() => SysIO.File.Exists(Path) || SysIO.Directory.Exists(Path);
        /// <summary>As Java: false when it exists already or its parent folder does not.</summary>
        public bool Mkdir()
        {
            if (Exists() || !SysIO.Directory.Exists(SysIO.Path.GetDirectoryName(CanonicalPath))) return false;
            SysIO.Directory.CreateDirectory(Path);
            return true;
        }
        public override string ToString() => Path;
    }

    public class FileOutputStream : Java.Lang.Object
    {
        readonly SysIO.FileStream stream;
        public FileOutputStream(string path) { stream = new SysIO.FileStream(path, SysIO.FileMode.Create, SysIO.FileAccess.Write); }
        public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
        public void Flush() => stream.Flush();
        public void Close() => stream.Dispose();
    }
}

namespace Java.Util
{
    public class Date : Java.Lang.Object
    {
        internal Date(DateTime value) { Value = value; }
        internal DateTime Value { get; }
    }

    public class GregorianCalendar : Java.Lang.Object
    {
        readonly DateTime value;
        public GregorianCalendar(int year, int month, int day, int hour, int minute, int second) { value = new DateTime(year, 1, 1).AddMonths(month).AddDays(day - 1).Add(new TimeSpan(hour, minute, second)); }
        public Date Time => new Date(value);
    }

    public class Locale : Java.Lang.Object
    {
        // Language names as a phone set to Spanish gives them; other codes are shown as they are, as Java does.
        static readonly Dictionary<string, string> names = new() { ["es"] = "español", ["en"] = "inglés", ["ca"] = "catalán", ["eu"] = "euskera", ["gl"] = "gallego", ["fr"] = "francés", ["ar"] = "árabe", ["co"] = "corso" };
        public Locale(string language) { Language = language.ToLowerInvariant(); }
        public string Language { get; }
        public string DisplayLanguage => names.TryGetValue(Language, out var n) ? n : Language;
        public override string ToString() => Language;
    }
}

namespace Java.Text
{
    public class SimpleDateFormat : Java.Lang.Object
    {
        readonly string pattern;
        /// <summary>
        /// Only EEEE and EEE are turned into .NET day names, and every other letter keeps its .NET
        /// meaning. Format always uses Spanish (Spain), whereas Java's SimpleDateFormat uses the
        /// device's default locale.
        /// </summary>
        public SimpleDateFormat(string pattern) { this.pattern = pattern.Replace("EEEE", "dddd").Replace("EEE", "ddd"); }
        public string Format(Java.Util.Date date) => date.Value.ToString(pattern, CultureInfo.GetCultureInfo("es-ES"));
    }
}
