// Stand-in for Mono.Android written for this project: Android.Widget, Android.Support.V4.Widget, Android.Support.V4.View.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        string text = "";
        Java.Lang.ICharSequence formatted;
        public TextView(Context c) : base(c) { }
        public TextView(Context c, IAttributeSet a) : base(c, a) { }
        public string Text { get => text; set { text = value ?? ""; formatted = null; } }
        public Java.Lang.ICharSequence TextFormatted { get => formatted; set { Text = value?.ToString(); formatted = value; } }
        public string Hint { get; set; }
        public Typeface Typeface { get; set; } = Typeface.Default;
        public float TextSize { get; set; } = 14f;
        public TextUtils.TruncateAt Ellipsize { get; set; }
        public ITransformationMethod TransformationMethod { get; set; }
        public int CurrentTextColor { get; private set; } = Color.Black.ToArgb();
        public void SetTextColor(Color color) => CurrentTextColor = color.ToArgb();
    }

    public class EditText : TextView { public EditText(Context c) : base(c) { } public EditText(Context c, IAttributeSet a) : base(c, a) { } }

    public class Button : TextView { public Button(Context c) : base(c) { } public Button(Context c, IAttributeSet a) : base(c, a) { } }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool Checked { get; set; }
        public void Toggle() => Checked = !Checked;
        /// <summary>A click toggles the check, then runs the click listeners.</summary>
        public override bool PerformClick() { if (!Enabled) return false; Toggle(); base.PerformClick(); return true; }
    }

    public class CheckBox : CompoundButton { public CheckBox(Context c) : base(c) { } public CheckBox(Context c, IAttributeSet a) : base(c, a) { } }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public ImageView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
        public Drawable Drawable { get; private set; }
        /// <summary>The drawable resource shown (SetImageResource), or 0.</summary>
        public int ImageResource { get; private set; }
        public void SetImageBitmap(Bitmap bm) { Drawable = bm == null ? null : new BitmapDrawable(bm); ImageResource = 0; }
        public void SetImageResource(int resId)
        {
            ImageResource = resId;
            var bm = AppRes.DrawableFile(resId) is string f ? BitmapFactory.DecodeFile(f) : null;
            Drawable = bm != null ? new BitmapDrawable(bm) : new Drawable();
        }
    }

    public class ImageButton : ImageView { public ImageButton(Context c) : base(c) { } public ImageButton(Context c, IAttributeSet a) : base(c, a) { } }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public bool Indeterminate { get; set; } = true;
    }

    public class Space : View { public Space(Context c) : base(c) { } public Space(Context c, IAttributeSet a) : base(c, a) { } }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected internal override ViewGroup.LayoutParams NewLayoutParams(int w, int h) => new LayoutParams(w, h);
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public int Gravity { get => gravity; set => gravity = value; }
        }
    }

    public class ScrollView : FrameLayout { public ScrollView(Context c) : base(c) { } public ScrollView(Context c, IAttributeSet a) : base(c, a) { } }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        protected internal override ViewGroup.LayoutParams NewLayoutParams(int w, int h) => new LayoutParams(w, h);
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public int Gravity { get => gravity; set => gravity = value; }
        }
    }

    public enum LayoutRules { Below = 3, AlignParentBottom = 12 }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public RelativeLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
        protected internal override ViewGroup.LayoutParams NewLayoutParams(int w, int h) => new LayoutParams(w, h);
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public Dictionary<LayoutRules, int> Rules { get; } = new();
            public void AddRule(LayoutRules verb) => Rules[verb] = -1;
            public void AddRule(LayoutRules verb, int anchor) => Rules[verb] = anchor;
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public class ArrayAdapter<T> : BaseAdapter
    {
        readonly Context context;
        readonly int resource;
        readonly List<T> items;
        public ArrayAdapter(Context context, int textViewResourceId) : this(context, textViewResourceId, new List<T>()) { }
        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) { this.context = context; resource = textViewResourceId; items = objects.ToList(); }
        public override int Count => items.Count;
        public void Add(T item) { items.Add(item); NotifyDataSetChanged(); }
        public override Java.Lang.Object GetItem(int position) => items[position]?.ToString();
        public override long GetItemId(int position) => position;
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var row = convertView ?? AppRes.Inflate(context, resource, parent, false);
            var text = row as TextView ?? row.FindViewById<TextView>(Android.Resource.Id.Text1);
            text.Text = items[position]?.ToString();
            return row;
        }
    }

    public class AdapterView : ViewGroup
    {
        IListAdapter adapter;
        public AdapterView(Context context) : base(context) { }
        public AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public event EventHandler<ItemClickEventArgs> ItemClick;

        public IListAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter is BaseAdapter old) old.Changed -= DataChanged;
                adapter = value;
                if (adapter is BaseAdapter now) now.Changed += DataChanged;
                DataChanged();
            }
        }

        internal virtual void DataChanged() { }

        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }
    }

    public enum ScrollState { Idle = 0, TouchScroll = 1, Fling = 2 }

    /// <summary>A list whose rows are all on screen: the adapter's rows (then any footers) are laid out on the UI thread after each change.
    /// Its scroll listener is called when set and when the user scrolls to the end (ScrollToEnd), not after each change: as on a phone, the rows may overflow the screen.</summary>
    public class AbsListView : AdapterView
    {
        readonly List<View> footers = new();
        List<View> rows = new();
        IOnScrollListener scroll;
        bool layoutPending;

        public AbsListView(Context context) : base(context) { }
        public AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public interface IOnScrollListener
        {
            void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount);
            void OnScrollStateChanged(AbsListView view, ScrollState scrollState);
        }

        public int Count => (Adapter?.Count ?? 0) + footers.Count;
        public int FirstVisiblePosition => 0;
        public int LastVisiblePosition => Count - 1;
        public int SelectedItemPosition { get; private set; }
        public override int ChildCount => rows.Count;
        public override View GetChildAt(int index) { if (rows.Count == 0 && Count > 0) LayoutRows(); return index >= 0 && index < rows.Count ? rows[index] : null; }

        public void SetOnScrollListener(IOnScrollListener l) { scroll = l; InvokeScroll(); }
        /// <summary>
        /// Only records the position. Android's ListView also scrolls the list to that row.
        /// </summary>
        public void SetSelection(int position) => SelectedItemPosition = position;
        public void AddFooterView(View v) { footers.Add(v); DataChanged(); }
        public bool RemoveFooterView(View v) { bool r = footers.Remove(v); DataChanged(); return r; }

        internal override void DataChanged()
        {
            if (layoutPending) return;
            layoutPending = true;
            UiThread.Main.Post(() => { layoutPending = false; LayoutRows(); });
        }

        void InvokeScroll() => scroll?.OnScroll(this, 0, Count, Count);
        public void ScrollToEnd() => InvokeScroll();

        /// <summary>Lays the rows out now: GetView for each adapter row, then the footers. Returns them.</summary>
        public IList<View> LayoutRows()
        {
            foreach (var r in rows) r.Parent = null;
            var list = new List<View>();
            for (int i = 0; i < (Adapter?.Count ?? 0); i++)
            {
                var row = Adapter.GetView(i, null, this);
                if (row != null) { row.Parent = this; row.LayoutParameters ??= NewLayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent); }
                list.Add(row);
            }
            foreach (var f in footers) { f.Parent = this; list.Add(f); }
            return rows = list;
        }
    }

    public class ListView : AbsListView { public ListView(Context c) : base(c) { } public ListView(Context c, IAttributeSet a) : base(c, a) { } }

    public class GridView : AbsListView
    {
        public GridView(Context context) : base(context) { }
        public GridView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public int NumColumns { get; set; } = 1;
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        Toast(string text) { Text = text; }
        public string Text { get; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(AppRes.String(resId));
        /// <summary>
        /// Nothing is displayed: the text is appended to Shell.Toasts under its lock, and the
        /// duration given to MakeText is dropped.
        /// </summary>
        public void Show() { lock (Shell.Toasts) Shell.Toasts.Add(Text); }
    }

    public class DatePicker : FrameLayout
    {
        public DatePicker(Context context) : base(context) { }
        public int Year { get; private set; }
        public int Month { get; private set; }
        public int DayOfMonth { get; private set; }
        public void UpdateDate(int year, int month, int dayOfMonth) { Year = year; Month = month; DayOfMonth = dayOfMonth; }
    }

    public class TimePicker : FrameLayout
    {
        public TimePicker(Context context) : base(context) { }
        public int Hour { get; set; }
        public int Minute { get; set; }
    }
}

