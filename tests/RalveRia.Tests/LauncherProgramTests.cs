/*
 * Runs the built launcher as a child process in a fresh client folder and checks its exit code and
 * output. Each row changes one input: the launcher name in main.premium, the guard scan interval,
 * or whether launcher.json exists. Only the unchanged setup is expected to start the game, log a
 * guarded session and exit 0. Every other row must fail before Main.exe is mentioned.
 */
using System.Diagnostics;

namespace RalveRia.Tests;

public sealed class LauncherProgramTests
{
    [Theory]
    [InlineData("RalveRia Launcher", "00:00:05", 0)]
    [InlineData("Other Launcher", "00:00:05", 1)]
    [InlineData("RalveRia Launcher", "00:00:01", 1)]
    [InlineData("RalveRia Launcher", "00:00:05", 1, false)]
    public async Task Launcher_StartsAndGuardsTheGameOfItsOwnClient(string premiumLauncherName, string scanInterval, int expectedExitCode,
        bool withLauncherSettings = true)
    {
        using var temp = new TempFolder();
        var client = Directory.CreateDirectory(temp.Combine("client")).FullName;
        foreach (var file in new[] { "RalveRia Launcher.dll", "RalveRia Launcher.runtimeconfig.json", "RalveRia Launcher.deps.json",
                     "launcher.json", "guard-policy.json", "game/Main.exe" })
        {
            // game/Main.exe lands flat in the client folder, next to the launcher files.
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(client, Path.GetFileName(file)));
        }

        // The extensionless launcher executable from the build output is copied under the .exe
        // name the client uses.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "RalveRia Launcher"), Path.Combine(client, "RalveRia Launcher.exe"));
        var policyPath = Path.Combine(client, "guard-policy.json");
        // Rewrites the policy's "00:00:05" value; rows passing 00:00:05 leave it unchanged, and
        // 00:00:01 is expected to be refused.
        File.WriteAllText(policyPath, File.ReadAllText(policyPath).Replace("\"00:00:05\"", $"\"{scanInterval}\""));
        if (!withLauncherSettings)
        {
            // Without launcher.json the lease has no name, which a start outside test mode refuses.
            File.Delete(Path.Combine(client, "launcher.json"));
        }

        LauncherRequirementServiceTests.WritePremium(client, premiumLauncherName);
        var start = new ProcessStartInfo(Path.Combine(client, "RalveRia Launcher.exe"))
        {
            WorkingDirectory = client,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // Test mode is on for every row but the one without launcher.json. The state root moves
        // bootstrapper state, including the guard.log read below, into the temp folder.
        start.Environment["MU_SUPREME_BOOTSTRAPPER_TEST_MODE"] = withLauncherSettings ? "1" : "0";
        start.Environment["MU_SUPREME_BOOTSTRAPPER_TEST_STATE_ROOT"] = temp.Combine("state");
        start.Environment["RALVERIA_GAME_SECONDS"] = "1";
        // Pins the locale; the output check below expects the English text.
        start.Environment["LC_ALL"] = "en_US.UTF-8";

        using var launcher = Process.Start(start)!;
        // Standard error drains in the background while standard output is read, so neither pipe
        // can fill and block the child.
        var error = launcher.StandardError.ReadToEndAsync();
        var output = await launcher.StandardOutput.ReadToEndAsync();
        // A run past 30 seconds cancels the wait and fails the test.
        await launcher.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        Assert.Equal(expectedExitCode, launcher.ExitCode);
        if (expectedExitCode == 0)
        {
            Assert.Contains("Game has been started", output);
            var log = File.ReadAllText(temp.Combine("state", "guard.log"));
            Assert.Contains("\tGRD-SESSION-START\t", log);
            Assert.Contains("\tGRD-SESSION-END\t", log);
        }
        else
        {
            Assert.StartsWith("Could not prepare the launcher", await error);
            Assert.DoesNotContain("Main.exe", output);
        }
    }
}
