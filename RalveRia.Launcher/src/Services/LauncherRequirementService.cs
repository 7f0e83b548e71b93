/*
 * Checks that the client's protected configuration file lets the client start only through a
 * matching launcher. It identifies the file layout by its exact length and decodes only the
 * header. Read returns the launcher type byte and fixed 32-byte ASCII name fields. Validate calls
 * Read on the client directory's file and throws unless those fields match the expected launcher.
 */
using System;
using System.IO;
using System.Text;

namespace RalveRia.Launcher.Services;

public sealed record LauncherRequirement(
    byte LauncherType,
    string LauncherName,
    string LauncherExecutableName,
    string Format);

public static class LauncherRequirementService
{
    private const int LegacyPremiumSize = 2775700;
    private const int CurrentPremiumSize = 3081160;
    private const int LauncherTypeOffset = 0;
    private const int LauncherNameSize = 32;
    private const byte RequiredLauncherType = 1;
    private const byte LegacyDecodeKey = 21;
    private const byte CurrentDecodeKey = 53;

    /// <summary>
    /// This accepts the same two lengths as the switch in Read, so both must change together when a
    /// layout is added.
    /// </summary>
    public static bool IsSupportedPremiumSize(long size) =>
        size == LegacyPremiumSize || size == CurrentPremiumSize;

    public static LauncherRequirement Read(string premiumPath)
    {
        var file = new FileInfo(premiumPath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The protected client configuration was not found.", premiumPath);
        }

        // The file length alone selects the layout. Legacy keeps the name at bytes 1–32 in a
        // 33-byte header and has no executable field. Current keeps the executable at 1–32 and the
        // name at 33–64 in a 65-byte header.
        var format = file.Length switch
        {
            LegacyPremiumSize => new PremiumFormat("Legacy", LegacyDecodeKey, 1, null, HeaderSize: 33),
            CurrentPremiumSize => new PremiumFormat("Current", CurrentDecodeKey, 33, 1, HeaderSize: 65),
            _ => throw new InvalidDataException("The protected client configuration has an unexpected size.")
        };

        // The buffer covers exactly the header, and every name slot ends at or before its last
        // byte.
        var encrypted = new byte[format.HeaderSize];
        using (var stream = new FileStream(premiumPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                   encrypted.Length, FileOptions.SequentialScan))
        {
            stream.ReadExactly(encrypted);
        }

        var decoded = Decode(encrypted, format.DecodeKey);
        var name = ReadAscii(decoded, format.LauncherNameOffset, LauncherNameSize);
        // Legacy has no executable offset, so the executable comes back as an empty string.
        var executable = format.LauncherExecutableOffset is { } offset
            ? ReadAscii(decoded, offset, LauncherNameSize)
            : string.Empty;
        return new LauncherRequirement(decoded[LauncherTypeOffset], name, executable, format.Name);
    }

    public static void Validate(string clientDirectory, string expectedLauncherName)
    {
        if (string.IsNullOrWhiteSpace(expectedLauncherName))
        {
            throw new InvalidDataException("The launcher compatibility name is not configured.");
        }

        var requirement = Read(Path.Combine(clientDirectory, "main.premium"));
        if (requirement.LauncherType != RequiredLauncherType ||
            !string.Equals(requirement.LauncherName, expectedLauncherName, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The client is not configured for launcher-only startup. Reinstall the official RalveRia client.");
        }

        // Only the Current layout stores an executable name, so Legacy files pass on the type and
        // name checks alone.
        if (string.Equals(requirement.Format, "Current", StringComparison.Ordinal) &&
            !string.Equals(requirement.LauncherExecutableName, expectedLauncherName + ".exe", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The client launcher executable name does not match the protected configuration.");
        }
    }

    private static string ReadAscii(byte[] data, int offset, int size)
    {
        // A name stops at the first zero byte within its 32-byte slot. If a slot holds "Abc"
        // followed by zeros, count is 3. If the slot has no zero byte, all 32 bytes are used.
        var terminator = Array.IndexOf(data, (byte)0, offset, size);
        var count = terminator >= 0 ? terminator - offset : size;
        return Encoding.ASCII.GetString(data, offset, count);
    }

    private static byte[] Decode(byte[] encrypted, byte decodeKey)
    {
        var decoded = new byte[encrypted.Length];
        for (var index = 0; index < encrypted.Length; index++)
        {
            // Headers are at most 65 bytes, so index >> 8 is always 0 and the mask equals the key.
            // For example, with key 53, the encrypted byte 250 at index 2 gives (53+250)&0xFF =
            // 47, then 47^2 = 45, and 45^0xDA = 247.
            var mask = ((index >> 8) & 0xFF) ^ decodeKey;
            decoded[index] = (byte)((mask + encrypted[index] & 0xFF) ^ (index & 0xFF) ^ 0xDA);
        }

        return decoded;
    }

    private sealed record PremiumFormat(
        string Name,
        byte DecodeKey,
        int LauncherNameOffset,
        int? LauncherExecutableOffset,
        int HeaderSize);
}
