/*
 * Derives a machine id from hardware readings and checks a licence file against it. CheckLicense
 * first joins GetSystemUuid and GetBoardIdentifier into cachedFingerprint and runs GetMacAddress
 * to fill macHashes. It then calls GetFormattedId(true), which runs ComputeMachineId to set
 * ComputedId and also stores a second formatted id in LastComputedId. ComputeMachineId uses
 * cachedFingerprint when it is long enough, and otherwise falls back to BIOS, drive and board
 * readings. Each hardware reader queries WMI or NetworkInterface once and keeps its answer in a
 * static field guarded by a queried flag.
 */
using App.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
	internal partial class LicenseCheckProvider : LicenseProvider
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string EncryptString(string txt)
		{
			// The key and IV buffers are built the same way on every call, so equal input text
			// gives equal output for a given cipher. ComputeMachineId and GetFormattedId rely on
			// this to produce a repeatable id.
			byte[] key = new byte[32];
			byte[] iv = new byte[16];
			SymmetricAlgorithm algorithm = ResourceLoader.CreateCipher();
			algorithm.Mode = CipherMode.CBC;
			ICryptoTransform transform = algorithm.CreateEncryptor(key, iv);
			MemoryStream memoryStream = new MemoryStream();
			CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
			// The text is encrypted as UTF-16 bytes, and the resulting ciphertext is returned as
			// Base64.
			byte[] input = Encoding.Unicode.GetBytes(txt);
			cryptoStream.Write(input, 0, input.Length);
			// FlushFinalBlock writes the padded last block. Without it, memoryStream would be
			// missing the final block when ToArray reads it.
			cryptoStream.FlushFinalBlock();
			byte[] output = memoryStream.ToArray();
			memoryStream.Close();
			cryptoStream.Close();
			return Convert.ToBase64String(output);
		}

		/// <summary>
		/// With store true, this first recomputes ComputedId, prefixes ProductName to the decoded
		/// constant and saves the result in LastComputedId. With store false, it formats only the
		/// constant and changes no state.
		/// </summary>
		internal static string GetFormattedId(bool store)
		{
			if (store)
			{
				ComputeMachineId();
			}
			string text = ResourceLoader.DecodeString(5028);
			if (store && ProductName.Length > 0)
			{
				text = ProductName + text;
			}
			text = EncryptString(text);
			// The Base64 text is ASCII, so in UTF-16 every second byte of this array is zero. The
			// 16 bytes taken below therefore come from the first 8 Base64 characters, and a
			// shorter string would make array[i] throw.
			byte[] array = Encoding.Unicode.GetBytes(text);
			text = "";
			for (int i = 0; i < 16; i++)
			{
				text += array[i].ToString(ResourceLoader.DecodeString(1980));
			}
			text = ResourceLoader.DecodeString(4636) + text + ResourceLoader.DecodeString(4640);
			// Each Insert position counts characters after the earlier inserts, so the four
			// separators must be added in this order.
			text = text.Insert(9, ResourceLoader.DecodeString(492));
			text = text.Insert(14, ResourceLoader.DecodeString(492));
			text = text.Insert(19, ResourceLoader.DecodeString(492));
			text = text.Insert(24, ResourceLoader.DecodeString(492));
			if (store)
			{
				LastComputedId = text;
			}
			return text;
		}

		/// <summary>
		/// The next source is tried only when the previous reader throws, not when it returns an
		/// empty string. The chosen reading then goes through the same encrypt, format and
		/// separator steps as GetFormattedId.
		/// </summary>
		internal static string ComputeMachineId()
		{
			ComputedId = "";
			// A fingerprint shorter than 29 characters is treated as unusable, and the BIOS, drive
			// and board readers are tried instead.
			if (cachedFingerprint != null && cachedFingerprint.Length >= 29)
			{
				ComputedId = cachedFingerprint;
			}
			else
			{
				try
				{
					ComputedId = GetBiosSerial();
				}
				catch
				{
					try
					{
						ComputedId = GetDriveSerial();
					}
					catch
					{
						try
						{
							ComputedId = GetBoardSerial();
						}
						catch
						{
							ComputedId = "";
						}
					}
				}
			}
			ComputedId += ResourceLoader.DecodeString(5032);
			if (ProductName.Length > 0)
			{
				ComputedId = ProductName + ComputedId;
			}
			ComputedId = EncryptString(ComputedId);
			byte[] array = Encoding.Unicode.GetBytes(ComputedId);
			ComputedId = "";
			for (int i = 0; i < 16; i++)
			{
				ComputedId += array[i].ToString(ResourceLoader.DecodeString(1980));
			}
			ComputedId = ResourceLoader.DecodeString(4636) + ComputedId + ResourceLoader.DecodeString(4640);
			ComputedId = ComputedId.Insert(9, ResourceLoader.DecodeString(492));
			ComputedId = ComputedId.Insert(14, ResourceLoader.DecodeString(492));
			ComputedId = ComputedId.Insert(19, ResourceLoader.DecodeString(492));
			ComputedId = ComputedId.Insert(24, ResourceLoader.DecodeString(492));
			return ComputedId;
		}

		/// <summary>
		/// Returns the byte count written by WriteFileText, 33 when WriteFile reports failure, and
		/// 0 when an exception is thrown.
		/// </summary>
		internal static uint TryWriteRecord(string folder, string fileName, string content)
		{
			uint result;
			try
			{
				result = WriteFileText(content, folder, fileName);
			}
			catch
			{
				result = 0u;
			}
			return result;
		}

		/// <summary>
		/// ReadFileText throws when the file cannot be opened, and this wrapper turns that failure
		/// into an empty string.
		/// </summary>
		internal static string TryReadRecord(string folder, string fileName)
		{
			try
			{
				return ReadFileText(folder, fileName);
			}
			catch
			{
				return "";
			}
		}

		internal static LicenseKeyBlob CreateRsaKey(string strKeyValue, int dwSize)
		{
			LicenseKeyBlob key = new LicenseKeyBlob(dwSize);
			key.FromXmlString(strKeyValue);
			return key;
		}

		internal static bool VerifySignature(LicenseKeyBlob key, byte[] data, byte[] signature)
		{
			return key.VerifyData(data, signature);
		}

		/// <summary>
		/// Read can return fewer bytes than asked for, so the loop advances the offset and shrinks
		/// the remaining count until the whole file length has been read.
		/// </summary>
		internal static byte[] ReadFileBytes(string entry)
		{
			byte[] array;
			using (FileStream fileStream = new FileStream(entry, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				int num = 0;
				int num2 = (int)fileStream.Length;
				array = new byte[num2];
				int num3;
				while (num2 > 0)
				{
					num3 = fileStream.Read(array, num, num2);
					num += num3;
					num2 -= num3;
				}
			}
			return array;
		}

		public static void WriteFileBytes(string entry, byte[] by)
		{
			// FileMode.Create replaces any existing file, so the result holds exactly the bytes
			// given.
			using (FileStream fileStream = new FileStream(entry, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				fileStream.Write(by, 0, by.Length);
			}
		}

		private static string ReadFileText(string folder, string fileName)
		{
			uint num = CreateFile(folder + ResourceLoader.DecodeString(4724) + fileName, GenericRead, FileShareRead, IntPtr.Zero, OpenExisting, 0u, IntPtr.Zero);
			// CreateFile returns uint.MaxValue, which is the invalid-handle value seen as
			// unsigned, when the open fails.
			if (num != uint.MaxValue)
			{
				uint sz = GetFileSize(num, IntPtr.Zero);
				byte[] array = new byte[sz];
				uint num2 = 0u;
				ReadFile(num, array, sz, ref num2, IntPtr.Zero);
				CloseHandle(num);
				// The bytes are decoded as ASCII, matching how WriteFileText encodes them.
				return Encoding.ASCII.GetString(array, 0, array.Length);
			}
			throw new Exception(folder);
		}

		private static uint WriteFileText(string content, string folder, string fileName)
		{
			uint result = 0u;
			byte[] bytes = Encoding.ASCII.GetBytes(content);
			uint num = CreateFile(folder + ResourceLoader.DecodeString(4724) + fileName, GenericWrite, FileShareWrite, IntPtr.Zero, CreateAlways, 0u, IntPtr.Zero);
			bool flag = WriteFile(num, bytes, (uint)bytes.Length, ref result, IntPtr.Zero);
			CloseHandle(num);
			if (!flag)
			{
				return 33u;
			}
			return result;
		}

		/// <summary>
		/// Takes the first instance whose property yields a non-empty string. Instances that throw
		/// or are empty are skipped. The flag is set even when the query fails, so a failure is not
		/// retried.
		/// </summary>
		private static string GetBoardSerial()
		{
			if (!boardSerialQueried)
			{
				try
				{
					string text = string.Empty;
					ManagementClass managementClass = new ManagementClass(ResourceLoader.DecodeString(5036));
					ManagementObjectCollection instances = managementClass.GetInstances();
					foreach (ManagementObject item in instances)
					{
						if (!(text == string.Empty))
						{
							continue;
						}
						try
						{
							text = item.Properties[ResourceLoader.DecodeString(5040)].Value.ToString();
							if (text.Length == 0)
							{
								text = string.Empty;
								continue;
							}
							break;
						}
						catch
						{
							continue;
						}
					}
					cachedBoardSerial = text;
				}
				catch
				{
				}
				boardSerialQueried = true;
			}
			if (cachedBoardSerial == string.Empty)
			{
				cachedBoardSerial = "";
			}
			return cachedBoardSerial;
		}

		private static string GetBiosSerial()
		{
			// The flag is set before querying, so a failed query leaves the cached value as it is
			// and is never retried.
			if (!biosSerialQueried)
			{
				biosSerialQueried = true;
				try
				{
					ManagementObjectCollection managementQuery = QueryWmiInstances(ResourceLoader.DecodeString(5044));
					// GetFirstPropertyValue enumerates the same collection from the start each
					// time, so each of the three parts comes from its first instance that has the
					// property.
					cachedBiosSerial = GetFirstPropertyValue(managementQuery, ResourceLoader.DecodeString(5048)) + GetFirstPropertyValue(managementQuery, ResourceLoader.DecodeString(5052)) + GetFirstPropertyValue(managementQuery, ResourceLoader.DecodeString(5056));
				}
				catch
				{
				}
				if (cachedBiosSerial == string.Empty)
				{
					cachedBiosSerial = "";
				}
			}
			return cachedBiosSerial;
		}

		private static string GetAdapterAddress()
		{
			if (!adapterAddressQueried)
			{
				try
				{
					// The WMI scan runs only when GetEthernetAddress() returns an empty string.
					string text = GetEthernetAddress();
					if (text.Length == 0)
					{
						text = string.Empty;
						ManagementClass managementClass = new ManagementClass(ResourceLoader.DecodeString(5060));
						ManagementObjectCollection instances = managementClass.GetInstances();
						foreach (ManagementObject item in instances)
						{
							if (!(text == string.Empty))
							{
								break;
							}
							try
							{
								// Only an instance whose boolean property is true and whose second
								// property is non-empty supplies the address.
								if (item[ResourceLoader.DecodeString(5064)] != null && (bool)item[ResourceLoader.DecodeString(5064)] && item[ResourceLoader.DecodeString(5068)] != null && item[ResourceLoader.DecodeString(5068)].ToString().Length > 0)
								{
									text = item[ResourceLoader.DecodeString(5068)].ToString().ToUpper();
									// The separator is stripped so the address matches the plain
									// hex form used elsewhere.
									text = text.Replace(ResourceLoader.DecodeString(4724), "");
								}
							}
							catch
							{
							}
						}
					}
					cachedAdapterAddress = text;
				}
				catch
				{
				}
				adapterAddressQueried = true;
			}
			if (cachedAdapterAddress == string.Empty)
			{
				cachedAdapterAddress = "";
			}
			return cachedAdapterAddress;
		}

		/// <summary>
		/// The address of the first Ethernet adapter that has one, as upper-case hex with no
		/// separators, or an empty string when there is none.
		/// </summary>
		private static string GetEthernetAddress()
		{
			try
			{
				foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
					{
						continue;
					}
					string text = networkInterface.GetPhysicalAddress().ToString();
					if (text.Length > 0)
					{
						return text;
					}
				}
			}
			catch
			{
			}
			return "";
		}

		internal static bool ContainsMacHash(string hash)
		{
			if (macHashes.Contains(hash))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Besides returning one address, this fills macHashes with a 4-hex-digit hash for every
		/// Ethernet IPv4 adapter. ContainsMacHash depends on this having run first.
		/// </summary>
		private static string GetMacAddress()
		{
			// Because the flag is set after the first run, macHashes is filled once per process,
			// and later calls only return cachedMacAddress.
			if (!macAddressQueried)
			{
				try
				{
					List<string> list = new List<string>();
					ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(ResourceLoader.DecodeString(5072));
					foreach (ManagementObject item in managementObjectSearcher.Get())
					{
						// Builds a list of WMI-reported addresses with the separator removed.
						// Adapters are later matched against it in the plain hex form that
						// GetPhysicalAddress().ToString() gives.
						if (item[ResourceLoader.DecodeString(5076)].ToString().Contains(ResourceLoader.DecodeString(5080)))
						{
							string item2 = item[ResourceLoader.DecodeString(5084)].ToString().Replace(ResourceLoader.DecodeString(4724), "");
							list.Add(item2);
						}
					}
					string text = "";
					int num = int.MaxValue;
					string text2 = "";
					foreach (NetworkInterface item3 in NetworkInterface.GetAllNetworkInterfaces())
					{
						if (item3.NetworkInterfaceType != NetworkInterfaceType.Ethernet && item3.NetworkInterfaceType != NetworkInterfaceType.FastEthernetFx && item3.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT)
						{
							continue;
						}
						if (item3.Supports(NetworkInterfaceComponent.IPv4))
						{
							string text3 = item3.GetPhysicalAddress().ToString();
							try
							{
								if (text3 != null && text3.Length > 0)
								{
									text2 = "";
									if (text3.Length > 0)
									{
										// The plain hex is rewritten as two-character pairs joined
										// by the separator, so "001122334455" becomes six pairs.
										// With an odd length, the last character is dropped by
										// Length / 2.
										for (int i = 0; i < text3.Length / 2; i++)
										{
											if (i > 0)
											{
												text2 += ResourceLoader.DecodeString(492);
											}
											text2 += text3.Substring(i * 2, 2);
										}
										byte[] arr = ResourceLoader.HashBytes(Encoding.Unicode.GetBytes(text2));
										// The hash key is built from bytes 3 and 11, so HashBytes
										// must return at least 12 bytes. If a second adapter
										// yields the same key, Add throws and the inner catch
										// skips it.
										string text4 = arr[3].ToString(ResourceLoader.DecodeString(1980));
										text4 += arr[11].ToString(ResourceLoader.DecodeString(1980));
										macHashes.Add(text4, text4);
									}
								}
							}
							catch
							{
							}
							// Among adapters also listed by WMI, the one with the lowest IPv4
							// interface index is chosen as the address.
							if (list.Contains(text3))
							{
								IPv4InterfaceProperties iPv4Properties = item3.GetIPProperties().GetIPv4Properties();
								if (iPv4Properties != null && iPv4Properties.Index < num)
								{
									num = iPv4Properties.Index;
									text = text3;
								}
							}
						}
					}
					text2 = "";
					if (text.Length > 0)
					{
						for (int j = 0; j < text.Length / 2; j++)
						{
							if (j > 0)
							{
								text2 += ResourceLoader.DecodeString(492);
							}
							text2 += text.Substring(j * 2, 2);
						}
						cachedMacAddress = text2;
					}
					else
					{
						// Without a matching adapter, GetAdapterAddress stands in for the address.
						cachedMacAddress = GetAdapterAddress();
					}
				}
				catch
				{
					cachedMacAddress = GetAdapterAddress();
				}
				macAddressQueried = true;
				if (cachedMacAddress == string.Empty)
				{
					cachedMacAddress = "";
				}
			}
			return cachedMacAddress;
		}

		/// <summary>
		/// Returns the property of the first instance whose value converts to a string. An instance
		/// that throws, for example on a null value, is skipped, and any query failure gives an
		/// empty string.
		/// </summary>
		internal static string QueryWmiProperty(string className, string property)
		{
			string text = "";
			try
			{
				ManagementClass managementClass = new ManagementClass(className);
				ManagementObjectCollection instances = managementClass.GetInstances();
				foreach (ManagementObject item in instances)
				{
					if (!(text == ""))
					{
						continue;
					}
					try
					{
						text = item[property].ToString();
						break;
					}
					catch
					{
						text = "";
						continue;
					}
				}
			}
			catch
			{
				text = "";
			}
			return text;
		}

		/// <summary>
		/// Works the same way as QueryWmiProperty but on a collection the caller already holds, so
		/// several properties can be read from one query.
		/// </summary>
		internal static string GetFirstPropertyValue(ManagementObjectCollection managementQuery, string property)
		{
			string text = "";
			try
			{
				foreach (ManagementObject item in managementQuery)
				{
					if (text == "")
					{
						try
						{
							text = item[property].ToString();
							break;
						}
						catch
						{
							text = "";
							continue;
						}
					}
				}
			}
			catch
			{
				text = "";
			}
			return text;
		}

		internal static ManagementObjectCollection QueryWmiInstances(string className)
		{
			ManagementClass managementClass = new ManagementClass(className);
			return managementClass.GetInstances();
		}

		private static string GetSystemUuid()
		{
			if (!systemUuidQueried)
			{
				try
				{
					systemUuidQueried = true;
					ManagementObjectCollection managementQuery = QueryWmiInstances(ResourceLoader.DecodeString(5088));
					// Four property values are joined in order, and CheckLicense appends
					// GetBoardIdentifier to the result to form cachedFingerprint.
					cachedSystemUuid = GetFirstPropertyValue(managementQuery, ResourceLoader.DecodeString(5052)) + GetFirstPropertyValue(managementQuery, ResourceLoader.DecodeString(5092)) + GetFirstPropertyValue(managementQuery, ResourceLoader.DecodeString(5096)) + GetFirstPropertyValue(managementQuery, ResourceLoader.DecodeString(596));
				}
				catch
				{
					cachedSystemUuid = "";
				}
			}
			return cachedSystemUuid;
		}

		private static string GetBoardIdentifier()
		{
			if (!boardIdentifierQueried)
			{
				try
				{
					boardIdentifierQueried = true;
					cachedBoardIdentifier = QueryWmiProperty(ResourceLoader.DecodeString(5100), ResourceLoader.DecodeString(5056));
				}
				catch
				{
					cachedBoardIdentifier = "";
				}
			}
			return cachedBoardIdentifier;
		}

		private static string GetDriveSerial()
		{
			if (driveSerialQueried)
			{
				return cachedDriveSerial;
			}
			driveSerialQueried = true;
			cachedDriveSerial = "";
			try
			{
				ArrayList arrayList = new ArrayList();
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(ResourceLoader.DecodeString(5104));
				foreach (ManagementObject item in managementObjectSearcher.Get())
				{
					// Collects one property of every instance from the first query whose other
					// property is present and equals neither of the two excluded values.
					if (item[ResourceLoader.DecodeString(5108)] != null && item[ResourceLoader.DecodeString(5112)] != null && item[ResourceLoader.DecodeString(5112)].ToString() != ResourceLoader.DecodeString(5116) && item[ResourceLoader.DecodeString(5112)].ToString() != ResourceLoader.DecodeString(5120))
					{
						arrayList.Add(item[ResourceLoader.DecodeString(5108)].ToString());
					}
				}
				managementObjectSearcher = new ManagementObjectSearcher(ResourceLoader.DecodeString(5124));
				ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
				string text;
				foreach (string item2 in arrayList)
				{
					foreach (ManagementObject item3 in managementObjectCollection)
					{
						if (item3[ResourceLoader.DecodeString(5128)] == null)
						{
							continue;
						}
						text = item3[ResourceLoader.DecodeString(5128)].ToString();
						// A second-query instance is used only when its key property equals the
						// collected value and it has the serial property.
						if (!(text == item2) || item3[ResourceLoader.DecodeString(5056)] == null)
						{
							continue;
						}
						object obj = item3[ResourceLoader.DecodeString(5056)];
						// An empty value, or one starting with the control character U+001F, ends
						// the inner scan, and the next collected value is tried.
						if (obj == null || obj.ToString() == string.Empty || obj.ToString()[0] == Convert.ToChar(31))
						{
							break;
						}
						cachedDriveSerial = obj.ToString().Trim();
						return cachedDriveSerial;
					}
				}
			}
			catch
			{
				cachedDriveSerial = "";
			}
			// Reached when no collected value produced a serial. The cache also holds an empty
			// string, so later calls return "" without querying again.
			return "";
		}

		/// <summary>
		/// Returns true exactly when key is present in the revocations collection.
		/// </summary>
		internal static bool IsTrustedId(string key)
		{
			if (revocations.Contains(key))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// The licence check. The licence file beside the assembly holds an RSA signature over the
		/// UTF-16 bytes of ComputedId. StateCode is 0 when it verifies, 1 when there is no file and
		/// 2 when the key does not load or the signature does not verify.
		/// </summary>
		internal License CheckLicense(LicenseContext context, Type type, object instance, bool allowExceptions, bool flagA, bool flagB, bool flagC, string textA, string textB, object state, bool flagD, bool flagE, bool flagF)
		{
			// The fingerprint must be set before GetFormattedId(true), because ComputeMachineId
			// reads cachedFingerprint.
			cachedFingerprint = GetSystemUuid() + GetBoardIdentifier();
			// GetMacAddress fills the adapter hashes that ContainsMacHash reads.
			GetMacAddress();
			GetFormattedId(true);
			// The licence file sits in the assembly directory and is named after the assembly plus
			// two decoded suffixes.
			string path = Path.Combine(GetAssemblyDirectory(context), typeof(LicenseCheckProvider).Assembly.GetName().Name + ResourceLoader.DecodeString(1776) + ResourceLoader.DecodeString(5132));
			if (!File.Exists(path))
			{
				StateCode = 1;
			}
			else
			{
				try
				{
					byte[] signature = ReadFileBytes(path);
					// The public key is loaded from decoded XML with a 1024-bit size, and any
					// parse or verify exception falls to StateCode 2.
					LicenseKeyBlob key = CreateRsaKey(ResourceLoader.DecodeString(5136), 1024);
					if (VerifySignature(key, Encoding.Unicode.GetBytes(ComputedId), signature))
					{
						StateCode = 0;
						Session = new LicenseData(ComputedId, signature);
					}
					else
					{
						StateCode = 2;
					}
				}
				catch
				{
					StateCode = 2;
				}
			}
			IsReady = StateCode == 0;
			if (IsReady)
			{
				// The returned licence carries LastComputedId, not ComputedId, which is the value
				// the signature was checked against.
				return new ProviderLicense(this, LastComputedId);
			}
			// Callers that disallow exceptions get null instead of a LicenseException on any
			// non-zero StateCode.
			if (allowExceptions)
			{
				throw new LicenseException(type, instance);
			}
			return null;
		}
	}
}
