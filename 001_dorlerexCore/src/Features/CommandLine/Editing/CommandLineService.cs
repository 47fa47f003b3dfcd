/*
 * Turns a command line document and its caret into bar states. Every public step (Open, Commit,
 * Choose, Play, Decompose, Drop, Recall) builds a new CommandLine and sends it through Offer.
 * Offer asks ExpectationEngine what the line wants next, using the verb entry looked up in the
 * registry, and gives a prompt and a looking flag but never any candidates. OfferAsync fills in
 * candidates from the completion aggregator as a separate, cancellable step. Run resolves the verb
 * and checks that it applies and that the invocation is complete; only a successful Invoke writes
 * the line to the shared history. The runnable set is passed to every registry lookup.
 */
using dorlerex.Core.Common.Commands;
using dorlerex.Core.Features.CommandLine.Completion;
using dorlerex.Core.Features.CommandLine.Document;
using dorlerex.Core.Features.CommandLine.Registry;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static dorlerex.Core.Features.CommandLine.Document.CommandSegment;

namespace dorlerex.Core.Features.CommandLine.Editing;

using CommandLine = dorlerex.Core.Features.CommandLine.Document.CommandLine;

/// <summary>
/// Turns what is typed into the command line into offers, commits, recalls and runs.
/// </summary>
public sealed class CommandLineService
{
	/// <summary>What the list of things that fit says when the provider could not be read.</summary>
	private const string SuggestionsFailed = "Die Vorschläge konnten nicht geladen werden.";

	/// <summary>What the line says it wants next when it wants a verb, and nothing else.</summary>
	private const string VerbPlaceholder = "Befehl eingeben";

	/// <summary>
	/// No argument is checked for null, so a missing dependency only shows up on the first call
	/// that uses it.
	/// </summary>
	public CommandLineService(CommandRegistry registry, CompletionAggregator completions, CommandHistory history, ILogger<CommandLineService> logger)
	{
		this.m_registry = registry;
		this.m_completions = completions;
		this.m_history = history;
		this.m_logger = logger;
	}

	/// <summary>Is the command given by its id in the registry and runnable right now?</summary>
	public bool CanOpenOn(string commandId, IReadOnlySet<string> runnable)
	{
		// True exactly when the registry lookup, filtered by the runnable set, yields an entry.
		return this.m_registry.ById(commandId, runnable) is not null;
	}

	/// <summary>Does any command in the registry accept a selection of this kind?</summary>
	public bool CanOpenOnObject(string noun, IReadOnlySet<string> runnable)
	{
		// An empty search word with the noun as filter: any matching command at all is enough.
		return this.m_registry.Matching("", runnable, noun).Count > 0;
	}

	/// <summary>Opens the line with what the invocation already says.</summary>
	public CommandBarState Open(CommandLineSeed seed, IReadOnlySet<string> runnable)
	{
		// A null seed gives an empty line with the caret at 0. The Command and Object branches
		// give null when the registry holds no such command or noun.
		return seed switch
		{
			null => this.Offer(CommandLine.Empty, 0, runnable),
			CommandLineSeed.Text text => this.OpenText(text.Value, runnable),
			CommandLineSeed.Command command => this.OpenCommand(command, runnable),
			CommandLineSeed.Object obj => this.OpenObject(obj.Noun, runnable),
			_ => throw new ArgumentOutOfRangeException(nameof(seed), seed, "Unknown seed"),
		};
	}

	/// <summary>What the line would offer to you as it stands. Nothing is executed.</summary>
	public CommandBarState Offer(CommandLine line, int caret, IReadOnlySet<string> runnable)
	{
		// The message is always empty here, and candidates stay empty until OfferAsync fills them.
		return this.Stated(line, caret, runnable, "");
	}

