/*
 * The rules the invitation jobs rest on: an answer to an invitation goes through Google's calendar
 * when the meeting has a stored copy, and as a mailed reply built from the invitation's ICS when it
 * has none; and the answer known for a meeting ranks its stored copy's answer over the one recorded
 * as given. Runs the real route over a SQLite store in memory; only Google and the mail server are
 * stood in for.
 */
namespace dorlerex.Tests.Calendar;

using dorlerex.Core.Common.Async;
using dorlerex.Core.Common.Calendar;
using dorlerex.Core.Common.Mail;
using dorlerex.Shared.Data;
using dorlerex.Shared.Data.Entities;
using Google.Apis.Calendar.v3.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;

/// <summary>
/// Each test gets a fresh in-memory SQLite database holding one account, a route over the real
/// target finder, answer store and address lookup, and the invitation parsed once from the ICS
/// below. xUnit builds a new instance for each test, so no rows cross tests, and Dispose closing
/// the connection drops the database.
/// </summary>
public sealed class InvitationAnswerRouteTests : IDisposable
{
    private const string Reader = "reader@example.org";
    private const string Uid = "meeting-1@example.net";

    /// <summary>
    /// The invitation at sequence 2, with the reader as an attendee still needing action. The
    /// mailed-reply test expects this same UID and sequence 2 back, with the reader's new answer.
    /// </summary>
    private const string Ics =
        "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nMETHOD:REQUEST\r\nBEGIN:VEVENT\r\n" +
        "UID:" + Uid + "\r\nSEQUENCE:2\r\nDTSTAMP:20260101T090000Z\r\n" +
        "DTSTART:20300105T100000Z\r\nDTEND:20300105T110000Z\r\nSUMMARY:Planung\r\n" +
        "ORGANIZER;CN=Olga:mailto:olga@example.net\r\n" +
        "ATTENDEE;CN=Reader;PARTSTAT=NEEDS-ACTION:mailto:" + Reader + "\r\n" +
        "END:VEVENT\r\nEND:VCALENDAR\r\n";

    /// <summary>
    /// An in-memory SQLite database lives only while its connection is open, so this one connection
    /// is kept for the whole test and every context the factory makes shares it.
    /// </summary>
    private readonly SqliteConnection m_connection = new("Data Source=:memory:");
    private readonly Factory m_db;
    private readonly FakeGoogle m_google = new();
    private readonly FakeMailer m_mailer = new();
    private readonly InvitationAnswerRoute m_route;
    private readonly int m_accountId;
    private readonly ReceivedInvitation m_received;

    public InvitationAnswerRouteTests()
    {
        m_connection.Open();
        m_db = new Factory(new DbContextOptionsBuilder<MailDbContext>().UseSqlite(m_connection).Options);
        using (var db = m_db.CreateDbContext())
        {
            db.Database.EnsureCreated();
            var account = new MailAccountEntity { DisplayName = "Reader", EmailHint = Reader, AuthType = MailAuthType.Google };
            db.MailAccounts.Add(account);
            db.SaveChanges();
            // The key is generated by SaveChanges and read afterwards; every meeting key, request
            // and stored copy in these tests is tied to this id.
            m_accountId = account.Id;
        }

        var addresses = new AccountAddresses(m_db, new BackgroundWork(NullLogger<BackgroundWork>.Instance), NullLogger<AccountAddresses>.Instance);
        // Only Google and the mailer are fakes; the target finder, the answer store and the
        // address lookup all read the same SQLite database.
        m_route = new InvitationAnswerRoute(new InvitationTargets(m_db), new OwnAnswerStore(m_db), m_google, m_mailer, addresses,
            TimeProvider.System, NullLogger<InvitationAnswerRoute>.Instance);

        // The ICS sits in a single text/calendar part, and its Message-ID is what the mailed reply
        // must name in In-Reply-To.
        var invitation = new MimeMessage { MessageId = "invite-1@example.net", Body = new TextPart("calendar") { Text = Ics } };
        m_received = MessageInvitation.Read(invitation)!;
    }

    public void Dispose() => m_connection.Dispose();

