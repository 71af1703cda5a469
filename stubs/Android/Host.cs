// Stand-in for Mono.Android written for this project: what the phone's system does for the app
// (the UI thread, the back stack, dialogs/toasts/opened files on screen, resources and layout inflation).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace Android.Host;

/// <summary>The UI thread: a single-threaded SynchronizationContext with a queue, pumped by its own thread.</summary>
public sealed class UiThread : SynchronizationContext
{
    public static readonly UiThread Main = new UiThread();
    readonly Queue<(SendOrPostCallback d, object s, bool quiet)> queue = new();
    readonly Thread thread;
    int ops;
    bool running;
    DateTime lastBusy = DateTime.UtcNow;
    /// <summary>Number of app callbacks run so far (not counting Invoke calls made by the host).</summary>
    public long Activity { get; private set; }

    UiThread() { thread = new Thread(Loop) { IsBackground = true, Name = "main" }; thread.Start(); }

    public bool IsCurrent => Thread.CurrentThread == thread;
    public override SynchronizationContext CreateCopy() => this;
    public override void OperationStarted() => Interlocked.Increment(ref ops);
    public override void OperationCompleted() => Interlocked.Decrement(ref ops);
    public override void Post(SendOrPostCallback d, object state) => Enqueue(d, state, false);
    public override void Send(SendOrPostCallback d, object state) { if (IsCurrent) d(state); else Invoke(() => { d(state); return 0; }); }
    public void Post(Action action) => Enqueue(_ => action(), null, false);

    void Enqueue(SendOrPostCallback d, object s, bool quiet)
    {
        lock (queue) { queue.Enqueue((d, s, quiet)); lastBusy = DateTime.UtcNow; Monitor.PulseAll(queue); }
    }

    void Loop()
    {
        SetSynchronizationContext(this);
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("es-ES"); // the phone is set to Spanish
        while (true)
        {
            (SendOrPostCallback d, object s, bool quiet) item;
            lock (queue)
            {
                while (queue.Count == 0) Monitor.Wait(queue);
                item = queue.Dequeue();
                running = true;
            }
            // Unlike Android, where an uncaught exception ends the process, the error is only
            // recorded and the loop goes on to the next callback.
            try { item.d(item.s); }
            catch (Exception e) { Shell.Crash(e); }
            finally { lock (queue) { running = false; lastBusy = DateTime.UtcNow; if (!item.quiet) Activity++; } }
        }
    }

    /// <summary>Runs f on the UI thread and waits for its result (inline when already on it).</summary>
    public T Invoke<T>(Func<T> f)
    {
        if (IsCurrent) return f();
        T result = default; ExceptionDispatchInfo error = null;
        using var done = new ManualResetEventSlim();
        Enqueue(_ => { try { result = f(); } catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); } finally { done.Set(); } }, null, true);
        done.Wait();
        error?.Throw();
        return result;
    }

    /// <summary>How long the queue has been empty with nothing running and no async-void operation pending.</summary>
    public int IdleMs
    {
        get { lock (queue) return queue.Count == 0 && !running && Volatile.Read(ref ops) <= 0 ? (int)(DateTime.UtcNow - lastBusy).TotalMilliseconds : 0; }
    }
}

public record OpenedFile(string Path, string Mime);

/// <summary>The system side of the phone: back stack, what is on screen, network switch, storage.</summary>
public static class Shell
{
    static readonly List<Activity> stack = new();
    public static readonly List<Dialog> Dialogs = new();
    public static readonly List<string> Toasts = new();
    public static readonly List<OpenedFile> Opened = new();
    public static readonly List<string> Errors = new();
    static string dataDir;

    public static string DataDir { get => dataDir ??= System.IO.Path.Combine(System.IO.Path.GetTempPath(), "educamos-device"); set => dataDir = value; }
    public static bool Online { get; set; } = true;
    public static bool InBackground { get; set; }
    /// <summary>The activity started when the app is opened from the launcher.</summary>
    public static Type Launcher { get; set; }
    public static Activity Top { get { lock (stack) return stack.Count > 0 ? stack[^1] : null; } }
    internal static readonly Context App = new Application();

    internal static string Folder(string name) { var p = System.IO.Path.Combine(DataDir, name); Directory.CreateDirectory(p); return p; }

