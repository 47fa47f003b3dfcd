/*
 * The Host's start and end. A user interface starts this process and drives it with JSON-RPC over
 * stdin and stdout; stdout carries nothing else, and faults before the log exists go to stderr.
 * In order: the arguments (only the test profile option), the test profile, a hold on the data
 * folder for the life of the process, the logger, the container, the engine made ready, the
 * connection with every target, the relays, listening, the engine started. When the interface
 * closes stdin, the relays stop, the engine quiesces and lets its connections go within a time
 * limit, and the log is flushed. The exit code says which step, if any, failed.
 */
using dorlerex.Core.Common.Data;
using dorlerex.Core.Common.Logging;
using dorlerex.Core.Common.TestRun;
using dorlerex.Core.Composition;
using dorlerex.Core.Features.Calendars.Shaping;
using dorlerex.Host.Composition;
using dorlerex.Host.Rpc;
using dorlerex.Shared.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using StreamJsonRpc;

namespace dorlerex.Host;

public static class Program
{
    /// <summary>How long the engine is given to let go of its work and connections on the way out.</summary>
    private static readonly TimeSpan ShutdownLimit = TimeSpan.FromSeconds(10);

    /// <summary>The file in the data folder whose lock says a Host works on the folder.</summary>
    private const string HoldFileName = "host.lock";

    public static async Task<int> Main(string[] args)
    {
        // The raw stream is the connection's; anything written to the console goes to stderr.
        Stream sending = Console.OpenStandardOutput();
        Console.SetOut(Console.Error);

        TestProfileArguments arguments;
        try
        {
            arguments = TestProfileArguments.Parse(args);
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            return HostExitCodes.UsageFault;
        }

        // The Host takes no argument besides the test profile.
        if (arguments.Remaining.Count > 0)
        {
            Console.Error.WriteLine($"Unknown argument '{arguments.Remaining[0]}'. Usage: dorlerex.Host [{TestProfileArguments.ProfileOption} <file>]");
            return HostExitCodes.UsageFault;
        }

        // Before anything is resolved: the guards read TestProfile.Current when first built.
        if (arguments.ProfilePath is { } profilePath)
        {
            try
            {
                TestProfile.Activate(profilePath);
            }
            catch (InvalidDataException exception)
            {
                Console.Error.WriteLine(exception.Message);
                return HostExitCodes.TestProfileFault;
            }
        }

        // Held before the log is opened, as the log lies in the folder too. The operating system
        // lets go of the lock with the process, however it ends.
        FileStream hold;
        try
        {
            hold = new FileStream(Path.Combine(AppPaths.DataDirectory, HoldFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            Console.Error.WriteLine($"Another dorlerex works on the data folder {AppPaths.DataDirectory}.");
            return HostExitCodes.FolderHeld;
        }

        await using (hold)
        {
            Log.Logger = LoggingSetup.CreateLogger();
            try
            {
                return await RunAsync(sending);
            }
            finally
            {
                await Log.CloseAndFlushAsync();
            }
        }
    }

    private static async Task<int> RunAsync(Stream sending)
    {
        await using ServiceProvider provider = new ServiceCollection()
            .AddDorleRexCore()
            .AddDorleRexHost()
            .BuildServiceProvider();

        EngineLifetime lifetime;
        JsonRpc rpc;
        List<IHostRelay> relays;
        CalendarDayWatch dayWatch;
        try
        {
            lifetime = provider.GetRequiredService<EngineLifetime>();
            lifetime.Prepare();

            List<object> targets = RpcTargets.Types.Select(provider.GetRequiredService).ToList();
            rpc = RpcConnectionFactory.Create(sending, Console.OpenStandardInput(), targets);

            // Every relay is on the connection before it listens, and before the engine starts,
            // so the first sync's notices reach the interface.
            relays = provider.GetServices<IHostRelay>().ToList();
            foreach (IHostRelay relay in relays)
                relay.Start(rpc);
            rpc.StartListening();

            lifetime.Start();
            // Nothing in the engine starts the day watch; it lives as long as the application.
            dayWatch = provider.GetRequiredService<CalendarDayWatch>();
            dayWatch.Start();
        }
        catch (DatabaseMigrationFailedException exception)
        {
            // The message tells the user whether the database was reset and where the copy lies.
            Log.Fatal(exception, "The database could not be brought up to date (restored {Restored}, copy at {SnapshotPath})", exception.Restored, exception.SnapshotPath);
            Console.Error.WriteLine(exception.Message);
            return HostExitCodes.EngineFault;
        }
        catch (Exception exception)
        {
            Log.Fatal(exception, "The engine could not be started");
            Console.Error.WriteLine(exception.Message);
            return HostExitCodes.EngineFault;
        }

        using (rpc)
        {
            try
            {
                // Completes when the interface closes stdin.
                await rpc.Completion;
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "The connection to the interface broke");
            }

            foreach (IHostRelay relay in relays)
                await relay.StopAsync();
            // With nobody left to tell of a new day, the watch ends, so that the engine's
            // background work, which holds its loop, can settle.
            dayWatch.Dispose();

            using CancellationTokenSource limit = new(ShutdownLimit);
            await lifetime.QuiesceAsync(limit.Token);
            await lifetime.CloseConnectionsAsync(limit.Token);
        }

        return HostExitCodes.Normal;
    }
}
