using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Privalix.Core.Data;

/// <summary>
/// Mikro-ORM: parametreli komut kurma + satırdan nesneye okuma kısayolları.
/// Tüm sorgular parametreli; cümleyle (interpolasyonla) SQL YAZILMAZ.
/// </summary>
internal static class SqliteHelpers
{
    public static SqliteCommand Cmd(this SqliteConnection connection, string sql)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        return command;
    }

    public static SqliteCommand With(this SqliteCommand command, string name, object? value)
    {
        // A null value is sent as DBNull because the provider rejects a plain null parameter, so a
        // null argument is stored as SQL NULL.
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Stored as UTC round-trip text, so values sort and compare as strings in the same order as
    /// the instants they hold.
    /// </summary>
    public static string Iso(this DateTimeOffset value) => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal only matters for text with no offset; Iso always writes one.
    /// </summary>
    public static DateTimeOffset GetDate(this IDataRecord record, int index) =>
        DateTimeOffset.Parse(record.GetString(index), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind | DateTimeStyles.AssumeUniversal);

    public static DateTimeOffset? GetDateOrNull(this IDataRecord record, int index) =>
        record.IsDBNull(index) ? null : record.GetDate(index);

    public static string? GetStringOrNull(this IDataRecord record, int index) =>
        record.IsDBNull(index) ? null : record.GetString(index);

    public static long ExecuteCount(this SqliteConnection connection, string sql)
    {
        using var command = connection.Cmd(sql);
        // No row (null) and SQL NULL (DBNull) both count as zero; SQLite integers come back as long,
        // so the conversion does not lose range.
        return command.ExecuteScalar() is { } value and not DBNull ? Convert.ToInt64(value) : 0L;
    }
}