    public static void Reset()
    {
        lock (stack) { foreach (var a in stack) a.finished = true; stack.Clear(); }
        lock (Dialogs) Dialogs.Clear();
        lock (Toasts) Toasts.Clear();
        lock (Opened) Opened.Clear();
        lock (Errors) Errors.Clear();
        InBackground = false; Online = true;
    }

    /// <summary>An exception the app did not catch on the UI thread (on Android: the app crashes).</summary>
    public static void Crash(Exception e)
    {
        var at = e.StackTrace?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => !l.StartsWith("at Android.") && !l.StartsWith("at System.")) ?? "";
        lock (Errors) Errors.Add(e.GetType().Name + ": " + e.Message + " " + at);
    }

    /// <summary>Starts an activity, as startActivity does: later, on the UI thread.</summary>
    public static void Launch(Type type, Intent intent = null, bool clearTask = false)
    {
        UiThread.Main.Post(() =>
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent ?? new Intent(App, type);
            lock (stack)
            {
                if (clearTask) { foreach (var a in stack) Finished(a); stack.Clear(); }
                // The covered activity is only marked as not resumed; Android would also call its
                // onPause and onStop.
                if (stack.Count > 0) stack[^1].resumed = false;
                stack.Add(activity);
            }
            InBackground = false;
            // Only OnCreate, OnPostCreate and OnResume run here; Android also calls onStart
            // between creation and resume.
            activity.OnCreate(null);
            activity.OnPostCreate(null);
            activity.resumed = true;
            activity.OnResume();
        });
    }

    internal static void Finish(Activity a)
    {
        bool top;
        lock (stack) { top = stack.Count > 0 && stack[^1] == a; stack.Remove(a); }
        // No OnPause, OnStop or OnDestroy is called on the finished activity, as Android would; it
        // is only flagged and its dialogs are removed from the list.
        Finished(a);
        if (top) UiThread.Main.Post(ResumeTop);
    }

    static void Finished(Activity a)
    {
        a.finished = true;
        lock (Dialogs) Dialogs.RemoveAll(d => d.Context == a);
    }

    /// <summary>Brings the app to the front, as tapping its launcher icon: resumes the top activity or starts the launcher.</summary>
    public static void Reopen()
    {
        InBackground = false;
        if (Top == null && Launcher != null) Launch(Launcher); else UiThread.Main.Post(ResumeTop);
    }

    static void ResumeTop()
    {
        var t = Top;
        if (t != null && !t.resumed && !InBackground) { t.resumed = true; t.OnResume(); }
    }

    internal static void Background()
    {
        // Only flags are set here; on Android the top activity would also get onPause and onStop.
        InBackground = true;
        var t = Top; if (t != null) t.resumed = false;
    }

    /// <summary>Dialogs showing over the top activity, bottom first.</summary>
    public static Dialog[] VisibleDialogs { get { var t = Top; lock (Dialogs) return Dialogs.Where(d => d.Context == t || !(d.Context is Activity)).ToArray(); } }
}

/// <summary>The app's resources: ids from its generated Resource class, values/*.xml, layout/*.axml, drawable/*.</summary>
public static class AppRes
{
    static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
    static readonly object gate = new();
    static Dictionary<int, (string Kind, string Name)> byId;
    static Dictionary<string, int> byName;
    static readonly Dictionary<string, Dictionary<string, string>> values = new();
    static readonly Dictionary<int, XElement> layouts = new();
    static Dictionary<string, Type> viewTypes;
    static Assembly app;
    static int nextId = 0x7f7f0000;

    public static string Dir { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources");

    /// <summary>The app assembly: the one marked [assembly: ResourceDesigner(..., IsApplication = true)].</summary>
    public static Assembly App
    {
        get => app ??= FindApp();
        set { lock (gate) { app = value; byId = null; } }
    }

    static Assembly FindApp()
    {
        static bool IsApp(Assembly a) => a.GetCustomAttributes<Android.Runtime.ResourceDesignerAttribute>().Any(r => r.IsApplication);
        var found = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(IsApp);
        if (found != null) return found;
        foreach (var dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            var n = System.IO.Path.GetFileNameWithoutExtension(dll);
            if (n.StartsWith("System.") || n.StartsWith("Microsoft.") || n == "Mono.Android") continue;
            try { var a = Assembly.Load(AssemblyName.GetAssemblyName(dll)); if (IsApp(a)) return a; } catch (Exception) { }
        }
        return null;
    }

    static void Load()
    {
        lock (gate)
        {
            if (byId != null) return;
            var ids = new Dictionary<int, (string, string)>(); var names = new Dictionary<string, int>();
            var attr = App?.GetCustomAttributes<Android.Runtime.ResourceDesignerAttribute>().First(r => r.IsApplication);
            var r = attr == null ? null : App.GetType(attr.FullName);
            foreach (var nested in r?.GetNestedTypes() ?? Type.EmptyTypes)
                foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    var kind = nested.Name.ToLowerInvariant() == "dimension" ? "dimen" : nested.Name.ToLowerInvariant();
                    int v = (int)f.GetValue(null);
                    ids.TryAdd(v, (kind, f.Name)); names[kind + "/" + f.Name] = v;
                }
            byName = names; byId = ids;
        }
    }

