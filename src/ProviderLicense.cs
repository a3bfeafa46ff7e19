using System.ComponentModel;

namespace Licensing;

/// <summary>
/// The License that LicenseCheckProvider.GetLicense hands out. It holds nothing to release.
/// </summary>
internal class ProviderLicense : License
{
	private readonly string key;

	internal ProviderLicense(LicenseCheckProvider provider, string key)
	{
		this.key = key;
	}

	public override string LicenseKey => key;

	public override void Dispose()
	{
	}
}
