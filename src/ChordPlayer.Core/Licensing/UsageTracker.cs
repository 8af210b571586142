using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ChordPlayer.Licensing;

/// <summary>
/// A record of when this installation has been run: the first and last day on record, and
/// the installation's own fingerprint. It is stored sealed with the current user's data
/// protection so it cannot be edited in place.
/// </summary>
public sealed record UsageData(string FirstDay, string LastDay, string M1);

/// <summary>
/// Seals, opens, and advances the usage record.
/// </summary>
public static class UsageTracker
{
    /// <summary>
    /// <c>Entropy</c> — 32 bytes, the SHA-256 of an identifier written out: fixed, so the same user
    /// on the same machine can open what that machine wrote.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(
        Encoding.UTF8.GetBytes("ChordPlayer usage record v2 · 5c0e93fa-27b1"));

    /// <summary>
    /// The trial day count reported for a record whose days cannot be read.
    /// </summary>
    public const int Over = int.MaxValue;

    /// <summary>
    /// A fixed-width, zero-padded, invariant-culture form makes ordinal string comparison agree
    /// with calendar order, which Touch relies on.
    /// </summary>
    private static string Day(DateTime localNow) => localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// ParseExact throws FormatException for anything not in exactly this form; TrialDay turns that
    /// into Over.
    /// </summary>
    private static DateTime Parse(string day) => DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A fresh record for build <paramref name="m1"/>: the first and last day on record, both
    /// today.
    /// </summary>
    public static string NewRecord(string m1, DateTime localNow) =>
        Seal(new UsageData(Day(localNow), Day(localNow), m1));

    /// <summary>
    /// Seals a record word for word, with no date arithmetic of its own.
    /// </summary>
    public static string Seal(UsageData data) => Convert.ToBase64String(
        ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(data),
            Entropy,
            DataProtectionScope.CurrentUser));

    /// <summary>
    /// The record a sealed string holds for build <paramref name="m1"/>, or null when there is none
    /// — absent, empty, unreadable, or holding a different build's record.
    /// </summary>
    public static UsageData? Open(string? sealedText, string m1)
    {
        // Whitespace is treated like absence, so no Base64 decode is attempted on it.
        if (string.IsNullOrWhiteSpace(sealedText))
        {
            return null;
        }
        try
        {
            UsageData record = JsonSerializer.Deserialize<UsageData>(
                ProtectedData.Unprotect(
                    Convert.FromBase64String(sealedText),
                    Entropy,
                    DataProtectionScope.CurrentUser))!;
            // Deserialize yields null for JSON "null". A record whose M1 differs from the caller's
            // build is treated as no record at all.
            return record is not null && record.M1 == m1 ? record : null;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
        {
            // A different user, altered bytes, bad Base64 or bad JSON all end up here; any other
            // exception type propagates.
            return null;
        }
    }

    /// <summary>
    /// The record that includes <paramref name="localNow"/>: advanced when today is later, and the
    /// first day filled in when the record has none. Unchanged values return the same instance,
    /// so callers can tell from reference identity whether there is anything to write.
    /// </summary>
    /// <remarks>
    /// Backward jumps do not move the recorded extent.
    /// </remarks>
    public static UsageData Touch(UsageData data, DateTime localNow)
    {
        string today = Day(localNow);
        // A missing first day falls back to the last day on record, and only then to today.
        string firstDay = string.IsNullOrEmpty(data.FirstDay)
            ? (string.IsNullOrEmpty(data.LastDay) ? today : data.LastDay)
            : data.FirstDay;
        // A null last day compares as "", so any today is later. A clock set backwards leaves
        // LastDay where it was.
        string lastDay = string.CompareOrdinal(today, data.LastDay ?? "") > 0 ? today : data.LastDay;
        if (string.IsNullOrEmpty(lastDay)) lastDay = today;

        // Returns the same instance when nothing changed; callers compare references to decide
        // whether to write.
        return firstDay == data.FirstDay && lastDay == data.LastDay
            ? data
            : data with { FirstDay = firstDay, LastDay = lastDay };
    }

    /// <summary>
    /// The trial day count a record implies: the inclusive day span, never below 1.
    /// A record missing either day answers 1; a day that is not a day at all, a hand-edited
    /// file, say – answers <see cref="Over"/> rather than throwing.
    /// </summary>
    public static int TrialDay(UsageData data)
    {
        // A record that has not been touched yet counts as day 1.
        if (string.IsNullOrEmpty(data.FirstDay) || string.IsNullOrEmpty(data.LastDay))
        {
            return 1;
        }
        try
        {
            TimeSpan span = Parse(data.LastDay) - Parse(data.FirstDay);
            // The count is inclusive: the same day gives 1, and adjacent days give 2. A last day
            // before the first day would be negative, so it is clamped to 1.
            return Math.Max(1, span.Days + 1);
        }
        catch (FormatException)
        {
            return Over;
        }
    }
}
