/*
 * Holds a distance measurement between two picked points and derives its start, vector and length
 * from them. Start is always A's position. TryCreate is the factory that checks the picks: in
 * FacePlanes mode End is B projected onto the line through A along A's face normal, and in every
 * other mode End is simply B's position.
 */
using System.Windows.Media.Media3D;

namespace SpecEditorPreview.Native;

#pragma warning disable CA1716
internal sealed record NativeMeasurement
{
	private readonly NativeMeasurementPick _a;

	private readonly NativeMeasurementPick _b;

	private readonly NativeDimensionMode _mode;

	private readonly Point3D _end;

	public NativeMeasurement(NativeMeasurementPick A, NativeMeasurementPick B, NativeDimensionMode Mode, Point3D End)
	{
		_a = A;
		_b = B;
		_mode = Mode;
		_end = End;
	}

	public NativeMeasurementPick A
	{
		get
		{
			return _a;
		}
		init
		{
			_a = value;
		}
	}

	public NativeMeasurementPick B
	{
		get
		{
			return _b;
		}
		init
		{
			_b = value;
		}
	}

	public NativeDimensionMode Mode
	{
		get
		{
			return _mode;
		}
		init
		{
			_mode = value;
		}
	}

	public Point3D End
	{
		get
		{
			return _end;
		}
		init
		{
			_end = value;
		}
	}

	internal Point3D Start => A.Position;

	internal Vector3D Delta => End - Start;

	internal double Distance => Delta.Length;

	/// <summary>
	/// True only when both ends were picked as NativePort.
	/// </summary>
	internal bool IsNative => A.Kind == NativeMeasurementPickKind.NativePort && B.Kind == NativeMeasurementPickKind.NativePort;

	internal static bool TryCreate(NativeMeasurementPick a, NativeMeasurementPick b, NativeDimensionMode mode, out NativeMeasurement? measurement, out string message)
	{
		measurement = null;
		message = "";
		var end = b.Position;
		// Only FacePlanes mode needs checks; other modes always succeed.
		if (mode == NativeDimensionMode.FacePlanes)
		{
			if (a.PlaneNormal is not { } normalA || b.PlaneNormal is not { } normalB || !ValidNormal(normalA) || !ValidNormal(normalB))
			{
				message = "Select a flat mesh face at each end.";
				return false;
			}
			// Pattern variables are copies of the struct, so normalizing here leaves the picks'
			// stored normals unchanged.
			normalA.Normalize();
			normalB.Normalize();
			// For unit vectors the cross-product length is the sine of the angle between them, so
			// opposite-facing normals also pass.
			if (Vector3D.CrossProduct(normalA, normalB).Length > 1E-06)
			{
				message = "The selected face planes are not parallel. Select a face parallel to A, or use X, Y, Z.";
				return false;
			}
			var offset = b.Position - a.Position;
			// Example: A at (0,0,0) with normal (0,0,1) and B at (3,4,5) gives offset·normal = 5,
			// so End = (0,0,5) and Distance = 5, the gap between the planes.
			end = a.Position + normalA * Vector3D.DotProduct(offset, normalA);
		}
		measurement = new NativeMeasurement(a, b, mode, end);
		return true;
	}

	/// <summary>
	/// Rejects NaN or infinite normals and those no longer than 1e-12, so Normalize never divides
	/// by near zero.
	/// </summary>
	private static bool ValidNormal(Vector3D normal)
	{
		if (double.IsFinite(normal.LengthSquared))
		{
			return normal.LengthSquared > 1E-24;
		}
		return false;
	}
}
