/*
 * Converts between .NET values and SQLite column values so every repository stores timestamps,
 * optional values and flags the same way.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace LandeNia.Infrastructure.Database;

/// <summary>Binding and reading helpers shared by the repositories: timestamps are stored as invariant ISO-8601 text, nulls as DBNull, and enums are read from their names.</summary>
internal static class DbValue
{
    /// <summary>
    /// The "O" format keeps the offset and full precision, so ReadDto parses the text back to the
    /// same instant and offset.
    /// </summary>
    public static string? Text(DateTimeOffset? value) => value?.ToString("O", CultureInfo.InvariantCulture);

    public static object TextOrNull(DateTimeOffset? value) => Text(value) ?? (object)DBNull.Value;

    /// <summary>
    /// A parameter given a plain null needs DBNull so that it binds as SQL NULL.
    /// </summary>
    public static object OrNull(object? value) => value ?? DBNull.Value;

    public static DateTimeOffset? ReadDto(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : DateTimeOffset.Parse(r.GetString(i), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    public static string? ReadStr(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    public static long ReadLong(SqliteDataReader r, int i) => r.GetInt64(i);

    public static long? ReadLongN(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt64(i);

    public static int? ReadIntN(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetInt32(i);

    public static double? ReadDblN(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);

    /// <summary>
    /// NULL reads as false, and any nonzero integer reads as true.
    /// </summary>
    public static bool ReadBool(SqliteDataReader r, int i) => !r.IsDBNull(i) && r.GetInt64(i) != 0;

    /// <summary>
    /// A NULL column, or text that parses as neither a member name nor a number, gives the supplied
    /// fallback.
    /// </summary>
    public static TEnum ReadEnum<TEnum>(SqliteDataReader r, int i, TEnum fallback) where TEnum : struct =>
        !r.IsDBNull(i) && Enum.TryParse(r.GetString(i), out TEnum value) ? value : fallback;
}
