/*
 * Turns each command-bar call from the interface into a core editing step, offers the resulting
 * state asynchronously against the client's context, and maps it back to the contract types. Every
 * method first rebuilds the runnable table from the client's list and passes that same table to
 * both the editing step and the offer. Edits that return null fall back to a plain offer of the
 * unchanged line at the same caret. The class holds no state beyond the injected service,
 * MacroEditing and logger, so each call stands alone.
 */
using dorlerex.Core.Features.CommandLine.Editing;
using dorlerex.Core.Features.CommandLine.Registry;
using dorlerex.Host.Contract;
using dorlerex.Host.Mapping;
using Microsoft.Extensions.Logging;
using StreamJsonRpc;
using CommandBarState = dorlerex.Host.Contract.CommandBarState;
using CommandCompletion = dorlerex.Host.Contract.CommandCompletion;
using CommandContext = dorlerex.Host.Contract.CommandContext;
using CommandLine = dorlerex.Host.Contract.CommandLine;
using CommandLineRecall = dorlerex.Host.Contract.CommandLineRecall;
using CommandLineRun = dorlerex.Host.Contract.CommandLineRun;
using CommandLineSeed = dorlerex.Host.Contract.CommandLineSeed;
using CoreBarState = dorlerex.Core.Features.CommandLine.Editing.CommandBarState;
using CoreLine = dorlerex.Core.Features.CommandLine.Document.CommandLine;
using CoreRecall = dorlerex.Core.Features.CommandLine.Editing.CommandLineRecall;
using CoreRun = dorlerex.Core.Features.CommandLine.Editing.CommandLineRun;

namespace dorlerex.Host.Rpc;

/// <summary>
/// Exposes the single command bar to the interface. Each call carries the current line,
/// the caret and the runnable commands; the answer is the bar's new state, offered
/// against the client's context.
/// </summary>
public sealed class CommandLineRpc
{
    /// <summary>
    /// Performs every editing step and the asynchronous offer; all public methods route through it.
    /// </summary>
    private readonly CommandLineService m_service;
    /// <summary>
    /// Used only by MacroLine, to fetch a macro's stored segments and recorded problem by id.
    /// </summary>
    private readonly MacroEditing m_macros;
    /// <summary>
    /// Passed to RpcAnswers.AnswerAsync together with each method's name.
    /// </summary>
    private readonly ILogger<CommandLineRpc> m_logger;

    public CommandLineRpc(CommandLineService service, MacroEditing macros, ILogger<CommandLineRpc> logger)
    {
        m_service = service;
        m_macros = macros;
        m_logger = logger;
    }

    /// <summary>
    /// Opens the bar on a seed - a macro seed lays the macro's stored line, any other
    /// seed opens through the service.
    /// </summary>
    /// <param name="context">The workspace the bar opens in - the client's current workspace, so a command completes over it.</param>
    /// <param name="runnable">The commands the client offers here.</param>
    [JsonRpcMethod("commandLine/open")]
    public Task<CommandBarState> OpenAsync(CommandContext context, IReadOnlyList<string> runnable, CommandLineSeed seed, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "commandLine/open", () =>
        {
            // Built once per call and shared by the open step and the offer, so both see the same
            // commands.
            var table = CommandLineMapper.ToRunnable(runnable);
            // A macro seed never reaches the service's Open; any other seed for which Open returns
            // null is rejected with an ArgumentException naming the seed.
            var state = seed is CommandLineSeed.Macro macro
                ? MacroLine(macro.Id, table)
                : m_service.Open(CommandLineMapper.ToCore(seed), table)
                  ?? throw new ArgumentException($"The bar cannot open on {seed}.", nameof(seed));
            // The synchronous state is only a step; it is offered against the context before it is
            // returned.
            return OfferedAsync(state, context, table, cancellationToken);
        });

    /// <summary>Offers the completions for the line at the caret.</summary>
    [JsonRpcMethod("commandLine/offer")]
    public Task<CommandBarState> OfferAsync(CommandContext context, IReadOnlyList<string> runnable, CommandLine line, int caret, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "commandLine/offer", () =>
        {
            var table = CommandLineMapper.ToRunnable(runnable);
            // Offer takes the line and caret as they are, and that state is then offered again
            // asynchronously against the context.
            return OfferedAsync(m_service.Offer(CommandLineMapper.ToCore(line), caret, table), context, table, cancellationToken);
        });

    /// <summary>Commits the selected completion; when nothing commits, the line is offered again.</summary>
    [JsonRpcMethod("commandLine/commit")]
    public Task<CommandBarState> CommitAsync(CommandContext context, IReadOnlyList<string> runnable, CommandLine line, int caret, CommandCompletion? selected,
        CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "commandLine/commit", () =>
        {
            var table = CommandLineMapper.ToRunnable(runnable);
            // Converted once so that the fallback offer below works on the same core line as the
            // commit.
            var core = CommandLineMapper.ToCore(line);
            // Commit yields null when nothing commits; the line is then offered unchanged at the
            // same caret.
            var state = m_service.Commit(core, caret, CommandLineMapper.ToCore(selected), table)
                        ?? m_service.Offer(core, caret, table);
            return OfferedAsync(state, context, table, cancellationToken);
        });

