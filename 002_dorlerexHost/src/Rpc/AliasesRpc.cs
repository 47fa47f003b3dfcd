/*
 * Serves the interface's alias list and alias editing over JSON-RPC. Rows are built by AliasMapper
 * from the stored aliases and the registered commands, as seen from the caller's command context
 * after it is converted to the core type. Additions and removals go through AliasEditing, and
 * their results are mapped to an AliasEditAnswer that may carry a row for the affected alias.
 */
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;

namespace dorlerex.Host.Rpc;

public sealed class AliasesRpc
{
    private readonly AliasStore m_aliases;
    private readonly AliasEditing m_editing;
    private readonly CommandRegistry m_registry;
    private readonly ILogger<AliasesRpc> m_logger;

    public AliasesRpc(AliasStore aliases, AliasEditing editing, CommandRegistry registry, ILogger<AliasesRpc> logger)
    {
        m_aliases = aliases;
        m_editing = editing;
        m_registry = registry;
        m_logger = logger;
    }

    [JsonRpcMethod("aliases/list")]
    public Task<IReadOnlyList<AliasRowView>> ListAsync(CommandContext context, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "aliases/list",
            () => Task.FromResult(AliasMapper.ToRows(m_aliases.All, m_registry.All, CommandLineMapper.ToCore(context))));
    }

    [JsonRpcMethod("aliases/add")]
    public Task<AliasEditAnswer> AddAsync(CommandContext context, string word, string commandId, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "aliases/add",
            async () =>
            {
                // The context is converted once and then used both for the edit and for building
                // the new row, so the row reflects the same context the alias was added under.
                Core.Common.Commands.CommandContext core = CommandLineMapper.ToCore(context);
                return AliasMapper.ToAnswer(await m_editing.AddAsync(core, word, commandId, cancellationToken), alias => AliasMapper.ToRow(alias, m_registry.All, core));
            });
    }

    [JsonRpcMethod("aliases/remove")]
    public Task<AliasEditAnswer> RemoveAsync(int id, CancellationToken cancellationToken)
    {
        return RpcAnswers.AnswerAsync(
            m_logger,
            "aliases/remove",
            async () => AliasMapper.ToAnswer(await m_editing.RemoveAsync(id, cancellationToken), alias => throw new System.Diagnostics.UnreachableException($"A removal answered the word {alias.Word}.")));
    }
}
