/*
 * Declares two immutable records that carry a resolved catalog part for preview, bundling its size
 * properties with parameters, overrides, saved port data, notices and an optional block drawing.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Pipes;
using System.Reflection.Metadata;
using System.Runtime.ExceptionServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Media3D;

using Autodesk.ProcessPower.PnP3dObjects;

using SpecEditorPreview.Protocol;

namespace SpecEditorNativeBridge;

/// <summary>
/// Nullable members may be absent; SavedPortProperties nests a string-to-string map under each
/// outer key, and BlockDrawing is null when there is no drawing.
/// </summary>
public sealed record ResolvedCatalogPart(
    PartSizeProperties Part,
    string? Fingerprint,
    PreviewParameter[] Parameters,
    bool ParameterPreviewSupported,
    Dictionary<string, string> AppliedParameterOverrides,
    string? ParameterNotice,
    Dictionary<string, Dictionary<string, string>> SavedPortProperties,
    string? SavedPartType,
    string? SelectionNotice,
    CatalogBlockDrawing? BlockDrawing);

/// <summary>
/// Record equality compares Path and LengthUnit by value.
/// </summary>
public sealed record CatalogBlockDrawing(string Path, string LengthUnit);