	/// <summary>
	/// <see cref="Offer"/> with the provider's list of things that fit in the state.
	/// <para>
	/// A failure in a provider is caught here and answered with an empty list plus a reason, so
	/// that a broken provider does not make the line unusable. Cancellation is passed on.
	/// </para>
	/// </summary>
	public async Task<CommandBarState> OfferAsync(CommandBarState state, CommandContext context, IReadOnlySet<string> runnable, CancellationToken cancellationToken)
	{
		try
		{
			// Only the fragment before the caret after the last space is searched. For example,
			// buffer "move to In" with caret 10 gives "In".
			Expectation expectation = ExpectationEngine.Next(state.Line, this.VerbOf(state.Line, runnable));
			CompletionOffer result = await this.m_completions.GetAsync(expectation, Word(state.Line.Buffer, state.Caret), context, runnable, cancellationToken);
			// A provider that ignores the token still has its late result thrown away here. The
			// OperationCanceledException passes the catch filter below.
			cancellationToken.ThrowIfCancellationRequested();

			// The previous message is kept unless the provider reports a failure, so a reason set
			// by Run survives a successful load.
			return state with
			{
				Candidates = result.Found,
				Message = result.Failed ? CommandLineService.SuggestionsFailed : state.Message
			};
		}
		catch(Exception e) when(e is not OperationCanceledException)
		{
			// Any other exception is logged and answered with the line and caret kept, no
			// candidates, and the failure text.
			this.m_logger.LogError(e, "Could not build the suggestions for the command line");
			return state with
			{
				Candidates = Array.Empty<CommandCompletion>(),
				Message = CommandLineService.SuggestionsFailed
			};
		}
	}

	/// <summary>
	/// Commits a proposed row to the line and offers again from what that left. A macro row
	/// replaces the line, a value row becomes its chip, and any other row is spliced in at the
	/// caret from what was typed in front of it.
	/// </summary>
	public CommandBarState? Commit(CommandLine line, int caret, CommandCompletion? selected, IReadOnlySet<string> runnable)
	{
		// Null means nothing was committed.
		if(selected is not { } chosen)
		{
			return null;
		}

		if(chosen.Kind == CompletionKind.Macro)
		{
			// A macro has no outside syntax to splice: it replaces the whole line with its own.
			return this.Play(chosen.Word, line, caret, runnable);
		}

		// Unlike Choose, the buffer is not restored with WithBuffer here, and the caret goes to 0.
		if(chosen.Kind == CompletionKind.Value)
		{
			// A value is the next word for one parameter of a command that is already being
			// written. It becomes that chip outright.
			return this.Offer(line.Add(Value(chosen.Display, chosen.Word)), 0, runnable);
		}

		// What was typed in front of the caret is resolved against the chosen row.
		TabCommit? commit = TabCommitService.Commit(line, caret, (current, typed) => this.Chosen(current, typed, chosen, runnable), (text, head) => this.NamesHead(text, head, runnable));

		// The tab service resolves the typed text through Chosen and checks head nouns through
		// NamesHead. When it succeeds, its line and caret are taken as given.
		if(commit is not null)
		{
			return this.Offer(commit.Line, commit.Caret, runnable);
		}

		// Fallback when nothing before the caret could be committed: the row's own chips are
		// resolved with an empty typed word.
		IReadOnlyList<CommandSegment>? kept = this.Chosen(line, "", chosen, runnable);

		// No chips for this row, so nothing changes.
		if(kept is null)
		{
			return null;
		}

		// The chips are appended while the typed buffer and caret are kept unchanged.
		return this.Offer(line.AddRange(kept).WithBuffer(line.Buffer), caret, runnable);
	}

	/// <summary>
	/// Adds a value chip to the line, named as the value is, and keeps what was typed.
	/// </summary>
	public CommandBarState Choose(CommandLine line, int caret, string display, string id, IReadOnlySet<string> runnable)
	{
		// Keeping the buffer and caret lets repeated calls add up chips, which OpenCommand relies
		// on.
		return this.Offer(line.Add(Value(display, id)).WithBuffer(line.Buffer), caret, runnable);
	}

	/// <summary>
	/// Writes a macro into the line: the line that was there is gone, and the line the macro
	/// describes is there instead. A word that names no macro gives null; a macro that cannot
	/// be played leaves the line as it stands and says why.
	/// </summary>
	public CommandBarState? Play(string word, CommandLine line, int caret, IReadOnlySet<string> runnable)
	{
		// An unknown macro word gives null, and both Commit and Run treat that as nothing played.
		MacroEntry? macro = this.m_registry.FindMacro(word);

		if(macro is null)
		{
			return null;
		}

		MacroPlayback playback = MacroPlayback.Of(macro);

		if(!playback.CanPlay)
		{
			// The line is offered exactly as it stands and the message is the only change.
			return this.Stated(line, caret, runnable, playback.Problem);
		}

		// Starts from Empty, so all earlier chips and typed text are dropped, and the caret is 0.
		return this.Offer(CommandLine.Empty.AddRange(playback.Segments), 0, runnable);
	}

