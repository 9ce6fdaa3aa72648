namespace Plant3DCableBasket.Configuration;

/// <summary>The role a native spec part plays in a cable tray route.</summary>
public enum ComponentRole { Carrier, Straight, HorizontalBend, VerticalUpBend, VerticalDownBend, Reducer, Tee }