namespace Android.Support.V4.View
{
    public static class GravityCompat { public const int Start = 0x800003, End = 0x800005; }
}

namespace Android.Support.V4.Widget
{
    using Android.Support.V4.View;
    using View = Android.Views.View;

    public class Space : View { public Space(Context c) : base(c) { } public Space(Context c, IAttributeSet a) : base(c, a) { } }

    /// <summary>The drawer is the child whose layout_gravity is start (or left); while closed it is not shown.</summary>
    public class DrawerLayout : ViewGroup
    {
        public const int LockModeUnlocked = 0, LockModeLockedClosed = 1, LockModeLockedOpen = 2;
        IDrawerListener listener;
        bool open;

        public DrawerLayout(Context context) : base(context) { }
        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public interface IDrawerListener
        {
            void OnDrawerClosed(View drawerView);
            void OnDrawerOpened(View drawerView);
            void OnDrawerSlide(View drawerView, float slideOffset);
            void OnDrawerStateChanged(int newState);
        }

        public int LockMode { get; private set; }
        public int ShadowResource { get; private set; }
        public View Drawer => Enumerable.Range(0, ChildCount).Select(GetChildAt).FirstOrDefault(c => c.LayoutParameters is LayoutParams lp && (lp.Gravity & 7) == 3);

