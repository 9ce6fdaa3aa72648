# RK_CABLE_BASKET_STRAIGHT: wire mesh basket straight model of the GarmeVia cable tray library.
# The add-in draws the tray geometry itself from the series parameters; this model gives the
# connection ports of the part in its local frame (X along the inlet, Z the tray opening).
# Section parameters: W, H, D (wire diameter), Q, S, P, E, BR, DETAIL.
import math


def ports(L, **section):
    """A straight of length L along +X: S1 at the start, S2 at the end."""
    return {"S1": ((0.0, 0.0, 0.0), (-1.0, 0.0, 0.0)), "S2": ((L, 0.0, 0.0), (1.0, 0.0, 0.0))}
