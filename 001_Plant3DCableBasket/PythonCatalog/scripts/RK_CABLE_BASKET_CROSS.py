# RK_CABLE_BASKET_CROSS: wire mesh basket cross model of the GarmeVia cable tray library.
# The add-in draws the tray geometry itself from the series parameters; this model gives the
# connection ports of the part in its local frame (X along the inlet, Z the tray opening).
# Section parameters: W, H, D (wire diameter), Q, S, P, E, BR, DETAIL.
import math


def ports(A, B, **section):
    """A cross: main ports A/2 either side of the centre, side ports B from it on both sides."""
    return {"S1": ((-A / 2, 0.0, 0.0), (-1.0, 0.0, 0.0)), "S2": ((A / 2, 0.0, 0.0), (1.0, 0.0, 0.0)),
            "S3": ((0.0, B, 0.0), (0.0, 1.0, 0.0)), "S4": ((0.0, -B, 0.0), (0.0, -1.0, 0.0))}
