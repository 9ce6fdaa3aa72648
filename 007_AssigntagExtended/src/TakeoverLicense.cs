using Plant3DToolkit.Licensing;

namespace AssigntagExtended
{
    /// <summary>
    /// The licence behind the takeover of the host's tag commands and the extended Assign Tag
    /// dialog. Valid only while the add-in's licence validates; otherwise the host's own commands
    /// stay in place.
    /// </summary>
    internal static class TakeoverLicense
    {
        public static bool IsValid()
        {
            try
            {
                return FeatureLicenseGuard.HasValidLicense();
            }
            catch
            {
                // A licence that cannot be read is not valid.
                return false;
            }
        }
    }
}
