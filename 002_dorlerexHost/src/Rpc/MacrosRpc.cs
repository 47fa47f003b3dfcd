/*
 * Exposes macro listing, saving and removal to the shell. Listing reads MacroStore.All and maps it
 * to rows without waiting on anything. Saving and removing go through MacroEditing, and
 * MacroMapper turns each edit result into the same answer type. Every call is wrapped by
 * RpcAnswers.AnswerAsync under its method name.
 */
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

/// <summary>Reading and creating macros. See <see cref="MacroStore"/> for the rules.</summary>
public sealed class MacrosRpc
{
    private readonly MacroStore m_macros;
    private readonly MacroEditing m_editing;
    private readonly ILogger<MacrosRpc> m_logger;

    public MacrosRpc(MacroStore macros, MacroEditing editing, ILogger<MacrosRpc> logger)
    {
        m_macros = macros;
        m_editing = editing;
        m_logger = logger;
    }

    [JsonRpcMethod("macros/list")]
    public Task<IReadOnlyList<MacroRowView>> ListAsync(CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "macros/list", () =>
            Task.FromResult<IReadOnlyList<MacroRowView>>(MacroMapper.ToRows(m_macros.All)));

    /// <summary>Create a macro, or rename and change one, by the id <c>macros/list</c> handed out.</summary>
    [JsonRpcMethod("macros/save")]
    public Task<MacroEditAnswer> SaveAsync(
        CommandContext context,
        int? id,
        string word,
        CommandLine line,
        CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "macros/save", async () => MacroMapper.ToAnswer(
            await m_editing.SaveAsync(
                CommandLineMapper.ToCore(context), id, word, CommandLineMapper.ToCore(line), cancellationToken)));

    /// <summary>Remove a macro. The same answer as a save.</summary>
    [JsonRpcMethod("macros/remove")]
    public Task<MacroEditAnswer> RemoveAsync(int id, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "macros/remove", async () => MacroMapper.ToAnswer(
            await m_editing.RemoveAsync(id, cancellationToken)));
}