	/// <summary>The inverse of <see cref="Choose"/>: removes the argument part of the chip before the caret.</summary>
	public CommandBarState? Decompose(CommandLine line, int caret, IReadOnlySet<string> runnable)
	{
		// Chips are only taken apart with the caret at 0. At any other position, or when the line
		// has nothing to decompose, the result is null.
		if(caret > 0 || line.Decompose() is not { } decomposed)
		{
			return null;
		}

		// The caret goes to the end of whatever buffer the decomposition leaves.
		return this.Offer(decomposed, decomposed.Buffer.Length, runnable);
	}

	/// <summary>Removes the chip before the caret entirely.</summary>
	public CommandBarState? Drop(CommandLine line, int caret, IReadOnlySet<string> runnable)
	{
		if(caret > 0 || line.Drop() is not { } dropped)
		{
			return null;
		}

		// Same caret rule as Decompose, but the chip is removed entirely and the caret stays at 0.
		return this.Offer(dropped, 0, runnable);
	}

	/// <summary>
	/// Walks the history with Up/Down. A new recall only starts upwards on an empty line with
	/// something in the history; otherwise the selection keeps the key.
	/// </summary>
	public CommandLineRecall Recall(CommandLine line, int recalled, int direction, IReadOnlySet<string> runnable)
	{
		// A negative recalled value means no walk is in progress.
		if(recalled < 0)
		{
			// A walk starts only with Up (a negative direction), on an empty line, with history
			// present. Otherwise Selection hands the key to the candidate list.
			if(direction >= 0 || !line.IsEmpty || this.m_history.Count == 0)
			{
				return new CommandLineRecall.Selection();
			}
		}

		// Up moves one step older and Down one step newer; a direction of 0 counts as Down here.
		// For example, recalled -1 with Up gives position 0, the most recent line.
		int position = recalled + (direction < 0 ? 1 : -1);

		// Moving Down past the newest entry ends the walk: recalled returns to -1 with an empty
		// line.
		if(position < 0)
		{
			return new CommandLineRecall.Walked(-1, this.Offer(CommandLine.Empty, 0, runnable));
		}

		// Past the oldest entry, the index stays put and the current line is offered again with
		// the caret at its end.
		if(this.m_history.At(position) is not { } entry)
		{
			return new CommandLineRecall.Walked(recalled, this.Offer(line, line.Buffer.Length, runnable));
		}

		// The recalled line is offered with the caret at the end of its buffer.
		return new CommandLineRecall.Walked(position, this.Offer(entry, entry.Buffer.Length, runnable));
	}

	/// <summary>
	/// Decides what the line and its highlighted candidate say: either a command to invoke, or
	/// a state the line stays in. On <c>Stay</c> the returned state is already what the Stay describes.
	/// </summary>
	public CommandLineRun Run(CommandLine line, int caret, CommandCompletion? selected, CommandContext context, IReadOnlySet<string> runnable)
	{
		// Working copies that the macro and value steps rebind. The inputs themselves are never
		// changed.
		CommandLine read = line;
		int readCaret = caret;
		CommandCompletion? walked = selected;

		// One word, no verb, and a highlighted macro row: the macro is played first.
		if(read.Verb is null && CommandLineService.HoldsOneWord(read.Buffer)
			&& walked is { Kind: CompletionKind.Macro } macro)
		{
			CommandBarState? played = this.Play(macro.Word, read, readCaret, runnable);

			if(played is null)
			{
				// The word names no macro, so the line is offered unchanged and stays open.
				return new CommandLineRun.Stay(this.Offer(read, readCaret, runnable));
			}

			// Offer always gives an empty message, so a non-empty message here can only be the
			// playback's problem.
			if(played.Message.Length > 0)
			{
				return new CommandLineRun.Stay(played);
			}

			// From here on the played line is read. The macro row is cleared so that it cannot
			// also name the command.
			read = played.Line;
			readCaret = played.Caret;
			walked = null;
		}

		// Without a verb, the typed text has to name the command.
		CommandLine? target = read.Verb is null ? this.Naming(read, walked, runnable) : read;

		// The verb chip's argument is used as the registry id.
		CommandSegment? named = target?.Verb;
		CommandEntry? entry = named is not null ? this.m_registry.ById(named.Argument, runnable) : null;

		// An empty buffer gives an empty message, so submitting a blank line stays open without
		// complaint.
		if(target is null || entry is null)
		{
			string name = read.Buffer.Trim();
			return this.Stays(read, readCaret, runnable, name.Length == 0 ? "" : "Kein Befehl namens \"" + name + "\"");
		}

		// The command exists but does not apply in this context; its own reason becomes the
		// message.
		if(!entry.IsApplicable(context))
		{
			return this.Stays(read, readCaret, runnable, entry.Reason);
		}

		// Only with text typed, a value row highlighted, and the line expecting a value.
		if(read.Buffer.Trim().Length > 0 && walked is { Kind: CompletionKind.Value }
			&& ExpectationEngine.Next(read, this.VerbOf(read, runnable)).Kind == ExpectationKind.Value)
		{
			// The highlighted value row is committed as the next parameter's chip before running.
			CommandBarState? commit = this.Commit(read, readCaret, walked, runnable);

			if(commit is not null)
			{
				// target is rebound to the committed line so that the new chip takes part in the
				// invocation. If the commit fails, target remains what Naming produced.
				read = commit.Line;
				readCaret = commit.Caret;
				target = read;
			}
		}

		CommandInvocation? invocation = CommandInvocation.From(target, entry);

		if(invocation is null)
		{
			// No invocation could be formed, so the line stays open with no message.
			return this.Stays(read, readCaret, runnable, "");
		}

		// An incomplete invocation stays open with the command's refusal text.
		if(!invocation.IsComplete)
		{
			return this.Stays(read, readCaret, runnable, invocation.Refusal(entry));
		}

		// The history stores target, the line with its resolved chips, and only for runs that
		// actually invoke.
		this.m_history.Add(target);

		return new CommandLineRun.Invoke(invocation);
	}

