using System.Security.Permissions;
using System.Security.Principal;

namespace ALVORIA.CrmDataProvider.NetworkIO
{
	/// <summary>
	/// Different constant values used with LogonUser function.
	/// Refer MSDN LogonUser function documentation for more info.
	/// </summary>
	public enum LogonType : int
	{
		/// <summary>
		/// Values equal the Win32 LOGON32_* constants of the same names. Renumbering changes the
		/// logon kind requested.
		/// </summary>
		LOGON32_LOGON_INTERACTIVE = 2,
		LOGON32_LOGON_NETWORK = 3,
		LOGON32_LOGON_BATCH = 4,
		LOGON32_LOGON_SERVICE = 5,
		LOGON32_LOGON_UNLOCK = 7,
		LOGON32_LOGON_NETWORK_CLEARTEXT = 8,
		LOGON32_LOGON_NEW_CREDENTIALS = 9,
	}

	public enum LogonProvider : int
	{
		/// <summary>
		/// Zero lets the system pick the logon provider.
		/// </summary>
		LOGON32_PROVIDER_DEFAULT = 0,
		LOGON32_PROVIDER_WINNT35 = 1,
		LOGON32_PROVIDER_WINNT40 = 2,
		LOGON32_PROVIDER_WINNT50 = 3
	}

	
}
