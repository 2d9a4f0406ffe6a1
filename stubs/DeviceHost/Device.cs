// Stand-in of the Android device: creates the app's [Application] class and its MainLauncher
// activity, runs their lifecycle, and does one action of the user or the device for each line.
// Reach the hunt server through the proxy setting: http_proxy=http://127.0.0.1:PORT.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Locations;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Plugin.CurrentActivity;

public sealed class Device
{
    private readonly Assembly _app = typeof(treasure.Resource).Assembly;
    public Activity Activity { get; private set; }

    public Device()
    {
        Type application = _app.GetTypes().First(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
        ((Application)Activator.CreateInstance(application, IntPtr.Zero, JniHandleOwnership.DoNotTransfer)).OnCreate();
        Start(null);
    }

    private void Start(Bundle saved)
    {
        Activity = (Activity)Activator.CreateInstance(_app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
        Step("OnCreate", saved);
        Step("OnStart");
        Step("OnResume");
    }

    private void Step(string name, params object[] args) =>
        typeof(Activity).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(Activity, args.Length == 0 ? null : args);

    private View View(string id) => Activity.Views.FirstOrDefault(v => v.IdName == id) ?? throw new ArgumentException("на экране нет " + id);

    public void Do(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double D(int i) => double.Parse(w[i], CultureInfo.InvariantCulture);
        switch (w.FirstOrDefault())
        {
            case "type": ((EditText)View("secretText")).Text = line.Substring(5); break;
            case "tap": ((Button)View(w[1])).PerformClick(); break;
            case "ok": Dialog.Showing.Last().Click(); break;
            case "gps" when w[1] == "off" || w[1] == "on": LocationManager.Device.Switch(w[1] == "on"); break;
            case "gps":
                LocationManager.Device.Fix(new Location(LocationManager.GpsProvider)
                {
                    Latitude = D(1), Longitude = D(2),
                    Bearing = w.Length > 3 ? (float)D(3) : 0, Accuracy = w.Length > 4 ? (float)D(4) : 10,
                });
                break;
            case "pause": Step("OnPause"); break;
            case "resume": Step("OnResume"); break;
            case "recreate":
                // Recreation here calls no OnSaveInstanceState and hands the new activity an empty
                // Bundle, whereas Android saves the activity's state into that bundle before
                // destroying it.
                Step("OnPause"); Step("OnStop"); Step("OnDestroy");
                Start(new Bundle());
                break;
            default: throw new ArgumentException("команды: type, tap, ok, gps, pause, resume, recreate");
        }
    }

    /// <summary>The views, toasts and dialogs on screen; the toasts are read once.</summary>
    public string Screen()
    {
        var s = new StringBuilder();
        foreach (TextView v in Activity.Views.OfType<TextView>())
            s.AppendLine($"  [{v.IdName}] «{v.Text}» {v.Visibility}" + (v.Rotation != 0 ? $" поворот {v.Rotation:0.#}°" : ""));
        Toast.Shown.ForEach(t => s.AppendLine("  тост: " + t));
        Toast.Shown.Clear();
        Dialog.Showing.ForEach(d => s.AppendLine($"  окно «{d.Title}»: {d.Message} [{d.Button}]"));
        s.AppendLine($"  экран {(Activity.Window.Flags.HasFlag(WindowManagerFlags.KeepScreenOn) ? "не гаснет" : "может погаснуть")}; "
            + $"текущая активность: {(CrossCurrentActivity.Current.Activity == Activity ? "эта" : CrossCurrentActivity.Current.Activity?.ToString() ?? "нет")}");
        return s.ToString();
    }
}
