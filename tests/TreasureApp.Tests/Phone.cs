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
    private static readonly string NoHeartbeat = StartEmptyServer();
    public static int Kills;
    public Device Device;

    /// <summary>heartbeat: false puts a server that answers every request with {} in the hunt server's place.</summary>
    public Phone(bool server = true, bool gps = true, bool heartbeat = true)
    {
        foreach (string name in new[] { "alreadyStarted", "_currentLocation", "_desiredLocation" })
            typeof(MainActivity).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Dialog.Showing.Clear();
        Toast.Shown.Clear();
        LocationManager.Device.GpsEnabled = gps;
        Android.OS.Process.Killed = pid => Kills++;
        WebRequest.DefaultWebProxy = new WebProxy(!server ? "http://127.0.0.1:1" : heartbeat ? Proxy : NoHeartbeat);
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

    private static string StartEmptyServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\n{}");
        new Thread(() =>
        {
            while (true)
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.GetStream().Read(new byte[4096], 0, 4096);
                    client.GetStream().Write(answer, 0, answer.Length);
                }
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
