// The console device: starts the app's launcher activity on the Android stand-in, runs commands, prints the screen.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Activity = Android.App.Activity;
using Android.Host;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;

namespace Device
{
    public class Phone
    {
        readonly UiThread ui = UiThread.Main;
        int toasts, opened, errors;
        long seen = -1;

        /// <summary>dataDir: where the app's files go (default: educamos-device under the temp folder); app: the app assembly (default: found by its ResourceDesigner attribute).</summary>
        public Phone(string dataDir = null, Assembly app = null)
        {
            DataDir = Path.GetFullPath(dataDir ?? Path.Combine(Path.GetTempPath(), "educamos-device"));
            if (app != null) AppRes.App = app;
        }

        public string DataDir { get; }
        public Activity Current => Shell.Top;
        public const int QuietMs = 300, TimeoutMs = 10000;

        /// <summary>Points HOME and the phone's storage into DataDir, starts the MainLauncher activity and waits until it is idle.</summary>
        public void Start()
        {
            ThreadPool.SetMinThreads(16, 16); // the library's web calls block pool threads, as on a phone with more cores
            WaitIdle();
            foreach (var d in new[] { "Documents", ".config", ".local/share" }) Directory.CreateDirectory(Path.Combine(DataDir, d));
            Environment.SetEnvironmentVariable("HOME", DataDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(DataDir, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataDir, ".local/share"));
            Shell.DataDir = DataDir;
            Shell.Reset();
            toasts = opened = errors = 0;
            Shell.Launcher = AppRes.App?.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("No [Activity(MainLauncher = true)] in the app assembly");
            Shell.Launch(Shell.Launcher);
            WaitIdle();
        }

        /// <summary>Waits until the UI thread has been idle for QuietMs with no HTTP request in flight (false after timeoutMs).</summary>
        public bool WaitIdle(int timeoutMs = TimeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!Idle) { if (DateTime.UtcNow > end) return false; Thread.Sleep(20); }
            return true;
        }

        bool Idle => ui.IdleMs >= QuietMs && Http.Quiet(QuietMs);


        public T OnUi<T>(Func<T> f) => ui.Invoke(f);

