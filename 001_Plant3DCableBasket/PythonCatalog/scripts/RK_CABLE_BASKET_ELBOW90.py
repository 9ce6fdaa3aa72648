# RK_CABLE_BASKET_ELBOW90: wire mesh basket elbow90 model of the GarmeVia cable tray library.
# The add-in draws the tray geometry itself from the series parameters; this model gives the
# connection ports of the part in its local frame (X along the inlet, Z the tray opening).
# Section parameters: W, H, D (wire diameter), Q, S, P, E, BR, DETAIL.
import math


def ports(R, ANGLE, C=0.0, **section):
    """A horizontal bend of centreline radius R through ANGLE degrees, with straight collars C."""
    a = math.radians(ANGLE)
    end = (C + R * math.sin(a) + C * math.cos(a), R * (1 - math.cos(a)) + C * math.sin(a), 0.0)
    return {"S1": ((0.0, 0.0, 0.0), (-1.0, 0.0, 0.0)), "S2": (end, (math.cos(a), math.sin(a), 0.0))}
