using System;
using System.Globalization;

namespace Treasure.Core;

// ─────────────────────────────── загадка клада (чистая логика, без игры)
public static class Riddle
{
    // Граница частей загадки: на доске — перевод строки, в чате — «; ».
    public const string Separator = " | ";

    static readonly string[] Directions =
    {
        "к востоку", "к северо-востоку", "к северу", "к северо-западу",
        "к западу", "к юго-западу", "к югу", "к юго-востоку",
    };

    /// <summary>Расстояние для загадки: до 100 м — с шагом 10 м (не меньше 10),
    /// дальше — с шагом 50 м.</summary>
    public static int RoundDistance(double meters)
    {
        // Below 100 m, results round to tens with a floor of 10: 4 m gives 10, 64 m gives 60. From
        // 100 m up they round to fifties: 174 m gives 150, 175 m gives 200.
        if (meters < 100.0)
            return (int)Math.Max(10.0, Math.Round(meters / 10.0) * 10.0);
        return (int)(Math.Round(meters / 50.0) * 50.0);
    }

    /// <summary>Загадка: биом, расстояние и сторона от центра мира, а если есть
    /// поименованная локация — расстояние и сторона от неё.</summary>
    public static string Text(int tier, string landmark, double markX, double markZ, double toX, double toZ)
    {
        // Coordinates are measured from the world centre at (0,0). The distance is shown in km
        // with one decimal and a comma, e.g. 3162 m gives "3,2".
        double toKm = Math.Sqrt(toX * toX + toZ * toZ) / 1000.0;
        string text = Biomes.Russian[tier] + ": "
            + toKm.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',')
            + " км " + Direction(0, 0, toX, toZ) + " от центра";
        if (landmark != null)
        {
            // The distance from the landmark is in metres, rounded by RoundDistance.
            double legMeters = Math.Sqrt((toX - markX) * (toX - markX) + (toZ - markZ) * (toZ - markZ));
            text += $"{Separator}{RoundDistance(legMeters)} м {Direction(markX, markZ, toX, toZ)} от {landmark}";
        }
        return text;
    }

    /// <summary>Сторона света из восьми, по ближайшим 45°.</summary>
    public static string Direction(double fromX, double fromZ, double toX, double toZ)
    {
        const double Step = 45.0;
        // Angle 0 points to +X (east) and 90 to +Z (north), which matches the order of Directions.
        double angle = Math.Atan2(toZ - fromZ, toX - fromX) * 180.0 / Math.PI;
        // The angle is normalised to 0..360 so that a negative atan2 result maps to a valid index.
        angle = ((angle % 360.0) + 360.0) % 360.0;
        // The % 8 wraps angles near 360° back to east. For example, 350° rounds to 8, which
        // becomes 0.
        int octant = (int)Math.Round(angle / Step) % 8;
        return Directions[octant];
    }

    // Для доски — по строкам, для чата — в одну строку.
    public static string ForSign(string riddle) => riddle.Replace(Separator, "\n");
    public static string ForChat(string riddle) => riddle.Replace(Separator, "; ");

    /// <summary>Загадка старого вида — без расстояния от центра.</summary>
    public static bool IsOld(string riddle) => !riddle.Contains(" от центра");
}