    /// <summary>Breaks the line apart at the caret and offers again.</summary>
    [JsonRpcMethod("commandLine/decompose")]
    public Task<CommandBarState> DecomposeAsync(CommandContext context, IReadOnlyList<string> runnable, CommandLine line, int caret, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "commandLine/decompose", () =>
        {
            var table = CommandLineMapper.ToRunnable(runnable);
            var core = CommandLineMapper.ToCore(line);
            // Null from Decompose leaves the line as it was, and it is offered again at the same
            // caret.
            var state = m_service.Decompose(core, caret, table) ?? m_service.Offer(core, caret, table);
            return OfferedAsync(state, context, table, cancellationToken);
        });

    /// <summary>Drops a token from the line at the caret and offers again.</summary>
    [JsonRpcMethod("commandLine/drop")]
    public Task<CommandBarState> DropAsync(CommandContext context, IReadOnlyList<string> runnable, CommandLine line, int caret, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "commandLine/drop", () =>
        {
            var table = CommandLineMapper.ToRunnable(runnable);
            var core = CommandLineMapper.ToCore(line);
            // Null from Drop leaves the line as it was, and it is offered again at the same caret.
            var state = m_service.Drop(core, caret, table) ?? m_service.Offer(core, caret, table);
            return OfferedAsync(state, context, table, cancellationToken);
        });

    /// <summary>Steps through the recorded commands in the given direction and offers the
    /// recalled line in place.</summary>
    [JsonRpcMethod("commandLine/recall")]
    public Task<CommandLineRecall> RecallAsync(CommandContext context, IReadOnlyList<string> runnable, CommandLine line, int recalled, int direction, CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "commandLine/recall", async () =>
        {
            var table = CommandLineMapper.ToRunnable(runnable);
            // The recalled position and the direction go straight to the service; this method does
            // not check their range.
            var recall = m_service.Recall(CommandLineMapper.ToCore(line), recalled, direction, table);
            // Only a Walked result is offered again, its State replaced through a with expression;
            // any other recall result is mapped exactly as the service returned it.
            return CommandLineMapper.ToWire(recall is CoreRecall.Walked walked
                ? walked with { State = await m_service.OfferAsync(walked.State, CommandLineMapper.ToCore(context), table, cancellationToken) }
                : recall);
        });

    /// <summary>Runs the line; when the bar stays open, its next state is offered.</summary>
    [JsonRpcMethod("commandLine/run")]
    public Task<CommandLineRun> RunAsync(CommandContext context, IReadOnlyList<string> runnable, CommandLine line, int caret, CommandCompletion? selected,
        CancellationToken cancellationToken)
        => RpcAnswers.AnswerAsync(m_logger, "commandLine/run", async () =>
        {
            // Converted once here because both the run itself and the follow-up offer need the
            // core context, whereas the other methods leave that conversion to OfferedAsync.
            var core = CommandLineMapper.ToCore(context);
            var table = CommandLineMapper.ToRunnable(runnable);
            // Run receives the core context directly, besides the line, caret and selection.
            var run = m_service.Run(CommandLineMapper.ToCore(line), caret, CommandLineMapper.ToCore(selected), core, table);
            // Only a Stay result, where the bar stays open, is offered again with its State
            // replaced; any other run result goes to the wire unchanged.
            return CommandLineMapper.ToWire(run is CoreRun.Stay staying
                ? staying with { State = await m_service.OfferAsync(staying.State, core, table, cancellationToken) }
                : run);
        });

    /// <summary>
    /// Lays a macro's stored line on an empty bar and offers it, with the macro's
    /// recorded problem, if any, as the message.
    /// </summary>
    private CoreBarState MacroLine(int id, IReadOnlySet<string> runnable)
    {
        var playback = m_macros.LineOf(id);
        // The segments are appended to an empty line and offered with the caret at 0, the start of
        // the line; OpenAsync then offers this state once more against the context.
        var state = m_service.Offer(CoreLine.Empty.AddRange(playback.Segments), 0, runnable);
        // Message is always overwritten, either with the recorded problem or with an empty string
        // when there is none, so any message set by Offer is cleared.
        return state with { Message = playback.Problem ?? "" };
    }

    /// <summary>Offers the step against the client's context and maps it to the wire.</summary>
    private async Task<CommandBarState> OfferedAsync(CoreBarState step, CommandContext context, IReadOnlySet<string> runnable, CancellationToken cancellationToken)
        => CommandLineMapper.ToWire(await m_service.OfferAsync(step, CommandLineMapper.ToCore(context), runnable, cancellationToken));
}
