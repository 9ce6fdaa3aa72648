# RK_SIMPLE_CABLETRAY_ELBOW: sheet cable tray elbow model of the GarmeVia cable tray library.
# The add-in draws the tray geometry itself from the series parameters; this model gives the
# connection ports of the part in its local frame (X along the inlet, Z the tray opening).
# Section parameters: W, H, T (sheet thickness), MODE (1 open, 2 closed box).
import math


def ports(R, ANGLE, C=0.0, **section):
    """A horizontal bend of centreline radius R through ANGLE degrees, with straight collars C."""
    a = math.radians(ANGLE)
    end = (C + R * math.sin(a) + C * math.cos(a), R * (1 - math.cos(a)) + C * math.sin(a), 0.0)
    return {"S1": ((0.0, 0.0, 0.0), (-1.0, 0.0, 0.0)), "S2": (end, (math.cos(a), math.sin(a), 0.0))}
