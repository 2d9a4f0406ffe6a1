namespace Treasure.Core;

// ─────────────────────────── «горячо — тепло» (чистая логика, без игры)
public static class Heat
{
    // Подсказки по уровню близости: 0 — молчать.
    public static readonly string[] Texts =
    {
        "", "Клад: тепло…", "Клад: горячо!", "Клад: совсем рядом!",
    };

    /// <summary>Уровень близости: 3 — не дальше close, 2 — не дальше hot,
    /// 1 — не дальше warm, иначе 0.</summary>
    public static int Level(double distance, double warm, double hot, double close)
    {
        // Close is checked first, so thresholds are expected to satisfy close ≤ hot ≤ warm.
        if (distance <= close) return 3;
        if (distance <= hot) return 2;
        return distance <= warm ? 1 : 0;
    }

    /// <summary>Сказать ли: ближе прежнего — сразу; тот же или ниже уровень —
    /// лишь по истечении cooldown.</summary>
    public static bool ShouldTell(int level, int lastLevel, double now, double lastAt, double cooldown) =>
        level > 0 && (level > lastLevel || now - lastAt >= cooldown);
}
