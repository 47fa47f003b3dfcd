/*
 * Produces, as plain strings, every SQL statement the mail full-text index needs. These are a view
 * joining each message to its optional text row, an FTS5 table that reads that view as its
 * external content, and six triggers that copy writes on both tables into the index. Private
 * helpers build every trigger body from one column-expression template, so the values removed
 * always match the values added. Creation runs in list order, and dropping works backwards with
 * the triggers first.
 */
namespace dorlerex.Shared.Data.Search;

/// <summary>
/// The SQL for the full-text index, defined once.
///
/// Queries depend on it, migrations create it, repair drops and rebuilds it, and the
/// integrity check reads it: those have to be the same statements or the index goes quietly
/// stale. "Should be the same" tends not to be.
///
/// External content rather than a second copy of the text: the index stores a reference into
/// <c>MailMessages</c> and keeps its own terms. The triggers that hold the two in step are the
/// whole of the synchronization, so nothing that writes mail needs to know the index exists.
/// </summary>
public static class MailSearchSchema
{
    public const string IndexTable = "MailSearch";
    public const string ContentView = "MailSearchContent";

    // Fixed rather than read from the database so that a query built at one moment still means
    // the same thing if the index is dropped and rebuilt underneath it, which it is, routinely.
    public const string SubjectColumn = "Subject";
    public const string SenderColumn = "Sender";
    public const string RecipientsColumn = "Recipients";
    public const string BodyColumn = "Body";

    /// <summary>
    /// Both are FTS5 commands: writing to the column named after the table either repopulates the
    /// whole index from the content view or checks it, raising an error on any mismatch.
    /// </summary>
    public const string RebuildStatement = "INSERT INTO MailSearch(MailSearch) VALUES('rebuild')";
    public const string IntegrityCheckStatement = "INSERT INTO MailSearch(MailSearch) VALUES('integrity-check')";

    /// <summary>
    /// Declared ahead of ObjectNames and DropStatements because static initializers run in textual
    /// order; moved below them, it would still be null when they read it.
    /// </summary>
    public static IReadOnlyList<string> TriggerNames { get; } =
    [
        "MailSearch_MessageInserted",
        "MailSearch_MessageUpdated",
        "MailSearch_MessageDeleting",
        "MailSearch_TextInserted",
        "MailSearch_TextUpdated",
        "MailSearch_TextDeleted"
    ];

    public static IReadOnlyList<string> ObjectNames { get; } =
        [ContentView, IndexTable, .. TriggerNames];

    public static IReadOnlyList<string> CreateStatements { get; } = Create();
    public static IReadOnlyList<string> DropStatements { get; } = Drop();

    /// <summary>
    /// Keeps the same order as the FTS5 columns and as the four expressions Values produces, and
    /// the three must line up position by position.
    /// </summary>
    private const string Columns = $"{SubjectColumn}, {SenderColumn}, {RecipientsColumn}, {BodyColumn}";

    /// <summary>
    /// Repeats the view's expressions for one row alias, because an FTS5 delete must be given
    /// exactly the values that were indexed. For example, To 'a@x', Cc NULL and Bcc 'b@y' give the
    /// recipients 'a@x  b@y', with two spaces.
    /// </summary>
    private static string Values(string row, string body) => $"""
        {row}{SubjectColumn},
               {row}"From",
               {row}"To" || ' ' || IFNULL({row}Cc, '') || ' ' || IFNULL({row}Bcc, ''),
               {body}
        """;

    /// <summary>
    /// A missing text row gives an empty body, matching the view's LEFT JOIN with IFNULL.
    /// </summary>
    private static string BodyOf(string id) =>
        $"IFNULL((SELECT Text FROM MailMessageTexts WHERE MessageId = {id}), '')";

    /// <summary>
    /// The 'delete' command drops the terms for this rowid and these values without touching
    /// MailMessages.
    /// </summary>
    private static string Remove(string id, string values) => $"""
        INSERT INTO {IndexTable}({IndexTable}, rowid, {Columns})
            VALUES ('delete', {id}, {values})
        """;

    private static string Add(string id, string values) => $"""
        INSERT INTO {IndexTable}(rowid, {Columns})
            VALUES ({id}, {values})
        """;

