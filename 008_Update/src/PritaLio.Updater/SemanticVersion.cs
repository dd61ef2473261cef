/*
 * Parses and orders versions in strict MAJOR.MINOR.PATCH form with an optional dot-separated
 * prerelease, following SemVer 2.0 precedence so a release ranks above its prereleases. TryParse
 * rejects leading zeros, signs, whitespace, build metadata and any text over 64 characters, and
 * ToString writes back the same canonical form.
 */
using System.Globalization;

namespace PritaLio.Updater;

/// <summary>A SemVer 2.0 version (MAJOR.MINOR.PATCH[-prerelease]); build metadata is not accepted.</summary>
public readonly record struct SemanticVersion(int Major, int Minor, int Patch, string Prerelease = "")
    : IComparable<SemanticVersion>
{
    public static SemanticVersion Parse(string value) =>
        TryParse(value, out var version)
            ? version
            : throw new UpdateValidationException("The version is not a canonical semantic version.");

    public static bool TryParse(string? value, out SemanticVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(value) || value!.Length > 64) return false;
        // Splitting at the first dash leaves later dashes inside the prerelease, where '-' is a
        // legal character; "1.2.3-rc-1.4" gives core 1.2.3 and prerelease "rc-1.4".
        var dash = value.IndexOf('-');
        var core = (dash < 0 ? value : value.Substring(0, dash)).Split('.');
        var prerelease = dash < 0 ? string.Empty : value.Substring(dash + 1);
        // "1.2.3-" fails because its empty prerelease splits into one empty identifier, and
        // "1.2.3+b" fails because "3+b" is not a number.
        if (core.Length != 3 ||
            !TryParseNumber(core[0], out var major) ||
            !TryParseNumber(core[1], out var minor) ||
            !TryParseNumber(core[2], out var patch) ||
            (dash >= 0 && !prerelease.Split('.').All(IsPrereleaseIdentifier)))
            return false;
        version = new SemanticVersion(major, minor, patch, prerelease);
        return true;
    }

    public int CompareTo(SemanticVersion other)
    {
        var result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        // Equal cores with equal prerelease strings return 0 here.
        if (result != 0 || Prerelease == other.Prerelease) return result;
        // A release outranks any prerelease of the same core, so 1.0.0 > 1.0.0-rc.1.
        if (Prerelease.Length == 0) return 1;
        if (other.Prerelease.Length == 0) return -1;
        var left = Prerelease.Split('.');
        var right = other.Prerelease.Split('.');
        for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
        {
            var leftNumeric = int.TryParse(left[index], NumberStyles.None, CultureInfo.InvariantCulture, out var leftNumber);
            var rightNumeric = int.TryParse(right[index], NumberStyles.None, CultureInfo.InvariantCulture, out var rightNumber);
            // Numeric identifiers compare by value and rank below alphanumeric ones, and the rest
            // compare ordinally: alpha < alpha.1 < beta < beta.2 < beta.11 < rc.1.
            result = leftNumeric && rightNumeric ? leftNumber.CompareTo(rightNumber)
                : leftNumeric ? -1
                : rightNumeric ? 1
                : string.CompareOrdinal(left[index], right[index]);
            if (result != 0) return Math.Sign(result);
        }
        // When one identifier list is a prefix of the other, the longer list ranks higher, so
        // alpha < alpha.1.
        return left.Length.CompareTo(right.Length);
    }

    public static bool operator <(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SemanticVersion left, SemanticVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", Major, Minor, Patch) +
        (Prerelease.Length == 0 ? string.Empty : "-" + Prerelease);

    /// <summary>
    /// Accepts digits only, within int range, with no leading zero except for "0" itself: "07" and
    /// "00" fail.
    /// </summary>
    private static bool TryParseNumber(string value, out int number) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
        (value.Length == 1 || value[0] != '0');

    /// <summary>
    /// An all-digit identifier must also pass the numeric rule, so "007" fails while "0a7" passes.
    /// </summary>
    private static bool IsPrereleaseIdentifier(string value) =>
        value.Length > 0 &&
        value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '-') &&
        (!value.All(char.IsDigit) || TryParseNumber(value, out _));
}
