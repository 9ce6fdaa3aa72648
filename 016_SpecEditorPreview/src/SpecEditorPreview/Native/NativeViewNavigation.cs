/*
 * Converts a pixel drag into a world-space camera offset within the view plane, returning a zero
 * vector for a zero-width viewport or a degenerate camera.
 */
using System.Windows;
using System.Windows.Media.Media3D;

namespace SpecEditorPreview.Native;

internal static class NativeViewNavigation
{
    internal static Vector3D PanOffset(PerspectiveCamera camera,double viewportWidth,Vector pixels)
    {
        if(viewportWidth<=0||camera.LookDirection.Length<1e-12) return default;
        var forward=camera.LookDirection;
        forward.Normalize();
        var right=Vector3D.CrossProduct(forward,camera.UpDirection);
        if(right.Length<1e-12) return default;
        right.Normalize();
        var up=Vector3D.CrossProduct(right,forward);
        up.Normalize();
        // This gives world units per pixel at the look vector's distance. A distance of 100 with a
        // 90° field of view over 800 pixels gives 0.25.
        double scale=2*camera.LookDirection.Length*Math.Tan(camera.FieldOfView*Math.PI/360)/viewportWidth;
        return -right*pixels.X*scale+up*pixels.Y*scale;
    }
}
