using System.Security.Cryptography;

namespace App.Security;

/// <summary>
/// The RSA public key that a licence is checked against.
/// </summary>
internal class LicenseKeyBlob
{
	private readonly RSACryptoServiceProvider key;

	internal LicenseKeyBlob(int dwSize)
	{
		key = new RSACryptoServiceProvider(dwSize);
	}

	internal void FromXmlString(string xmlString)
	{
		key.FromXmlString(xmlString);
	}

	/// <summary>
	/// Verifies a PKCS#1 signature over data with SHA-1.
	/// </summary>
	internal bool VerifyData(byte[] data, byte[] signature)
	{
		return key.VerifyData(data, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
	}
}
