/*
 * Runs the Android app through Phone. Each Phone clears MainActivity's static fields, sets whether
 * GPS is on, points the web proxy at a local HTTP server and starts a new Device. Tests send lines
 * such as type, tap, gps, pause, resume, recreate and ok, then read views by id, dialogs and the
 * screen text that lists toasts. In the codes file, X42 maps to 55.7558, 37.6173 and BROKEN to a
 * line that cannot be parsed. Kills counts process kill calls, so confirming a fatal dialog shows
 * up as one more kill.
 */
using System.Linq;
using Android.App;
using Android.Views;
using Android.Widget;
using Plugin.CurrentActivity;
using treasure;
using Xunit;

/// <summary>The app's jobs, run on the device host against the hunt server stand-in.</summary>
public class AppTests
{
    /// <summary>
    /// Finds the single TextView with the given id on the current activity; it throws if there is
    /// none or more than one.
    /// </summary>
    private static TextView View(Phone p, string id) => p.Device.Activity.Views.OfType<TextView>().Single(v => v.IdName == id);

    [Fact]
    public void StartScreen_ShowsTheHeartbeatThenTheGpsAccuracy()
    {
        var p = new Phone();
        // Before any fix, the diagnostics line waits for GPS and shows the connection as OK, with
        // an hh:mm:ss time from the heartbeat.
        Assert.Matches("^Диагностика: Ждем данных от GPS,  Связь: OK \\d\\d:\\d\\d:\\d\\d$", View(p, "deviceInfo").Text);
        // The gps line carries latitude, longitude, heading and accuracy; the accuracy of 5 shows
        // as 5.0.
        p.Do("gps 55.75 37.60 90 5");
        Assert.StartsWith("Диагностика GPS: Точность: 5.0, связь: OK ", View(p, "deviceInfo").Text);
    }

