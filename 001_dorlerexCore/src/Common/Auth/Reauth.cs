/*
 * Results of signing an account in again; Failed covers every other ending.
 */
namespace dorlerex.Core.Common.Auth;

public enum Reauth
{
	/// <summary>A token of the same account is stored again.</summary>
	Renewed,
	/// <summary>The browser signed in under another e-mail address.</summary>
	WrongAccount,
	Failed
}