    [Fact]
    public async Task Answer_WithStoredCopy_GoesThroughGoogleAndLandsOnTheCopy()
    {
        // The copy's Google id evt-1 is what the fake must receive as the answered event; its
        // database id keys the answer read back from TruthAsync.
        var eventId = StoreCopy("needsAction");
        var request = RequestFor(InvitationAnswer.Accepted);

        var target = await m_route.FindAsync(request);
        // DeliverAsync chooses the way from the target FindAsync returned: here a stored copy
        // exists, so Google is used.
        var delivery = await m_route.DeliverAsync(request, target, new DeliveryStages());

        Assert.Equal(AnswerOutcome.AppliedToReaders, delivery.Outcome);
        // Exactly one Google write and no mail prove that only the Google path ran.
        var (email, answered, answer) = Assert.Single(m_google.Answers);
        Assert.Equal((Reader, "evt-1", InvitationAnswer.Accepted), (email, answered.EventGoogleId, answer));
        Assert.Empty(m_mailer.Sent);
        // The copy was stored as needsAction and the fake writes nothing back, so reading Accepted
        // shows the route updated the stored copy itself.
        Assert.Equal(InvitationAnswer.Accepted, (await m_route.TruthAsync(target!))[eventId]);
        // The recorded answer under the request's key is written on this path, as on the mail
        // path.
        Assert.Equal(InvitationAnswer.Accepted, await new OwnAnswerStore(m_db).ReadAsync(request.Key));
    }

    [Fact]
    public async Task Answer_WithoutStoredCopy_MailsTheOrganiserAReplyBuiltFromTheInvitation()
    {
        // No StoreCopy here, so the database holds no calendar event for the UID.
        var request = RequestFor(InvitationAnswer.Declined);

        var target = await m_route.FindAsync(request);
        var delivery = await m_route.DeliverAsync(request, target, new DeliveryStages());

        // With no stored copy FindAsync yields null, and DeliverAsync with a null target falls
        // back to a mailed reply.
        Assert.Null(target);
        Assert.Equal(AnswerOutcome.ByMail, delivery.Outcome);
        Assert.Empty(m_google.Answers);
        var reply = Assert.Single(m_mailer.Sent);
        // The reply goes to the ORGANIZER's mailto address from the ICS and threads under the
        // invitation's Message-ID.
        Assert.Equal("olga@example.net", Assert.Single(reply.To.Mailboxes).Address);
        Assert.Equal("invite-1@example.net", reply.InReplyTo);
        // The calendar part is picked out by its MIME type and parsed back, so the checks read the
        // ICS itself rather than the mail's text.
        var calendar = reply.BodyParts.OfType<TextPart>().Single(part => part.ContentType.IsMimeType("text", "calendar"));
        var answered = InvitationReader.Read(calendar.Text)!;
        // A REPLY for the same UID and sequence 2 as the request, which iTIP needs so the
        // organiser's side can match it to the meeting.
        Assert.Equal((InvitationMethod.Reply, Uid, 2), (answered.Method, answered.Uid, answered.Sequence));
        // AnswerFrom reads the attendee entry for the given addresses; the reader's entry must now
        // say declined.
        Assert.Equal(InvitationAnswer.Declined, answered.AnswerFrom([Reader]));
        Assert.Equal(InvitationAnswer.Declined, await new OwnAnswerStore(m_db).ReadAsync(request.Key));
    }

    /// <summary>
    /// The recorded answer is always Declined: a copy saying accepted wins and yields Accepted,
    /// while a copy still at needsAction gives no answer of its own, so the recorded Declined is
    /// what is known.
    /// </summary>
    [Theory]
    [InlineData("accepted", InvitationAnswer.Accepted)]
    [InlineData("needsAction", InvitationAnswer.Declined)]
    public async Task Known_RanksTheStoredAnswerOverTheRecordedOne(string stored, InvitationAnswer expected)
    {
        StoreCopy(stored);
        // Built the same way as the request's key, so KnownAsync's key can be compared by
        // equality.
        var key = MeetingKey.Of(m_accountId, m_received.Meeting)!;
        await new OwnAnswerStore(m_db).WriteAsync(key, InvitationAnswer.Declined, DateTimeOffset.UtcNow);

        // The given moment lies before the meeting's start in both the ICS and the stored copy.
        var (known, answer) = await m_route.KnownAsync(m_accountId, m_received.Meeting, new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));

