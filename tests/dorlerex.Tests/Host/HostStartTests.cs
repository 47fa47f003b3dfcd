/*
 * The Host's start and end, as a user interface meets them: it answers on its standard output and ends with 0 when
 * its input closes; a second Host on the same data folder ends with 3; a test profile it cannot use ends it with 2.
 */
namespace dorlerex.Tests.Host;

using System.Diagnostics;
using System.Text.Json;

public sealed class HostStartTests
{
    private static readonly TimeSpan s_wait = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task Host_AnswersOnItsOutput_AndEndsNormallyWhenItsInputCloses()
    {
        await using var host = HostProcess.Start();

        var scope = await host.CallAsync("scope/get");

        Assert.Equal(JsonValueKind.Null, scope.GetProperty("accountId").ValueKind);
        Assert.Equal(0, await host.StopAsync(s_wait));
    }

    [Fact]
    public async Task SecondHost_OnTheSameDataFolder_EndsWithFolderHeld()
    {
        await using var host = HostProcess.Start();
        await host.CallAsync("scope/get");

        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dorlerex.Host.dll"));
        start.Environment["DORLEREX_DATA_DIR"] = host.DataDirectory;
        using var second = Process.Start(start)!;
        second.StandardInput.Close();
        using var patience = new CancellationTokenSource(s_wait);
        await second.WaitForExitAsync(patience.Token);

        Assert.Equal(3, second.ExitCode);
        Assert.Equal(JsonValueKind.Null, (await host.CallAsync("scope/get")).GetProperty("accountId").ValueKind);
    }

    [Fact]
    public async Task Host_WithAProfileItCannotRead_EndsWithTestProfileFault()
    {
        var missing = Path.Combine(Path.GetTempPath(), $"dorlerex-no-profile-{Guid.NewGuid():N}.json");
        await using var host = HostProcess.Start(profilePath: missing);

        Assert.Equal(2, await host.StopAsync(s_wait));
        Assert.Contains(missing, host.Errors);
    }
}
