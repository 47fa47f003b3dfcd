/*
 * Gates the add of a Google account against the active test profile's account list, throwing an
 * exception that carries the refused address.
 */
namespace dorlerex.Core.Common.TestRun;

/**
 * <summary>
 *   Refuses an add of a Google account that no test profile names. No profile - the situation of
 *   every run a human starts - means every account is allowed; a profile without a Google section
 *   allows none.
 * </summary>
 */
public sealed class GoogleAccountGuard
{
    private readonly IReadOnlyList<string>? m_allowed;

    public GoogleAccountGuard(TestProfile? profile) {
        // Three states come out of this. No profile leaves null, and Check allows anything. A
        // profile without a Google section gives an empty list that refuses everything. Otherwise
        // the list is its accounts.
        m_allowed = profile is null ? null : profile.Google?.Accounts ?? Array.Empty<string>();
    }

    /**
     * <summary>Decides an add of <paramref name="address"/>.</summary>
     * <exception cref="GoogleAccountRefusedException"><paramref name="address"/> is not one of the profile's accounts.</exception>
     */
    public void Check(string address) {
        ArgumentNullException.ThrowIfNull(address);

        if(m_allowed is not null && !m_allowed.Contains(address, StringComparer.OrdinalIgnoreCase)) {
            throw new GoogleAccountRefusedException(address);
        }
    }
}

/** <summary>Thrown by <see cref="GoogleAccountGuard"/>, naming the refused account.</summary> */
public sealed class GoogleAccountRefusedException : Exception
{
    public GoogleAccountRefusedException(string address)
        : base($"Refused by the test profile: Google account {address}.") {
        Address = address;
    }

    public string Address { get; }
}
