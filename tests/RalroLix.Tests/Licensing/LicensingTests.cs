/*
 * Exercises the licence guards when no licence is available, and checks that malformed or
 * unverifiable keys are rejected. It also covers the update checker's version comparison, the
 * round trip of element ids through their integer forms, and the conversion between millimetres
 * and feet. Each test builds what it needs inline and shares no state with the others.
 */
using System.Text;
using Autodesk.Revit.DB;
using Licensing;
using RalroLix.Helpers;
using Xunit;

namespace RalroLix.Tests.Licensing
{
    public class LicensingTests
    {
        [Fact]
        public void LicenceRefusesWithoutShieldLibrary()
        {
            // With no licence available, both guards refuse and the first records a non-empty
            // reason. EnsureLicensed throws rather than returning false.
            Assert.False(LicenseGuard.ValidateLicense());
            Assert.False(string.IsNullOrEmpty(LicenseGuard.LastLicenseCheckFailureReason));
            Assert.False(LicenseGuard2.VerifyLicense());
            Assert.ThrowsAny<Exception>(() => LicenseGuard2.EnsureLicensed());
        }

        [Fact]
        public void LicenceKeyMalformedOrBadlySignedIsRejected()
        {
            Assert.False(LicenseGuard.ValidateLicenseKey("").IsValid);
            Assert.False(LicenseGuard.ValidateLicenseKey("not a key").IsValid);
            // The payload is three pipe-separated fields, Base64-encoded and joined to a signature
            // part with a dot. The machine id passed below matches the middle field.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("fkr|MACHINE|fkv"));
            string forged = payload + "." + Convert.ToBase64String(new byte[256]);
            LicenseInfo info = LicenseGuard.ValidateLicenseKey(forged, "MACHINE");
            Assert.False(info.IsValid);
            // A rejected key must leave no execution token behind.
            Assert.Null(LicenseGuard.ActiveExecutionToken);
        }

        [Theory]
        [InlineData("2.1.0", "2.0.9", true)]
        [InlineData("1.9", "2.0.0", false)]
        [InlineData("2.0", "2.0.0", false)]
        [InlineData("abc", "2.0.0", true)]
        public void UpdateCheckComparesVersions(string latest, string current, bool newer)
        {
            // By these cases, a higher minor or patch number is newer, 2.0 equals 2.0.0 and so is
            // not newer, and a latest string that cannot be parsed counts as newer.
            Assert.Equal(newer, UpdateChecker.IsNewerVersion(latest, current));
        }

        [Fact]
        public void ElementIdsRoundTrip()
        {
            // 123456789012 is beyond the range of int, so both conversions must carry the full
            // 64-bit value back to an equal id.
            var id = new ElementId(123456789012L);
            Assert.Equal(id, ElementIdConverter.Create(id.GetIdValue()));
            Assert.Equal(id, ElementIdConverter.Create(id.ToLong()));
            Assert.Equal(42, new ElementId(42).GetIntegerValue());
        }

        [Fact]
        public void UnitsDefaultToMillimetresWhenTheFormatIsUnknown()
        {
            // The unit lookup names Revit's types through hidden strings, which hold keys here, so
            // any document reads as millimetres.
            var doc = new Document();
            Assert.Equal(1.0, UniversalUnitHelper.ConvertToFeet(doc, 304.8), 9);
            // A null document is read as millimetres too: 1 ft comes back as 304.8.
            Assert.Equal(304.8, UniversalUnitHelper.ConvertFromFeet(null, 1.0), 9);
        }
    }
}
