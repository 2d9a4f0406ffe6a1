/*
 * Holds a timer and an optional hidden chest, and converts them to and from lines of tab-separated
 * key and value. Serialize always writes next, writes last only when non-empty, and writes chest
 * fields only while Active. Parse reads lines in any order and skips unknown keys and malformed
 * lines. Only a valid chest line sets Active.
 */
using System.Globalization;
using System.Text;

namespace Treasure.Core;

public sealed class TreasureState
{
    public double NextAt;
    public bool   Active;

    public long ChestUser;
    public uint ChestId;
    public double X, Y, Z;
    public int Tier;
    public double HiddenAt, ExpiresAt;
    public string Riddle = "";
    public string Sig = "";
    public string Last = "";

    public string Serialize()
    {
        // The "R" format with invariant culture lets Parse read back the same double in any
        // locale.
        string D(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        // Tabs and newlines in a value become spaces, because tab splits key from value and
        // newline ends a record; a riddle "a\tb" is stored as "a b".
        void Line(string key, string value) => sb.Append(key).Append('\t').Append(value.Replace("\t", " ").Replace("\n", " ")).Append('\n');
        Line("next", D(NextAt));
        if (Last != "") Line("last", Last);
        if (Active)
        {
            Line("chest", ChestUser.ToString(CultureInfo.InvariantCulture) + ":" + ChestId.ToString(CultureInfo.InvariantCulture));
            Line("pos", D(X) + " " + D(Y) + " " + D(Z));
            Line("tier", Tier.ToString(CultureInfo.InvariantCulture));
            Line("hidden", D(HiddenAt));
            Line("expires", D(ExpiresAt));
            Line("riddle", Riddle);
            Line("sig", Sig);
        }
        return sb.ToString();
    }

    public static TreasureState Parse(string text)
    {
        var state = new TreasureState();
        foreach (string raw in (text ?? "").Split('\n'))
        {
            int sep = raw.IndexOf('\t');
            // A sep of 0 means an empty key, so it is skipped along with lines that have no tab.
            if (sep <= 0) continue;
            string key = raw.Substring(0, sep);
            // Trimming '\r' accepts CRLF line endings.
            string value = raw.Substring(sep + 1).TrimEnd('\r');
            switch (key)
            {
                case "next": state.NextAt = Num(value); break;
                case "last": state.Last = value; break;
                case "chest":
                    // For example, "12:7" gives user 12 and id 7.
                    string[] parts = value.Split(':');
                    if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                                          || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id)) continue;
                    state.ChestUser = user; state.ChestId = id; state.Active = true;
                    break;
                case "pos":
                    string[] xyz = value.Split(' ');
                    if (xyz.Length != 3) continue;
                    state.X = Num(xyz[0]); state.Y = Num(xyz[1]); state.Z = Num(xyz[2]);
                    break;
                // If parsing fails, TryParse sets Tier to 0.
                case "tier":   int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out state.Tier); break;
                case "hidden": state.HiddenAt = Num(value); break;
                case "expires":state.ExpiresAt = Num(value); break;
                case "riddle": state.Riddle = value; break;
                case "sig":    state.Sig = value; break;
            }
        }
        return state;
    }

    /// <summary>
    /// Unparsable text yields 0.0 rather than failing the whole parse.
    /// </summary>
    private static double Num(string text) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;
}
