# RK_SIMPLE_CABLETRAY_REDUCER: sheet cable tray reducer model of the GarmeVia cable tray library.
# The add-in draws the tray geometry itself from the series parameters; this model gives the
# connection ports of the part in its local frame (X along the inlet, Z the tray opening).
# Section parameters: W, H, T (sheet thickness), MODE (1 open, 2 closed box).
import math


def ports(W1, W2, L, ALIGN=0, **section):
    """A reducer from width W1 to W2 over length L; ALIGN 0 centred, 1/-1 flush to one side."""
    offset = 0.0 if ALIGN == 0 else ALIGN * (W1 - W2) / 2
    return {"S1": ((0.0, 0.0, 0.0), (-1.0, 0.0, 0.0)), "S2": ((L, offset, 0.0), (1.0, 0.0, 0.0))}
