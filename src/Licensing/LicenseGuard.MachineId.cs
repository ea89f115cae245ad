/*
 * The rest of LicenseGuard: the machine ids that keys are bound to, read from the shield library.
 * Without the library (or when it reports failure) the id is empty, which no key matches.
 */
using System.Text;

namespace Licensing
{
    internal static partial class LicenseGuard
    {
        public static string GetMachineId() => ReadShieldId(legacy: false);

        public static string GetLegacyMachineId() => ReadShieldId(legacy: true);

        private static string ReadShieldId(bool legacy)
        {
            try
            {
                var buffer = new StringBuilder(256);
                int ok = legacy ? ShieldGetLegacyMachineId(buffer, buffer.Capacity) : ShieldGetMachineId(buffer, buffer.Capacity);
                return ok != 0 ? buffer.ToString() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
