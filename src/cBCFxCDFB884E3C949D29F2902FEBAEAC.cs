using System.ComponentModel;

namespace Licensing;

/// <summary>
/// The licensed type. LicenseManager.Validate and IsValid of it reach LicenseCheckProvider.GetLicense.
/// </summary>
[LicenseProvider(typeof(LicenseCheckProvider))]
public class cBCFxCDFB884E3C949D29F2902FEBAEAC
{
}
