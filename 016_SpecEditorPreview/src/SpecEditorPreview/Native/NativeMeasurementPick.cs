/*
 * Describes one picked point for a measurement: where it is, what kind of target was hit and its
 * label, plus optional edge endpoints, occlusion, face normal and face triangle.
 * NativeMeasurement.TryCreate reads Position, Kind and PlaneNormal from the picks it is given.
 */
using System.Windows.Media.Media3D;

namespace SpecEditorPreview.Native;

#pragma warning disable CA1716
internal sealed record NativeMeasurementPick
{
	private readonly Point3D _position;

	private readonly NativeMeasurementPickKind _kind;

	private readonly string _label;

	private readonly Point3D? _edgeStart;

	private readonly Point3D? _edgeEnd;

	private readonly bool _isOccluded;

	private readonly Vector3D? _planeNormal;

	private readonly Point3D[]? _faceTriangle;

	/// <summary>
	/// Optional arguments default to null or false, so a pick built without PlaneNormal fails
	/// FacePlanes mode in TryCreate.
	/// </summary>
	public NativeMeasurementPick(Point3D Position, NativeMeasurementPickKind Kind, string Label, Point3D? EdgeStart = null, Point3D? EdgeEnd = null, bool IsOccluded = false, Vector3D? PlaneNormal = null, Point3D[]? FaceTriangle = null)
	{
		_position = Position;
		_kind = Kind;
		_label = Label;
		_edgeStart = EdgeStart;
		_edgeEnd = EdgeEnd;
		_isOccluded = IsOccluded;
		_planeNormal = PlaneNormal;
		_faceTriangle = FaceTriangle;
	}

	public Point3D Position
	{
		get
		{
			return _position;
		}
		init
		{
			_position = value;
		}
	}

	public NativeMeasurementPickKind Kind
	{
		get
		{
			return _kind;
		}
		init
		{
			_kind = value;
		}
	}

	public string Label
	{
		get
		{
			return _label;
		}
		init
		{
			_label = value;
		}
	}

	public Point3D? EdgeStart
	{
		get
		{
			return _edgeStart;
		}
		init
		{
			_edgeStart = value;
		}
	}

	public Point3D? EdgeEnd
	{
		get
		{
			return _edgeEnd;
		}
		init
		{
			_edgeEnd = value;
		}
	}

	public bool IsOccluded
	{
		get
		{
			return _isOccluded;
		}
		init
		{
			_isOccluded = value;
		}
	}

	public Vector3D? PlaneNormal
	{
		get
		{
			return _planeNormal;
		}
		init
		{
			_planeNormal = value;
		}
	}

	/// <summary>
	/// The array is stored by reference, and record equality compares it by reference rather than
	/// by contents.
	/// </summary>
	public Point3D[]? FaceTriangle
	{
		get
		{
			return _faceTriangle;
		}
		init
		{
			_faceTriangle = value;
		}
	}
}
