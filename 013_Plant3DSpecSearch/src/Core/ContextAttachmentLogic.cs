/*
 * Compares a component's actual attachment with the expected one and returns a user-facing message
 * describing the mismatch, or null when the attachment is accepted.
 */
namespace Plant3DSpecSearch.Core;

public static class ContextAttachmentLogic
{
    public static string? Mismatch(
        string? expectedHandle,
        string? expectedPort,
        string? actualHandle,
        string? actualPort,
        ContextAttachmentKind kind,
        bool sameLine = false)
    {
        if (kind == ContextAttachmentKind.None || string.IsNullOrWhiteSpace(actualHandle))
        {
            return "The component was placed freely, without attachment to the picked component.";
        }

        // A missing expected handle, or a handle differing when compared ignoring case, is
        // tolerated only when the caller reports the same line.
        if ((string.IsNullOrWhiteSpace(expectedHandle)
                || !string.Equals(actualHandle, expectedHandle, StringComparison.OrdinalIgnoreCase))
            && !sameLine)
        {
            return "The component was attached to a part outside the picked component's 3D line; the selected P&ID tag was not assigned to another line. Choose component on that line and insert again.";
        }

        // Past the handle check, only open-port and pipe-interior attachments count as verified.
        return kind is ContextAttachmentKind.OpenPort or ContextAttachmentKind.PipeInterior
            ? null
            : "The actual attachment kind could not be verified.";
    }
}
