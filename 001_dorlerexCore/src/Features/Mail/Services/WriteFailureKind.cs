/*
 * Passing, the zero value, sits beside lasting and sign-in failures.
 */
namespace dorlerex.Core.Features.Mail.Services;

public enum WriteFailureKind
{
	Passing,
	Lasting,
	SignIn,
}
