/*
 * Holds an activation claim's outcome in init-only properties, so its values are fixed once the
 * object is built.
 */
namespace Plant3DToolkit.Licensing
{
    public sealed class ActivationClaimResult
    {
        public bool Success { get; init; }
        public string LicenseKey { get; init; }
        public string LicenseType { get; init; }
        public string ErrorCode { get; init; }
        public string Message { get; init; }
    }
}
