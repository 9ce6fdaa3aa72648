/*
 * Builds a right-handed orthonormal frame for a straight tray segment between two points, and maps
 * points between world coordinates and tray-local coordinates. In local coordinates X is a
 * fraction of the segment length, and Y and Z are millimetre offsets along the frame's second and
 * third axes. TrayDisplayVector supplies the arithmetic, and TryCreateFrame derives the axes from
 * the segment direction and a preferred opening direction. The frame's mapping methods delegate to
 * TrayDisplayMath, which revalidates the frame on every call. Profile dimension checks, a
 * companion metadata record and an identity-change exception complete the file.
 */
using System.Diagnostics.CodeAnalysis;
using Autodesk.AutoCAD.Geometry;

namespace Plant3DCableBasket.Display;

/// <summary>Finite managed vector used by tray geometry.</summary>
internal readonly record struct TrayDisplayVector(double X, double Y, double Z)
{
    internal bool IsFinite => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Z);

    internal double Length
    {
        get
        {
            // Dividing by the largest component before squaring keeps the sum from overflowing or
            // underflowing; for X = 1e200 squaring directly gives infinity, while scaled
            // components give 1 and a length of 1e200.
            double largest = Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
            // A zero vector returns 0, an infinite component returns infinity, and a NaN component
            // makes Math.Max return NaN, which is returned unchanged.
            if (largest == 0 || !double.IsFinite(largest))
            {
                return largest;
            }

            double x = X / largest;
            double y = Y / largest;
            double z = Z / largest;
            return largest * Math.Sqrt(x * x + y * y + z * z);
        }
    }

    internal TrayDisplayVector Unit()
    {
        if (!IsFinite)
        {
            throw new ArgumentException("Vector must have finite coordinates.");
        }

        // Scaling by the largest component first leaves every component in [-1, 1], so the dot
        // product below stays between 1 and 3 and cannot overflow or underflow to zero.
        double largest = Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
        if (largest == 0)
        {
            throw new ArgumentException("A zero vector has no direction.");
        }

        TrayDisplayVector normalized = this / largest;
        return normalized / Math.Sqrt(normalized.Dot(normalized));
    }

    internal double Dot(TrayDisplayVector other) =>
        X * other.X + Y * other.Y + Z * other.Z;

    /// <summary>
    /// Follows the right-hand rule, so (1,0,0) crossed with (0,1,0) gives (0,0,1); TryCreateFrame
    /// and ValidateFrame rely on this ordering.
    /// </summary>
    internal TrayDisplayVector Cross(TrayDisplayVector other) => new(
        Y * other.Z - Z * other.Y,
        Z * other.X - X * other.Z,
        X * other.Y - Y * other.X);

    public static TrayDisplayVector operator +(TrayDisplayVector a, TrayDisplayVector b) =>
        new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static TrayDisplayVector operator -(TrayDisplayVector a, TrayDisplayVector b) =>
        new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static TrayDisplayVector operator -(TrayDisplayVector a) => new(-a.X, -a.Y, -a.Z);

    public static TrayDisplayVector operator *(TrayDisplayVector a, double scale) =>
        new(a.X * scale, a.Y * scale, a.Z * scale);

    public static TrayDisplayVector operator *(double scale, TrayDisplayVector a) => a * scale;

    public static TrayDisplayVector operator /(TrayDisplayVector a, double scale) =>
        new(a.X / scale, a.Y / scale, a.Z / scale);
}

/// <summary>Exact right-handed tray coordinates in millimetres.</summary>
internal sealed record TrayDisplayFrame(
    TrayDisplayVector Start,
    TrayDisplayVector X,
    TrayDisplayVector Y,
    TrayDisplayVector Z,
    double Length)
{
    internal TrayDisplayVector LocalToWorld(TrayDisplayVector local) =>
        TrayDisplayMath.LocalToWorld(this, local);

    internal TrayDisplayVector WorldToLocal(TrayDisplayVector world) =>
        TrayDisplayMath.WorldToLocal(this, world);
}