        protected internal override ViewGroup.LayoutParams NewLayoutParams(int w, int h) => new LayoutParams(w, h);
        public void SetDrawerLockMode(int lockMode)
        {
            LockMode = lockMode;
            if (lockMode == LockModeLockedClosed && open) Set(false);
            if (lockMode == LockModeLockedOpen && !open) Set(true);
        }
        /// <summary>
        /// Only the resource is kept. The gravity is ignored and no shadow is drawn.
        /// </summary>
        public void SetDrawerShadow(int resId, int gravity) => ShadowResource = resId;
        public void SetDrawerListener(IDrawerListener l) => listener = l;
        /// <summary>
        /// The gravity is ignored, so any open drawer answers true.
        /// </summary>
        public bool IsDrawerOpen(int gravity) => open && Drawer != null;
        public bool IsDrawerOpen(View drawer) => open && drawer == Drawer;
        /// <summary>
        /// A lock stops programmatic opening and closing here. On Android a lock mode only blocks
        /// the user's gestures, and OpenDrawer and CloseDrawer still work.
        /// </summary>
        public void OpenDrawer(int gravity) { if (!open && LockMode != LockModeLockedClosed && Drawer != null) Set(true); }
        public void CloseDrawer(int gravity) { if (open && LockMode != LockModeLockedOpen) Set(false); }
        public void CloseDrawers() => CloseDrawer(GravityCompat.Start);

        /// <summary>
        /// The change is immediate: the listener gets state 0 (idle) and then opened or closed. It
        /// gets no OnDrawerSlide calls and none of the dragging and settling states that Android's
        /// animated drawer sends.
        /// </summary>
        void Set(bool nowOpen)
        {
            open = nowOpen;
            listener?.OnDrawerStateChanged(0);
            if (nowOpen) listener?.OnDrawerOpened(Drawer); else listener?.OnDrawerClosed(Drawer);
        }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public int Gravity { get => gravity; set => gravity = value; }
        }
    }
}
