// Stand-in for Android.Views and Android.Widget: views that keep their state and raise their
// events through the real-named calls (PerformClick, PerformItemClick, OnEditorAction, Checked),
// layouts and menus read from the app's own Resources, list views that take rows from their
// adapter, filters, dialogs and toasts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.Lang;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    [Flags]
    public enum WindowManagerFlags { Secure = 8192 }

    [Flags]
    public enum GravityFlags { Left = 3, Right = 5, CenterHorizontal = 1, Center = 17 }

    public enum Keycode { Back = 4, Enter = 66 }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public class Window : Java.Lang.Object
    {
        internal Window(Android.App.Activity activity) { DecorView = new ViewGroup(activity); }
        public WindowManagerFlags Flags { get; private set; }
        public View DecorView { get; }
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
    }

    public class ViewPropertyAnimator : Java.Lang.Object
    {
        readonly View _view;
        internal ViewPropertyAnimator(View view) { _view = view; }
        public ViewPropertyAnimator Alpha(float value) { _view.Alpha = value; return this; }
        public ViewPropertyAnimator TranslationY(float value) { _view.TranslationY = value; return this; }
        public ViewPropertyAnimator SetDuration(long duration) => this;
        /// <summary>
        /// The duration is ignored. Alpha and TranslationY take effect at once and the end action
        /// runs right away, whereas Android animates first and runs the end action when the
        /// animation ends.
        /// </summary>
        public ViewPropertyAnimator WithEndAction(Runnable action) { action.Run(); return this; }
    }

    public class View : Java.Lang.Object
    {
        readonly Dictionary<int, Java.Lang.Object> _tags = new Dictionary<int, Java.Lang.Object>();

        public View(Context context) { Context = context; }
        public View(Context context, Util.IAttributeSet attrs) : this(context) { }
        public View(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public Context Context { get; }
        public int Id { get; set; }
        public ViewGroup Parent { get; internal set; }
        public ViewStates Visibility { get; set; }
        public Java.Lang.Object Tag { get; set; }
        public float Alpha { get; set; } = 1;
        public float TranslationY { get; set; }
        public int Height { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.LayoutParams(-1, -2);
        public Drawable Background { get; set; } = new Drawable();
        public int BackgroundResource { get; private set; }
        public Java.Lang.Object WindowToken => this;
        public bool HasFocus { get; private set; }

        public event EventHandler Click;

        public bool PerformClick()
        {
            if (Click == null) return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public void SetTag(int key, Java.Lang.Object tag) => _tags[key] = tag;
        public Java.Lang.Object GetTag(int key) => _tags.TryGetValue(key, out var tag) ? tag : null;
        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);
        public void BringToFront() { }
        public void RequestLayout() { }
        /// <summary>
        /// Always succeeds here, where Android refuses focus to views that are not focusable.
        /// </summary>
        public bool RequestFocus() { HasFocus = true; return true; }
        public void SetBackgroundResource(int resId) => BackgroundResource = resId;
        public void SetBackgroundColor(Color color) { }
        public void SetPadding(int left, int top, int right, int bottom) { }

        public virtual T FindViewById<T>(int id) where T : View => Id == id ? this as T : null;

        public virtual IEnumerable<View> Children => Enumerable.Empty<View>();
    }

    public class ViewGroup : View
    {
        readonly List<View> _children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public override IEnumerable<View> Children => _children;

        /// <summary>
        /// Does not check for an existing parent, whereas Android throws if the child already has
        /// one.
        /// </summary>
        public void AddView(View child)
        {
            child.Parent = this;
            _children.Add(child);
        }

        /// <summary>
        /// Children keep their Parent here, while Android clears it when they are removed.
        /// </summary>
        public void RemoveAllViews() => _children.Clear();

        public override T FindViewById<T>(int id)
            => base.FindViewById<T>(id) ?? _children.Select(c => c.FindViewById<T>(id)).FirstOrDefault(v => v != null);
    }

    public interface IMenuItem : IDisposable
    {
        int ItemId { get; }
        string TitleFormatted { get; }
        bool IsVisible { get; }
        bool IsEnabled { get; }
        IMenuItem SetVisible(bool visible);
        IMenuItem SetEnabled(bool enabled);
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
        IList<IMenuItem> Items { get; }
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        public MenuItem(int id, string title) { ItemId = id; TitleFormatted = title; }
        public int ItemId { get; }
        public string TitleFormatted { get; }
        public bool IsVisible { get; private set; } = true;
        public bool IsEnabled { get; private set; } = true;
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }
        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
    }

    public class Menu : Java.Lang.Object, IMenu
    {
        public IList<IMenuItem> Items { get; } = new List<IMenuItem>();
        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
    }

    /// <summary>Reads the app's Resources/menu XML.</summary>
    public class MenuInflater : Java.Lang.Object
    {
        /// <summary>
        /// Only each item's id and title are read. Other item attributes, such as visibility or
        /// enabled state, are ignored, unlike Android.
        /// </summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (var item in Phone.LoadXml("menu", "Menu", menuRes).Descendants("item"))
            {
                var id = Phone.IdOf("Id", LayoutInflater.RefName(LayoutInflater.Attr(item, "id")));
                menu.Items.Add(new MenuItem(id, LayoutInflater.Text(LayoutInflater.Attr(item, "title"))));
            }
        }
    }

    /// <summary>Builds views from the app's Resources/layout XML.</summary>
    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly Context _context;

        public LayoutInflater(Context context) { _context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        /// <summary>
        /// Returns the inflated view even when it is attached, whereas Android returns root in that
        /// case.
        /// </summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Build(Phone.LoadXml("layout", "Layout", resource), root);
            if (root != null && attachToRoot) root.AddView(view);
            return view;
        }

        internal static string Attr(XElement element, string name) => (string)element.Attribute(AndroidNs + name);

        internal static string RefName(string reference) => reference?.Substring(reference.IndexOf('/') + 1);

        internal static string Text(string value)
            => value != null && value.StartsWith("@string/") ? Phone.GetString(Phone.IdOf("String", RefName(value))) : value;

        View Build(XElement element, ViewGroup parent)
        {
            var name = element.Name.LocalName;
            View view;
            if (name == "fragment")
            {
                view = new ViewGroup(_context);
                var fragmentType = FindType(Attr(element, "name"));
                if (fragmentType != null && _context is AndroidX.AppCompat.App.AppCompatActivity activity)
                {
                    var fragment = (AndroidX.Fragment.App.Fragment)Activator.CreateInstance(fragmentType);
                    fragment.View = view;
                    activity.SupportFragmentManager.Add(Phone.IdOf("Id", RefName(Attr(element, "id"))), fragment);
                }
            }
            else
            {
                var type = FindType(name) ?? (element.HasElements ? typeof(ViewGroup) : typeof(View));
                view = (View)Activator.CreateInstance(type, _context);
            }

            var id = Attr(element, "id");
            if (id != null) view.Id = Phone.IdOf("Id", RefName(id));
            switch (Attr(element, "visibility"))
            {
                case "gone": view.Visibility = ViewStates.Gone; break;
                case "invisible": view.Visibility = ViewStates.Invisible; break;
            }
            // The width and height attributes are never read. Children of these two layouts get
            // match-parent by wrap-content params, which is also the View default, so every
            // inflated view ends up that size.
            if (parent is LinearLayout) view.LayoutParameters = new LinearLayout.LayoutParams(-1, -2);
            else if (parent is RelativeLayout) view.LayoutParameters = new RelativeLayout.LayoutParams(-1, -2);
            if (view is TextView text)
            {
                var value = Text(Attr(element, "text"));
                if (value != null) text.Text = value;
                text.Hint = Text(Attr(element, "hint"));
            }
            if (view is ViewGroup group)
                foreach (var child in element.Elements())
                    group.AddView(Build(child, group));
            return view;
        }

        static Type FindType(string name)
        {
            if (name == null) return null;
            var candidates = Phone.AppTypes.Concat(typeof(View).Assembly.GetTypes()).Where(t => !t.IsAbstract);
            if (!name.Contains('.'))
                return new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }
                    .Select(ns => typeof(View).Assembly.GetType(ns + name)).FirstOrDefault(t => t != null);
            return candidates.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase)
                                                  || string.Equals(t.GetCustomAttribute<RegisterAttribute>()?.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }

    [Flags]
    public enum ImeFlags { NoExtractUi = 268435456 }

    public enum ShowFlags { Implicit = 1, Forced = 2 }

    public enum HideSoftInputFlags { None = 0 }

    public class InputMethodManager : Java.Lang.Object
    {
        public static bool IsKeyboardShown { get; private set; }
        public bool HideSoftInputFromWindow(Java.Lang.Object windowToken, HideSoftInputFlags flags) { IsKeyboardShown = false; return true; }
        public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) => IsKeyboardShown = !IsKeyboardShown;
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        string _text;
        /// <summary>
        /// The duration is ignored, and Show records the text at once.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast { _text = text };
        public void Show()
        {
            Phone.Toasts.Add(_text);
            Phone.Say("[toast] " + _text);
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public TextView(Context context, Util.IAttributeSet attrs) : base(context) { }
        public TextView(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        string _text = "";

        public virtual string Text
        {
            get => _text;
            set { _text = value ?? ""; TextFormatted = null; OnTextChanged(); }
        }

        /// <summary>The styled text set last, if any; Text holds its plain form.</summary>
        public ICharSequence TextFormatted
        {
            get => _formatted;
            set { _formatted = null; if (value != null) { Text = value.ToString(); _formatted = value; } }
        }
        ICharSequence _formatted;

        public string Hint { get; set; }
        public GravityFlags Gravity { get; set; }
        public ImeAction ImeOptions { get; set; }
        public Drawable TextCursorDrawable { get; set; }

        protected virtual void OnTextChanged() { }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
            public bool Handled { get; set; }
            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
        }

        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>The keyboard's action key (ImeOptions) pressed in this box.</summary>
        public bool OnEditorAction()
        {
            var args = new EditorActionEventArgs(false, ImeOptions == ImeAction.Unspecified ? ImeAction.Done : ImeOptions, null);
            EditorAction?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context) : base(context) { Click += (s, e) => Checked = !Checked; }

        bool _checked;

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => _checked;
            set
            {
                if (_checked == value) return;
                _checked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public int ImageResource { get; private set; }
        public void SetImageResource(int resId) => ImageResource = resId;
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public int Progress { get; set; }
        public int Max { get; set; } = 100;
        public bool Indeterminate { get; set; }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public float Weight { get; set; }
        }
        public void SetGravity(GravityFlags gravity) { }
    }

    public enum LayoutRules { Below = 3 }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public Dictionary<LayoutRules, int> Rules { get; } = new Dictionary<LayoutRules, int>();
            public void AddRule(LayoutRules verb, int subject) => Rules[verb] = subject;
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        View GetView(int position, View convertView, ViewGroup parent);
        bool IsEnabled(int position);
        void RegisterObserver(Action changed);
    }

    public interface IFilterable
    {
        Filter Filter { get; }
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        readonly List<Action> _observers = new List<Action>();

        protected BaseAdapter() { }
        protected BaseAdapter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public abstract int Count { get; }
        public virtual int ViewTypeCount => 1;
        public virtual int GetItemViewType(int position) => 0;
        public virtual bool AreAllItemsEnabled() => true;
        public virtual bool IsEnabled(int position) => true;
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public void RegisterObserver(Action changed) => _observers.Add(changed);
        public void NotifyDataSetChanged() => _observers.ForEach(o => o());
        /// <summary>
        /// Both only drop the cached rows of the views observing this adapter, so an invalidation
        /// acts like a data change here.
        /// </summary>
        public void NotifyDataSetInvalidated() => _observers.ForEach(o => o());
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        protected BaseAdapter() { }
        protected BaseAdapter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }
        public abstract T this[int position] { get; }
    }

    /// <summary>A view with rows from its adapter, built on demand and kept until the data changes.</summary>
    public class AdapterView : ViewGroup
    {
        IListAdapter _adapter;
        readonly Dictionary<int, View> _rows = new Dictionary<int, View>();

        public AdapterView(Context context) : base(context) { }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        public IListAdapter Adapter
        {
            get => _adapter;
            set
            {
                _adapter = value;
                _rows.Clear();
                value?.RegisterObserver(() => _rows.Clear());
            }
        }

        public int RowCount => Adapter?.Count ?? 0;

        public View GetRow(int position)
        {
            if (!_rows.TryGetValue(position, out var row))
            {
                row = Adapter.GetView(position, null, this);
                if (row != null) _rows[position] = row;
            }
            return row;
        }

        public override IEnumerable<View> Children => Enumerable.Range(0, RowCount).Select(GetRow).Where(r => r != null);

        public bool PerformItemClick(View view, int position, long id)
        {
            // Unlike Android, a position the adapter reports as disabled gives false here without
            // calling the listener.
            if (ItemClick == null || Adapter == null || !Adapter.IsEnabled(position)) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        /// <summary>
        /// Rows are not searched here, unlike Android, where a view inside a shown row can be found
        /// from the list.
        /// </summary>
        public override T FindViewById<T>(int id) => Id == id ? this as T : null;
    }

    public class ListView : AdapterView
    {
        public ListView(Context context) : base(context) { }
        public int CheckedItemPosition { get; private set; } = -1;
        /// <summary>
        /// Ignores choice mode, which Android needs to be single or multiple before a check is
        /// kept.
        /// </summary>
        public void SetItemChecked(int position, bool value) => CheckedItemPosition = value ? position : -1;
        public void ClearChoices() => CheckedItemPosition = -1;
        public void SmoothScrollToPosition(int position) { }
    }

    public class GridView : AdapterView
    {
        public GridView(Context context) : base(context) { }
    }

    public class FilterResults : Java.Lang.Object
    {
        public object Values { get; set; }
        public int Count { get; set; }
    }

    public interface IFilterListener
    {
        void OnFilterComplete(int count);
    }

    /// <summary>Filters off the UI, then publishes on it and tells the listener.</summary>
    public abstract class Filter : Java.Lang.Object
    {
        protected Filter() { }
        protected Filter(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        protected abstract FilterResults PerformFiltering(ICharSequence constraint);
        protected abstract void PublishResults(ICharSequence constraint, FilterResults results);

        public void InvokeFilter(ICharSequence constraint, IFilterListener listener)
        {
            Phone.Post(() =>
            {
                var task = Task.Run(() => PerformFiltering(constraint));
                FilterResults results;
                try { results = task.GetAwaiter().GetResult(); }
                catch (System.Exception e) { Phone.Say("[filter] " + e.Message); results = new FilterResults(); }
                PublishResults(constraint, results);
                listener?.OnFilterComplete(results?.Count ?? 0);
            });
        }
    }

    /// <summary>A text box whose typing filters its adapter; picking a row raises ItemClick.</summary>
    public class AutoCompleteTextView : EditText, IFilterListener
    {
        public AutoCompleteTextView(Context context) : base(context) { }
        public AutoCompleteTextView(Context context, Util.IAttributeSet attrs) : base(context) { }
        public AutoCompleteTextView(IntPtr handle, JniHandleOwnership transfer) : base(null) { }

        ListView _dropDown;

        ListView DropDown
        {
            get
            {
                if (_dropDown == null)
                {
                    _dropDown = new ListView(Context);
                    _dropDown.ItemClick += (s, e) => ItemClick?.Invoke(this, e);
                }
                return _dropDown;
            }
        }

        public IListAdapter Adapter
        {
            get => DropDown.Adapter;
            set => DropDown.Adapter = value;
        }

        /// <summary>The suggestions shown under the box.</summary>
        public ListView Suggestions => DropDown;

        public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;

        /// <summary>
        /// Filters from the first character, while Android's default threshold is two characters.
        /// </summary>
        public virtual bool EnoughToFilter() => Text.Length > 0;

        protected override void OnTextChanged()
        {
            if (Context != null && EnoughToFilter()) PerformFiltering(new Java.Lang.String(Text), 0);
        }

        protected virtual void PerformFiltering(ICharSequence text, int keyCode)
            => (Adapter as IFilterable)?.Filter.InvokeFilter(text, this);

        /// <summary>The dropdown shows while the last filter found rows.</summary>
        public bool IsPopupShowing { get; private set; }

        public virtual void OnFilterComplete(int count) => IsPopupShowing = count > 0;

        public bool PerformItemClick(int position) => DropDown.PerformItemClick(DropDown.GetRow(position), position, position);
    }
}
