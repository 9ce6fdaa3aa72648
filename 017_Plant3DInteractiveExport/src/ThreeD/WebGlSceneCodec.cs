/*
 * Turns an export scene into a compact text envelope and back. Encoding validates the scene,
 * writes a binary container holding a JSON metadata block and per-object mesh arrays, compresses
 * it with gzip and emits URL-safe Base64, either as a whole string or streamed into hand-written
 * JSON. Decoding reverses this and also accepts plain JSON scenes and gzip-compressed JSON
 * payloads. Every length, count, flag and padding byte is checked against the layout the encoder
 * produces. Writer and reader must agree on the shared format helpers near the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Plant3DInteractiveExport.ThreeD
{
    public static class WebGlSceneCodec
    {
        /// <summary>
        /// Written into and required from the envelope's "encoding" field to select the binary
        /// format; Decode rejects a different Version.
        /// </summary>
        public const string EncodingName = "rk3d-binary-gzip-base64";
        public const int Version = 1;
        public const int MaxDecodedBytes = int.MaxValue - 56;
        /// <summary>
        /// ByteLength is the uncompressed container size, not the size of the Base64 payload.
        /// </summary>
        public sealed class Envelope { public int ByteLength { get; set; } public string Encoding { get; set; } = EncodingName; public int Version { get; set; } = WebGlSceneCodec.Version; public string Payload { get; set; } = ""; }

        /// <summary>
        /// Overlapping fields reinterpret a value as its raw IEEE bits, so doubles and floats
        /// round-trip exactly as integers.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)] private struct DoubleBits { [FieldOffset(0)] public double Value; [FieldOffset(0)] public ulong Bits; }
        [StructLayout(LayoutKind.Explicit)] private struct FloatBits { [FieldOffset(0)] public float Value; [FieldOffset(0)] public uint Bits; }
        /// <summary>
        /// Deduplication key for one corner normal, built from the float bit patterns of its three
        /// components.
        /// </summary>
        private readonly struct NormalKey : IEquatable<NormalKey>
        {
            public readonly uint X, Y, Z;
            /// <summary>
            /// Components are narrowed to float first, so doubles that round to the same float
            /// share one table entry.
            /// </summary>
            public NormalKey(double[] normals, int offset)
            { X = new FloatBits { Value = (float)normals[offset] }.Bits; Y = new FloatBits { Value = (float)normals[offset + 1] }.Bits; Z = new FloatBits { Value = (float)normals[offset + 2] }.Bits; }
            public bool Equals(NormalKey other) => X == other.X && Y == other.Y && Z == other.Z;
            public override bool Equals(object obj) => obj is NormalKey key && Equals(key);
            /// <summary>
            /// Because equality compares bits, +0 and -0 make different keys.
            /// </summary>
            public override int GetHashCode() => ((int)X * 397 ^ (int)Y) * 397 ^ (int)Z;
        }
        /// <summary>
        /// Eight-byte signature at the start of the container, checked before anything else is
        /// read.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("RK3DBIN1");
        /// <summary>
        /// Camel-case names on write, case-insensitive matching on read, shared by the metadata
        /// block and the plain-JSON paths.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };
        private const int MaxMetadataBytes = 32 * 1024 * 1024;
        private const int MaxVertices = 89478482;
        private const int MaxCorners = 178956965;

        /// <summary>
        /// Builds the whole envelope in memory; WriteEncodedScene streams the same payload for
        /// large scenes.
        /// </summary>
        public static Envelope Encode(ExportScene scene, Action<string, double?> progress = null)
        {
            int length;
            // GetBuffer avoids copying, but its array can be longer than the data, so only
            // packed.Length bytes are encoded; the '=' padding is kept.
            using (var packed = EncodeCompressed(scene, out length, progress)) return new Envelope { ByteLength = length, Payload = Convert.ToBase64String(packed.GetBuffer(), 0, checked((int)packed.Length)).Replace('+', '-').Replace('/', '_') };
        }
        public static void WriteEncodedScene(ExportScene scene, TextWriter output, Action<string, double?> progress = null)
        { if (output == null) throw new ArgumentNullException("output"); int length; using (var packed = EncodeCompressed(scene, out length, progress)) WriteCompressedEnvelope(packed, length, output, progress); }

        /// <summary>
        /// Writes the envelope JSON by hand so that the Base64 payload never has to exist as one
        /// string.
        /// </summary>
        internal static void WriteCompressedEnvelope(Stream packed, int byteLength, TextWriter output, Action<string, double?> progress = null)
        {
            // 24 bytes is the container header, so anything smaller cannot be a valid container.
            if (packed == null) throw new ArgumentNullException("packed"); if (output == null) throw new ArgumentNullException("output"); if (byteLength < 24 || byteLength > MaxDecodedBytes) throw new InvalidDataException("Invalid compact scene length.");
            if (progress != null) progress("Writing compressed model to disk…", 0);
            output.Write("{\"encoding\":\""); output.Write(EncodingName);
            output.Write("\",\"version\":"); output.Write(Version.ToString(CultureInfo.InvariantCulture));
            output.Write(",\"byteLength\":"); output.Write(byteLength.ToString(CultureInfo.InvariantCulture));
            output.Write(",\"payload\":\"");
            // The block size is a multiple of 3, so every full block encodes to Base64 without '='
            // padding and the pieces join into one valid string. The total is known only for a
            // seekable stream; otherwise progress reports no percentage.
            var block = new byte[3 * 16384]; long packedLength = packed.CanSeek ? packed.Length - packed.Position : 0, streamed = 0;
            for (;;) {
                // The inner loop keeps reading until the block is full, because a short read in
                // the middle would insert padding into the joined output.
                int length = 0; int read;
                while (length < block.Length && (read = packed.Read(block, length, block.Length - length)) != 0) length += read; if (length == 0) break;
                if (progress != null) progress("Writing compressed model to disk…", packedLength != 0 ? 100.0 * streamed / packedLength : (double?)null);
                output.Write(Convert.ToBase64String(block, 0, length).Replace('+', '-').Replace('/', '_')); streamed += length;
            }
            output.Write("\"}"); if (progress != null) progress("Compressed model saved…", 100);
        }

        /// <summary>
        /// Container layout: magic, version, object count, metadata length, total length, metadata,
        /// padding to 8, then one 8-aligned record per object. The returned stream holds the gzip
        /// data at position 0, and length receives the uncompressed size.
        /// </summary>
        private static MemoryStream EncodeCompressed(ExportScene scene, out int length, Action<string, double?> progress)
        {
            // Validation runs first, so the index widths and flags chosen below rest on checked
            // counts and ranges.
            ValidateScene(scene);
            // Geometry is left out of the metadata JSON and stored as binary arrays in the
            // per-object records.
            var metadata = JsonSerializer.SerializeToUtf8Bytes(new { scene.Title, scene.Units, scene.Origin, scene.UseSourceColors, scene.ColorRules, scene.Issues, scene.IssueSummary, Objects = scene.Objects.Select(o => new { o.Handle, o.OwnerHandle, o.IsInsulation, o.Opacity, o.Name, o.Layer, o.Color, o.RuleColor, o.RuleOpacity, o.RuleBucket, o.Properties }) }, JsonOptions);
            if (metadata.Length > MaxMetadataBytes) throw new InvalidDataException("3D export metadata exceeds the compact viewer budget.");
            using (var raw = new MemoryStream())
            using (var writer = new BinaryWriter(raw, Encoding.UTF8, true))
            {
                // The zero at offset 20 reserves space for the total length, which is patched in
                // after every object is written.
                writer.Write(Magic); writer.Write(Version); writer.Write(scene.Objects.Count); writer.Write(metadata.Length); writer.Write(0); writer.Write(metadata);
                Pad(writer, 8); int completed = 0;
                foreach (var obj in scene.Objects)
                {
                    Checkpoint();
                    int triangles = obj.Triangles.Count, vertices = obj.Positions.Count / 3;
                    // Stored corner normals are used only when there are exactly three per corner;
                    // otherwise, including the empty case, they are computed.
                    var normals = obj.CornerNormals.Length == triangles * 3 ? obj.CornerNormals : MeshShading.CalculateCornerNormals(obj);
                    // normalIndices holds one entry per corner (triangles counts indices, not
                    // triangles). The flag records whether a deduplicated normal table is kept.
                    var normalTable = new List<NormalKey>(); var normalLookup = new Dictionary<NormalKey, uint>(); var normalIndices = new uint[triangles]; bool shuffled = true;
                    // Each distinct normal gets the next table index. The index width grows to 4
                    // bytes once the table passes 65536 entries.
                    for (int corner = 0; corner < triangles; corner++) { if (corner % 16384 == 0) Checkpoint(); var key = new NormalKey(normals, corner * 3); uint lookup; if (!normalLookup.TryGetValue(key, out lookup)) { lookup = (uint)normalTable.Count; normalLookup.Add(key, lookup); normalTable.Add(key); int width = normalTable.Count <= 65536 ? 2 : 4;
                                // The table is dropped as soon as it costs at least as much as raw
                                // normals. Example: 3000 corners with 2-byte indices take 36000
                                // bytes raw, so the table is dropped when it reaches 2500 entries
                                // (30000 + 6000).
                                if (normalTable.Count * 12L + (long)triangles * width >= triangles * 12L) { shuffled = false; break; } }
                            normalIndices[corner] = lookup; }
                    // Bit 8 marks byte-plane layout for the arrays, bit 1 16-bit vertex indices,
                    // bit 2 a normal table, and bit 4 16-bit normal indices. Vertex indices fit in
                    // 16 bits only while there are at most 65536 vertices.
                    bool compactVertices = vertices <= 65536, compactNormals = shuffled && normalTable.Count <= 65536; uint flags = (uint)(8 | (compactVertices ? 1 : 0) | (shuffled ? 2 : 0) | (compactNormals ? 4 : 0));
                    // The 24-byte record header is vertices, corners, normal count, flags, record
                    // length (patched below) and a zero reserved field.
                    long objectHeader = raw.Position; writer.Write(vertices); writer.Write(triangles); writer.Write(shuffled ? normalTable.Count : triangles); writer.Write(flags); writer.Write(0); writer.Write(0);
                    WriteValues(writer, obj.Positions.Count, 8, i => new DoubleBits { Value = obj.Positions[i] }.Bits, Checkpoint);
                    WriteValues(writer, triangles, compactVertices ? 2 : 4, i => (uint)obj.Triangles[i], Checkpoint);
                    // 16-bit indices can leave the stream 2 bytes off, and the float arrays that
                    // follow start on a 4-byte boundary.
                    Pad(writer, 4);
                    // With a table, the unique float bits are written as X, Y, Z triples followed
                    // by one index per corner; otherwise every corner's three components are
                    // written as floats.
                    if (shuffled) { WriteValues(writer, normalTable.Count * 3, 4, i => i % 3 == 0 ? normalTable[i / 3].X : i % 3 == 1 ? normalTable[i / 3].Y : normalTable[i / 3].Z, Checkpoint); WriteValues(writer, triangles, compactNormals ? 2 : 4, i => normalIndices[i], Checkpoint); } else WriteValues(writer, normals.Length, 4, i => new FloatBits { Value = (float)normals[i] }.Bits, Checkpoint);
                    Pad(writer, 8);
                    // The record length includes the trailing padding, which lets the decoder
                    // compare it against the length implied by the counts.
                    long next = raw.Position; raw.Position = objectHeader + 16; writer.Write(checked((int)(next - objectHeader))); raw.Position = next;
                    // The limit is checked after each object, so oversized output stops the export
                    // before compression starts.
                    if (raw.Length > MaxDecodedBytes) throw new InvalidDataException("The compact 3D model exceeds the binary format's 2 GB container size. Export in separate files.");
                    completed++;
                }
                // The total length is patched at offset 20, and the stream is rewound for the
                // compression pass.
                length = checked((int)raw.Length); raw.Position = 20; writer.Write(length); raw.Position = 0;
                var packed = new MemoryStream();
                try
                {
                    // Disposing the GZipStream flushes the gzip trailer into packed, which
                    // leaveOpen keeps usable afterwards.
                    using (var gzip = new GZipStream(packed, CompressionLevel.Optimal, true)) { var copy = new byte[65536]; int read; while ((read = raw.Read(copy, 0, copy.Length)) != 0) { if (progress != null) progress("Compressing model…", 100.0 * raw.Position / raw.Length); gzip.Write(copy, 0, read); } }
                    if (progress != null) progress("Preparing compressed model for saving…", null); packed.Position = 0; return packed;
                }
                catch { packed.Dispose(); throw; }
                // Reports progress by completed objects and is also called periodically inside
                // long per-object loops.
                void Checkpoint() { if (progress != null) progress($"Encoding model objects {completed + 1:N0} / {scene.Objects.Count:N0}…", 100.0 * completed / scene.Objects.Count); }
            }
        }

        /// <summary>
        /// Accepts three inputs: a plain JSON scene (no "encoding" field), gzip-compressed JSON
        /// ("gzip-base64"), or the binary container.
        /// </summary>
        public static ExportScene Decode(string json)
        {
            using (var document = JsonDocument.Parse(json))
            {
                var root = document.RootElement;
                if (!root.TryGetProperty("encoding", out var markerElement)) { var legacy = JsonSerializer.Deserialize<ExportScene>(json, JsonOptions); ValidateScene(legacy); return legacy; }
                string marker = markerElement.GetString(); if (marker != EncodingName && marker != "gzip-base64") throw new InvalidDataException("Unsupported 3D scene encoding.");
                // Gzip-compressed JSON has no declared length, so a fixed 512 MiB cap bounds its
                // decompression instead.
                int limit = marker == EncodingName ? MaxDecodedBytes : 512 * 1024 * 1024;
                int expectedLength = marker == EncodingName ? root.GetProperty("byteLength").GetInt32() : 0;
                if (marker == EncodingName && (root.GetProperty("version").GetInt32() != Version || expectedLength < 24 || expectedLength > limit)) throw new InvalidDataException("Unsupported or oversized compact 3D scene.");
                string text = root.GetProperty("payload").GetString() ?? "";
                // Allows a small margin for gzip growing incompressible data, then converts to
                // Base64 length. Example: a declared 1,000,000 bytes allows 1,005,096 compressed
                // bytes and 1,344,224 payload characters.
                long encodedLimit = expectedLength == 0 ? limit : Math.Min(limit, expectedLength + (long)Math.Ceiling(expectedLength / 1000.0) + 4096); if (text.Length > encodedLimit * 4 / 3 + 4096) throw new InvalidDataException("Oversized 3D scene payload.");
                // Restores the standard Base64 alphabet and any '=' padding the encoder's output
                // might lack.
                string base64 = text.Replace('-', '+').Replace('_', '/'); base64 += new string('=', (4 - base64.Length % 4) % 4);
                using (var input = new MemoryStream(Convert.FromBase64String(base64)))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var buffer = new MemoryStream())
                {
                    var block = new byte[65536]; int read;
                    // Decompression stops as soon as output would exceed the declared length,
                    // before any more memory is used.
                    while ((read = gzip.Read(block, 0, block.Length)) != 0) { if (buffer.Length + read > (expectedLength == 0 ? limit : expectedLength)) throw new InvalidDataException("Decompressed 3D scene exceeds its declared budget."); buffer.Write(block, 0, read); }
                    if (marker == "gzip-base64") { var legacy = JsonSerializer.Deserialize<ExportScene>(buffer.ToArray(), JsonOptions); ValidateScene(legacy); return legacy; }
                    // The binary form must match its declared length exactly, not merely stay
                    // within it.
                    if (buffer.Length != expectedLength) throw new InvalidDataException("Compact 3D scene length differs from its declaration.");
                    buffer.Position = 0;
                    using (var reader = new BinaryReader(buffer, new UTF8Encoding(false, true), true))
                    {
                        if (!Magic.SequenceEqual(reader.ReadBytes(8)) || reader.ReadInt32() != Version) throw new InvalidDataException("Invalid compact 3D scene header.");
                        int objectCount = reader.ReadInt32(), metadataLength = reader.ReadInt32();
                        // The stored total must equal the envelope's byteLength. Metadata needs at
                        // least 2 bytes (the smallest JSON object) and must fit after the header.
                        if (objectCount < 1 || objectCount > ExportScene.MaxObjects || metadataLength < 2 || metadataLength > MaxMetadataBytes || reader.ReadInt32() != expectedLength || metadataLength > expectedLength - 24) throw new InvalidDataException("Invalid compact 3D scene counts.");
                        // Objects come out of the metadata without geometry; the loop fills their
                        // arrays from the binary records.
                        var scene = JsonSerializer.Deserialize<ExportScene>(reader.ReadBytes(metadataLength), JsonOptions);
                        if (scene.Objects.Count != objectCount) throw new InvalidDataException("Compact geometry and metadata object counts differ.");
                        Padding(reader, 8); long totalVertices = 0, totalCorners = 0;
                        foreach (var obj in scene.Objects)
                        {
                            long objectStart = buffer.Position; if (objectStart + 24 > expectedLength) throw new InvalidDataException("Truncated compact mesh header.");
                            int vertices = reader.ReadInt32(), triangles = reader.ReadInt32(), normalCount = reader.ReadInt32(); uint flags = reader.ReadUInt32(); int objectLength = reader.ReadInt32(), reserved = reader.ReadInt32();
                            bool compactVertices = (flags & 1) != 0, normalTable = (flags & 2) != 0, compactNormals = (flags & 4) != 0, legacyNormals = (flags & 8) != 0; totalVertices += vertices; totalCorners += triangles;
                            // The totals run across all objects, so limits apply to the whole
                            // scene. Unknown flag bits, a nonzero reserved field, or 16-bit widths
                            // used beyond their ranges are rejected.
                            if (vertices < 3 || triangles < 3 || triangles % 3 != 0 || totalVertices > MaxVertices || totalCorners > MaxCorners || normalCount < 1 || normalCount > triangles || !normalTable && normalCount != triangles || (flags & 0xFFFFFFF0) != 0 || reserved != 0 || compactVertices && vertices > 65536 || compactNormals && (!normalTable || normalCount > 65536) || objectLength < 24 || objectStart + objectLength > expectedLength) throw new InvalidDataException("Invalid compact mesh dimensions or flags.");
                            // Recomputes the record size from the counts. Example: 3 vertices and
                            // 3 corners with 16-bit indices and no table give 24+72+6=102, rounded
                            // to 104, plus 36 for normals gives 140, rounded to 144.
                            long expectedObjectEnd = Align(Align(objectStart + 24 + vertices * 24L + triangles * (compactVertices ? 2L : 4L), 4) + normalCount * 12L + (normalTable ? triangles * (compactNormals ? 2L : 4L) : 0L), 8);
                            if (expectedObjectEnd != objectStart + objectLength) throw new InvalidDataException("Compact mesh length is inconsistent with its counts.");
                            obj.Positions = new List<double>(vertices * 3);
                            // Bit 8 chooses byte-plane or interleaved little-endian reading for
                            // every array in the record.
                            ReadValues(reader, vertices * 3, 8, legacyNormals, (_, bits) => obj.Positions.Add(new DoubleBits { Bits = bits }.Value));
                            obj.Triangles = new List<int>(triangles);
                            ReadValues(reader, triangles, compactVertices ? 2 : 4, legacyNormals, (_, bits) => obj.Triangles.Add(checked((int)bits)));
                            Padding(reader, 4); float[] normals = new float[normalCount * 3];
                            ReadValues(reader, normals.Length, 4, legacyNormals, (i, bits) => normals[i] = new FloatBits { Bits = (uint)bits }.Value); obj.CornerNormals = new double[triangles * 3];
                            // Without a table, corner i reads entry i directly, because there is
                            // one normal per corner.
                            if (normalTable) ReadValues(reader, triangles, compactNormals ? 2 : 4, legacyNormals, (corner, bits) => FillNormal(corner, (uint)bits)); else for (int corner = 0; corner < triangles; corner++) FillNormal(corner, (uint)corner);
                            // FillNormal expands a table entry into the corner's three components
                            // and bounds-checks indices from the data.
                            Padding(reader, 8); void FillNormal(int corner, uint index) { if (index >= normalCount) throw new InvalidDataException("Invalid compact normal index."); for (int axis = 0; axis < 3; axis++) obj.CornerNormals[corner * 3 + axis] = normals[index * 3u + axis]; }
                        }
                        // Every byte must belong to a record, so trailing data is an error.
                        if (buffer.Position != expectedLength) throw new InvalidDataException("Unexpected trailing compact scene data.");
                        // The rebuilt scene goes through the same checks as encoder input.
                        ValidateScene(scene); return scene;
                    }
                }
            }
        }
        /// <summary>
        /// Shared by encoding and every decode path. Corner normals may be empty (the encoder then
        /// computes them); otherwise there must be three per corner, each component within 1.001.
        /// </summary>
        private static void ValidateScene(ExportScene scene)
        {
            if (scene == null || scene.Objects == null || scene.Objects.Count < 1 || scene.Objects.Count > ExportScene.MaxObjects || scene.Origin == null || scene.Origin.Length != 3 || scene.Origin.Any(v => !Finite(v))) throw new InvalidDataException("Invalid 3D scene metadata.");
            long vertices = 0, triangles = 0;
            foreach (var obj in scene.Objects)
            {
                if (obj == null || obj.Positions == null || obj.Triangles == null || obj.CornerNormals == null || obj.Color == null || obj.Color.Length != 3 || obj.Color.Any(v => !Finite(v) || v < 0 || v > 1)) throw new InvalidDataException("Missing mesh arrays or invalid material color.");
                if (!Finite(obj.Opacity) || obj.Opacity < 0 || obj.Opacity > 1) throw new InvalidDataException("Invalid material opacity.");
                if (obj.RuleColor != null && (obj.RuleColor.Length != 3 || obj.RuleColor.Any(v => !Finite(v) || v < 0 || v > 1)) || !Finite(obj.RuleOpacity) || obj.RuleOpacity < 0 || obj.RuleOpacity > 1) throw new InvalidDataException("Invalid Color Rules appearance.");
                vertices += obj.Positions.Count / 3; triangles += obj.Triangles.Count;
                // Counts accumulate before the limit checks, so each object is measured against
                // scene-wide totals. Positions must fit the float range, and every index must name
                // an existing vertex.
                if (obj.Positions.Count < 9 || obj.Positions.Count % 3 != 0 || obj.Triangles.Count < 3 || obj.Triangles.Count % 3 != 0 || vertices > MaxVertices || triangles > MaxCorners || obj.Positions.Any(v => !Finite(v) || Math.Abs(v) > float.MaxValue) || obj.Triangles.Any(i => i < 0 || i >= obj.Positions.Count / 3) || obj.CornerNormals.Length != 0 && obj.CornerNormals.Length != obj.Triangles.Count * 3 || obj.CornerNormals.Any(v => !Finite(v) || Math.Abs(v) > 1.001)) throw new InvalidDataException("Invalid or oversized mesh geometry.");
            }
        }
        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        /// <summary>
        /// Rounds up to a power-of-two multiple: Align(102, 4) is 104 and Align(104, 8) is 104.
        /// </summary>
        private static long Align(long value, int alignment) => value + alignment - 1 & ~((long)alignment - 1);
        private static void Pad(BinaryWriter writer, int alignment) { while (writer.BaseStream.Position % alignment != 0) writer.Write((byte)0); }
        /// <summary>
        /// Padding must be zero bytes, matching Pad on the writing side.
        /// </summary>
        private static void Padding(BinaryReader reader, int alignment) { while (reader.BaseStream.Position % alignment != 0) if (reader.ReadByte() != 0) throw new InvalidDataException("Invalid compact mesh padding."); }

        /// <summary>
        /// Writes byte plane 0 of every value, then plane 1, and so on, which groups similar bytes
        /// for gzip. Example: 16-bit values 0x0102 and 0x0304 become 02 04 01 03.
        /// </summary>
        private static void WriteValues(BinaryWriter writer, int count, int width, Func<int, ulong> value, Action checkpoint)
        {
            var chunk = new byte[count];
            for (int shift = 0; shift < width; shift++)
            {
                // value is called once per plane, so a value with width 8 is computed eight times.
                for (int i = 0; i < count; i++) { if (i % 65536 == 0) checkpoint(); chunk[i] = (byte)(value(i) >> shift * 8); }
                writer.Write(chunk);
            }
        }
        /// <summary>
        /// shuffled selects the byte-plane layout written by WriteValues; otherwise values are read
        /// as interleaved little-endian.
        /// </summary>
        private static void ReadValues(BinaryReader reader, int count, int width, bool shuffled, Action<int, ulong> receive)
        {
            // A short read at the end of the buffer is caught by the length check that follows.
            var bytes = reader.ReadBytes(checked(count * width));
            if (bytes.Length != count * width) throw new InvalidDataException("Truncated compact mesh values.");
            for (int i = 0; i < count; i++)
            {
                ulong value = 0;
                // Byte k of value i comes from position k*count+i in planar layout or from
                // position i*width+k when interleaved.
                for (int shift = 0; shift < width; shift++) value |= (ulong)bytes[shuffled ? shift * count + i : i * width + shift] << shift * 8;
                receive(i, value);
            }
        }
    }
}