    /// <summary>The id of a resource ("id", "string", "layout", "drawable", "color", "dimen"), or 0.</summary>
    public static int Id(string kind, string name) { Load(); return byName.TryGetValue(kind + "/" + name, out var v) ? v : 0; }
    public static string Name(int id) { Load(); return byId.TryGetValue(id, out var e) ? e.Name : null; }
    public static string Kind(int id) { Load(); return byId.TryGetValue(id, out var e) ? e.Kind : null; }

    static int IdFor(string name)
    {
        int v = Id("id", name);
        if (v != 0) return v;
        lock (gate) { v = ++nextId; byId[v] = ("id", name); byName["id/" + name] = v; return v; }
    }

    // ---- values ----
    static Dictionary<string, string> Values(string kind)
    {
        // Only the locale's language selects a values-LANG folder; Android's other qualifiers,
        // such as region, density or night mode, are not considered.
        var lang = Android.Content.Res.Resources.System.Configuration.Locale?.Language ?? "";
        lock (gate)
        {
            if (values.TryGetValue(kind + lang, out var d)) return d;
            d = new Dictionary<string, string>();
            foreach (var folder in new[] { "values", "values-" + lang })
                foreach (var file in Files(folder, "*.xml"))
                    foreach (var e in XDocument.Load(file).Root.Elements(kind))
                        d[(string)e.Attribute("name")] = kind == "string" ? Unescape(InnerText(e)) : e.Value.Trim();
            return values[kind + lang] = d;
        }
    }

    static string InnerText(XElement e) => string.Concat(e.Nodes().Select(n => n is XText t ? t.Value : n.ToString()));

    static string Unescape(string s)
    {
        s = s.Trim();
        if (s.Length > 1 && s[0] == '"' && s[^1] == '"') s = s[1..^1];
        return s.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\@", "@");
    }

    static IEnumerable<string> Files(string folder, string pattern)
    {
        var dir = Directory.Exists(Dir) ? Directory.GetDirectories(Dir).FirstOrDefault(d => string.Equals(System.IO.Path.GetFileName(d), folder, StringComparison.OrdinalIgnoreCase)) : null;
        return dir == null ? Enumerable.Empty<string>() : Directory.GetFiles(dir, pattern).OrderBy(f => f, StringComparer.Ordinal);
    }

    /// <summary>getString: the string resource; a missing one is Resources.NotFoundException, as on Android.</summary>
    public static string String(int id)
    {
        if (Kind(id) != "string") throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
        return Values("string").TryGetValue(Name(id), out var s) ? s : Name(id);
    }

    /// <summary>Text for a title, message or button given by id: the string if it is one, else the resource's name.</summary>
    public static string Text(int id) => Kind(id) == "string" ? String(id) : Name(id) ?? "#" + id;

    /// <summary>Resolves an attribute value: "@string/x" (or any "@kind/x") or a literal.</summary>
    public static string Resolve(string value)
    {
        if (value == null || !value.StartsWith("@")) return value == null ? null : Unescape(value);
        var (kind, name) = Ref(value);
        return kind == "string" && Values("string").TryGetValue(name, out var s) ? s : name;
    }

    static (string kind, string name) Ref(string value)
    {
        var v = value.TrimStart('@', '+'); int colon = v.IndexOf(':'); if (colon >= 0) v = v[(colon + 1)..];
        int slash = v.IndexOf('/');
        return slash < 0 ? ("", v) : (v[..slash], v[(slash + 1)..]);
    }