/// <summary>Capture-free numeric operations for profiles, frames, and mappings.</summary>
internal static class TrayDisplayMath
{
    /// <summary>
    /// Segments this short or shorter are rejected, both when building a frame and when validating
    /// one.
    /// </summary>
    internal const double MinimumLengthMm = 1e-6;
    /// <summary>
    /// A projected opening this short is treated as parallel to the tray axis, which triggers the
    /// fallback references.
    /// </summary>
    private const double ProjectionTolerance = 1e-10;
    private static readonly TrayDisplayVector WorldUp = new(0, 0, 1);
    private static readonly TrayDisplayVector VerticalReference = new(0, 1, 0);

    internal static TrayDisplayFrame CreateFrame(
        TrayDisplayVector start,
        TrayDisplayVector end,
        TrayDisplayVector preferredOpening)
    {
        // Turns the TryCreateFrame failure message into an ArgumentException, so a null frame is
        // never returned.
        if (!TryCreateFrame(start, end, preferredOpening, out TrayDisplayFrame? frame, out string? error))
        {
            throw new ArgumentException(error);
        }

        return frame!;
    }

    internal static bool TryCreateFrame(
        TrayDisplayVector start,
        TrayDisplayVector end,
        TrayDisplayVector preferredOpening,
        [NotNullWhen(true)] out TrayDisplayFrame? frame,
        [NotNullWhen(false)] out string? error)
    {
        frame = null;
        error = null;
        if (!start.IsFinite || !end.IsFinite || !preferredOpening.IsFinite)
        {
            error = "Pipe endpoints and opening must have finite coordinates.";
            return false;
        }

        // Checked here because Unit would otherwise throw on a zero opening with a less specific
        // message.
        if (preferredOpening.Length == 0)
        {
            error = "The preferred tray opening must be a nonzero vector.";
            return false;
        }

        TrayDisplayVector delta = end - start;
        double length = delta.Length;
        // Finite endpoints can still give an infinite delta, for example X = -1e308 at the start
        // and 1e308 at the end.
        if (!delta.IsFinite || !double.IsFinite(length) || length <= MinimumLengthMm)
        {
            error = "Pipe length must be finite and greater than one millionth of a millimetre.";
            return false;
        }

        TrayDisplayVector x = delta.Unit();
        // Removes the component of the opening that lies along the tray axis. If the opening is
        // parallel to the axis, world +Z is tried next. If the axis is vertical, world +Y is used,
        // because its projection onto a vertical axis is close to unit length.
        TrayDisplayVector reference = Project(preferredOpening.Unit(), x);
        if (reference.Length <= ProjectionTolerance)
        {
            reference = Project(WorldUp, x);
            if (reference.Length <= ProjectionTolerance)
            {
                reference = Project(VerticalReference, x);
            }
        }

        // The two cross products rebuild the basis so it is exactly orthogonal and right-handed.
        // For x = (1,0,0) and opening (0,0,1), bottom becomes (0,1,0) and opening stays (0,0,1),
        // with x cross bottom equal to opening.
        TrayDisplayVector opening = reference.Unit();
        TrayDisplayVector bottom = opening.Cross(x).Unit();
        opening = x.Cross(bottom).Unit();
        frame = new TrayDisplayFrame(start, x, bottom, opening, length);
        return true;
    }

