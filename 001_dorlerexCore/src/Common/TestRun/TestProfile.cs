/*
 * Loads the JSON test-profile file, validates its allow-list of recipients and hands its optional
 * Google section to TestProfileGoogleSection.Read. The result can be kept in the process-wide
 * Current slot that the guards and the token consent read. Activate is the once-only entry that
 * sets Current, while Read does the same parsing without storing anything. A failure to find, read
 * or parse the file, or a malformed list, surfaces as an InvalidDataException whose message starts
 * with the file's full path, built by Fault.
 */
using System.Text.Json;

namespace dorlerex.Core.Common.TestRun;

/**
 * <summary>
 *   The process-wide test-profile file: the allow-list messages may be sent to and the Google
 *   accounts a provider may add. Read once at start-up (<see cref="Activate"/>) and consulted while
 *   the process runs.
 * </summary>
 */
public sealed class TestProfile
{
    /** The allow-list section's property - also the prefix of every fault it reports. */
    public const string AllowedRecipientsProperty = "allowedRecipients";

    /**
     * <summary>The profile <see cref="Activate"/>d for this process, or <c>null</c> under a human's run of the application.</summary>
     */
    public static TestProfile? Current { get; private set; }

    /** <summary>The full path the profile was read from - it names the file in the prefix of every fault.</summary> */
    public string FilePath { get; }

    /**
     * <summary>Exact addresses, or whole domains as <c>@domain</c> - nothing is allowed that is not an entry of this list.</summary>
     */
    public IReadOnlyList<string> AllowedRecipients { get; }

    /**
     * <summary>The Google section - <c>null</c> when the profile names no Google account.</summary>
     */
    public TestProfileGoogleSection? Google { get; }

    private TestProfile(string filePath, IReadOnlyList<string> allowedRecipients, TestProfileGoogleSection? google) {
        FilePath = filePath;
        AllowedRecipients = allowedRecipients;
        Google = google;
    }

    /**
     * <summary>Reads <paramref name="path"/> and keeps it as the run's profile.</summary>
     * <param name="path">
     *   Filename with or without a path, relative paths counted from the current directory.
     * </param>
     * <exception cref="InvalidDataException">
     *   The file is missing, not JSON, or without an allow-list - exactly the profile a run asked
     *   for could not be worked with.
     * </exception>
     */
    public static TestProfile Activate(string path) {
        // A second activation is refused even for the same path. Current is assigned only after
        // Read returns, so a failing file leaves no profile active.
        if(Current is not null) {
            throw new InvalidOperationException($"The test profile '{Current.FilePath}' is already active.");
        }

        return Current = Read(path);
    }

    /**
     * <summary>Reads <paramref name="path"/> without keeping it.</summary>
     * <exception cref="InvalidDataException">See <see cref="Activate"/>.</exception>
     */
    public static TestProfile Read(string path) {
        // An undefined environment variable reaches us as a blank path - which GetFullPath would
        // turn into a directory, and report as not being JSON.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // GetFullPath resolves a relative name against the current directory, so fault messages
        // always show where the file was actually sought.
        string fullPath = Path.GetFullPath(path);

        string json;
        // The missing-file filter comes first because FileNotFoundException and
        // DirectoryNotFoundException derive from IOException; the later filter would otherwise
        // report them as unreadable.
        try {
            json = File.ReadAllText(fullPath);
        } catch(Exception e) when(e is FileNotFoundException or DirectoryNotFoundException) {
            throw Fault(fullPath, "the file does not exist", e);
        } catch(Exception e) when(e is IOException or UnauthorizedAccessException) {
            throw Fault(fullPath, $"the file cannot be read: {e.Message}", e);
        }

        try {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            // C# evaluates arguments left to right, so EntriesOf has already rejected a non-object
            // root before GoogleOf calls TryGetProperty on it, which would throw for one.
            // EntriesOf's own faults are InvalidDataException, not JsonException, and pass the
            // catch below untouched.
            return new TestProfile(fullPath, EntriesOf(fullPath, root), GoogleOf(fullPath, root));
        } catch(JsonException e) {
            throw Fault(fullPath, $"the file is not valid JSON: {e.Message}", e);
        }
    }

    /** <summary>A whole address - an entry with something before its @.</summary> */
    internal static bool IsFullAddress(string text) =>
        IsEntry(text) && !text.StartsWith('@');

    /** Reports a fault with the file's full path in the prefix. */
    internal static InvalidDataException Fault(string fullPath, string fault, Exception? inner = null) =>
        new($"Test profile '{fullPath}': {fault}.", inner);

    private static TestProfileGoogleSection? GoogleOf(string fullPath, JsonElement root) {
        if(!root.TryGetProperty("google", out JsonElement google)) {
            return null;
        }

        return TestProfileGoogleSection.Read(fullPath, google);
    }

    private static List<string> EntriesOf(string fullPath, JsonElement root) {
        if(root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(AllowedRecipientsProperty, out JsonElement list)
            || list.ValueKind != JsonValueKind.Array) {
            throw Fault(fullPath, $"the file holds no '{AllowedRecipientsProperty}' array");
        }

        List<string> entries = [];
        foreach(JsonElement element in list.EnumerateArray()) {
            // A non-string element becomes null and is refused like a malformed string.
            string? entry = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
            if(entry is null || !IsEntry(entry)) {
                // entries.Count doubles as the element's index, since every earlier element was
                // added; a bad third element reports "entry 2".
                throw Fault(fullPath, $"entry {entries.Count} ({element.GetRawText()}) is neither an address nor an @domain");
            }

            entries.Add(entry);
        }

        if(entries.Count == 0) {
            throw Fault(fullPath, $"'{AllowedRecipientsProperty}' holds no entry");
        }

        return entries;
    }

    /** An address or an @domain: no whitespace, a single @, and something after it. */
    private static bool IsEntry(string entry) {
        if(entry.Any(char.IsWhiteSpace)) {
            return false;
        }

        int at = entry.IndexOf('@');
        return at >= 0 && at == entry.LastIndexOf('@') && at < entry.Length - 1;
    }
}
