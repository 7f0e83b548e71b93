/*
 * Tests the launcher's startup helpers: a named lease held by one owner at a time, the hand-off to
 * the bootstrapper executable, writing the health proof, main.premium checks and text lookup. The
 * startup tests join the Environment collection because they set process-wide variables, and each
 * variable set is cleared in a finally block. TryHandOff takes a start delegate, so the test
 * records the ProcessStartInfo instead of starting a process.
 */
extern alias launcher;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using launcher::RalveRia.Launcher.Services;

namespace RalveRia.Tests;

[Collection("Environment")]
public sealed class LauncherStartupServicesTests
{
    private const string Bootstrapper = "LauncherCore/Contoso Updater.exe";

    [Fact]
    public void CompatibilityLease_HoldsTheNameUntilDisposed()
    {
        // A random name keeps other runs from holding the same lease.
        var name = "RalveRia.Tests." + Guid.NewGuid().ToString("N");

        var lease = LauncherCompatibilityLease.Acquire(name);
        Assert.Throws<LauncherAlreadyRunningException>(() => LauncherCompatibilityLease.Acquire(name));
        lease.Dispose();
        LauncherCompatibilityLease.Acquire(name).Dispose();
        // A blank name is refused rather than used as a lease.
        Assert.Throws<InvalidDataException>(() => LauncherCompatibilityLease.Acquire(" "));
    }

    [Fact]
    public void TryHandOff_StartsOnlyTheTrustedBootstrapper()
    {
        using var temp = new TempFolder();
        var path = temp.Combine("LauncherCore", "Contoso Updater.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "bootstrapper");
        // Uppercase hex hash of the file exactly as written.
        var trusted = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
        ProcessStartInfo? started = null;
        bool Start(ProcessStartInfo info)
        {
            started = info;
            return true;
        }

        Assert.True(LauncherBootstrapService.TryHandOff(temp.Path, Bootstrapper, trusted, Start));
        Assert.Equal(path, started!.FileName);
        Assert.Equal(temp.Path, started.WorkingDirectory);
        // The bootstrapper gets the launcher's own process id after --parent-pid.
        Assert.Equal(["--parent-pid", Environment.ProcessId.ToString()], started.ArgumentList);

        // Each call from here must refuse without calling Start, which the null check below
        // proves: wrong hash, another path, or MU_SUPREME_BOOTSTRAPPED already set.
        started = null;
        Assert.False(LauncherBootstrapService.TryHandOff(temp.Path, Bootstrapper, new string('0', 64), Start));
        Assert.False(LauncherBootstrapService.TryHandOff(temp.Path, "LauncherCore/Other.exe", trusted, Start));
        Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPED", "1");
        try
        {
            Assert.False(LauncherBootstrapService.TryHandOff(temp.Path, Bootstrapper, trusted, Start));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPED", null);
        }

        Assert.Null(started);
        // A path escaping the client folder throws instead of returning false.
        Assert.Throws<InvalidDataException>(() => LauncherBootstrapService.TryHandOff(temp.Path, "../Contoso Updater.exe", trusted, Start));
    }

    [Theory]
    [InlineData("valid")]
    [InlineData("not-a-token")]
    public void MarkHealthyIfRequested_WritesTheProofForAValidTokenUnderTheTestRoot(string? token)
    {
        using var temp = new TempFolder();
        var guid = Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_MODE", "1");
        Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT", temp.Path);
        // The valid row passes a fresh GUID in "N" format; the other row passes text that is not
        // one.
        Environment.SetEnvironmentVariable("MU_SUPREME_LAUNCHER_HEALTH_TOKEN", token == "valid" ? guid : token);
        try
        {
            LauncherBootstrapService.MarkHealthyIfRequested();

            Assert.Equal(token == "valid", File.Exists(temp.Combine("health", guid + ".ok")));
            // Exactly one proof file for a valid token, and no files otherwise.
            Assert.Equal(token == "valid" ? 1 : 0, Directory.Exists(temp.Combine("health")) ? Directory.GetFiles(temp.Combine("health")).Length : 0);
            Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT", "/var/ralveria-state");
            // GetHealthRoot is expected to refuse this state root under /var even in test mode.
            Assert.Throws<InvalidDataException>(LauncherBootstrapService.GetHealthRoot);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_MODE", null);
            Environment.SetEnvironmentVariable("MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT", null);
            Environment.SetEnvironmentVariable("MU_SUPREME_LAUNCHER_HEALTH_TOKEN", null);
        }
    }
}

public sealed class LauncherRequirementServiceTests
{
    /// <summary>Writes main.premium in the Current layout, its header encoded the way Read decodes it.</summary>
    internal static void WritePremium(string clientDirectory, string launcherName, string? executableName = null, int size = 3081160)
    {
        // Byte 0 holds 1, the executable name starts at offset 1 and the launcher name at offset
        // 33. A longer executable name is overwritten by the launcher name copied after it. A
        // launcher name past offset 64 makes CopyTo throw.
        var header = new byte[65];
        header[0] = 1;
        Encoding.ASCII.GetBytes(executableName ?? launcherName + ".exe").CopyTo(header, 1);
        Encoding.ASCII.GetBytes(launcherName).CopyTo(header, 33);
        var file = new byte[size];
        for (var index = 0; index < header.Length; index++)
        {
            // Each header byte is XORed with its index and 0xDA, then 53 is subtracted; the byte
            // cast wraps any negative result. For index 0 holding 1: 1 ^ 0 ^ 0xDA = 219, minus 53
            // gives 166. Bytes past the header stay zero.
            file[index] = (byte)((header[index] ^ index ^ 0xDA) - 53);
        }

        File.WriteAllBytes(Path.Combine(clientDirectory, "main.premium"), file);
    }

