// Plays the part of the program that uses the component: it asks for a licence for the licensed type.
using System;
using System.ComponentModel;
using Licensing;

Type licensed = typeof(cBCFxCDFB884E3C949D29F2902FEBAEAC);
Console.WriteLine("Licence valid: " + LicenseManager.IsValid(licensed));
try
{
	License license = LicenseManager.Validate(licensed, null);
	Console.WriteLine("Licence granted: " + license.LicenseKey);
}
catch (LicenseException ex)
{
	Console.WriteLine("Licence refused: " + ex.Message);
}
