/*
 * Builds the application's Serilog logger, writing to a daily rolling file that keeps 14 files and
 * to the debugger output.
 */
using dorlerex.Shared.Infrastructure;
using Serilog;
using Serilog.Events;

namespace dorlerex.Core.Common.Logging;

public static class LoggingSetup
{
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}";

    public static Serilog.Core.Logger CreateLogger()
    {
        // Debug events from application code reach only the debugger, since the file takes
        // Information and above. Events from Microsoft and System sources are limited to Warning
        // in both sinks.
        return new LoggerConfiguration()
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                path: AppPaths.LogFilePath,
                restrictedToMinimumLevel: LogEventLevel.Information,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                outputTemplate: OutputTemplate)
            .WriteTo.Debug(outputTemplate: OutputTemplate)
            .CreateLogger();
    }
}