    [Fact]
    public void Validate_AcceptsAClientMadeForThisLauncher()
    {
        using var temp = new TempFolder();
        WritePremium(temp.Path, "RalveRia Launcher");

        LauncherRequirementService.Validate(temp.Path, "RalveRia Launcher");

        // Read is expected to give back the leading 1, both names and the layout name Current.
        Assert.Equal(new LauncherRequirement(1, "RalveRia Launcher", "RalveRia Launcher.exe", "Current"),
            LauncherRequirementService.Read(temp.Combine("main.premium")));
    }

    /// <summary>
    /// Rows change one thing each: the launcher name, the executable name, or a size one byte over
    /// the default.
    /// </summary>
    [Theory]
    [InlineData("Other Launcher", null, 3081160)]
    [InlineData("RalveRia Launcher", "Other.exe", 3081160)]
    [InlineData("RalveRia Launcher", null, 3081161)]
    public void Validate_RefusesAClientMadeForAnotherLauncher(string launcherName, string? executableName, int size)
    {
        using var temp = new TempFolder();
        WritePremium(temp.Path, launcherName, executableName, size);

        Assert.Throws<InvalidDataException>(() => LauncherRequirementService.Validate(temp.Path, "RalveRia Launcher"));
    }
}

public sealed class LauncherLocalizationTests
{
    [Fact]
    public void Get_UsesPolishThenEnglishThenTheKey()
    {
        // A language without its own text, German here, falls back to English; an unknown key
        // comes back as itself.
        Assert.Equal("GRAJ", LauncherLocalization.Get("pl", "Play"));
        Assert.Equal("PLAY", LauncherLocalization.Get("de", "Play"));
        Assert.Equal("NoSuchKey", LauncherLocalization.Get("pl", "NoSuchKey"));
    }

    /// <summary>
    /// Matching is expected to ignore surrounding spaces and Polish diacritics; text with no
    /// mapping comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("Sprawdzanie plików gry")]
    [InlineData(" Sprawdzanie plikow gry ")]
    public void LocalizeProgressMessage_MapsPolishProgressTexts(string message)
    {
        Assert.Equal("Checking game files", LauncherLocalization.LocalizeProgressMessage("en", message));
        Assert.Equal("Other text", LauncherLocalization.LocalizeProgressMessage("en", "Other text"));
    }
}