    internal static bool TryValidateProfile(
        double widthMm,
        double heightMm,
        double thicknessMm,
        [NotNullWhen(false)] out string? error)
    {
        error = null;
        if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm) ||
            !double.IsFinite(thicknessMm) || widthMm <= 0 || heightMm <= 0 || thicknessMm <= 0)
        {
            error = "Tray width, height and thickness must be positive finite millimetres.";
            return false;
        }

        // Thickness is taken by both side walls and by the bottom. With width 100, a thickness of
        // 50 leaves no gap between the sides and is rejected, and a thickness equal to the height
        // leaves nothing above the bottom.
        if (thicknessMm >= widthMm / 2 || thicknessMm >= heightMm)
        {
            error = "Tray thickness must leave a positive opening between the sides and above the bottom.";
            return false;
        }

        return true;
    }

    internal static TrayDisplayVector LocalToWorld(
        TrayDisplayFrame frame,
        TrayDisplayVector local)
    {
        ValidateFrame(frame);
        if (!local.IsFinite)
        {
            throw new ArgumentException("Local point must have finite coordinates.");
        }

        // Only the X axis is scaled by the segment length. For local (0.5, 10, 20) on a 2000 mm
        // segment the result is Start + X*1000 + Y*10 + Z*20.
        TrayDisplayVector result = frame.Start +
            frame.X * (local.X * frame.Length) +
            frame.Y * local.Y +
            frame.Z * local.Z;
        if (!result.IsFinite)
        {
            throw new ArgumentException("Tray coordinates exceed the finite range.");
        }

        return result;
    }

    internal static TrayDisplayVector WorldToLocal(
        TrayDisplayFrame frame,
        TrayDisplayVector world)
    {
        ValidateFrame(frame);
        if (!world.IsFinite)
        {
            throw new ArgumentException("World point must have finite coordinates.");
        }

        TrayDisplayVector offset = world - frame.Start;
        // Inverts LocalToWorld by projecting the offset onto each axis. This is valid only because
        // ValidateFrame has confirmed the axes are orthonormal, and dividing X by the length
        // restores the fraction.
        var result = new TrayDisplayVector(
            offset.Dot(frame.X) / frame.Length,
            offset.Dot(frame.Y),
            offset.Dot(frame.Z));
        if (!result.IsFinite)
        {
            throw new ArgumentException("Tray coordinates exceed the finite range.");
        }

        return result;
    }

    /// <summary>
    /// Subtracts the part of the opening along x. This assumes x is a unit vector, which
    /// TryCreateFrame ensures by calling Unit first.
    /// </summary>
    private static TrayDisplayVector Project(TrayDisplayVector opening, TrayDisplayVector x) =>
        opening - x * opening.Dot(x);

    private static void ValidateFrame(TrayDisplayFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The 1e-8 tolerances accept frames from TryCreateFrame despite rounding. A hand-built
        // frame with non-unit or skewed axes, or with Z pointing opposite to X cross Y, is
        // rejected.
        if (!double.IsFinite(frame.Length) || frame.Length <= MinimumLengthMm ||
            !frame.Start.IsFinite || !frame.X.IsFinite || !frame.Y.IsFinite || !frame.Z.IsFinite ||
            Math.Abs(frame.X.Length - 1) > 1e-8 ||
            Math.Abs(frame.Y.Length - 1) > 1e-8 ||
            Math.Abs(frame.Z.Length - 1) > 1e-8 ||
            Math.Abs(frame.X.Dot(frame.Y)) > 1e-8 ||
            Math.Abs(frame.X.Dot(frame.Z)) > 1e-8 ||
            Math.Abs(frame.Y.Dot(frame.Z)) > 1e-8 ||
            (frame.X.Cross(frame.Y) - frame.Z).Length > 1e-8)
        {
            throw new ArgumentException("Tray frame must have a positive finite length and a right-handed orthonormal basis.");
        }
    }
}

/// <summary>Metadata for one tray display companion.</summary>
internal sealed record TrayDisplayRecord(
    Autodesk.AutoCAD.DatabaseServices.ObjectId CompanionId,
    TrayProfile Profile,
    Vector3d Opening,
    bool OriginalVisible,
    Point3d AppliedStart,
    Point3d AppliedEnd,
    string PairToken,
    string SourceSpecName,
    string SourcePartGuid,
    int SourcePartId);

/// <summary>Thrown when source identity no longer matches the recorded companion.</summary>
internal sealed class TrayDisplayIdentityChangedException : InvalidOperationException
{
    /// <summary>
    /// Carries only a message. It can be caught as InvalidOperationException, or on its own to tell
    /// an identity mismatch apart from other invalid states.
    /// </summary>
    public TrayDisplayIdentityChangedException(string message) : base(message)
    {
    }
}
