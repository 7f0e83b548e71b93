namespace RalveRia.Shared;

/// <summary>
/// Release versions: two to four dot-separated non-negative whole numbers of ASCII digits.
/// </summary>
public static class ReleaseVersion
{
    public static Version Parse(string value)
    {
        return TryParse(value, out var version)
            ? version
            : throw new FormatException("Wersja wydania jest nieprawidłowa.");
    }

    public static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0);
        var parts = value?.Split('.');
        if (parts is null || parts.Length < 2 || parts.Length > 4)
        {
            return false;
        }

        var numbers = new int[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            // NumberStyles.None takes ASCII digits only, so an empty part, a sign, a space or any
            // other character is refused, as is a number too large for a version part.
            if (!int.TryParse(parts[index], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numbers[index]))
            {
                return false;
            }
        }

        version = numbers.Length switch
        {
            2 => new Version(numbers[0], numbers[1]),
            3 => new Version(numbers[0], numbers[1], numbers[2]),
            _ => new Version(numbers[0], numbers[1], numbers[2], numbers[3])
        };
        return true;
    }

    /// <summary>
    /// A missing part counts as 0, so 1.2, 1.2.0 and 1.2.0.0 are equal.
    /// </summary>
    public static int Compare(Version first, Version second)
    {
        return Normalize(first).CompareTo(Normalize(second));
    }

    private static Version Normalize(Version version)
    {
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }
}