        /// <summary>Waits until condition (evaluated on the UI thread) holds.</summary>
        public bool WaitFor(Func<bool> condition, int timeoutMs = TimeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!ui.Invoke(condition)) { if (DateTime.UtcNow > end) return false; Thread.Sleep(50); }
            return true;
        }

        /// <summary>The n-th view on screen (shown) with this Resource.Id name, or null.</summary>
        public View Find(string id, int n = 0) => ui.Invoke(() => Shown().Where(v => IdName(v) == id).Skip(n).FirstOrDefault());

        /// <summary>Runs one command line and returns the screen once the app is idle, or one line saying what was wrong.
        /// While the app is in the background or closed, a command other than screen/online/offline/quit reopens it instead (as its launcher icon).</summary>
        public string Execute(string command)
        {
            var p = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string verb = p.Length > 0 ? p[0] : "", arg = p.Length > 1 ? p[1] : null, rest = p.Length > 2 ? p[2] : "";
            switch (verb)
            {
                case "screen": return Screen();
                case "quit": return "";
                case "online": case "offline": Shell.Online = verb == "online"; return Screen();
                case "type": case "tap": case "longtap": case "check": case "item": case "scroll": case "button": case "date": case "time": case "back": break;
                default: return "unknown command: " + command.Trim();
            }
            if (Shell.InBackground || Shell.Top == null) Shell.Reopen();
            else
            {
                string error;
                try { error = ui.Invoke(() => Do(verb, arg, rest)); }
                catch (Exception e) { Shell.Crash(e); error = null; }
                if (error != null) return error;
            }
            WaitIdle();
            return Screen();
        }

        string Do(string verb, string arg, string rest)
        {
            if (verb == "back") { Back(); return null; }
            var dialog = Shell.VisibleDialogs.LastOrDefault();
            if (verb == "button" || verb == "date" || verb == "time")
            {
                if (dialog == null) return "no dialog on screen";
                if (verb == "button")
                {
                    int which = arg == "positive" ? Dialog.ButtonPositive : arg == "negative" ? Dialog.ButtonNegative : int.TryParse(arg, out var n) && n >= 0 ? n : int.MinValue;
                    return which == int.MinValue ? "unknown button: " + arg : dialog.Answer(which) ? null : "the dialog has no button " + arg;
                }
                if (verb == "date" && dialog is DatePickerDialog dp && DateTime.TryParseExact(arg, "yyyy-MM-dd", null, 0, out var d)) { dp.UpdateDate(d.Year, d.Month - 1, d.Day); }
                else if (verb == "time" && dialog is TimePickerDialog tp && TimeSpan.TryParseExact(arg ?? "", "hh\\:mm", null, out var t)) { tp.UpdateTime(t.Hours, t.Minutes); }
                else return verb == "date" ? "expected an open date picker and date YYYY-MM-DD" : "expected an open time picker and time HH:MM";
                dialog.Answer(Dialog.ButtonPositive);
                return null;
            }
            if (arg == null) return verb + ": which view?";
            if (AppRes.Id("id", arg) == 0 && !Shown().Any(v => IdName(v) == arg)) return "unknown id: " + arg;
            int index = verb != "item" && verb != "type" && int.TryParse(rest, out var k) ? k : 0;
            var view = Shown().Where(v => IdName(v) == arg).Skip(index).FirstOrDefault();
            if (view == null) return arg + " is not on screen";
            switch (verb)
            {
                case "type":
                    if (view is not EditText edit) return arg + " is a " + view.GetType().Name + ", not a text field";
                    edit.Text = rest;
                    return null;
                case "tap":
                    view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 0, 0));
                    view.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, 0, 0));
                    return null;
                case "longtap": view.PerformLongClick(); return null;
                case "check": if (view is not CompoundButton cb) return arg + " is not a check box"; cb.PerformClick(); return null;
                case "scroll": if (view is not AbsListView scrolled) return arg + " is not a list"; scrolled.ScrollToEnd(); return null;
                default:
                    if (view is not AbsListView list) return arg + " is not a list";
                    if (!int.TryParse(rest, out var row) || row < 0 || row >= (list.Adapter?.Count ?? 0)) return arg + " has no row " + rest;
                    var rowView = list.LayoutRows()[row];
                    if (rowView != null && rowView.HasOnClickListeners) rowView.PerformClick();
                    else list.PerformItemClick(rowView, row, list.Adapter.GetItemId(row));
                    return null;
            }
        }

        void Back()
        {
            var dialog = Shell.VisibleDialogs.LastOrDefault();
            if (dialog != null) { if (dialog.Cancelable) dialog.Cancel(); return; }
            var drawer = Shown().OfType<DrawerLayout>().FirstOrDefault(d => d.Drawer != null && d.IsDrawerOpen(d.Drawer));
            if (drawer != null) drawer.CloseDrawers(); else Shell.Top?.OnBackPressed();
        }

        static string IdName(View v) => v.Id > 0 && AppRes.Kind(v.Id) == "id" ? AppRes.Name(v.Id) : null;

        static IEnumerable<View> Roots()
        {
            var a = Shell.Top;
            if (a == null || Shell.InBackground) yield break;
            if (a.ActionBar is ActionBar bar && bar.CustomView != null && bar.DisplayOptions.HasFlag(ActionBarDisplayOptions.ShowCustom)) yield return bar.CustomView;
            yield return a.FindViewById(Android.Resource.Id.Content);
        }

        static IEnumerable<View> Children(View v) => v is AbsListView l ? l.LayoutRows().Where(r => r != null)
            : v is ViewGroup g ? Enumerable.Range(0, g.ChildCount).Select(g.GetChildAt).Where(c => c != null && !(v is DrawerLayout d && c == d.Drawer && !d.IsDrawerOpen(c))) : Enumerable.Empty<View>();

        static IEnumerable<View> Shown() => Roots().SelectMany(Tree);
        static IEnumerable<View> Tree(View v) => v.Visibility != ViewStates.Visible ? Enumerable.Empty<View>() : new[] { v }.Concat(Children(v).SelectMany(Tree));

        /// <summary>The screen as text: activity, visible views, dialogs, and the toasts, opened files and crashes since the last screen.</summary>
        public string Screen() => ui.Invoke(() =>
        {
            var sb = new StringBuilder();
            var a = Shell.Top;
            sb.AppendLine(a == null ? "== no activity (app closed) ==" : Shell.InBackground ? "== home screen (app in background) ==" : "== " + a.GetType().Name + " ==");
            try { foreach (var root in Roots()) Print(sb, root, 1); }
            catch (Exception e) { Shell.Crash(e); }
            foreach (var d in Shell.VisibleDialogs)
            {
                if (d is DatePickerDialog dp) sb.AppendLine($"date picker: {dp.DatePicker.Year:0000}-{dp.DatePicker.Month + 1:00}-{dp.DatePicker.DayOfMonth:00}");
                else if (d is TimePickerDialog tp) sb.AppendLine($"time picker: {tp.Hour:00}:{tp.Minute:00}");
                else if (d is AlertDialog ad)
                {
                    sb.AppendLine("dialog: " + ad.TitleText);
                    if (ad.MessageText != null) sb.AppendLine("  " + ad.MessageText.Replace("\n", "\n  "));
                    for (int i = 0; i < ad.ItemCount; i++) sb.AppendLine($"  [{i}] {ad.ItemText(i)}");
                    var buttons = new[] { ("positive", Dialog.ButtonPositive), ("negative", Dialog.ButtonNegative) }
                        .Where(b => ad.ButtonText(b.Item2) != null).Select(b => $"[{b.Item1}] {ad.ButtonText(b.Item2)}");
                    if (buttons.Any()) sb.AppendLine("  " + string.Join("  ", buttons));
                }
            }
            lock (Shell.Toasts) { foreach (var t in Shell.Toasts.Skip(toasts)) sb.AppendLine("toast: " + t); toasts = Shell.Toasts.Count; }
            lock (Shell.Opened) { foreach (var f in Shell.Opened.Skip(opened)) sb.AppendLine($"opened: {f.Path} ({f.Mime ?? "no type"})"); opened = Shell.Opened.Count; }
            lock (Shell.Errors) { foreach (var e in Shell.Errors.Skip(errors)) sb.AppendLine("crash: " + e); errors = Shell.Errors.Count; }
            seen = ui.Activity;
            return sb.ToString().TrimEnd();
        });

        /// <summary>The screen, if the app did something since the last one and the UI thread is idle again; else null.</summary>
        public string ScreenIfChanged() => ui.Activity != seen && Idle ? Screen() : null;

        static void Print(StringBuilder sb, View v, int level)
        {
            if (v.Visibility != ViewStates.Visible) return;
            var name = IdName(v);
            var text = Describe(v);
            bool print = name != null || v is AbsListView || v is TextView && text != "";
            if (print) sb.Append(' ', level * 2).Append(name == null ? "" : name + " ").Append(v.GetType().Name).AppendLine(string.IsNullOrEmpty(text) ? "" : ": " + text);
            if (v is AbsListView list)
            {
                var rows = list.LayoutRows();
                for (int i = 0; i < rows.Count; i++)
                    sb.Append(' ', level * 2 + 2).AppendLine((i < (list.Adapter?.Count ?? 0) ? $"[{i}] " : "[footer] ") + (rows[i] == null ? "" : string.Join(" | ", Tree(rows[i]).Select(RowPart).Where(s => s != ""))));
                return;
            }
            foreach (var c in Children(v)) Print(sb, c, print ? level + 1 : level);
        }

        // In a row, a clickable view with an id shows its id, so that it can be tapped ("tap ID ROW").
        static string RowPart(View v) => v.HasOnClickListeners && IdName(v) is string id ? (id + " " + Describe(v)).Trim() : Describe(v);

        static string Describe(View v) => v switch
        {
            CompoundButton c => (c.Checked ? "[x] " : "[ ] ") + Quote(c),
            TextView t => t.Text == "" && t.Hint != null ? $"\"\" (hint \"{t.Hint}\")" : t.Text == "" ? "" : Quote(t),
            ImageView i => i.ImageResource != 0 ? $"[image {AppRes.Name(i.ImageResource)}]" : i.Drawable is Android.Graphics.Drawables.BitmapDrawable b ? $"[image {b.IntrinsicWidth}x{b.IntrinsicHeight}]" : "",
            ProgressBar => "(working)",
            AbsListView l => $"({l.Adapter?.Count ?? 0} rows)",
            _ => v.BackgroundResource != 0 ? $"[background {AppRes.Name(v.BackgroundResource)}]" : ""
        };

        static string Quote(TextView t) => "\"" + (t.TransformationMethod is Android.Text.Method.PasswordTransformationMethod ? new string('•', t.Text.Length) : t.Text.Replace("\n", "\\n")) + "\"" + (t.Typeface?.IsBold == true ? " (bold)" : "");

        /// <summary>Counts the app's HTTP requests in flight, from HttpClient's diagnostic events.</summary>
        static class Http
        {
            static int inFlight;
            static DateTime last = DateTime.MinValue;
            static Http()
            {
                DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(l =>
                {
                    if (l.Name == "HttpHandlerDiagnosticListener") l.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                    {
                        if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref inFlight);
                        else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") { last = DateTime.UtcNow; Interlocked.Decrement(ref inFlight); }
                    }));
                }));
            }
            public static bool Quiet(int ms) => Volatile.Read(ref inFlight) <= 0 && (DateTime.UtcNow - last).TotalMilliseconds >= ms;
            sealed class Observer<T> : IObserver<T>
            {
                readonly Action<T> next;
                public Observer(Action<T> next) { this.next = next; }
                public void OnNext(T value) => next(value);
                public void OnError(Exception error) { }
                public void OnCompleted() { }
            }
        }
    }
}
