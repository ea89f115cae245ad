/*
 * The licence gate that the tools call before they change a model: it asks LicenseGuard and
 * refuses whenever LicenseGuard refuses.
 */
using System;

namespace Licensing
{
    public static class LicenseGuard2
    {
        /// Throws when the licence check fails, with the reason LicenseGuard gives.
        public static void EnsureLicensed()
        {
            if (!LicenseGuard.ValidateLicense())
                throw new UnauthorizedAccessException(LicenseGuard.LastLicenseCheckFailureReason);
        }

        /// True only when LicenseGuard accepts the licence.
        public static bool VerifyLicense() => LicenseGuard.ValidateLicense();
    }
}
