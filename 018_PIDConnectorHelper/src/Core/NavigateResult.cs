/*
 * Pairs a success flag with a message that only failures carry.
 */
namespace PIDConnectorHelper.Core;

public record NavigateResult(bool Success, string? ErrorMessage)
{
    public static NavigateResult Ok() => new(true, null);

    public static NavigateResult Error(string message) => new(false, message);
}
