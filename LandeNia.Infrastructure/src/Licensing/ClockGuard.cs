using System.Globalization;

namespace LandeNia.Infrastructure.Licensing;

/// <summary>Defeats the one-click clock trick on grace periods (revalidation,
/// trial). DateTime.Now alone is defeated by setting the clock backwards;
/// this returns max(system now, highest ever seen) and persists the
/// watermark. Thin: watermark-only, no NTP (S2 'clock-tamper: thin'). The
/// watermark lives in a SecureStorage file the caller picks — deliberately
/// separate from license.dat, so removing the licence does not reset the
/// anchor a tampered clock would otherwise escape.</summary>
public sealed class ClockGuard
{
    private readonly string _path;
    private readonly Func<DateTimeOffset> _now;

    public ClockGuard(string path, Func<DateTimeOffset>? now = null)
    {
        _path = path;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The result never goes below the stored watermark: if the clock is at 10:00 and the watermark
    /// at 12:00, 12:00 is returned and the file is left unchanged.
    /// </summary>
    public DateTimeOffset EffectiveNow()
    {
        var current = _now();
        var watermark = Read();
        var effective = watermark.HasValue && watermark.Value > current ? watermark.Value : current;
        // It is written only when time moves forward or none was stored, so a rolled-back clock
        // never lowers it.
        if (watermark is null || effective > watermark.Value) Write(effective);
        return effective;
    }

    private DateTimeOffset? Read()
    {
        var raw = SecureStorage.Read(_path);
        // An unreadable or unparsable file counts as no watermark, and the current clock is
        // accepted as is.
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value : null;
    }

    private void Write(DateTimeOffset value)
    {
        // The round-trip "o" format in UTC is what Read parses back without loss.
        try { SecureStorage.Write(_path, value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)); }
        catch { /* best effort — monotonicity in-session still holds */ }
    }
}