	/// <summary>
	/// The state for a line: what the line asks for, whether it is looking for a value, and
	/// <paramref name="message"/>.
	/// </summary>
	private CommandBarState Stated(CommandLine line, int caret, IReadOnlySet<string> runnable, string message)
	{
		// Candidates are always empty here; the prompt and looking flag both come from the same
		// expectation.
		Expectation expectation = ExpectationEngine.Next(line, this.VerbOf(line, runnable));

		return new CommandBarState(line, caret, Array.Empty<CommandCompletion>(), CommandLineService.Asking(expectation),
			CommandLineService.Looking(expectation), message);
	}

	/// <summary>
	/// A state the line stays in, with <paramref name="message"/> as what it says about that.
	/// </summary>
	private CommandLineRun Stays(CommandLine line, int caret, IReadOnlySet<string> runnable, string message)
	{
		return new CommandLineRun.Stay(this.Stated(line, caret, runnable, message));
	}

	/// <summary>
	/// Opens the line on text: word by word, each leading word that resolves is committed as
	/// chips, and the rest stays in the buffer.
	/// </summary>
	private CommandBarState OpenText(string text, IReadOnlySet<string> runnable)
	{
		// The caret starts at the end of the text, and the loop below moves it along with each
		// commit.
		CommandLine line = CommandLine.Empty.WithBuffer(text);
		int caret = text.Length;

		SegmentResolver resolve = ExpectationEngine.Resolver(this.m_registry, runnable);

		for(;;)
		{
			// A result of 0 or less means no word is left to commit.
			int end = TabCommitService.FirstWordEnd(line.Buffer);

			if(end <= 0)
			{
				break;
			}

			// Where a value is expected, only a word that leads that parameter may be committed.
			Expectation expectation = ExpectationEngine.Next(line, this.VerbOf(line, runnable));

			// While a value is expected, the word must lead that parameter, or the rest stays as
			// typed text.
			if(expectation.Kind == ExpectationKind.Value && !ExpectationEngine.KeywordLeads(expectation, line.Buffer[..end].Trim()))
			{
				break;
			}

			// Each pass commits just the first word, with the caret at that word's end. No
			// head-noun check is passed.
			TabCommit? commit = TabCommitService.Commit(line, end, resolve, null);

			if(commit is null)
			{
				break;
			}

			line = commit.Line;
			caret = commit.Caret;
		}

		return this.Offer(line, caret, runnable);
	}

