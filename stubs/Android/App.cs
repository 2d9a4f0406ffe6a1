// Stand-in of Android's application and activity classes that the app calls: the lifecycle, whose
// base calls reach the registered lifecycle callbacks; layouts inflated from the app's own layout
// files; the window's flags, dialogs and toasts. The device host drives it (stubs/DeviceHost).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class GeneratedEnumAttribute : Attribute { }
}

namespace Android.Content
{
    public class Context
    {
        public const string LocationService = "location";
        public Context ApplicationContext => App.Application.Instance ?? this;

        /// <summary>
        /// Any service name other than location gives null in this stub, while Android also returns
        /// its other system services.
        /// </summary>
        public object GetSystemService(string name) => name == LocationService ? LocationManager.Device : null;
    }
}

namespace Android.App
{
    using Android.Content;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public class Application : Context
    {
        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }

        internal static Application Instance;
        internal readonly List<IActivityLifecycleCallbacks> Callbacks = new List<IActivityLifecycleCallbacks>();

        public Application(IntPtr handle, JniHandleOwnership transfer) { Instance = this; }
        public virtual void OnCreate() { }
        public virtual void OnTerminate() { }
        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks c) => Callbacks.Add(c);
        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks c) => Callbacks.Remove(c);
    }

    public class Activity : Context
    {
        /// <summary>The views of the current layout, in layout order.</summary>
        public List<View> Views { get; } = new List<View>();
        public Window Window { get; } = new Window();

        private void Dispatch(Action<Application.IActivityLifecycleCallbacks> call) =>
            Application.Instance?.Callbacks.ToList().ForEach(call);

        protected virtual void OnCreate(Bundle savedInstanceState) => Dispatch(c => c.OnActivityCreated(this, savedInstanceState));
        protected virtual void OnStart() => Dispatch(c => c.OnActivityStarted(this));
        protected virtual void OnResume() => Dispatch(c => c.OnActivityResumed(this));
        protected virtual void OnPause() => Dispatch(c => c.OnActivityPaused(this));
        protected virtual void OnStop() => Dispatch(c => c.OnActivityStopped(this));
        protected virtual void OnDestroy() => Dispatch(c => c.OnActivityDestroyed(this));

        /// <summary>
        /// Inflates the layout that the app's Resource.Layout id names, from its layout file packed in
        /// the app (layout/NAME.axml); each view's android:id is looked up in Resource.Id.
        /// </summary>
        public void SetContentView(int layoutId)
        {
            Assembly app = GetType().Assembly;
            Type resource = app.GetTypes().First(t => t.Name == "Resource");
            string Name(string kind, int id) => resource.GetNestedType(kind).GetFields().First(f => (int)f.GetValue(null) == id).Name;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            using var file = app.GetManifestResourceStream("layout/" + Name("Layout", layoutId) + ".axml");
            Views.Clear();
            foreach (XElement e in XDocument.Load(file).Descendants())
            {
                View v = e.Name.LocalName switch
                {
                    "TextView" => new TextView(),
                    "EditText" => new EditText(),
                    "Button" => new Button(),
                    _ => null,
                };
                // Only TextView, EditText and Button elements become views; any other element,
                // containers included, is skipped and the nesting is lost, where Android inflates
                // every view of the layout tree.
                if (v == null) continue;
                v.IdName = ((string)e.Attribute(android + "id") ?? "").Replace("@+id/", "");
                if (v.IdName != "") v.Id = (int)resource.GetNestedType("Id").GetField(v.IdName).GetValue(null);
                ((TextView)v).Text = (string)e.Attribute(android + "text") ?? "";
                Views.Add(v);
            }
        }

        /// <summary>Null when the current layout has no view with that id, as on Android.</summary>
        public T FindViewById<T>(int id) where T : View => Views.FirstOrDefault(v => v.Id == id) as T;
    }

    public class Dialog
    {
        /// <summary>Dialogs on screen, the top one last.</summary>
        public static readonly List<Dialog> Showing = new List<Dialog>();
        public string Title, Message, Button;
        internal EventHandler<DialogClickEventArgs> OnButton;

        public void Show() => Showing.Add(this);

        /// <summary>The user presses the dialog's button.</summary>
        public void Click()
        {
            Showing.Remove(this);
            OnButton?.Invoke(this, new DialogClickEventArgs());
        }
    }

    public class AlertDialog : Dialog
    {
        public class Builder
        {
            private readonly AlertDialog _dialog = new AlertDialog();
            public Builder(Context context) { }
            public Builder SetTitle(string title) { _dialog.Title = title; return this; }
            public Builder SetMessage(string message) { _dialog.Message = message; return this; }
            /// <summary>
            /// The argument is ignored here, while on Android a non-cancelable dialog cannot be
            /// dismissed with the back key or a touch outside it.
            /// </summary>
            public Builder SetCancelable(bool cancelable) => this;
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.Button = text;
                _dialog.OnButton = handler;
                return this;
            }
            /// <summary>
            /// Every call returns the same dialog in this stub; Android's Create builds a new
            /// dialog each time.
            /// </summary>
            public AlertDialog Create() => _dialog;
        }
    }

    public class DialogClickEventArgs : EventArgs { }
}

namespace Android.OS
{
    public class Bundle { }

    public static class Process
    {
        /// <summary>What ending the process does; the device host prints a line and exits.</summary>
        public static Action<int> Killed = pid => Environment.Exit(0);
        public static int MyPid() => Environment.ProcessId;
        /// <summary>
        /// The pid is ignored and the stub runs Killed, unlike Android, which kills the process
        /// with that id.
        /// </summary>
        public static void KillProcess(int pid) => Killed(pid);
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { None = 0, KeepScreenOn = 0x80 }
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public class Window
    {
        public WindowManagerFlags Flags { get; private set; }
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
    }

    public class View
    {
        public int Id;
        /// <summary>The android:id name in the layout.</summary>
        public string IdName = "";
        public ViewStates Visibility { get; set; }
        public float Rotation { get; set; }
    }
}

namespace Android.Widget
{
    using Android.Content;

    public class TextView : View
    {
        public string Text { get; set; } = "";
    }

    public class EditText : TextView { }

    public class Button : TextView
    {
        public event EventHandler Click;
        /// <summary>The user taps the button.</summary>
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public enum ToastLength { Short, Long }

    public class Toast
    {
        /// <summary>Toasts shown since the host last read them.</summary>
        public static readonly List<string> Shown = new List<string>();
        private string _text;
        /// <summary>
        /// The context and length are ignored; the text is only queued in Shown when Show is
        /// called.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength length) => new Toast { _text = text };
        public void Show() => Shown.Add(_text);
    }
}
