namespace Internals;

internal static class LicenseBroker
{
	/// <summary>
	/// True while a check that came in through LicenseCheckProvider.GetLicense runs.
	/// </summary>
	internal static bool IsChecking;

	/// <summary>
	/// Marks a check finished.
	/// </summary>
	internal static void CheckFinished()
	{
		IsChecking = false;
	}
}