	/// <summary>
	/// A binding's seed: that command's chips, a parameter chip for each key the command takes,
	/// and a value chip for each value handed over.
	/// </summary>
	private CommandBarState? OpenCommand(CommandLineSeed.Command seed, IReadOnlySet<string> runnable)
	{
		// A command that is unknown or not runnable gives null.
		if(this.m_registry.ById(seed.CommandId, runnable) is not { } entry)
		{
			return null;
		}

		// The chips start at the article because the line has no head yet.
		CommandLine line = CommandLine.Empty.AddRange(entry.Chips(atArticle: true));

		foreach(string key in seed.Keys)
		{
			// A key names the parameter it addresses; a key the command does not take is logged.
			ParameterDescriptor? parameter = entry.Descriptor.Parameters.FirstOrDefault(parameter => string.Equals(parameter.Key, key, StringComparison.Ordinal));

			if(parameter is not null)
			{
				line = line.Add(Parameter(parameter.Name, parameter.Key));
			}
			else
			{
				this.m_logger.LogWarning("The binding for {CommandId} names the key {Key}, which it does not take", seed.CommandId, key);
			}
		}

		// Each handed-over value is chained through Choose, which keeps the buffer and caret of
		// the state before it.
		CommandBarState state = this.Offer(line, 0, runnable);

		foreach(CommandBarValue chosen in seed.Chosen)
		{
			state = this.Choose(state.Line, state.Caret, chosen.Display, chosen.Id, runnable);
		}

		return state;
	}

	/// <summary>A page's seed: its bar, headed by its noun.</summary>
	private CommandBarState? OpenObject(string noun, IReadOnlySet<string> runnable)
	{
		// Only a noun that some runnable command accepts can head a bar.
		if(!this.CanOpenOnObject(noun, runnable))
		{
			return null;
		}

		return this.Offer(CommandLine.Empty.Add(CommandSegment.Object(noun)), 0, runnable);
	}

	/// <summary>
	/// The chips a commit of the chosen row adds to this line — null when there is nothing to add.
	/// </summary>
	private IReadOnlyList<CommandSegment>? Chosen(CommandLine line, string typed, CommandCompletion? selected, IReadOnlySet<string> runnable)
	{
		// Three cases, tried in order: a bare head noun, the row's command id, then the row's
		// word.
		SegmentResolver resolve = ExpectationEngine.Resolver(this.m_registry, runnable);

		// On a head-less line, a typed word that resolves to exactly one Object chip wins over the
		// highlighted row.
		if(line.Object is null && resolve(line, typed) is { } named && named.Count == 1
			&& named[0] is { Kind: CommandSegmentKind.Object })
		{
			// Without a head, a typed word that resolves to a single head chip is taken as it is.
			return named;
		}

		// A row that carries a runnable command id gives that command's chips. They start at the
		// article only when the line has no head.
		if(selected is { CommandId: { } id } && this.m_registry.ById(id, runnable) is { } entry)
		{
			return entry.Chips(atArticle: line.Object is null);
		}

		// Otherwise the row's word is resolved against the line; with no row the result is null.
		return selected is null ? null : resolve(line, selected.Word);
	}

	/// <summary>
	/// The line with the command the typed text names written as chips, or null when the text
	/// names no command. A leading word that names a noun opens that noun's bar first.
	/// </summary>
	private CommandLine? Naming(CommandLine line, CommandCompletion? selected, IReadOnlySet<string> runnable)
	{
		static bool IsVerb(CommandSegment segment) => segment.Kind == CommandSegmentKind.Verb;

		// The chips are kept and the buffer is cleared, so resolved chips can be appended and the
		// leftover text set again afterwards.
		CommandLine stripped = line.WithBuffer("");

		// With a single word, the resolved chips (which may come from the highlighted row) must
		// include a verb, or nothing is named.
		if(CommandLineService.HoldsOneWord(line.Buffer))
		{
			IReadOnlyList<CommandSegment>? named = this.Chosen(stripped, line.Buffer.Trim(), selected, runnable);

			if(named is null || !named.Any(IsVerb))
			{
				return null;
			}

			return stripped.AddRange(named);
		}

		// sent marks the end of the first word; detail is the text after it, and skipped marks the
		// end of detail's first word.
		string buffer = line.Buffer.Trim();
		int sent = TabCommitService.FirstWordEnd(buffer);
		string detail = buffer[sent..].TrimStart();
		int skipped = TabCommitService.FirstWordEnd(detail);

		if(stripped.Object is null)
		{
			// A first word that names a noun opens that noun's bar, and the second word names
			// the command in it.
			if(this.NamedObject(buffer[..sent], runnable) is { } objectNoun)
			{
				// The noun becomes the head chip, and the second word is then looked up as a
				// command within that noun's bar.
				CommandLine withNoun = stripped.Add(CommandSegment.Object(objectNoun));

				if(this.InFull(withNoun, detail[..skipped], runnable) is { } follows)
				{
					// Only text after the second word is left in the buffer. If the second word
					// names nothing, the code falls through and ignores the noun.
					return withNoun.AddRange(follows).WithBuffer(detail[skipped..].TrimStart());
				}
			}
		}

		// Without a noun path, the first word alone must name a command with a verb chip, and
		// everything after it stays as typed text.
		if(this.InFull(stripped, buffer[..sent], runnable) is not { } ran || !ran.Any(IsVerb))
		{
			return null;
		}

		return stripped.AddRange(ran).WithBuffer(detail);
	}

