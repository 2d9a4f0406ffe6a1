// The device host's start: devicehost. Each line on standard input is one action (see Device.Do):
// type TEXT, tap ID, ok, gps LAT LON [BEARING] [ACCURACY], gps off, gps on, pause, resume, recreate.
// After each the screen is printed.
using System;

Android.OS.Process.Killed = pid =>
{
    Console.WriteLine("процесс приложения завершён (KillProcess)");
    Environment.Exit(0);
};
var device = new Device();
Console.Write(device.Screen());
for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine("> " + line);
    try { device.Do(line); }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException) { Console.WriteLine("ошибка: " + e.Message); }
    Console.Write(device.Screen());
}
