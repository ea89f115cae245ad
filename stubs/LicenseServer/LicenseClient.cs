/*
 * Stand-in for the licence server's client: the server can't be had here, so every call refuses:
 * no seat is granted and no lease is returned (a lease check gets no answer, which leaves a stored
 * activation as it is). Compiled into the add-in from stubs/.
 */
namespace Licensing
{
    public class SeatResult
    {
        public bool Success { get; set; }
        public bool SeatAcquired { get; set; }
        public bool ResponseReceived { get; set; }
        public string Message { get; set; }
    }

    public class LeaseResult
    {
        public bool Success { get; set; }
        public bool IsValid { get; set; }
        public string SignedLease { get; set; }
        public string LicenseMode { get; set; }
    }

    public static class LicenseClient
    {
        public static SeatResult AcquireSeat(string seatToken, string machineId, string hostName) =>
            new SeatResult { Success = true, SeatAcquired = false, ResponseReceived = true, Message = "No seat: the licence server refuses." };

        public static void CheckLicense(string seatToken, string machineId)
        {
        }

        public static LeaseResult CheckLease(string licenseKey, string machineId) =>
            new LeaseResult { Success = false, IsValid = false };
    }
}
