namespace Plant3DCableBasket.Routing;

/// <summary>One face of the route preview mesh, given by four corner points.</summary>
internal readonly record struct TrayPreviewFace(
    Plant3DCableBasket.Display.TrayDisplayVector A,
    Plant3DCableBasket.Display.TrayDisplayVector B,
    Plant3DCableBasket.Display.TrayDisplayVector C,
    Plant3DCableBasket.Display.TrayDisplayVector D);
