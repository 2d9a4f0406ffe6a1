using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Locations;
using Android.Widget;
using treasure;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The device host on a fresh start of the app's process, reaching the hunt server stand-in through
/// the proxy setting, as a user runs it.
/// </summary>
sealed class Phone
{
    private static readonly string Proxy = StartHuntServer();
    public static int Kills;
    public Device Device;

    public Phone(bool server = true, bool gps = true)
    {
        foreach (string name in new[] { "alreadyStarted", "_currentLocation", "_desiredLocation" })
            typeof(MainActivity).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Dialog.Showing.Clear();
        Toast.Shown.Clear();
        LocationManager.Device.GpsEnabled = gps;
        Android.OS.Process.Killed = pid => Kills++;
        WebRequest.DefaultWebProxy = new WebProxy(server ? Proxy : "http://127.0.0.1:1");
        Device = new Device();
    }

    public string Do(params string[] lines)
    {
        foreach (string line in lines) Device.Do(line);
        return Device.Screen();
    }

    /// <summary>The hunt server stand-in on a free port, with a codes file of one good and one broken line.</summary>
    private static string StartHuntServer()
    {
        string codes = Path.GetTempFileName();
        File.WriteAllText(codes, "X42 55.7558 37.6173\nBROKEN north east\n");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
        probe.Stop();
        MethodInfo main = Assembly.Load("HuntServer").EntryPoint;
        new Thread(() => main.Invoke(null, new object[] { new[] { codes, port } })) { IsBackground = true }.Start();
        for (int i = 0; i < 100; i++)
        {
            try { new TcpClient("127.0.0.1", int.Parse(port)).Dispose(); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        return "http://127.0.0.1:" + port;
    }
}
