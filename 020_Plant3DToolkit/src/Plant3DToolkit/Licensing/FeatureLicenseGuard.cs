/*
 * Provides one static licensing gate for the add-in's features. All state sits in a single
 * PassiveLicenseValidation built from three delegates: a local check, an online check, and the
 * cache's online due time. Each delegate builds a fresh KeygenLicenseService, and every such
 * service shares the one validation cache. EnsureLicensed runs a current validation and reports
 * any failure through the caller's writer, while HasValidLicense only reads the passive result.
 */
using System;
using Plant3DToolkit.Licensing;

namespace Plant3DToolkit.Licensing
{
    public static class FeatureLicenseGuard
    {
        private static readonly LicensingOptions Options = LicensingOptions.Load();
        private const string AccountId = "YOUR_KEYGEN_ACCOUNT_ID";
        private const string ApplicationName = "GarmeVia";
        private static readonly KeygenValidationCache Cache = new KeygenValidationCache(ApplicationName);
        /// <summary>
        /// The online delegate here passes false to ValidateCurrent, but RefreshInBackground passes
        /// true. The meaning of that flag belongs to KeygenLicenseService.
        /// </summary>
        private static readonly PassiveLicenseValidation Validation = new PassiveLicenseValidation(
            () => CreateService().ValidateLocalCurrent(),
            () => CreateService().ValidateCurrent(false),
            Cache.GetOnlineValidationDueAt);

        public static event Action PassiveStateChanged
        {
            add { Validation.StateChanged += value; }
            remove { Validation.StateChanged -= value; }
        }

        /// <summary>
        /// A new service is created per call, but the static Cache instance is always passed in.
        /// Results stored by one service are therefore visible to the next.
        /// </summary>
        private static KeygenLicenseService CreateService()
        {
            return new KeygenLicenseService(
                AccountId,
                new LicenseKeyStore(ApplicationName),
                Cache,
                HardwareIdProvider.GetMachineId,
                () => Environment.MachineName,
                HardwareIdProvider.GetMachineIds,
                Options.TrialPolicyId,
                Options.PaidPolicyId);
        }

        public static void InvalidateMemoryCache()
        {
            Validation.Invalidate();
        }

        public static void CacheValidationResult(LicenseValidationResult result)
        {
            Validation.Store(result);
        }

        public static LicenseValidationResult GetPassiveResult()
        {
            return Validation.GetPassive();
        }

        public static LicenseValidationResult ValidateCurrent()
        {
            return Validation.ValidateCurrent();
        }

        public static void RefreshInBackground()
        {
            Validation.RefreshInBackground(() => CreateService().ValidateCurrent(true));
        }

        /// <summary>
        /// On failure this writes exactly two lines, the validation error and the activation
        /// command hint, and then returns false. On success it writes nothing.
        /// </summary>
        public static bool EnsureLicensed(Action<string> writeMessage)
        {
            var result = ValidateCurrent();
            if (result.IsValid) return true;

            writeMessage($"GarmeVia license required: {result.Error}");
            writeMessage("Use RKLICENSE_ACTIVATE to activate your license.");
            return false;
        }

        public static bool HasValidLicense()
        {
            return GetPassiveResult().IsValid;
        }
    }
}
