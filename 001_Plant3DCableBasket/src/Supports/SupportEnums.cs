namespace Plant3DCableBasket.Supports;

/// <summary>The point of a support that is placed on the picked height.</summary>
internal enum SupportDatum { MountingFace, BearingSurface, Centre, TopOfStructuralMember, ModelOrigin }

/// <summary>Where a support is placed: on a routed tray straight, at picked points, or where it stands.</summary>
internal enum SupportPlacementMode { Tray, Manual, Keep }
