// Stand-in of the treasure-hunt server: huntserver CODES_FILE [PORT], on 127.0.0.1 (8080 by default).
// GET /treasure/test answers a heartbeat; GET /treasure/get?key=CODE looks the code up in the codes
// file (a line each: CODE LATITUDE LONGITUDE) and answers the target offset as the app expects it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

// The app takes this amount, a float, off both coordinates.
const double Offset = 0.1513f;
var app = WebApplication.Create();
app.MapGet("/treasure/test", () => Results.Json(new { heartbeat = "OK " + DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) }));
app.MapGet("/treasure/get", (string key) =>
{
    string[] line = File.ReadAllLines(args[0])
        .Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        .FirstOrDefault(w => w.Length == 3 && w[0] == key);
    return line == null
        ? Results.Json(new { result = "WRONG" })
        : Results.Json(new
        {
            result = "OK",
            adec = double.Parse(line[1], CultureInfo.InvariantCulture) + Offset,
            gdec = double.Parse(line[2], CultureInfo.InvariantCulture) + Offset,
        });
});
app.Run("http://127.0.0.1:" + (args.Length > 1 ? args[1] : "8080"));
