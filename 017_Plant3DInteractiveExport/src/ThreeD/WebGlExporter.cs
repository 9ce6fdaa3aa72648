/*
 * Builds one self-contained HTML viewer from an embedded template. Each module marker is replaced
 * with the text of its embedded CSS or JS resource. The single scene marker is then replaced with
 * the scene, written either as camelCase JSON or through the compact scene codec for large scenes.
 * Any missing corner normals are recomputed first, so the page always receives them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Plant3DInteractiveExport.ThreeD
{

    /// <summary>Creates a self-contained WebGL page; no CDN, installer, or browser extension is needed.</summary>
    public static class WebGlExporter
    {
        private const string ResourceName = "Plant3DInteractiveExport.ThreeD.Viewer.html";
        /// <summary>
        /// This marker must occur exactly once in the template after every module has been inlined.
        /// </summary>
        private const string SceneMarker = "__RK_SCENE_JSON__";

        public static void Write(ExportScene scene, Stream output, Action<string, double?> progress = null)
        {
            if (scene == null) throw new ArgumentNullException("scene");
            if (output == null) throw new ArgumentNullException("output");
            // Each object needs CornerNormals of length three times Triangles.Count. Any other
            // length, including empty, is recomputed from the mesh.
            foreach (var obj in scene.Objects) if (obj.CornerNormals.Length != obj.Triangles.Count * 3)
                    obj.CornerNormals = MeshShading.CalculateCornerNormals(obj, null);
            using (var stream = typeof(WebGlExporter).Assembly.GetManifestResourceStream(ResourceName))
            {
                // The template is an embedded resource. A missing resource stops the export before
                // anything is written to the output.
                if (stream == null) throw new InvalidOperationException("The offline WebGL viewer resource is missing.");
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
            var html = reader.ReadToEnd();
                // Modules are inlined in this order, and each call searches the text built so far.
                // A marker that also appears inside an earlier inserted module would fail the
                // single-occurrence check.
                html = IncludeResource(html, "__RK_PALETTE_CSS__", "PropertyPalette.css");
                html = IncludeResource(html, "__RK_PALETTE_JS__", "PropertyPalette.js");
                html = IncludeResource(html, "__RK_RENDERER_JS__", "ViewerRenderer.js");
                html = IncludeResource(html, "__RK_CODEC_JS__", "SceneCodec.js");
                html = IncludeResource(html, "__RK_REVIEW_CSS__", "ReviewTools.css");
                html = IncludeResource(html, "__RK_REVIEW_GEOMETRY_JS__", "ReviewGeometry.js");
                html = IncludeResource(html, "__RK_REVIEW_DOCUMENT_JS__", "ReviewDocument.js");
                html = IncludeResource(html, "__RK_REVIEW_ICONS_JS__", "ReviewIcons.js");
                html = IncludeResource(html, "__RK_REVIEW_TOOLS_JS__", "ReviewTools.js");
                html = IncludeResource(html, "__RK_VIEWER_BRIDGE_CSS__", "ViewerBridge.css");
                html = IncludeResource(html, "__RK_VIEWER_BRIDGE_JS__", "ViewerBridge.js");
                html = IncludeResource(html, "__RK_CONTROLLER_JS__", "ViewerController.js");
                var markerIndex = html.IndexOf(SceneMarker, StringComparison.Ordinal);
                // A missing or repeated scene marker rejects the template, because the scene is
                // spliced at exactly one position.
                if (markerIndex < 0 || html.IndexOf(SceneMarker, markerIndex + SceneMarker.Length, StringComparison.Ordinal) >= 0)
                    throw new InvalidOperationException("The offline WebGL viewer resource is invalid.");
                var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
                // The writer uses UTF-8 without a byte order mark and a 64 KB buffer. It leaves
                // the caller's stream open, so the caller still owns and finishes it.
                using (var writer = new StreamWriter(output, new UTF8Encoding(false), 65536, true))
                {
                    if (progress != null) progress("Writing viewer to disk…", null);
                    writer.Write(html.Substring(0, markerIndex));
                    // If either the total Triangles count or the total Positions count reaches
                    // 30000, the scene goes through the compact codec. Smaller scenes are written
                    // as plain camelCase JSON.
                    if (scene.Objects.Sum(obj => (long)obj.Triangles.Count) >= 30000 ||
                        scene.Objects.Sum(obj => (long)obj.Positions.Count) >= 30000) WebGlSceneCodec.WriteEncodedScene(scene, writer, progress);
                    else writer.Write(JsonSerializer.Serialize(scene, options));
                    // The text after the marker is written last, so the page is the template with
                    // only the marker swapped for the scene.
                    writer.Write(html.Substring(markerIndex + SceneMarker.Length));
                }
            }
            }
        }

        private static string IncludeResource(string template, string marker, string file)
        {
            // The same exactly-once rule as for the scene marker applies to every module marker.
            var markerIndex = template.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0 || template.IndexOf(marker, markerIndex + marker.Length, StringComparison.Ordinal) >= 0)
                throw new InvalidOperationException("The offline WebGL viewer module marker is invalid: " + file);
            // Resource names are the namespace prefix plus the file name. The null-coalescing
            // throw names the missing module.
            using (var stream = typeof(WebGlExporter).Assembly.GetManifestResourceStream(
                "Plant3DInteractiveExport.ThreeD." + file) ??
                throw new InvalidOperationException("The offline WebGL viewer module is missing: " + file))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return template.Substring(0, markerIndex) + reader.ReadToEnd() + template.Substring(markerIndex + marker.Length);
        }
    }
}
