namespace App.Security;

/// <summary>
/// What a verified licence leaves in LicenseCheckProvider.Session.
/// </summary>
internal class LicenseData
{
	internal readonly string MachineId;

	internal readonly byte[] LicenseBytes;

	internal LicenseData(string machineId, byte[] licenseBytes)
	{
		MachineId = machineId;
		LicenseBytes = licenseBytes;
	}
}