        Assert.Equal(key, known);
        Assert.Equal(KnownAnswer.Given(expected), answer);
    }

    /// <summary>
    /// Starts from KnownAnswer.Nothing and names the invitation message as the origin, which
    /// carries the parsed ICS the mail path builds its reply from.
    /// </summary>
    private AnswerRequest RequestFor(InvitationAnswer answer) =>
        new(MeetingKey.Of(m_accountId, m_received.Meeting)!, answer, KnownAnswer.Nothing,
            new AnswerOrigin.Message(m_accountId, m_received), null);

    /// <summary>The meeting's copy on the reader's primary calendar, answered as <paramref name="ownResponse"/>.</summary>
    private int StoreCopy(string ownResponse)
    {
        using var db = m_db.CreateDbContext();
        // A primary, owner-held calendar whose Google id is the reader's own address, the shape of
        // a user's own primary calendar.
        var calendar = new CalendarEntity { AccountId = m_accountId, GoogleId = Reader, Summary = Reader, IsPrimary = true, AccessRole = "owner" };
        // ICalUid equals the ICS UID, which ties the copy to the meeting; its start and end match
        // DTSTART and DTEND.
        var copy = new CalendarEventEntity
        {
            AccountId = m_accountId, Calendar = calendar, GoogleId = "evt-1", ICalUid = Uid, Summary = "Planung",
            Start = new DateTimeOffset(2030, 1, 5, 10, 0, 0, TimeSpan.Zero), End = new DateTimeOffset(2030, 1, 5, 11, 0, 0, TimeSpan.Zero),
            OwnResponse = ownResponse,
        };
        // The self attendee carries the same response as OwnResponse, so the copy gives one answer
        // in both places.
        copy.Attendees.Add(new CalendarAttendeeEntity { AccountId = m_accountId, Email = Reader, IsSelf = true, Response = ownResponse });
        db.CalendarEvents.Add(copy);
        db.SaveChanges();
        // Set by SaveChanges; callers use it as the key into TruthAsync's result.
        return copy.Id;
    }

    /// <summary>
    /// Hands out contexts over the shared open connection, so the route's contexts and the test's
    /// own see the same rows.
    /// </summary>
    private sealed class Factory(DbContextOptions<MailDbContext> options) : IDbContextFactory<MailDbContext>
    {
        public MailDbContext CreateDbContext() => new(options);
    }

    /// <summary>Google's calendar, taking every answer and finding no meeting of its own.</summary>
    private sealed class FakeGoogle : IGoogleInvitationCalendar
    {
        /// <summary>
        /// Each call's account email, target and answer, in call order.
        /// </summary>
        public List<(string Email, AnswerTarget Target, InvitationAnswer Answer)> Answers { get; } = [];

        public Task<GoogleAnswerResult> AnswerAsync(string accountEmail, AnswerTarget target, IReadOnlyCollection<string> readerAddresses,
            InvitationAnswer answer, DeliveryStages stages, CancellationToken cancellationToken = default)
        {
            Answers.Add((accountEmail, target, answer));
            // Always reports Written, so the Google path counts as succeeding.
            return Task.FromResult(GoogleAnswerResult.Written);
        }

        /// <summary>
        /// Returns no target, so a stored copy is the only source of one.
        /// </summary>
        public Task<AnswerTarget?> FindAsync(string accountEmail, AccountCalendar calendar, MeetingKey key, DeliveryStages? stages,
            CancellationToken cancellationToken = default) => Task.FromResult<AnswerTarget?>(null);

        /// <summary>
        /// Throws, as these tests do not expect the route to reach recurring occurrences.
        /// </summary>
        public Task<IReadOnlyList<Event>> OccurrencesAsync(string accountEmail, string calendarId, string masterId,
            CancellationToken cancellationToken = default) => throw new NotSupportedException();

        public Task<bool> AnswerOccurrenceAsync(string accountEmail, string calendarId, Event occurrence, IReadOnlyCollection<string> readerAddresses,
            bool isPrimaryCalendar, InvitationAnswer answer, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>The mail server, keeping what it was given to send.</summary>
    private sealed class FakeMailer : IInvitationMailer
    {
        public List<MimeMessage> Sent { get; } = [];

        public Task SendAsync(MailAccountEntity account, MimeMessage reply, CancellationToken cancellationToken = default)
        {
            // Nothing goes out; the reply is kept so a test can read its recipients, threading
            // header and calendar part.
            Sent.Add(reply);
            return Task.CompletedTask;
        }
    }
}
