// The server host's start: serverhost FOLDER WORLD [PLUGIN.dll]. Frames run about ten a second with
// real time; each line on standard input is one action of the game (see Server.Do), `wait SECONDS`
// lets the server run on, and `quit` or the end of input saves the world and exits.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

if (args.Length < 2)
{
    Console.WriteLine("serverhost FOLDER WORLD [PLUGIN.dll]");
    return 2;
}
var server = new Server(args[0], args[1], args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "Treasure.dll"));
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string l; (l = Console.ReadLine()) != null;) lines.Add(l);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
double busyUntil = 0;
while (true)
{
    server.Frame((float)clock.Elapsed.TotalSeconds);
    if (clock.Elapsed.TotalSeconds < busyUntil) { Thread.Sleep(100); continue; }
    if (!lines.TryTake(out string line, 100))
    {
        if (lines.IsCompleted) line = "quit";
        else continue;
    }
    Console.WriteLine("> " + line);
    if (line.StartsWith("wait ")) busyUntil = clock.Elapsed.TotalSeconds + double.Parse(line.Substring(5), CultureInfo.InvariantCulture);
    else
    {
        try { if (!server.Do(line)) return 0; }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("ошибка: " + e.Message); }
    }
}