    public static Color Color(int id)
    {
        if (id == Android.Resource.Color.Transparent) return new Color(0);
        return ParseColor(Values("color").TryGetValue(Name(id) ?? "", out var c) ? c : throw new Android.Content.Res.Resources.NotFoundException("Color resource ID #0x" + id.ToString("x")));
    }

    static Color ParseColor(string c) => c.StartsWith("@") ? ParseColor(Values("color")[Ref(c).name]) : Android.Graphics.Color.ParseColor(c);

    public static float Dimen(int id)
    {
        if (!Values("dimen").TryGetValue(Name(id) ?? "", out var d)) throw new Android.Content.Res.Resources.NotFoundException("Dimension resource ID #0x" + id.ToString("x"));
        return Px(d);
    }

    static float Px(string d)
    {
        var unit = new string(d.Where(char.IsLetter).ToArray());
        // Every unit except px is multiplied by the density 2, so "12sp" gives 24 and "1in" gives
        // 2; Android scales sp by the font scale and converts in, mm and pt by the screen's
        // physical dpi.
        return float.Parse(d[..^unit.Length], CultureInfo.InvariantCulture) * (unit == "px" ? 1 : Android.Content.Res.Resources.System.DisplayMetrics.Density);
    }

    /// <summary>A drawable's file (drawable*/NAME.*), or null.</summary>
    public static string DrawableFile(int id)
    {
        var name = Name(id);
        return Directory.Exists(Dir) ? Directory.GetDirectories(Dir, "drawable*").SelectMany(d => Directory.GetFiles(d))
            .FirstOrDefault(f => string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)) : null;
    }

    // ---- layouts ----
    static XElement Layout(int id)
    {
        lock (gate)
        {
            if (layouts.TryGetValue(id, out var x)) return x;
            var name = Kind(id) == "layout" ? Name(id) : throw new Android.Content.Res.Resources.NotFoundException("Layout resource ID #0x" + id.ToString("x"));
            var files = Files("layout", "*.*ml").ToList();
            var file = files.FirstOrDefault(f => System.IO.Path.GetFileNameWithoutExtension(f) == name)
                    ?? files.FirstOrDefault(f => string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new Android.Content.Res.Resources.NotFoundException("No file for layout " + name + " in " + System.IO.Path.Combine(Dir, "layout"));
            return layouts[id] = XDocument.Load(file, LoadOptions.SetLineInfo).Root;
        }
    }

    /// <summary>LayoutInflater.inflate: builds the views of a layout; with a root and attach, adds them to it and returns the root.</summary>
    public static View Inflate(Context context, int layout, ViewGroup root, bool attach)
    {
        // Both framework layouts become a plain TextView here, so the single-choice row shows no
        // check mark, while Android's is a CheckedTextView.
        if (layout == Android.Resource.Layout.SelectDialogSingleChoice || layout == Android.Resource.Layout.SimpleListItem1)
        {
            var row = new TextView(context) { Id = Android.Resource.Id.Text1 };
            if (root != null && attach) { root.AddView(row); return root; }
            return row;
        }
        var xml = Layout(layout);
        if (xml.Name.LocalName == "merge")
        {
            if (root == null || !attach) throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
            foreach (var c in xml.Elements()) Build(context, c, root);
            return root;
        }
        var view = Build(context, xml, attach ? root : null);
        if (root != null && !attach) view.LayoutParameters = Params(root, xml);
        return attach && root != null ? root : view;
    }

    static View Build(Context context, XElement e, ViewGroup parent)
    {
        string tag = e.Name.LocalName;
        if (tag == "include")
        {
            var (_, name) = Ref((string)e.Attribute("layout") ?? "");
            var inc = Layout(Id("layout", name));
            if (inc.Name.LocalName == "merge") { foreach (var c in inc.Elements()) Build(context, c, parent); return parent; }
            var merged = new XElement(inc);
            foreach (var a in e.Attributes().Where(a => a.Name.Namespace == A)) merged.SetAttributeValue(a.Name, a.Value);
            return Build(context, merged, parent);
        }
        // These elements create nothing here; on Android requestFocus gives focus to its parent
        // view, and tag sets a keyed tag on it.
        if (tag == "requestFocus" || tag == "tag") return null;
        var type = ViewType(tag) ?? throw new InflateException("Binary XML file line #" + ((System.Xml.IXmlLineInfo)e).LineNumber + ": Error inflating class " + tag);
        var attrs = new AttributeSet(e);
        var ctor = type.GetConstructor(new[] { typeof(Context), typeof(Android.Util.IAttributeSet) });
        // A view type without a (Context, IAttributeSet) constructor is still built here with its
        // (Context) constructor; Android's inflater needs the two-argument one and fails without
        // it.
        var view = (View)(ctor != null ? ctor.Invoke(new object[] { context, attrs }) : Activator.CreateInstance(type, context));
        Apply(view, e);
        if (parent != null) parent.AddView(view, Params(parent, e));
        // Children of an AdapterView are silently skipped here; on Android, adding child views to
        // an AdapterView throws.
        if (view is ViewGroup g && !(view is AdapterView))
            foreach (var c in e.Elements()) Build(context, c, g);
        return view;
    }

    static string Attr(XElement e, string name) => (string)e.Attribute(A + name);

    /// <summary>
    /// Only these attributes are applied here; every other XML attribute reaches the view only
    /// through the attribute set passed to its constructor, or is ignored.
    /// </summary>
    static void Apply(View v, XElement e)
    {
        if (Attr(e, "id") is string id) v.Id = IdFor(Ref(id).name);
        if (Attr(e, "visibility") is string vis) v.Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
        if (Attr(e, "enabled") == "false") v.Enabled = false;
        if (Attr(e, "tag") is string tag) v.Tag = Resolve(tag);
        if (v is TextView t)
        {
            if (Attr(e, "text") is string text) t.Text = Resolve(text);
            if (Attr(e, "hint") is string hint) t.Hint = Resolve(hint);
            if ((Attr(e, "inputType") ?? "").Contains("assword") || Attr(e, "password") == "true") t.TransformationMethod = new Android.Text.Method.PasswordTransformationMethod();
            if ((Attr(e, "textStyle") ?? "").Contains("bold")) t.Typeface = Typeface.DefaultBold;
        }
        if (v is CompoundButton cb && Attr(e, "checked") == "true") cb.Checked = true;
        if (v is ImageView iv && Attr(e, "src") is string src && Ref(src).kind == "drawable") iv.SetImageResource(Id("drawable", Ref(src).name));
        if (v is GridView gv && Attr(e, "numColumns") is string cols) gv.NumColumns = int.TryParse(cols, out var n) ? n : -1;
    }

    static ViewGroup.LayoutParams Params(ViewGroup parent, XElement e)
    {
        int Size(string s) => s == null || s == "wrap_content" ? ViewGroup.LayoutParams.WrapContent : s == "match_parent" || s == "fill_parent" ? ViewGroup.LayoutParams.MatchParent
            : s.StartsWith("@") ? (int)Dimen(Id("dimen", Ref(s).name)) : (int)Px(s);
        var lp = parent.NewLayoutParams(Size(Attr(e, "layout_width")), Size(Attr(e, "layout_height")));
        // Only start, left, end and right are read from layout_gravity, and only into margin
        // params; other gravities such as center, and layout attributes like margins or weight,
        // are not applied here.
        if (lp is ViewGroup.MarginLayoutParams m)
            foreach (var g in (Attr(e, "layout_gravity") ?? "").Split('|'))
                m.gravity |= g switch { "start" => 0x800003, "left" => 3, "end" => 0x800005, "right" => 5, _ => 0 };
        return lp;
    }

    static Type ViewType(string tag)
    {
        if (!tag.Contains('.'))
            return new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(ns => typeof(View).Assembly.GetType(ns + tag)).FirstOrDefault(t => t != null);
        lock (gate)
        {
            if (viewTypes == null)
            {
                viewTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types; try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException x) { types = x.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in types) if (typeof(View).IsAssignableFrom(t) && t.FullName != null) viewTypes.TryAdd(t.FullName.Replace('+', '.'), t);
                }
            }
            return viewTypes.TryGetValue(tag, out var type) ? type : null;
        }
    }

    sealed class AttributeSet : Java.Lang.Object, Android.Util.IAttributeSet
    {
        readonly XAttribute[] attrs;
        public AttributeSet(XElement e) { attrs = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray(); }
        public int AttributeCount => attrs.Length;
        public string GetAttributeName(int index) => attrs[index].Name.LocalName;
        public string GetAttributeValue(int index) => attrs[index].Value;
        public string GetAttributeValue(string ns, string name) => attrs.FirstOrDefault(a => a.Name.LocalName == name && (ns == null || a.Name.NamespaceName == ns))?.Value;
    }
}
