using System.Globalization;

namespace IxleVel.LocalStore;

/// <summary>
/// Helpers for the locked on-disk encoding of every timestamp this schema
/// stores: ISO-8601 / RFC-3339, UTC, millisecond precision, round-trips back
/// to the same <see cref="DateTimeOffset"/>.
/// </summary>
internal static class Iso8601
{
    /// <summary>
    /// The literal Z is only correct because ToText converts to UTC first. Sub-millisecond ticks
    /// are dropped, so round-trips are exact only to the millisecond.
    /// </summary>
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    public static string ToText(DateTimeOffset value) =>
        value.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture);

    public static string UtcNow() => ToText(DateTimeOffset.UtcNow);

    public static string? ToTextOrNull(DateTimeOffset? value) =>
        value is { } present ? ToText(present) : null;

    public static DateTimeOffset FromText(string text) =>
        DateTimeOffset.ParseExact(text, Format, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
