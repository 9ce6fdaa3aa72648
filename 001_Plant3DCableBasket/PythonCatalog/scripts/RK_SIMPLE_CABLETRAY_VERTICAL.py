# RK_SIMPLE_CABLETRAY_VERTICAL: sheet cable tray vertical model of the GarmeVia cable tray library.
# The add-in draws the tray geometry itself from the series parameters; this model gives the
# connection ports of the part in its local frame (X along the inlet, Z the tray opening).
# Section parameters: W, H, T (sheet thickness), MODE (1 open, 2 closed box).
import math


def ports(R, ANGLE, C=0.0, DIRECTION=0, **section):
    """A vertical bend of centreline radius R through ANGLE degrees, up (DIRECTION 0) or down (1)."""
    a = math.radians(ANGLE)
    s = 1.0 if DIRECTION == 0 else -1.0
    end = (C + R * math.sin(a) + C * math.cos(a), 0.0, s * (R * (1 - math.cos(a)) + C * math.sin(a)))
    return {"S1": ((0.0, 0.0, 0.0), (-1.0, 0.0, 0.0)), "S2": (end, (math.cos(a), 0.0, s * math.sin(a)))}
