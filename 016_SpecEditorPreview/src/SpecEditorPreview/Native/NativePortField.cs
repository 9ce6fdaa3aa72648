/*
 * Record pairing a native port field's name with its text value.
 */
using System.Buffers.Binary;

namespace SpecEditorPreview.Native;

sealed record NativePortField(string Name,string Value);
