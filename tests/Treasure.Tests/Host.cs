using System;
using System.IO;
using Treasure;
using Treasure.Core;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The server host with the plug-in in a new server folder; the output is captured.</summary>
sealed class Host : IDisposable
{
    private static float _time = 100;
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "treasure-test-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _was = Console.Out;
    public Server Server;

    /// <summary>cfg: lines of the config file written before the start.</summary>
    public Host(string cfg = null, string state = null)
    {
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config", "elralix.Treasure"));
        if (cfg != null) File.WriteAllText(Path.Combine(Dir, "BepInEx", "config", "elralix.Treasure.cfg"), cfg);
        if (state != null) File.WriteAllText(StatePath, state);
        Console.SetOut(_out);
        Start();
    }

    public string StatePath => Path.Combine(Dir, "BepInEx", "config", "elralix.Treasure", "W.treasure");
    public TreasureState State => TreasureState.Parse(File.ReadAllText(StatePath));
    public string Output => _out.ToString();

    /// <summary>A new start of the server in the same process, as when a host loads a world again.</summary>
    public void Start()
    {
        Server = new Server(Dir, "W", typeof(Plugin).Assembly.Location);
        Tick();
    }

    /// <summary>Frames a second and more apart, so the plug-in ticks on each.</summary>
    public void Tick(int frames = 1)
    {
        for (int i = 0; i < frames; i++) Server.Frame(_time += 1.1f);
    }

    /// <summary>Runs the lines, then one tick; returns what was printed meanwhile.</summary>
    public string Do(params string[] lines)
    {
        int from = _out.GetStringBuilder().Length;
        foreach (string line in lines) Server.Do(line);
        Tick();
        return _out.ToString().Substring(from);
    }

    /// <summary>Hides a treasure for admin Ann far from it, with Meadows and Black Forest open.</summary>
    public TreasureState Hide()
    {
        Do("location StartTemple 0 0", "location Crypt4 900 300", "key defeated_eikthyr", "join Ann 4000 4000 admin", "say Ann treasure hide");
        return State;
    }

    public void Dispose()
    {
        Console.SetOut(_was);
        Directory.Delete(Dir, true);
    }
}
