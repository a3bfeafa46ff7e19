/*
 * Supplies licenses to the .NET LicenseManager by running a license check through CheckLicense,
 * either on the calling thread or on a BackgroundWorker, and then calls
 * Internals.LicenseBroker.CheckFinished. GetLicense and InitializeLicense are the entry points.
 * The worker handlers and InitializeLicense hold SyncRoot while they make those calls. Static
 * fields hold state shared by every instance, such as the reentrancy and one-time initialization
 * flags, while each instance keeps its own xorshift generator state. Helpers build messages and
 * paths from decoded resource strings and the assembly's folder, and hash strings to hex text.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using App.Security;

namespace Licensing;

[DesignTimeVisible(false)]
internal partial class LicenseCheckProvider : LicenseProvider
{
	private const int LicenseCheckValue = 1718264361;

	/// <summary>
	/// This is 1/2^31. Multiplying a 31-bit value (0..2^31-1) by it gives a fraction in [0, 1).
	/// </summary>
	private const double InvTwoPow31 = 4.656612873077393E-10;

	/// <summary>
	/// This is 1/2^32. It scales a full 32-bit word into [0, 1) when NextRandomInRange works with a
	/// range wider than an int.
	/// </summary>
	private const double InvTwoPow32 = 2.3283064365386963E-10;

	private const uint SeedOne = 842502087u;

	private const uint SeedTwo = 3579807591u;

	private const uint SeedThree = 273326509u;

	private const uint GenericWrite = 1073741824u;

	private const uint GenericRead = 2147483648u;

	private const uint FileShareRead = 1u;

	private const uint FileShareWrite = 2u;

	private const uint CreateNew = 1u;

	private const uint CreateAlways = 2u;

	private const uint OpenExisting = 3u;

	private const uint OpenAlways = 4u;

	/// <summary>
	/// The lock taken by OnDoWork, OnWorkerCompleted and InitializeLicense, so their calls to
	/// CheckLicense and CheckFinished run one at a time.
	/// </summary>
	internal static object SyncRoot;

	internal static object LicenseLock;

	private static SortedList cachedKeys;

	private static SortedList cachedValues;

	/// <summary>
	/// Static, so it is shared by every provider instance. While it is true, GetLicense returns an
	/// empty license at once instead of starting another check.
	/// </summary>
	private static bool isValidating;

	private static bool isInitialized;

	internal static byte[] Salt;

	/// <summary>
	/// The generator state is per instance, unlike the static fields. If SeedRandom has not been
	/// called, all four words are zero and every step yields zero.
	/// </summary>
	private uint rngStateA;

	private uint rngStateB;

	private uint rngStateC;

	private uint rngStateD;

	private uint rngStateE;

	internal static byte[] KeyBytes;

	internal static byte[] LicenseKey;

	internal static string ProductName;

	internal static string LicenseEmail;

	private static System.Timers.Timer refreshTimer;

	private static DateTime lastRefresh;

	private static byte[] sealedBlob;

	private static bool isSealed;

	private static string machineId;

	private static string userName;

	private static string hostName;

	private static string cachedFingerprint;

	private static bool isTrialLocked;

	private static bool isBlocked;

	private static object gateLock;

	private static bool isActivated;

	internal static bool IsReady;

	internal static int StateCode;

	internal static LicenseData Session;

	private static string sessionToken;

	internal static string LastComputedId;

	internal static string ComputedId;

	private static string cachedBoardSerial;

	private static bool boardSerialQueried;

	private static string cachedBiosSerial;

	private static bool biosSerialQueried;

	private static string cachedAdapterAddress;

	private static bool adapterAddressQueried;

	private static string cachedMacAddress;

	private static bool macAddressQueried;

	private static Hashtable macHashes;

	private static string cachedSystemUuid;

	private static bool systemUuidQueried;

	private static string cachedBoardIdentifier;

	private static bool boardIdentifierQueried;

	private static string cachedDriveSerial;

	private static bool driveSerialQueried;

	private static Hashtable revocations;

	private static string revocationReason;

	private static bool isLocked;

	private static string lastError;

	private static bool isDirty;

	[DllImport("user32.dll", EntryPoint = "EnableWindow")]
	internal static extern bool EnableWindow(nint hWnd, bool enable);

	[DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
	public static extern uint GetModuleFileName([In] nint hModule, [Out] StringBuilder fileName, [In][MarshalAs(UnmanagedType.U4)] int size);

	[DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = CharSet.Auto, SetLastError = true)]
	internal static extern bool TerminateProcess(nint hProcess, int exitCode);

	[DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = CharSet.Ansi, SetLastError = true)]
	internal static extern nint GetCurrentProcess();

	[DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
	private static extern uint GetFileSize(uint hFile, nint fileSizeHigh);

	[DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
	private static extern uint ReadFile(uint hFile, byte[] buffer, uint bytesToRead, ref uint bytesRead, nint overlapped);

	[DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
	private static extern uint CreateFile(string fileName, uint desiredAccess, uint shareMode, nint securityAttributes, uint creationDisposition, uint flagsAndAttributes, nint templateFile);

	[DllImport("kernel32.dll", EntryPoint = "CreateFile")]
	private static extern nint OpenFileHandle(string fileName, uint desiredAccess, int shareMode, nint securityAttributes, int creationDisposition, int flagsAndAttributes, nint templateFile);

	[DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
	private static extern bool WriteFile(uint hFile, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, nint overlapped);

	[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
	private static extern bool CloseHandle(uint handle);

	[DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = CharSet.Ansi)]
	internal static extern int GetAdaptersInfo(nint adapterInfo, ref long size);

	[MethodImpl(MethodImplOptions.NoInlining)]
	static LicenseCheckProvider()
	{
		// Every static default is set here, so fields read before any check see empty strings,
		// false flags and StateCode -1 rather than null.
		SyncRoot = new object();
		LicenseLock = new object();
		cachedKeys = new SortedList();
		cachedValues = new SortedList();
		isValidating = false;
		isInitialized = false;
		Salt = new byte[0];
		KeyBytes = new byte[32];
		LicenseKey = new byte[16];
		ProductName = "";
		LicenseEmail = "";
		sealedBlob = new byte[0];
		isSealed = false;
		machineId = string.Empty;
		userName = string.Empty;
		hostName = string.Empty;
		cachedFingerprint = string.Empty;
		isTrialLocked = false;
		isBlocked = false;
		gateLock = new object();
		isActivated = false;
		IsReady = false;
		StateCode = -1;
		Session = null;
		sessionToken = null;
		LastComputedId = "";
		ComputedId = "";
		cachedBoardSerial = "";
		boardSerialQueried = false;
		cachedBiosSerial = "";
		biosSerialQueried = false;
		cachedAdapterAddress = "";
		adapterAddressQueried = false;
		cachedMacAddress = "";
		macAddressQueried = false;
		macHashes = new Hashtable();
		cachedSystemUuid = "";
		systemUuidQueried = false;
		cachedBoardIdentifier = "";
		boardIdentifierQueried = false;
		cachedDriveSerial = "";
		driveSerialQueried = false;
		revocations = new Hashtable();
		revocationReason = "";
		isLocked = false;
		lastError = "";
		isDirty = false;
	}

	private static int GetCheckValue()
	{
		return LicenseCheckValue;
	}

	private void OnDoWork(object sender, DoWorkEventArgs args)
	{
		// The four slots are unpacked in the same order GetLicense packs them: context, type,
		// instance, allowExceptions.
		object[] array = (object[])args.Argument;
		LicenseContext licenseContext = array[0] as LicenseContext;
		Type type = array[1] as Type;
		object instance = array[2];
		bool allowExceptions = (bool)array[3];
		bool lockTaken = false;
		try
		{
			Monitor.Enter(SyncRoot, ref lockTaken);
			// The returned license becomes the worker's Result, which OnWorkerCompleted does not
			// read. Completion only notifies the broker.
			args.Result = CheckLicense(licenseContext, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(SyncRoot);
			}
		}
	}

	private void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
	{
		bool lockTaken = false;
		try
		{
			Monitor.Enter(SyncRoot, ref lockTaken);
			Internals.LicenseBroker.CheckFinished();
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(SyncRoot);
			}
		}
	}

	public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
	{
		// The broker is marked as checking before the reentrancy test, so even the early
		// empty-license return leaves IsChecking set.
		Internals.LicenseBroker.IsChecking = true;
		if (isValidating)
		{
			return new ProviderLicense(this, "");
		}
		isValidating = true;
		bool runInBackground = true;
		// At design time the check always runs on the calling thread, because runInBackground is
		// cleared here.
		if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
		{
			runInBackground = false;
		}
		if (GetCheckValue() != LicenseCheckValue && runInBackground)
		{
			BackgroundWorker backgroundWorker = new BackgroundWorker();
			backgroundWorker.DoWork += OnDoWork;
			backgroundWorker.RunWorkerCompleted += OnWorkerCompleted;
			// The argument array is read by OnDoWork by position, so its order must stay in step
			// with that method.
			backgroundWorker.RunWorkerAsync(new object[4] { context, type, instance, allowExceptions });
			return new ProviderLicense(this, "");
		}
		// Synchronous path. isValidating is cleared even when CheckLicense throws, so a refused
		// check does not turn later calls into the early return above.
		License result;
		try
		{
			result = CheckLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
		}
		finally
		{
			isValidating = false;
		}
		Internals.LicenseBroker.CheckFinished();
		return result;
	}

	internal static void InitializeLicense()
	{
		// The flag is set before the lock is taken and before CheckLicense runs. Any later call
		// returns here, even if the first check threw.
		if (isInitialized)
		{
			return;
		}
		isInitialized = true;
		bool lockTaken = false;
		try
		{
			Monitor.Enter(SyncRoot, ref lockTaken);
			// No license context is passed. allowExceptions is true, so a refused check can throw
			// out of this method.
			new LicenseCheckProvider().CheckLicense(null, typeof(cBCFxCDFB884E3C949D29F2902FEBAEAC), true, true, false, false, false, "", "", null, false, false, false);
			Internals.LicenseBroker.CheckFinished();
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(SyncRoot);
			}
		}
	}

	internal static string BuildErrorMessage(string suffix)
	{
		string text = GetAssemblyDirectory(LicenseManager.CurrentContext);
		// The first placeholder is the folder from GetAssemblyDirectory. The second is the
		// assembly's simple name, a decoded separator and the suffix.
		return string.Format(ResourceLoader.DecodeString(4912), text, typeof(LicenseCheckProvider).Assembly.GetName().Name + ResourceLoader.DecodeString(1776) + suffix);
	}

	internal static string BuildWarningMessage(string suffix)
	{
		string text = GetAssemblyDirectory(LicenseManager.CurrentContext);
		// Same shape as BuildErrorMessage, but with a different decoded template.
		return string.Format(ResourceLoader.DecodeString(4916), text, typeof(LicenseCheckProvider).Assembly.GetName().Name + ResourceLoader.DecodeString(1776) + suffix);
	}

	internal static string BuildTempPath(string suffix)
	{
		// Uses the same template as BuildErrorMessage, with the user's temp folder in place of the
		// assembly folder.
		return string.Format(ResourceLoader.DecodeString(4912), Path.GetTempPath(), typeof(LicenseCheckProvider).Assembly.GetName().Name + ResourceLoader.DecodeString(1776) + suffix);
	}

	internal static string ComputeHash(string input)
	{
		// Null and empty input both give an empty string without hashing.
		if (input == null || input.Length == 0)
		{
			return string.Empty;
		}
		// Encoding.Default depends on the runtime and system settings, so the same text can
		// produce different bytes, and a different hash, on different machines.
		byte[] bytes = Encoding.Default.GetBytes(input);
		byte[] value = ResourceLoader.HashBytes(bytes);
		// BitConverter.ToString gives hex pairs joined by separators. Every occurrence of the
		// decoded string is then removed from that text.
		return BitConverter.ToString(value).Replace(ResourceLoader.DecodeString(492), "");
	}

	internal static string GetAssemblyDirectory(LicenseContext context)
	{
		string text = null;
		if (context != null)
		{
			// A design-time host can supply ITypeResolutionService. Its assembly path is preferred
			// over the runtime location.
			if (context.GetService(typeof(ITypeResolutionService)) is ITypeResolutionService typeResolutionService)
			{
				text = Path.GetDirectoryName(typeResolutionService.GetPathOfAssembly(typeof(LicenseCheckProvider).Assembly.GetName()));
			}
		}
		if (text != null)
		{
			return text;
		}
		// Fallback when there is no context or no service: CodeBase is used if it starts with the
		// decoded prefix. Otherwise the module's file path is used.
		text = typeof(LicenseCheckProvider).Assembly.CodeBase;
		if (text.StartsWith(ResourceLoader.DecodeString(4920)))
		{
			text = text.Replace(ResourceLoader.DecodeString(4920), "");
		}
		else
		{
			text = typeof(LicenseCheckProvider).Module.FullyQualifiedName;
		}
		return Path.GetDirectoryName(text);
	}

	internal void SeedRandom(int seed)
	{
		// Only the first word comes from the seed. The other three are fixed, so equal seeds
		// always give equal sequences.
		rngStateA = (uint)seed;
		rngStateB = SeedOne;
		rngStateC = SeedTwo;
		rngStateD = SeedThree;
	}

	internal int NextRandom()
	{
		uint num = rngStateA ^ (rngStateA << 11);
		rngStateA = rngStateB;
		rngStateB = rngStateC;
		uint num2 = rngStateC = rngStateD;
		// This is one xorshift step. The new last word, masked to 31 bits, is the output.
		uint num4 = (rngStateD = num2 ^ (num2 >> 19) ^ (num ^ (num >> 8))) & 0x7FFFFFFFu;
		// 0x7FFFFFFF is skipped by taking another step, so results fall in 0..2^31-2.
		if (num4 == 0x7FFFFFFFu)
		{
			return NextRandom();
		}
		return (int)num4;
	}

	internal int NextRandomBounded(int maxValue)
	{
		// A negative bound throws. A bound of zero always gives 0.
		if (maxValue < 0)
		{
			throw new Exception(ResourceLoader.DecodeString(4924) + maxValue + ResourceLoader.DecodeString(4928));
		}
		uint num = rngStateA ^ (rngStateA << 11);
		rngStateA = rngStateB;
		rngStateB = rngStateC;
		uint num2 = rngStateC = rngStateD;
		// Example with maxValue 10: a masked word of 2^30 gives 0.5 * 10 = 5. Truncation keeps
		// results in 0..maxValue-1 for positive bounds.
		return (int)(InvTwoPow31 * ((rngStateD = num2 ^ (num2 >> 19) ^ (num ^ (num >> 8))) & 0x7FFFFFFF) * maxValue);
	}

	internal int ClampRandom(int minValue, int maxValue)
	{
		int result = NextRandomInRange(minValue, maxValue);
		// Any result from NextRandomInRange outside [minValue, maxValue] is replaced by maxValue,
		// so callers always get a value inside the inclusive range.
		if (result < minValue || result > maxValue)
		{
			return maxValue;
		}
		return result;
	}

	internal int NextRandomInRange(int minValue, int maxValue)
	{
		// One step of the same generator as NextRandom, scaled into minValue..maxValue the way
		// NextRandomBounded scales into 0..maxValue.
		uint num = rngStateA ^ (rngStateA << 11);
		rngStateA = rngStateB;
		rngStateB = rngStateC;
		uint num2 = rngStateC = rngStateD;
		uint num3 = rngStateD = num2 ^ (num2 >> 19) ^ (num ^ (num >> 8));
		// The difference is taken in long, so int.MinValue..int.MaxValue gives 4294967295 instead
		// of overflowing.
		long range = (long)maxValue - minValue;
		// When the range overflows an int, the whole 32-bit word is scaled over the long range.
		if (range > int.MaxValue || range < int.MinValue)
		{
			return (int)(minValue + (long)(InvTwoPow32 * num3 * range));
		}
		// Example with min 5 and max 15: the range is 10, and a masked word of 2^30 gives 5 +
		// (int)(0.5 * 10) = 10. The result stays below maxValue for a positive range.
		return minValue + (int)(InvTwoPow31 * (num3 & 0x7FFFFFFF) * range);
	}
}
