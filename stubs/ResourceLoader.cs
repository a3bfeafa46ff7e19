// Stand-in for the component's resource helper, which carries its hidden strings and its crypto
// factories. DecodeString decodes nothing: it hands back the number's own digits, so every caller
// keeps running. HashBytes hashes with the framework's MD5, CreateCipher returns the framework's
// AES.
using System.Security.Cryptography;

namespace App.Security;

internal static class ResourceLoader
{
	internal static string DecodeString(int n)
	{
		return n.ToString();
	}

	internal static byte[] HashBytes(byte[] data)
	{
		return MD5.HashData(data);
	}

	internal static SymmetricAlgorithm CreateCipher()
	{
		return Aes.Create();
	}
}
