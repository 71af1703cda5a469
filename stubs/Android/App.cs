// Stand-in for Mono.Android written for this project: Android.App, Android.Support.V4.App, Xamarin.Forms.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Application : Context
    {
        public static Context Context => Shell.App;
    }

    public class Activity : Context
    {
        internal bool finished, resumed;
        readonly FrameLayout content;
        ActionBar actionBar;

        public Activity()
        {
            content = new FrameLayout(this) { Id = Android.Resource.Id.Content };
            var theme = GetType().GetCustomAttributes(typeof(ActivityAttribute), true).OfType<ActivityAttribute>().FirstOrDefault()?.Theme ?? "";
            if (!theme.Contains("NoActionBar")) actionBar = new ActionBar(this);
        }

        public Intent Intent { get; set; }
        public ActionBar ActionBar => actionBar;
        public bool IsFinishing => finished;

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnPostCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnResume() { }
        public virtual void OnBackPressed() => Finish();
        public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;
        public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public void SetContentView(int layoutResID) { content.RemoveAllViews(); AppRes.Inflate(this, layoutResID, content, true); }
        public void SetContentView(View view) { content.RemoveAllViews(); content.AddView(view); }

        /// <summary>Searches the whole window: the content, then the action bar's custom view.</summary>
        public View FindViewById(int id) => content.FindViewById(id) ?? actionBar?.CustomView?.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public void Finish() { if (!finished) Shell.Finish(this); }
        public void RunOnUiThread(Action action) { if (UiThread.Main.IsCurrent) action(); else UiThread.Main.Post(action); }
        /// <summary>
        /// The nonRoot argument is ignored and true is always returned; on Android a non-root
        /// activity moves only when nonRoot is true, and the call returns false otherwise.
        /// </summary>
        public bool MoveTaskToBack(bool nonRoot) { Shell.Background(); return true; }
        /// <summary>
        /// Does nothing here; on Android it makes the options menu be prepared again.
        /// </summary>
        public void InvalidateOptionsMenu() { }
    }

    public enum ActionBarDisplayOptions { UseLogo = 1, ShowHome = 2, HomeAsUp = 4, ShowTitle = 8, ShowCustom = 16 }

    public class ActionBar : Java.Lang.Object
    {
        readonly Activity activity;
        internal ActionBar(Activity activity) { this.activity = activity; }
        public ActionBarDisplayOptions DisplayOptions { get; set; } = ActionBarDisplayOptions.ShowHome | ActionBarDisplayOptions.ShowTitle;
        public View CustomView { get; private set; }
        public void SetCustomView(int resId) => CustomView = AppRes.Inflate(activity, resId, null, false);
        public void SetCustomView(View view) => CustomView = view;
        public void SetDisplayHomeAsUpEnabled(bool on) => Flag(ActionBarDisplayOptions.HomeAsUp, on);
        /// <summary>
        /// Ignored here; on Android it enables the home button of the action bar.
        /// </summary>
        public void SetHomeButtonEnabled(bool on) { }
        void Flag(ActionBarDisplayOptions f, bool on) => DisplayOptions = on ? DisplayOptions | f : DisplayOptions & ~f;
    }

    public class Dialog : Java.Lang.Object
    {
        public const int ButtonPositive = -1, ButtonNegative = -2;
        public Dialog(Context context) { Context = context; }
        public Context Context { get; }
        public bool Cancelable { get; private set; } = true;
        public bool IsShowing { get { lock (Shell.Dialogs) return Shell.Dialogs.Contains(this); } }
        public void SetCancelable(bool flag) => Cancelable = flag;
        public void Show() { lock (Shell.Dialogs) if (!Shell.Dialogs.Contains(this)) Shell.Dialogs.Add(this); }
        public void Dismiss() { lock (Shell.Dialogs) Shell.Dialogs.Remove(this); }
        public void Cancel() => Dismiss();
        /// <summary>The user presses a button (ButtonPositive/ButtonNegative) or picks list item N: its handler runs and the dialog closes. False if there is no such button or item.</summary>
        public virtual bool Answer(int which) { Dismiss(); return which == ButtonNegative; }
    }

    public class AlertDialog : Dialog
    {
        internal string title, message;
        internal readonly Dictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new();
        internal IListAdapter adapter;
        internal string[] items;
        internal EventHandler<DialogClickEventArgs> itemHandler;
        internal AlertDialog(Context context) : base(context) { }

        public string TitleText => title;
        public string MessageText => message;
        public string ButtonText(int which) => buttons.TryGetValue(which, out var b) ? b.Text : null;
        public int ItemCount => items?.Length ?? adapter?.Count ?? 0;
        /// <summary>The visible text of list item N.</summary>
        public string ItemText(int n) => items != null ? items[n] : string.Join(" ", Texts(adapter.GetView(n, null, null)));

        static IEnumerable<string> Texts(View v) => v is TextView t ? new[] { t.Text } : v is ViewGroup g ? Enumerable.Range(0, g.ChildCount).SelectMany(i => Texts(g.GetChildAt(i))) : Enumerable.Empty<string>();

        public override bool Answer(int which)
        {
            EventHandler<DialogClickEventArgs> handler;
            if (which >= 0) { if (which >= ItemCount) return false; handler = itemHandler; }
            else if (buttons.TryGetValue(which, out var b)) handler = b.Handler;
            else return false;
            handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
            return true;
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog d;
            public Builder(Context context) { d = new AlertDialog(context); }
            public Builder SetTitle(int titleId) { d.title = AppRes.Text(titleId); return this; }
            public Builder SetTitle(string title) { d.title = title; return this; }
            public Builder SetMessage(int messageId) { d.message = AppRes.Text(messageId); return this; }
            public Builder SetMessage(string message) { d.message = message; return this; }
            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(ButtonPositive, AppRes.Text(textId), handler);
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(ButtonPositive, text, handler);
            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(ButtonNegative, AppRes.Text(textId), handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(ButtonNegative, text, handler);
            public Builder SetCancelable(bool cancelable) { d.SetCancelable(cancelable); return this; }
            public Builder SetAdapter(IListAdapter adapter, EventHandler<DialogClickEventArgs> handler) { d.adapter = adapter; d.items = null; d.itemHandler = handler; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { d.items = items; d.adapter = null; d.itemHandler = handler; return this; }
            public AlertDialog Create() => d;
            public AlertDialog Show() { d.Show(); return d; }
            Builder Button(int which, string text, EventHandler<DialogClickEventArgs> handler) { d.buttons[which] = (text, handler); return this; }
        }
    }

    public class DatePickerDialog : AlertDialog
    {
        public interface IOnDateSetListener { void OnDateSet(DatePicker view, int year, int month, int dayOfMonth); }
        readonly IOnDateSetListener listener;
        public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int monthOfYear, int dayOfMonth) : base(context)
        {
            this.listener = listener;
            DatePicker = new DatePicker(context);
            DatePicker.UpdateDate(year, monthOfYear, dayOfMonth);
        }
        public DatePicker DatePicker { get; }
        public void UpdateDate(int year, int month, int dayOfMonth) => DatePicker.UpdateDate(year, month, dayOfMonth);
        public override bool Answer(int which)
        {
            if (which == ButtonPositive) listener?.OnDateSet(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth);
            Dismiss();
            return which == ButtonPositive || which == ButtonNegative;
        }
    }

    public class TimePickerDialog : AlertDialog
    {
        public interface IOnTimeSetListener { void OnTimeSet(TimePicker view, int hourOfDay, int minute); }
        readonly IOnTimeSetListener listener;
        readonly TimePicker picker;
        /// <summary>
        /// is24HourView is ignored here; Android uses it to choose a 24-hour or AM/PM picker.
        /// </summary>
        public TimePickerDialog(Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context)
        {
            this.listener = listener;
            picker = new TimePicker(context);
            UpdateTime(hourOfDay, minute);
        }
        public int Hour => picker.Hour;
        public int Minute => picker.Minute;
        public void UpdateTime(int hourOfDay, int minuteOfHour) { picker.Hour = hourOfDay; picker.Minute = minuteOfHour; }
        public override bool Answer(int which)
        {
            if (which == ButtonPositive) listener?.OnTimeSet(picker, picker.Hour, picker.Minute);
            Dismiss();
            return which == ButtonPositive || which == ButtonNegative;
        }
    }
}

