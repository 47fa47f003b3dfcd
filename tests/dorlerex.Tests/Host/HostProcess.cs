/*
 * Drives the built Host as a user interface does: starts it as its own process with a data folder of its own (and a
 * test profile when given), speaks JSON-RPC with it over its standard input and output - Content-Length framing and
 * the contract's JSON settings, as the Host's RpcConnectionFactory has them - collects every notification it sends by
 * name, and stops it by closing its standard input.
 */
namespace dorlerex.Tests.Host;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

public sealed class HostProcess : IAsyncDisposable
{
    /// <summary>The same settings as the Host's ContractJson, so both ends read the contract alike.</summary>
    private static readonly JsonSerializerOptions s_options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        RespectNullableAnnotations = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly Process m_process;
    private readonly JsonRpc m_rpc;
    private readonly StringBuilder m_errors = new();
    private readonly ConcurrentDictionary<string, BlockingCollection<JsonElement>> m_notifications = new();

    private HostProcess(Process process, string dataDirectory)
    {
        m_process = process;
        DataDirectory = dataDirectory;
        m_process.ErrorDataReceived += (_, line) => { lock (m_errors) m_errors.AppendLine(line.Data); };
        m_process.BeginErrorReadLine();
        var formatter = new SystemTextJsonFormatter { JsonSerializerOptions = s_options };
        m_rpc = new JsonRpc(new Collecting(m_process.StandardInput.BaseStream, m_process.StandardOutput.BaseStream,
            formatter, (name, payload) => Of(name).Add(payload)));
        m_rpc.StartListening();
    }

    /// <summary>The Host's data folder, its own for each process (DORLEREX_DATA_DIR).</summary>
    public string DataDirectory { get; }

    /// <summary>What the Host wrote to its standard error, for a failing test to show.</summary>
    public string Errors { get { lock (m_errors) return m_errors.ToString(); } }

    /// <summary>
    /// Starts the Host built next to the test assembly. <paramref name="prepare"/> gets the new data folder before
    /// the Host starts, e.g. to put the Google client secret file in it.
    /// </summary>
    public static HostProcess Start(string? profilePath = null, Action<string>? prepare = null)
    {
        var dataDirectory = Path.Combine(Path.GetTempPath(), "dorlerex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataDirectory);
        prepare?.Invoke(dataDirectory);
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "dorlerex.Host.dll"));
        if (profilePath is not null)
        {
            start.ArgumentList.Add("--e2e-profile");
            start.ArgumentList.Add(Path.GetFullPath(profilePath));
        }
        start.Environment["DORLEREX_DATA_DIR"] = dataDirectory;
        // Its own temporary folder too, so one Host's start-up sweep of attachment copies never meets another's.
        start.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(dataDirectory, "tmp")).FullName;
        return new HostProcess(Process.Start(start)!, dataDirectory);
    }

    /// <summary>Calls a wire method with its parameters by name, e.g. <c>new { accountId = 1 }</c>.</summary>
    public async Task<JsonElement> CallAsync(string method, object? parameters = null)
    {
        try
        {
            return await m_rpc.InvokeWithParameterObjectAsync<JsonElement>(method, parameters);
        }
        catch (ConnectionLostException lost)
        {
            throw new InvalidOperationException($"The Host went away during {method}:\n{Errors}", lost);
        }
    }

    /// <summary>The next notification of that name not yet taken, waiting for it at most the given time.</summary>
    public JsonElement Next(string name, TimeSpan wait) =>
        Of(name).TryTake(out var payload, wait) ? payload : throw new TimeoutException($"No {name} within {wait}:\n{Errors}");

    /// <summary>Closes the Host's standard input, the sign for it to end, and waits for it; its exit code.</summary>
    public async Task<int> StopAsync(TimeSpan wait)
    {
        m_rpc.Dispose();
        using var patience = new CancellationTokenSource(wait);
        try
        {
            await m_process.WaitForExitAsync(patience.Token);
        }
        catch (OperationCanceledException)
        {
            m_process.Kill(entireProcessTree: true);
            throw new TimeoutException($"The Host did not end within {wait} of its input closing:\n{Errors}");
        }
        return m_process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        if (!m_process.HasExited)
        {
            try { await StopAsync(TimeSpan.FromSeconds(30)); } catch (TimeoutException) { }
        }
        m_process.Dispose();
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { }
    }

    private BlockingCollection<JsonElement> Of(string name) => m_notifications.GetOrAdd(name, _ => []);

    /// <summary>Hands every notification read to the collector before the connection sees it.</summary>
    private sealed class Collecting(Stream sending, Stream receiving, IJsonRpcMessageFormatter formatter,
        Action<string, JsonElement> collect) : HeaderDelimitedMessageHandler(sending, receiving, formatter)
    {
        protected override async ValueTask<JsonRpcMessage?> ReadCoreAsync(CancellationToken cancellationToken)
        {
            var message = await base.ReadCoreAsync(cancellationToken);
            if (message is JsonRpcRequest { IsNotification: true, Method: { } method } notification)
            {
                // The Host sends each payload as one object of named parameters.
                var payload = new Dictionary<string, JsonElement>();
                foreach (var name in notification.ArgumentNames ?? [])
                {
                    if (notification.TryGetArgumentByNameOrIndex(name, -1, typeof(JsonElement), out var value))
                    {
                        payload[name] = (JsonElement)value!;
                    }
                }
                collect(method, JsonSerializer.SerializeToElement(payload));
            }
            return message;
        }
    }
}
