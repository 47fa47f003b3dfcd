/*
 * Reports the state of every command and lists the command table for the interface, both built
 * from the runnable names the client sends. Each method converts the client's list into a runnable
 * set through CommandLineMapper, queries CommandStates or CommandRowQuery, and maps every result
 * to the contract type in a new list. Both calls go through RpcAnswers.AnswerAsync under their
 * method names. The state call also converts the client's context, while the list call takes no
 * context.
 */
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using CommandContext = dorlerex.Host.Contract.CommandContext;
using CommandRow = dorlerex.Host.Contract.CommandRow;
using CommandState = dorlerex.Host.Contract.CommandState;

namespace dorlerex.Host.Rpc;

/// <summary>
/// The state of every command and the command table, for the interface to render.
/// </summary>
public sealed class CommandsRpc
{
    /// <summary>
    /// Queried with both the core context and the runnable set.
    /// </summary>
    private readonly CommandStates m_states;
    /// <summary>
    /// Queried with the runnable set alone, so the table does not depend on the workspace.
    /// </summary>
    private readonly CommandRowQuery m_rows;
    private readonly ILogger<CommandsRpc> m_logger;

    public CommandsRpc(CommandStates states, CommandRowQuery rows, ILogger<CommandsRpc> logger)
    {
        m_states = states;
        m_rows = rows;
        m_logger = logger;
    }

    /// <param name="context">The workspace the states report against - the client's current workspace.</param>
    [JsonRpcMethod("commands/state")]
    public Task<IReadOnlyList<CommandState>> StateAsync(CommandContext context, IReadOnlyList<string> runnable)
        => RpcAnswers.AnswerAsync(m_logger, "commands/state",
            () => Task.FromResult<IReadOnlyList<CommandState>>([
                ..m_states.Of(CommandLineMapper.ToCore(context), CommandLineMapper.ToRunnable(runnable)).Select(CommandLineMapper.ToWire)
            ]));

    /// <summary>
    /// The command table; runnable is the commands a client offers as a workspace's own.
    /// </summary>
    [JsonRpcMethod("commands/list")]
    public Task<IReadOnlyList<CommandRow>> ListAsync(IReadOnlyList<string> runnable)
        => RpcAnswers.AnswerAsync(m_logger, "commands/list",
            () => Task.FromResult<IReadOnlyList<CommandRow>>([..m_rows.Of(CommandLineMapper.ToRunnable(runnable)).Select(CommandLineMapper.ToWire)]));
}