namespace Android.Support.V4.App
{
    using Android.App;
    using Android.Support.V4.Widget;
    using View = Android.Views.View;

    public class FragmentActivity : Activity { }

    public class ActionBarDrawerToggle : Java.Lang.Object, DrawerLayout.IDrawerListener
    {
        /// <summary>
        /// All arguments are ignored and the drawer callbacks below are empty; Android's toggle
        /// updates and animates the action bar's drawer indicator from them.
        /// </summary>
        public ActionBarDrawerToggle(Activity activity, DrawerLayout drawerLayout, int drawerImageRes, int openDrawerContentDescRes, int closeDrawerContentDescRes) { }
        public virtual void OnDrawerOpened(View drawerView) { }
        public virtual void OnDrawerClosed(View drawerView) { }
        public virtual void OnDrawerSlide(View drawerView, float slideOffset) { }
        public virtual void OnDrawerStateChanged(int newState) { }
        /// <summary>The device has no options menu (no home-button item ever arrives), so nothing is handled here.</summary>
        public bool OnOptionsItemSelected(IMenuItem item) => false;
        /// <summary>
        /// Does nothing here; on Android it sets the indicator to match whether the drawer is open
        /// or closed.
        /// </summary>
        public void SyncState() { }
        public void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
    }
}

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>The context Forms.Init was given: here the activity on top (or the application).</summary>
        public static Android.Content.Context Context => (Android.Content.Context)Shell.Top ?? Shell.App;
    }
}
