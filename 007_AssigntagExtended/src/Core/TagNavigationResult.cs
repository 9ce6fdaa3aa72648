/*
 * Carries a navigation outcome: Ok gives success with a null message, and Error gives failure with
 * the supplied text.
 */
namespace AssigntagExtended.Core;

internal sealed record TagNavigationResult(
    bool Success,
    string ErrorMessage)
{
    public static TagNavigationResult Ok()
    {
        return new TagNavigationResult(true, null);
    }

    public static TagNavigationResult Error(string message)
    {
        return new TagNavigationResult(false, message);
    }
}
