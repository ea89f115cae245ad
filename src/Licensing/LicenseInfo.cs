/*
 * What LicenseGuard.ValidateLicenseKey found in a key: whether it holds, for which machine,
 * until when (or for life), and the reason when it does not.
 */
using System;

namespace Licensing
{
    public class LicenseInfo
    {
        public bool IsValid { get; set; }
        public bool IsLifetime { get; set; }
        public string MachineId { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string Message { get; set; }
    }
}
