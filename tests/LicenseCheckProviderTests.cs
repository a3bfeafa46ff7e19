/*
 * Drives LicenseCheckProvider two ways: through LicenseManager on the licensed type, and by
 * calling its internal members directly. It reaches private statics by reflection, reading and
 * restoring the cachedFingerprint field and invoking parameterless private methods. Each test
 * restores or deletes what it changes (the fingerprint, the product name, the licence file and the
 * temporary folders) so that later tests start from the same provider state. The expected values
 * come from the assertions themselves, such as state codes 1 and 2, a record length of 3 and
 * clamped bounds.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using App.Security;
using Xunit;

// The provider keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Licensing.Tests;

public class LicenseCheckProviderTests
{
	/// <summary>
	/// The LicenseProvider attribute on this type is what makes LicenseManager.IsValid and Validate
	/// reach the provider.
	/// </summary>
	private static readonly Type Licensed = typeof(cBCFxCDFB884E3C949D29F2902FEBAEAC);

	/// <summary>
	/// GetField gives null if no private static field has this name, and then the first GetValue or
	/// SetValue call throws NullReferenceException.
	/// </summary>
	private static readonly FieldInfo Fingerprint = typeof(LicenseCheckProvider).GetField("cachedFingerprint", BindingFlags.NonPublic | BindingFlags.Static);

	/// <summary>
	/// Passes no instance and no arguments, so it only fits static methods without parameters; the
	/// result comes back boxed.
	/// </summary>
	private static object CallPrivate(string name)
	{
		return typeof(LicenseCheckProvider).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
	}

	/// <summary>
	/// PhysicalAddress.ToString gives bare uppercase hex, such as 001122AABBCC. Adapters without an
	/// address are dropped, and ipv4Only keeps only adapters that support IPv4.
	/// </summary>
	private static string[] EthernetAddresses(bool ipv4Only)
	{
		return NetworkInterface.GetAllNetworkInterfaces()
			.Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet && (!ipv4Only || n.Supports(NetworkInterfaceComponent.IPv4)))
			.Select(n => n.GetPhysicalAddress().ToString()).Where(a => a.Length > 0).ToArray();
	}

	[Fact]
	public void LicenceCheckRefusesWithoutAndWithAnUnverifiedLicenceFile()
	{
		// With no licence file present, the check fails and the provider is expected to report
		// state 1.
		Assert.False(LicenseManager.IsValid(Licensed));
		Assert.Equal(1, LicenseCheckProvider.StateCode);
		Assert.Throws<LicenseException>(() => LicenseManager.Validate(Licensed));
		// A refused check must not leave the provider handing out empty-key licences.
		Assert.Throws<LicenseException>(() => LicenseManager.Validate(Licensed));
		// The file name is the assembly name followed by two parts from DecodeString, which is the
		// name the check is expected to read.
		string path = Path.Combine(LicenseCheckProvider.GetAssemblyDirectory(null), typeof(LicenseCheckProvider).Assembly.GetName().Name + ResourceLoader.DecodeString(1776) + ResourceLoader.DecodeString(5132));
		// The file exists but holds no verifiable licence, so the state is expected to move from 1
		// to 2.
		File.WriteAllBytes(path, new byte[128]);
		try
		{
			Assert.False(LicenseManager.IsValid(Licensed));
			Assert.Equal(2, LicenseCheckProvider.StateCode);
		}
		finally
		{
			// Deleting the file in finally means later tests see no licence file, even when an
			// assertion fails.
			File.Delete(path);
		}
	}

	[Fact]
	public void StartCheckThrowsOnceThenReturnsQuietly()
	{
		// The first call is expected to throw and the second to return, so the outcome must be
		// remembered in static state between calls.
		Assert.Throws<LicenseException>(LicenseCheckProvider.InitializeLicense);
		LicenseCheckProvider.InitializeLicense();
	}

	[Fact]
	public void MachineIdsAreStableAndFollowProductNameAndFingerprint()
	{
		object saved = Fingerprint.GetValue(null);
		try
		{
			// An empty fingerprint sets the baseline that every later comparison in this test is
			// measured against.
			Fingerprint.SetValue(null, "");
			string formatted = LicenseCheckProvider.GetFormattedId(true);
			string machine = LicenseCheckProvider.ComputeMachineId();
			Assert.Equal(formatted, LicenseCheckProvider.GetFormattedId(true));
			Assert.Equal(formatted, LicenseCheckProvider.LastComputedId);
			Assert.Equal(machine, LicenseCheckProvider.ComputeMachineId());
			LicenseCheckProvider.ProductName = "Product";
			Assert.NotEqual(formatted, LicenseCheckProvider.GetFormattedId(true));
			Assert.NotEqual(machine, LicenseCheckProvider.ComputeMachineId());
			LicenseCheckProvider.ProductName = "";
			// A 29-character fingerprint changes the machine id but a 28-character one leaves it
			// unchanged, so the test pins the length at which the fingerprint starts to count.
			Fingerprint.SetValue(null, new string('f', 29));
			Assert.NotEqual(machine, LicenseCheckProvider.ComputeMachineId());
			Fingerprint.SetValue(null, new string('f', 28));
			Assert.Equal(machine, LicenseCheckProvider.ComputeMachineId());
		}
		finally
		{
			// Restores both statics, so other tests see the values they had before.
			LicenseCheckProvider.ProductName = "";
			Fingerprint.SetValue(null, saved);
		}
	}

	[Fact]
	public void CheckKnowsTheEthernetAdaptersAndFallsBackToTheAdapterAddress()
	{
		// Runs the check first, because the set of adapter hashes queried below is expected to be
		// filled by it.
		LicenseManager.IsValid(Licensed);
		foreach (string address in EthernetAddresses(true))
		{
			// Example: 001122AABBCC is split into six pairs and joined by a separator. The joined
			// text is hashed as UTF-16, and bytes 3 and 11 are formatted to give the expected
			// entry.
			string joined = string.Join(ResourceLoader.DecodeString(492), Enumerable.Range(0, address.Length / 2).Select(i => address.Substring(i * 2, 2)));
			byte[] hash = ResourceLoader.HashBytes(Encoding.Unicode.GetBytes(joined));
			Assert.True(LicenseCheckProvider.ContainsMacHash(hash[3].ToString(ResourceLoader.DecodeString(1980)) + hash[11].ToString(ResourceLoader.DecodeString(1980))));
		}
		Assert.False(LicenseCheckProvider.ContainsMacHash("made-up"));
		// WMI lists no adapter here, so both give the first Ethernet adapter's address.
		string first = EthernetAddresses(false).FirstOrDefault() ?? "";
		// ManagementRepository holds no instances, so both methods are expected to give the first
		// Ethernet address, or an empty string when there is none.
		Assert.Equal(first, CallPrivate("GetAdapterAddress"));
		Assert.Equal(first, CallPrivate("GetMacAddress"));
	}

	[Fact]
	public void ComputeHashIsEmptyForNoTextAndFollowsTheText()
	{
		Assert.Equal("", LicenseCheckProvider.ComputeHash(null));
		Assert.Equal("", LicenseCheckProvider.ComputeHash(""));
		string hash = LicenseCheckProvider.ComputeHash("text");
		Assert.NotEqual("", hash);
		Assert.Equal(hash, LicenseCheckProvider.ComputeHash("text"));
		Assert.NotEqual(hash, LicenseCheckProvider.ComputeHash("other"));
	}

	[Fact]
	public void AssemblyDirectoryComesFromTheTypeResolutionServiceOrTheAssembly()
	{
		string folder = Path.Combine(Path.GetTempPath(), "designer");
		Assert.Equal(folder, LicenseCheckProvider.GetAssemblyDirectory(new DesignContext(Path.Combine(folder, "Licensing.dll"))));
		Assert.Equal(Path.GetDirectoryName(typeof(LicenseCheckProvider).Assembly.Location), LicenseCheckProvider.GetAssemblyDirectory(LicenseManager.CurrentContext));
	}

	[Fact]
	public void RecordsAndFilesRoundTrip()
	{
		DirectoryInfo directory = Directory.CreateTempSubdirectory();
		try
		{
			string folder = Path.Combine(directory.FullName, "records");
			// For the value abc the test expects 3, the length of the text written.
			Assert.Equal(3u, LicenseCheckProvider.TryWriteRecord(folder, "kept", "abc"));
			Assert.Equal("abc", LicenseCheckProvider.TryReadRecord(folder, "kept"));
			Assert.Equal("", LicenseCheckProvider.TryReadRecord(folder, "never"));
			string file = Path.Combine(directory.FullName, "bytes");
			// The bytes include 0 and 255 so that both ends of the byte range survive the round
			// trip.
			byte[] data = { 0, 1, 254, 255 };
			LicenseCheckProvider.WriteFileBytes(file, data);
			Assert.Equal(data, LicenseCheckProvider.ReadFileBytes(file));
		}
		finally
		{
			directory.Delete(true);
		}
	}

	[Fact]
	public void SignatureVerifiesForItsKeyAndDataOnly()
	{
		using RSA rsa = RSA.Create(1024);
		byte[] data = Encoding.Unicode.GetBytes("machine");
		byte[] signature = rsa.SignData(data, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
		// Only the public half of the key is exported. Flipping one bit of the data below must
		// then make verification fail.
		LicenseKeyBlob key = LicenseCheckProvider.CreateRsaKey(rsa.ToXmlString(false), 1024);
		Assert.True(LicenseCheckProvider.VerifySignature(key, data, signature));
		data[0] ^= 1;
		Assert.False(LicenseCheckProvider.VerifySignature(key, data, signature));
	}

	[Fact]
	public void RandomNumbersRepeatPerSeedAndKeepTheirBounds()
	{
		LicenseCheckProvider first = new LicenseCheckProvider();
		LicenseCheckProvider second = new LicenseCheckProvider();
		first.SeedRandom(7);
		second.SeedRandom(7);
		for (int i = 0; i < 10; i++)
		{
			Assert.Equal(first.NextRandom(), second.NextRandom());
		}
		// From 0, ClampRandom scales one step of the generator as NextRandomBounded does.
		first.SeedRandom(7);
		second.SeedRandom(7);
		Assert.Equal(second.NextRandomBounded(100), first.ClampRandom(0, 100));
		// Assert.Throws matches the exact type, so a negative bound must throw Exception itself
		// and not a subclass.
		Assert.Equal(0, first.NextRandomBounded(0));
		Assert.Throws<Exception>(() => first.NextRandomBounded(-1));
		int[] small = Enumerable.Range(0, 100).Select(_ => first.ClampRandom(5, 10)).ToArray();
		Assert.All(small, value => Assert.InRange(value, 5, 10));
		Assert.True(small.Distinct().Count() > 1);
		// With the bounds reversed, the test expects 5, which is the smaller bound.
		Assert.Equal(5, first.ClampRandom(10, 5));
		// Drawing over the full int range must produce values of both signs, so the scaling must
		// neither overflow nor collapse to one sign.
		int[] wide = Enumerable.Range(0, 100).Select(_ => first.ClampRandom(int.MinValue, int.MaxValue)).ToArray();
		Assert.Contains(wide, value => value < 0);
		Assert.Contains(wide, value => value > 0);
	}

	[Fact]
	public void EncryptStringIsRepeatableAndFollowsTheText()
	{
		// The same text must give the same cipher text on each call.
		string cipher = LicenseCheckProvider.EncryptString("text");
		Assert.Equal(cipher, LicenseCheckProvider.EncryptString("text"));
		Assert.NotEqual(cipher, LicenseCheckProvider.EncryptString("other"));
	}

	/// <summary>
	/// Acts as both the licence context and its own type resolution service. GetService hands out
	/// itself only for ITypeResolutionService and null for any other type.
	/// </summary>
	private class DesignContext : LicenseContext, ITypeResolutionService
	{
		private readonly string path;

		public DesignContext(string path)
		{
			this.path = path;
		}

		public override object GetService(Type type) => type == typeof(ITypeResolutionService) ? this : null;

		public string GetPathOfAssembly(AssemblyName name) => path;

		public Assembly GetAssembly(AssemblyName name) => null;

		public Assembly GetAssembly(AssemblyName name, bool throwOnError) => null;

		public Type GetType(string name) => null;

		public Type GetType(string name, bool throwOnError) => null;

		public Type GetType(string name, bool throwOnError, bool ignoreCase) => null;

		public void ReferenceAssembly(AssemblyName name)
		{
		}
	}
}
