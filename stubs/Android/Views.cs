// Stand-in for Mono.Android written for this project: Android.Views.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Util;

namespace Android.Views;

public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

[Flags]
public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Mask = 0xff }

public class MotionEvent : Java.Lang.Object
{
    MotionEvent(MotionEventActions action) { Action = action; }
    /// <summary>
    /// Only the action is kept. The times and coordinates are dropped, unlike Android's
    /// MotionEvent, which stores them.
    /// </summary>
    public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y) => new MotionEvent(action);
    public MotionEventActions Action { get; }
}

public interface IViewParent { void RequestDisallowInterceptTouchEvent(bool disallowIntercept); }
public interface IMenu { }
public interface IMenuItem { }

public class InflateException : Exception { public InflateException(string m) : base(m) { } }

public class View : Java.Lang.Object
{
    IOnTouchListener touch;
    IOnClickListener click;
    ViewTreeObserver observer;
    int measuredWidth, measuredHeight;

    public View(Context context) { Context = context; }
    public View(Context context, IAttributeSet attrs) : this(context) { }
    public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context) { }

    public Context Context { get; }
    public int Id { get; set; } = -1;
    public ViewStates Visibility { get; set; }
    public bool Enabled { get; set; } = true;
    public Java.Lang.Object Tag { get; set; }
    public ViewGroup.LayoutParams LayoutParameters { get; set; }
    public IViewParent Parent { get; internal set; }
    public ViewTreeObserver ViewTreeObserver => observer ??= new ViewTreeObserver();
    public Color? BackgroundColor { get; private set; }
    public int BackgroundResource { get; private set; }
    /// <summary>Sizes come from SetMeasuredDimension, else from a fixed size in the layout params, else 0.</summary>
    public int Width => measuredWidth > 0 ? measuredWidth : Math.Max(0, LayoutParameters?.Width ?? 0);
    public int Height => measuredHeight > 0 ? measuredHeight : Math.Max(0, LayoutParameters?.Height ?? 0);
    /// <summary>
    /// Equals Height here. On Android, Bottom is the bottom edge in the parent's coordinates, i.e.
    /// Top plus Height.
    /// </summary>
    public int Bottom => Height;

    public event EventHandler Click;
    public event EventHandler<LongClickEventArgs> LongClick;

    public View FindViewById(int id) => Find(id);
    public T FindViewById<T>(int id) where T : View => (T)Find(id);
    internal virtual View Find(int id) => Id == id ? this : null;

    public void SetBackgroundColor(Color color) { BackgroundColor = color; BackgroundResource = 0; }
    public void SetBackgroundResource(int resid) { BackgroundResource = resid; BackgroundColor = null; }
    public void SetOnTouchListener(IOnTouchListener l) => touch = l;
    public void SetOnClickListener(IOnClickListener l) => click = l;
    public bool HasOnClickListeners => click != null || Click != null;

    public virtual bool PerformClick()
    {
        // A disabled view gives false here. Android's performClick runs the click listener
        // whatever the enabled state.
        if (!Enabled || !HasOnClickListeners) return false;
        click?.OnClick(this);
        Click?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public bool PerformLongClick()
    {
        if (!Enabled || LongClick == null) return false;
        var e = new LongClickEventArgs(true);
        LongClick(this, e);
        return e.Handled;
    }

    /// <summary>The touch listener sees the event first; an Up it does not consume is a click.</summary>
    public bool DispatchTouchEvent(MotionEvent e)
    {
        if (touch != null && Enabled && touch.OnTouch(this, e)) return true;
        return (e.Action & MotionEventActions.Mask) == MotionEventActions.Up ? PerformClick() : HasOnClickListeners;
    }

    public static View Inflate(Context context, int resource, ViewGroup root) => AppRes.Inflate(context, resource, root, root != null);

    protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) => SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));
    protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { this.measuredWidth = measuredWidth; this.measuredHeight = measuredHeight; }

    public interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }
    public interface IOnClickListener { void OnClick(View v); }

    public class LongClickEventArgs : EventArgs
    {
        public LongClickEventArgs(bool handled) { Handled = handled; }
        public bool Handled { get; set; }
    }

    public static class MeasureSpec { public static int GetSize(int measureSpec) => measureSpec & 0x3fffffff; }
}

public class ViewGroup : View, IViewParent
{
    readonly List<View> children = new();
    public ViewGroup(Context context) : base(context) { }
    public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }
    public ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

    public virtual int ChildCount => children.Count;
    public virtual View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
    public bool DisallowIntercept { get; private set; }
    public void RequestDisallowInterceptTouchEvent(bool disallow) { DisallowIntercept = disallow; Parent?.RequestDisallowInterceptTouchEvent(disallow); }

    /// <summary>A child without layout params gets this group's kind (e.g. RelativeLayout.LayoutParams in a RelativeLayout).</summary>
    public void AddView(View child) => AddView(child, child.LayoutParameters ?? NewLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent));
    public void AddView(View child, LayoutParams lp)
    {
        // Android throws IllegalStateException with this message. This stub throws the plain
        // Java.Lang.Exception, so a catch for the specific type will not match.
        if (child.Parent != null) throw new Java.Lang.Exception("The specified child already has a parent. You must call removeView() on the child's parent first.");
        child.LayoutParameters = lp;
        child.Parent = this;
        children.Add(child);
    }
    public void RemoveView(View child) { if (children.Remove(child)) child.Parent = null; }
    public void RemoveAllViews() { foreach (var c in children) c.Parent = null; children.Clear(); }

    internal override View Find(int id)
    {
        if (Id == id) return this;
        for (int i = 0; i < ChildCount; i++) if (GetChildAt(i)?.Find(id) is View v) return v;
        return null;
    }

    protected internal virtual LayoutParams NewLayoutParams(int width, int height) => new MarginLayoutParams(width, height);

    public class LayoutParams : Java.Lang.Object
    {
        public const int MatchParent = -1, WrapContent = -2;
        public LayoutParams(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class MarginLayoutParams : LayoutParams
    {
        internal int gravity;
        public MarginLayoutParams(int width, int height) : base(width, height) { }
        public int LeftMargin { get; set; }
        public int TopMargin { get; set; }
        public int RightMargin { get; set; }
        public int BottomMargin { get; set; }
        public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
    }
}

public class LayoutInflater : Java.Lang.Object
{
    readonly Context context;
    internal LayoutInflater(Context context) { this.context = context; }
    public View Inflate(int resource, ViewGroup root) => AppRes.Inflate(context, resource, root, root != null);
    public View Inflate(int resource, ViewGroup root, bool attachToRoot) => AppRes.Inflate(context, resource, root, attachToRoot);
}

/// <summary>A global layout listener is called when the UI thread next gets to it after it is added (the next layout pass).</summary>
public class ViewTreeObserver : Java.Lang.Object
{
    readonly List<IOnGlobalLayoutListener> listeners = new();
    public interface IOnGlobalLayoutListener { void OnGlobalLayout(); }
    /// <summary>
    /// Each add gives a single call, and only if the listener is still registered when the posted
    /// action runs. On Android it is called on every global layout until it is removed.
    /// </summary>
    public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener l) { listeners.Add(l); UiThread.Main.Post(() => { if (listeners.Contains(l)) l.OnGlobalLayout(); }); }
    public void RemoveGlobalOnLayoutListener(IOnGlobalLayoutListener l) => listeners.Remove(l);
}