    [Fact]
    public void CodeEntry_WrongCodeAndServerErrorStay_RightCodeNavigates()
    {
        var p = new Phone();
        Assert.Contains("тост: Неправильно введен код!", p.Do("type nope", "tap startAll"));
        // The server cannot parse the BROKEN entry, so a connection-error toast appears and the
        // typed code stays in the field.
        Assert.Contains("тост: Ошибка соединения: ", p.Do("type BROKEN", "tap startAll"));
        Assert.Equal("BROKEN", View(p, "secretText").Text);
        Assert.Contains("тост: Координаты получены!", p.Do("type X42", "tap startAll"));
        Assert.Equal("Ждем данных от GPS...", View(p, "status").Text);
        // The target is read from MainActivity's private static field and must hold X42's
        // coordinates.
        var target = (Android.Locations.Location)typeof(MainActivity).GetField("_desiredLocation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        Assert.Equal((55.7558, 37.6173), (System.Math.Round(target.Latitude, 9), System.Math.Round(target.Longitude, 9)));
        Assert.Equal("⬆", View(p, "location").Text);
    }

    [Fact]
    public void Navigation_TurnsTheArrowRelativeToTravelAndShowsTheDistance()
    {
        var p = new Phone();
        // From 55.75,37.60 the target lies about 645 m north and 1084 m east: 1.26 km at a bearing
        // of about 59°, and with heading 0 the arrow turns by that much.
        p.Do("type X42", "tap startAll", "gps 55.75 37.60 0 5");
        TextView arrow = View(p, "location");
        Assert.InRange(arrow.Rotation, 58.5f, 60f);
        Assert.Equal("Расстояние до цели: 1.26 км. \n Точность: 5.0", View(p, "status").Text);
        float ahead = arrow.Rotation;
        p.Do("gps 55.75 37.60 90 7");
        // The arrow angle is bearing minus heading, kept between 0 and 360: with heading 90 it is
        // about 59 − 90 + 360 ≈ 329, and with heading 30 it is about 29.
        Assert.Equal(ahead - 90 + 360, arrow.Rotation, 3);
        p.Do("gps 55.75 37.60 30 7");
        Assert.Equal(ahead - 30, arrow.Rotation, 3);
        Assert.Equal(ViewStates.Visible, arrow.Visibility);
    }

    [Fact]
    public void NoGps_HidesTheArrowAndShowsTheFatalBox()
    {
        var p = new Phone();
        // Turning GPS off and then pausing and resuming hides the arrow and leaves one fatal
        // dialog.
        p.Do("type X42", "tap startAll", "gps 55.75 37.60 0 5", "gps off", "pause", "resume");
        Assert.Equal(ViewStates.Invisible, View(p, "location").Visibility);
        Assert.Equal("Не удалось инициализировать GPS! Проверьте что он включен и перезапустите приложение!", Dialog.Showing.Single().Message);
        int kills = Phone.Kills;
        p.Do("ok");
        Assert.Equal(kills + 1, Phone.Kills);
        Assert.Empty(Dialog.Showing);
        // An app started with GPS off shows no GPS data in the diagnostics and opens the GPS
        // dialog at once.
        var q = new Phone(gps: false);
        Assert.Contains("Диагностика:  Нет данных от GPS!", View(q, "deviceInfo").Text);
        Assert.Contains("окно «Э»: Не удалось инициализировать GPS!", q.Do());
    }

    [Fact]
    public void NoServerOrNoHeartbeat_ShowsTheConnectionBoxUntilOk()
    {
        // A proxy on port 1 reaches no server, so the connection dialog and the error text appear.
        var p = new Phone(server: false);
        Assert.Contains("Проверьте соединение с интернетом и перезапустите приложение", Dialog.Showing.First().Message);
        Assert.Contains("Связь: Ошибка, проверьте соединение", View(p, "deviceInfo").Text);
        int kills = Phone.Kills;
        // A server that answers {} does not close the app by itself; only confirming the dialog
        // kills it.
        var q = new Phone(heartbeat: false);
        Assert.Equal(kills, Phone.Kills);
        Assert.Contains("Связь: Ошибка, проверьте соединение", View(q, "deviceInfo").Text);
        q.Do("ok");
        Assert.Equal(kills + 1, Phone.Kills);
    }

    [Fact]
    public void PauseAndResume_StopAndRestartGpsAndKeepTheScreenOnOnlyWhileVisible()
    {
        var p = new Phone();
        Window window = p.Device.Activity.Window;
        Assert.Equal(WindowManagerFlags.KeepScreenOn, window.Flags);
        p.Do("type X42", "tap startAll", "gps 55.75 37.60 0 5", "pause");
        Assert.Equal(WindowManagerFlags.None, window.Flags);
        // While paused, GPS updates are ignored: the status keeps 1.26 km despite the new fix, and
        // the screen may turn off.
        p.Do("gps 55.70 37.60 0 5");
        Assert.Contains("1.26 км", View(p, "status").Text);
        p.Do("resume", "gps 55.70 37.60 0 5");
        Assert.DoesNotContain("1.26 км", View(p, "status").Text);
        Assert.Equal(WindowManagerFlags.KeepScreenOn, window.Flags);
    }

    [Fact]
    public void Recreate_AfterTheSearchStartedGoesStraightToNavigation()
    {
        // Once a search has started, the recreated activity skips code entry, shows only the arrow
        // and the status, and restores the arrow from the static target.
        var p = new Phone();
        p.Do("type X42", "tap startAll", "gps 55.75 37.60 0 5");
        Activity first = p.Device.Activity;
        p.Do("recreate");
        Assert.NotSame(first, p.Device.Activity);
        Assert.Equal(new[] { "location", "status" }, p.Device.Activity.Views.Select(v => v.IdName));
        Assert.InRange(View(p, "location").Rotation, 58.5f, 60f);
        p.Do("gps 55.75 37.60 0 5");
        Assert.Equal("Расстояние до цели: 1.26 км. \n Точность: 5.0", View(p, "status").Text);
    }

    [Fact]
    public void Application_PointsCurrentActivityAtTheLastOneForward()
    {
        var p = new Phone();
        Assert.Same(p.Device.Activity, CrossCurrentActivity.Current.Activity);
        Activity first = p.Device.Activity;
        p.Do("pause");
        // Pausing keeps the current activity; recreating moves it to the new instance.
        Assert.Same(first, CrossCurrentActivity.Current.Activity);
        p.Do("recreate");
        Assert.Same(p.Device.Activity, CrossCurrentActivity.Current.Activity);
        Assert.NotSame(first, CrossCurrentActivity.Current.Activity);
    }
}
