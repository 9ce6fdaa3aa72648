/*
 * Pure geometry helpers for dragging one face of a clip box and for turning pointer movement into
 * travel along an axis. They keep no state.
 */
namespace Plant3DClipper.Models;
public static class ClipFaceMath
{
    /// <summary>
    /// Faces 0 to 5 move MinX, MaxX, MinY, MaxY, MinZ and MaxZ by a signed distance. Each face is
    /// clamped so it cannot cross its opposite face: X from 0 to 10 with face 0 moved by 15 gives
    /// MinX 9.999999. The result is null for a bad face, a non-finite distance, or any result that
    /// fails validation.
    /// </summary>
    public static ClipBox? MoveFace(ClipBox initial,int face,double distance)
    {
        if(!initial.Validate()||face<0||face>5||!Finite(distance))return null;
        var moved=initial.Clone();
        // The box keeps at least one ten-millionth of its extent along the moved axis.
        double extent=face<2?initial.MaxX-initial.MinX:
            (face<4?initial.MaxY-initial.MinY:initial.MaxZ-initial.MinZ);
        double minThickness=extent*1e-7;
        switch(face)
        {
            case 0:moved.MinX=Math.Min(initial.MinX+distance,initial.MaxX-minThickness);break;
            case 1:moved.MaxX=Math.Max(initial.MaxX+distance,initial.MinX+minThickness);break;
            case 2:moved.MinY=Math.Min(initial.MinY+distance,initial.MaxY-minThickness);break;
            case 3:moved.MaxY=Math.Max(initial.MaxY+distance,initial.MinY+minThickness);break;
            case 4:moved.MinZ=Math.Min(initial.MinZ+distance,initial.MaxZ-minThickness);break;
            case 5:moved.MaxZ=Math.Max(initial.MaxZ+distance,initial.MinZ+minThickness);break;
        }
        return moved.Validate()?moved:null;
    }

    /// <summary>
    /// Scalar projection divided by the squared axis length, so travel is measured in multiples of
    /// the axis vector: pointer (3, 4) and axis (0, 2) give 8/4 = 2. The result is null for a
    /// near-zero or non-finite axis.
    /// </summary>
    public static double? ProjectTravel(double pointerX,double pointerY,double axisX,double axisY)
    {
        double length=axisX*axisX+axisY*axisY;
        if(!Finite(length)||length<1e-8)return null;
        double travel=(pointerX*axisX+pointerY*axisY)/length;
        return Finite(travel)?travel:null;
    }

    private static bool Finite(double value)=>!double.IsNaN(value)&&!double.IsInfinity(value);
}