    // For a body, which lives on its own row. The select is what keeps this safe to fire
    // unconditionally: it yields nothing when the message no longer exists, so deleting a
    // message removes the index entry only once.
    private static string RemoveVia(string messageId, string body) => $"""
        INSERT INTO {IndexTable}({IndexTable}, rowid, {Columns})
            SELECT 'delete', m.Id, {Values("m.", body)}
              FROM MailMessages AS m WHERE m.Id = {messageId}
        """;

    /// <summary>
    /// No row comes back for a missing message, so text without a message is never indexed.
    /// </summary>
    private static string AddVia(string messageId, string body) => $"""
        INSERT INTO {IndexTable}(rowid, {Columns})
            SELECT m.Id, {Values("m.", body)}
              FROM MailMessages AS m WHERE m.Id = {messageId}
        """;

    /// <summary>
    /// A new message is indexed with an empty body, and its text row's insert trigger then swaps
    /// that entry for one with the text. For message 7, (7, …, '') goes out and (7, …, text) comes
    /// in. The delete trigger runs BEFORE so the body can still be read for the delete values.
    /// </summary>
    private static IReadOnlyList<string> Create() =>
    [
        $"""
        CREATE VIEW {ContentView} AS
        SELECT m.Id AS rowid,
               m.{SubjectColumn} AS {SubjectColumn},
               m."From" AS {SenderColumn},
               m."To" || ' ' || IFNULL(m.Cc, '') || ' ' || IFNULL(m.Bcc, '') AS {RecipientsColumn},
               IFNULL(t.Text, '') AS {BodyColumn}
          FROM MailMessages AS m
          LEFT JOIN MailMessageTexts AS t ON t.MessageId = m.Id
        """,

        $"""
        CREATE VIRTUAL TABLE {IndexTable} USING fts5(
            {SubjectColumn},
            {SenderColumn},
            {RecipientsColumn},
            {BodyColumn},
            content = '{ContentView}',
            content_rowid = 'rowid',
            tokenize = 'unicode61 remove_diacritics 2',
            prefix = '2 3'
        )
        """,

        $"""
        CREATE TRIGGER MailSearch_MessageInserted AFTER INSERT ON MailMessages BEGIN
            {Add("new.Id", Values("new.", "''"))};
        END
        """,

        // Every column the index reads off the message row.
        $"""
        CREATE TRIGGER MailSearch_MessageUpdated
        AFTER UPDATE OF {SubjectColumn}, "From", "To", Cc, Bcc ON MailMessages BEGIN
            {Remove("old.Id", Values("old.", BodyOf("old.Id")))};
            {Add("new.Id", Values("new.", BodyOf("new.Id")))};
        END
        """,

        $"""
        CREATE TRIGGER MailSearch_MessageDeleting BEFORE DELETE ON MailMessages BEGIN
            {Remove("old.Id", Values("old.", BodyOf("old.Id")))};
        END
        """,

        $"""
        CREATE TRIGGER MailSearch_TextInserted AFTER INSERT ON MailMessageTexts BEGIN
            {RemoveVia("new.MessageId", "''")};
            {AddVia("new.MessageId", "new.Text")};
        END
        """,

        $"""
        CREATE TRIGGER MailSearch_TextUpdated AFTER UPDATE OF Text ON MailMessageTexts BEGIN
            {RemoveVia("old.MessageId", "old.Text")};
            {AddVia("new.MessageId", "new.Text")};
        END
        """,

        $"""
        CREATE TRIGGER MailSearch_TextDeleted AFTER DELETE ON MailMessageTexts BEGIN
            {RemoveVia("old.MessageId", "old.Text")};
            {AddVia("old.MessageId", "''")};
        END
        """
    ];

    /// <summary>
    /// IF EXISTS lets this run where some or none of the objects exist, and the triggers go first
    /// so no mail write fires into a missing index.
    /// </summary>
    private static IReadOnlyList<string> Drop()
    {
        var statements = new List<string>();

        statements.AddRange(TriggerNames.Select(name => $"DROP TRIGGER IF EXISTS {name}"));
        statements.Add($"DROP TABLE IF EXISTS {IndexTable}");
        statements.Add($"DROP VIEW IF EXISTS {ContentView}");

        return statements;
    }
}
