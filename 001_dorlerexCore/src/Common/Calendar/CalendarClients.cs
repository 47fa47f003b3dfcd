/*
 * Opens a Google Calendar service per account by fetching that account's credential and aiming the
 * client at the configured calendar endpoint; each call builds a new disposable service the caller
 * owns.
 */
using Google.Apis.Calendar.v3;
using dorlerex.Core.Common.Auth;

namespace dorlerex.Core.Common.Calendar;

/// <summary>
/// Builds authorized Google Calendar service handles per account - the calendar sibling of
/// <c>GmailClients</c>.
/// </summary>
public sealed class CalendarClients(IGoogleAuthService auth, GoogleEndpoints endpoints)
{
    public async Task<CalendarService> CreateAsync(string accountEmail, CancellationToken cancellationToken = default)
    {
        var credential = await auth.GetCredentialAsync(accountEmail, cancellationToken);
        return new CalendarService(GoogleApi.Initializer(credential, endpoints.Calendar));
    }
}
