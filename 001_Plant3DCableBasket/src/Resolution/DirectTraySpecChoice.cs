/*
 * Pairs a tray profile with a direct tray spec and displays it by its Label.
 */
using Plant3DCableBasket.Display;
using Plant3DCableBasket.Routing;

namespace Plant3DCableBasket.Resolution;

internal sealed record DirectTraySpecChoice(TrayProfile Profile, DirectTraySpec Spec, string Label)
{
  public override string ToString() => Label;
}
