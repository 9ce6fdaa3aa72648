/*
 * Records whether the layout is paper space and whether its viewport was active.
 */
namespace Plant3DDataManager.Core;

internal readonly record struct ViewportActivationState(
    bool IsPaperSpaceLayout,
    bool WasPaperSpaceViewportActive);
