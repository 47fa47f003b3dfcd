/*
 * Pulls the test-profile option and the path after it out of an entry point's arguments. It
 * returns that path, or null when the option is absent, and every other argument in its original
 * order.
 */
namespace dorlerex.Core.Common.TestRun;

/**
 * <summary>
 *   The one argument-handling spot: the entry points hand their arguments through here and
 *   receive the profile's path and what is left of the arguments. A profile that the application
 *   cannot work with is not a reason to run without it - <see cref="FaultExitCode"/>.
 * </summary>
 */
public sealed record TestProfileArguments(string? ProfilePath, IReadOnlyList<string> Remaining)
{
    /** <summary>The command-line option that names the profile file.</summary> */
    public const string ProfileOption = "--e2e-profile";

    /**
     * <summary>The process exit code for a profile the application could not use - which is not the <c>1</c> of an error inside a run.</summary>
     */
    public const int FaultExitCode = 2;

    /**
     * <param name="args">The entry point's <c>args</c>.</param>
     * <exception cref="ArgumentException">
     *   <see cref="ProfileOption"/> given twice or without a path.
     * </exception>
     */
    public static TestProfileArguments Parse(IReadOnlyList<string> args) {
        ArgumentNullException.ThrowIfNull(args);

        string? path = null;
        List<string> remaining = new(args.Count);

        for(int index = 0; index < args.Count; index++) {
            // Matching is exact and case-sensitive, so any other spelling of the option is left
            // among the remaining arguments.
            if(!String.Equals(args[index], ProfileOption, StringComparison.Ordinal)) {
                remaining.Add(args[index]);
                continue;
            }

            if(path is not null) {
                throw new ArgumentException($"{ProfileOption} is given more than once.", nameof(args));
            }

            // The path must exist, not be blank, and not look like another option:
            // ["--e2e-profile", "--x"] throws instead of taking "--x" as the file.
            if(index + 1 >= args.Count || String.IsNullOrWhiteSpace(args[index + 1]) || args[index + 1].StartsWith("--", StringComparison.Ordinal)) {
                throw new ArgumentException($"{ProfileOption} needs a file path after it.", nameof(args));
            }

            // The pre-increment moves past the path, so the loop neither adds it to the remaining
            // arguments nor reads it as an option.
            path = args[++index];
        }

        return new TestProfileArguments(path, remaining);
    }
}
