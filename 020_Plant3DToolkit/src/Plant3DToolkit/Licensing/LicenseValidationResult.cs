using System;

namespace Plant3DToolkit.Licensing
{
    /// <summary>
    /// The outcome of a licence check. Only the Valid factory gives IsValid true; every other
    /// state (no key, refused, offline, expired, wrong host year, still pending) is not valid.
    /// </summary>
    public sealed class LicenseValidationResult
    {
        private LicenseValidationResult() { }

        public bool IsValid { get; private set; }
        /// <summary>The passive check has no answer yet; a background check is on its way.</summary>
        public bool IsPending { get; private set; }
        public bool IsConnectivityFailure { get; private set; }
        public bool IsExpired { get; private set; }
        public bool IsVersionMismatch { get; private set; }
        public string Error { get; private set; }
        public string Warning { get; private set; }
        public string CustomerName { get; private set; }
        public DateTimeOffset? ExpiresAtUtc { get; private set; }
        public string LicenseId { get; private set; }
        public string MachineId { get; private set; }
        public string LicenseType { get; private set; }
        public string PolicyId { get; private set; }
        public int[] AllowedPlant3DYears { get; private set; }
        /// <summary>The host years the licence covers, in words; null when it is not limited.</summary>
        public string Plant3DScopeDescription { get; internal set; }
        /// <summary>
        /// Stamp of the KeygenLicenseService operation that produced this result; 0 means not tied
        /// to any operation.
        /// </summary>
        public long OperationRevision { get; internal set; }

        public static LicenseValidationResult Valid(
            string customerName,
            DateTimeOffset? expiresAtUtc,
            string licenseId,
            string machineId,
            string warning = null,
            string licenseType = null,
            string policyId = null,
            int[] allowedPlant3DYears = null)
        {
            return new LicenseValidationResult
            {
                IsValid = true,
                CustomerName = customerName,
                ExpiresAtUtc = expiresAtUtc,
                LicenseId = licenseId,
                MachineId = machineId,
                Warning = warning,
                LicenseType = licenseType,
                PolicyId = policyId,
                AllowedPlant3DYears = allowedPlant3DYears
            };
        }

        public static LicenseValidationResult Invalid(
            string error,
            bool isConnectivityFailure = false,
            bool isExpired = false,
            DateTimeOffset? expiresAtUtc = null,
            string licenseId = null,
            string licenseType = null,
            string policyId = null,
            bool isVersionMismatch = false)
        {
            return new LicenseValidationResult
            {
                Error = error,
                IsConnectivityFailure = isConnectivityFailure,
                IsExpired = isExpired,
                ExpiresAtUtc = expiresAtUtc,
                LicenseId = licenseId,
                LicenseType = licenseType,
                PolicyId = policyId,
                IsVersionMismatch = isVersionMismatch
            };
        }

        internal static LicenseValidationResult Pending()
        {
            return new LicenseValidationResult
            {
                IsPending = true,
                Error = "The license is being verified."
            };
        }
    }
}
