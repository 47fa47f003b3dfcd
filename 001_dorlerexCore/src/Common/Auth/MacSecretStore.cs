/*
 * Stores string secrets as generic-password items in the macOS login Keychain, all under one fixed
 * service name, with the caller's key as the account. Each operation builds Core Foundation
 * strings and a query dictionary through the nested Native class, calls one SecItem function, and
 * releases every object it created in nested finally blocks, so neither a bad status nor an
 * exception leaks them. Set is a delete followed by an add. Get returns null when nothing matches,
 * and Delete and Clear treat a missing item as success. Native resolves the framework constants
 * once, in its static constructor, on first use.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace dorlerex.Core.Common.Auth;

using CFAllocatorRef = nint;
using CFDictionaryRef = nint;
using CFStringRef = nint;
using CFTypeRef = nint;
using OSStatus = int;

/// <summary>
/// A <see cref="ISecretStore"/> backed by the macOS login Keychain, reached through the
/// Security framework's C API (<c>SecItemAdd</c>/<c>SecItemCopyMatching</c>/<c>SecItemDelete</c>).
/// <para>
/// The framework's constant symbols are data pointers, read through <see cref="NativeLibrary"/>.
/// </para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class MacSecretStore : ISecretStore
{
	/// <summary>
	/// Every item this store writes shares this service, which is what lets Clear remove all of
	/// them and nothing else.
	/// </summary>
	private const string Service = "com.dorlerex.secrets";

	public string? Get(string key)
	{
		nint service = Native.CFString(Service);
		nint account = Native.CFString(key);
		try
		{
			// ReturnData together with MatchLimitOne asks for the bytes of a single matching item,
			// delivered as a CFData in result.
			nint query = Native.Dictionary(
				[Native.SecClass, Native.AttrService, Native.AttrAccount, Native.ReturnData, Native.MatchLimit],
				[Native.ClassGenericPassword, service, account, Native.BooleanTrue, Native.MatchLimitOne]);
			try
			{
				OSStatus status = Native.SecItemCopyMatching(query, out nint result);
				// Any non-success status, including item not found, is reported as no secret.
				if (status != Native.ErrSecSuccess || result == 0)
					return null;

				try
				{
					return Native.CFDataToString(result);
				}
				finally
				{
					// A Copy function hands ownership of result to this call, so it is released
					// here after its bytes have been copied out.
					Native.CFRelease(result);
				}
			}
			finally
			{
				Native.CFRelease(query);
			}
		}
		finally
		{
			Native.CFRelease(service);
			Native.CFRelease(account);
		}
	}

	public void Set(string key, string value)
	{
		// SecItemAdd fails with errSecDuplicateItem if an item with the same class/service/account
		// already exists, so add is paired with an unconditional delete rather than trying to
		// distinguish the two cases first.
		Delete(key);

		nint service = Native.CFString(Service);
		nint account = Native.CFString(key);
		// Stored as UTF-8 bytes, the same encoding CFDataToString decodes on the way back.
		nint data = Native.CFData(Encoding.UTF8.GetBytes(value));
		try
		{
			// AccessibleAfterFirstUnlock lets the item be read once the machine has been unlocked
			// after boot, not only while it is unlocked.
			nint query = Native.Dictionary(
				[Native.SecClass, Native.AttrService, Native.AttrAccount, Native.ValueData, Native.AttrAccessible],
				[Native.ClassGenericPassword, service, account, data, Native.AccessibleAfterFirstUnlock]);
			try
			{
				// This runs after the delete above, so when it throws the old value is already
				// gone and Get returns null.
				OSStatus status = Native.SecItemAdd(query, nint.Zero);
				if (status != Native.ErrSecSuccess)
					throw new InvalidOperationException($"Keychain SecItemAdd failed with OSStatus {status}.");
			}
			finally
			{
				Native.CFRelease(query);
			}
		}
		finally
		{
			Native.CFRelease(service);
			Native.CFRelease(account);
			Native.CFRelease(data);
		}
	}

	public void Delete(string key)
	{
		nint service = Native.CFString(Service);
		nint account = Native.CFString(key);
		try
		{
			nint query = Native.Dictionary(
				[Native.SecClass, Native.AttrService, Native.AttrAccount],
				[Native.ClassGenericPassword, service, account]);
			try
			{
				OSStatus status = Native.SecItemDelete(query);
				// A missing item counts as success, so deleting an absent key does nothing and
				// Set's leading delete works on the first store.
				if (status != Native.ErrSecSuccess && status != Native.ErrSecItemNotFound)
					throw new InvalidOperationException($"Keychain SecItemDelete failed with OSStatus {status}.");
			}
			finally
			{
				Native.CFRelease(query);
			}
		}
		finally
		{
			Native.CFRelease(service);
			Native.CFRelease(account);
		}
	}

	public void Clear()
	{
		nint service = Native.CFString(Service);
		try
		{
			// Without an account attribute, the query matches every generic password under this
			// service.
			nint query = Native.Dictionary(
				[Native.SecClass, Native.AttrService],
				[Native.ClassGenericPassword, service]);
			try
			{
				OSStatus status = Native.SecItemDelete(query);
				if (status != Native.ErrSecSuccess && status != Native.ErrSecItemNotFound)
					throw new InvalidOperationException($"Keychain SecItemDelete (clear) failed with OSStatus {status}.");
			}
			finally
			{
				Native.CFRelease(query);
			}
		}
		finally
		{
			Native.CFRelease(service);
		}
	}

	/// <summary>
	/// The framework entry points and the constant objects they are driven with.
	/// </summary>
	[System.Runtime.Versioning.SupportedOSPlatform("macos")]
	private static class Native
	{
		private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
		private const string Security = "/System/Library/Frameworks/Security.framework/Security";

		// kCFStringEncodingUTF8
		private const uint EncodingUtf8 = 0x08000100;

		/// <summary>
		/// The only statuses the code compares against; any other value is put into the exception
		/// message.
		/// </summary>
		public const int ErrSecSuccess = 0;
		public const int ErrSecItemNotFound = -25300;

		// The framework's exported constant symbols are data, not functions: each one's address holds
		// the constant, and NativeLibrary.GetExport returns that address rather than one to call.
		public static readonly nint SecClass;
		public static readonly nint ClassGenericPassword;
		public static readonly nint AttrService;
		public static readonly nint AttrAccount;
		public static readonly nint ValueData;
		public static readonly nint ReturnData;
		public static readonly nint MatchLimit;
		public static readonly nint MatchLimitOne;
		public static readonly nint AttrAccessible;
		public static readonly nint AccessibleAfterFirstUnlock;

		public static readonly nint BooleanTrue;

		/// <summary>
		/// Passed to every CFDictionaryCreate, so the dictionary retains its keys and values and
		/// releases them when it is released itself.
		/// </summary>
		private static readonly nint KeyCallBacks;

		private static readonly nint ValueCallBacks;

		static Native()
		{
			// If a framework fails to load or a symbol is missing, this throws, and the type
			// initializer then fails on every later use of Native in the process.
			nint security = NativeLibrary.Load(Security);
			SecClass = Deref(security, "kSecClass");
			ClassGenericPassword = Deref(security, "kSecClassGenericPassword");
			AttrService = Deref(security, "kSecAttrService");
			AttrAccount = Deref(security, "kSecAttrAccount");
			ValueData = Deref(security, "kSecValueData");
			ReturnData = Deref(security, "kSecReturnData");
			MatchLimit = Deref(security, "kSecMatchLimit");
			MatchLimitOne = Deref(security, "kSecMatchLimitOne");
			AttrAccessible = Deref(security, "kSecAttrAccessible");
			AccessibleAfterFirstUnlock = Deref(security, "kSecAttrAccessibleAfterFirstUnlock");

			nint coreFoundation = NativeLibrary.Load(CoreFoundation);
			BooleanTrue = Deref(coreFoundation, "kCFBooleanTrue");
			// Left undereferenced, because CFDictionaryCreate takes a pointer to each callback
			// struct, and that pointer is the symbol's own address.
			KeyCallBacks = NativeLibrary.GetExport(coreFoundation, "kCFTypeDictionaryKeyCallBacks");
			ValueCallBacks = NativeLibrary.GetExport(coreFoundation, "kCFTypeDictionaryValueCallBacks");
		}

		/// <summary>
		/// <c>CFStringCreateWithBytes</c>; kept private, <see cref="CFString"/> is the only caller.
		/// </summary>
		[DllImport(CoreFoundation, EntryPoint = "CFStringCreateWithBytes")]
		private static extern CFStringRef CFStringCreateWithBytes(
			CFAllocatorRef alloc,
			byte[] bytes,
			nint numBytes,
			uint encoding,
			[MarshalAs(UnmanagedType.U1)] bool isExternalRepresentation);

		[DllImport(CoreFoundation, EntryPoint = "CFRelease")]
		public static extern void CFRelease(nint cf);

		[DllImport(CoreFoundation, EntryPoint = "CFDataCreate")]
		private static extern CFTypeRef CFDataCreate(CFAllocatorRef alloc, byte[] bytes, nint length);

		[DllImport(CoreFoundation, EntryPoint = "CFDataGetLength")]
		private static extern nint CFDataGetLength(CFTypeRef data);

		[DllImport(CoreFoundation, EntryPoint = "CFDataGetBytePtr")]
		private static extern nint CFDataGetBytePtr(CFTypeRef data);

		// Called with the addresses of kCFTypeDictionaryKeyCallBacks / kCFTypeDictionaryValueCallBacks,
		// so the retain/release/equal callbacks the framework ships are used.
		[DllImport(CoreFoundation, EntryPoint = "CFDictionaryCreate")]
		private static extern CFDictionaryRef CFDictionaryCreate(
			CFAllocatorRef alloc,
			nint[] keys,
			nint[] values,
			nint numValues,
			nint keyCallBacks,
			nint valueCallBacks);

		/// <summary>
		/// Takes <c>SecItemAdd</c>'s own pointer-sized parameters as <c>nint</c>, with
		/// <see cref="nint.Zero"/> standing in for a result reference that is not asked for.
		/// </summary>
		[DllImport(Security, EntryPoint = "SecItemAdd")]
		public static extern OSStatus SecItemAdd(nint attributes, nint result);

		[DllImport(Security, EntryPoint = "SecItemCopyMatching")]
		public static extern OSStatus SecItemCopyMatching(nint query, out nint result);

		[DllImport(Security, EntryPoint = "SecItemDelete")]
		public static extern OSStatus SecItemDelete(nint query);

		/// <summary>
		/// A new <c>CFStringRef</c> the caller must release with <c>CFRelease</c>.
		/// </summary>
		public static nint CFString(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			// The length is the UTF-8 byte count, not the character count: a key "é" is one
			// character but two bytes. Passing false means no byte-order mark is expected.
			return CFStringCreateWithBytes(nint.Zero, bytes, bytes.Length, EncodingUtf8, false);
		}

		public static nint CFData(byte[] bytes) => CFDataCreate(nint.Zero, bytes, bytes.Length);

		/// <summary>
		/// The dictionary retains service, account and data through the callbacks, so callers
		/// release them separately from the query.
		/// </summary>
		public static nint Dictionary(nint[] keys, nint[] values) =>
			CFDictionaryCreate(nint.Zero, keys, values, keys.Length, KeyCallBacks, ValueCallBacks);

		/// <summary>
		/// Reads a <c>CFDataRef</c>'s bytes back immediately, rather than handing out the underlying
		/// pointer after the caller's <c>CFRelease</c> would have freed it out from under it.
		/// </summary>
		public static string CFDataToString(nint data)
		{
			// Example: a stored "abc" comes back as a CFData of length 3, which is copied into a
			// 3-byte array and decoded as UTF-8 while result is still alive.
			nint length = CFDataGetLength(data);
			nint pointer = CFDataGetBytePtr(data);

			byte[] copy = new byte[(int)length];
			Marshal.Copy(pointer, copy, 0, copy.Length);
			return Encoding.UTF8.GetString(copy);
		}

		/// <summary>
		/// Reads a framework's exported <i>constant symbol</i> rather than a callback: the symbol's
		/// storage holds the object itself, so the object is the dereferenced pointer.
		/// </summary>
		private static nint Deref(nint library, string symbol) => Marshal.ReadIntPtr(
			NativeLibrary.GetExport(library, symbol));
	}
}