	/// <summary>
	/// The noun a word names: the first matching command whose object lists the word as one of
	/// its names.
	/// </summary>
	private string? NamedObject(string word, IReadOnlySet<string> runnable)
	{
		// The search is not limited to a noun, names are compared case-insensitively, and the
		// first match in the registry's order wins.
		return this.m_registry.Matching(word, runnable, null).Select(found => found.Entry.Object).FirstOrDefault(item => item.Names.Contains(word, StringComparer.OrdinalIgnoreCase))?.Noun;
	}

	/// <summary>
	/// Whether the text names the noun the head chip of the line stands for.
	/// </summary>
	private bool NamesHead(string text, IReadOnlyList<CommandSegment>? head, IReadOnlySet<string> runnable)
	{
		// False for a null or empty head, or when the first chip is not an Object. Otherwise the
		// nouns are compared ordinally.
		return head is { Count: >= 1 } && head[0] is { Kind: CommandSegmentKind.Object } segment
			&& string.Equals(this.NamedObject(text, runnable), segment.Argument, StringComparison.Ordinal);
	}

	/// <summary>
	/// The chips of the command a word names in full at this line, or null when it names none.
	/// Without an object, only a command named first by the word counts.
	/// </summary>
	private IReadOnlyList<CommandSegment>? InFull(CommandLine line, string word, IReadOnlySet<string> runnable)
	{
		string? noun = line.Object?.Argument;

		// With a head noun, any of the command's names counts. Without one, only a name the
		// command is named first by counts, and the chips then start at the article.
		return this.m_registry.Matching(word, runnable, noun).Select(found => found.Entry).FirstOrDefault(entry => noun is null ? entry.IsNamedFirstBy(word) : entry.IsNamedBy(word))?.Chips(atArticle: noun is null);
	}

	private CommandEntry? VerbOf(CommandLine line, IReadOnlySet<string>? runnable)
	{
		// A line without a verb chip has no entry, and the expectation is then worked out without
		// one.
		return line.Verb is { } verb ? this.m_registry.ById(verb.Argument, runnable) : null;
	}

	/// <summary>
	/// Whether what's typed is exactly one word — a buffer of whitespace is none.
	/// </summary>
	private static bool HoldsOneWord(string buffer)
	{
		string text = buffer.Trim();

		// Only the space character separates words. For example, "  archive " holds one word and
		// "move to" holds two.
		return text is { Length: > 0 } && !text.Contains(' ', StringComparison.Ordinal);
	}

	/// <summary>
	/// What the line wants right now, spoken as the bar's sign: a plain pointer while the verb is
	/// still being chosen, and the expectation's own prompt otherwise.
	/// </summary>
	private static string Asking(Expectation expectation) => expectation.Kind == ExpectationKind.Verb
		? CommandLineService.VerbPlaceholder : expectation.Prompt ?? "";

	/// <summary>
	/// Whether the line is waiting for a value of a parameter that has values to offer.
	/// </summary>
	private static bool Looking(Expectation expectation)
	{
		// True only for a Value expectation whose parameter has a value kind other than Text.
		return expectation is { Kind: ExpectationKind.Value, Parameter.Value: not CommandValueKind.Text };
	}

	/// <summary>
	/// The word under the caret: everything after the last space before it.
	/// </summary>
	private static string Word(string buffer, int caret)
	{
		// The caret is clamped into the buffer. With no space before the caret, the whole prefix
		// is the word.
		string typed = buffer[..System.Math.Clamp(caret, 0, buffer.Length)];
		int start = typed.LastIndexOf(' ') + 1;

		return typed[start..];
	}

	/// <summary>
	/// The history is shared: Run writes to it and Recall reads it.
	/// </summary>
	private readonly CommandRegistry m_registry;
	private readonly CompletionAggregator m_completions;
	private readonly CommandHistory m_history;
	private readonly ILogger<CommandLineService> m_logger;
}
