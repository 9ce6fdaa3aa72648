/* Reads the exported scene: plain scene JSON, or the compact envelope
   {encoding: "rk3d-binary-gzip-base64", version: 1, byteLength, payload} whose payload is
   base64url of a gzip of the binary scene (magic RK3DBIN1). Every value block is byte-shuffled:
   byte k of value i is stored at k * count + i. */
(function (global) {
  'use strict';
  var ENCODING = 'rk3d-binary-gzip-base64';

  function bytesFromBase64Url(text) {
    var base64 = text.replace(/-/g, '+').replace(/_/g, '/');
    while (base64.length % 4) base64 += '=';
    var binary = atob(base64), bytes = new Uint8Array(binary.length);
    for (var i = 0; i < binary.length; i++) bytes[i] = binary.charCodeAt(i);
    return bytes;
  }

  function gunzip(bytes) {
    if (typeof DecompressionStream === 'undefined')
      return Promise.reject(new Error('This browser cannot decompress the model (no DecompressionStream).'));
    var stream = new Blob([bytes]).stream().pipeThrough(new DecompressionStream('gzip'));
    return new Response(stream).arrayBuffer().then(function (buffer) { return new Uint8Array(buffer); });
  }

  function align(value, alignment) { return Math.ceil(value / alignment) * alignment; }

  /* Undoes the byte shuffle into a little-endian DataView of count values of width bytes. */
  function values(bytes, offset, count, width) {
    var plain = new Uint8Array(count * width);
    for (var k = 0; k < width; k++) {
      var plane = offset + k * count;
      for (var i = 0; i < count; i++) plain[i * width + k] = bytes[plane + i];
    }
    return new DataView(plain.buffer);
  }

  function integers(view, count, width) {
    var out = new Uint32Array(count);
    for (var i = 0; i < count; i++) out[i] = width === 2 ? view.getUint16(i * 2, true) : view.getUint32(i * 4, true);
    return out;
  }

  function decodeBinary(bytes, expectedLength) {
    var view = new DataView(bytes.buffer, bytes.byteOffset, bytes.byteLength);
    var magic = String.fromCharCode.apply(null, bytes.subarray(0, 8));
    if (magic !== 'RK3DBIN1' || view.getInt32(8, true) !== 1) throw new Error('Invalid compact 3D scene header.');
    var count = view.getInt32(12, true), metadataLength = view.getInt32(16, true);
    if (view.getInt32(20, true) !== expectedLength || bytes.length !== expectedLength) throw new Error('Compact 3D scene length differs from its declaration.');
    var scene = JSON.parse(new TextDecoder('utf-8').decode(bytes.subarray(24, 24 + metadataLength)));
    if (!scene.objects || scene.objects.length !== count) throw new Error('Compact geometry and metadata object counts differ.');
    var position = align(24 + metadataLength, 8);
    scene.objects.forEach(function (obj) {
      var start = position;
      var vertices = view.getInt32(start, true), corners = view.getInt32(start + 4, true);
      var normalCount = view.getInt32(start + 8, true), flags = view.getUint32(start + 12, true), length = view.getInt32(start + 16, true);
      var indexWidth = flags & 1 ? 2 : 4, table = (flags & 2) !== 0, normalWidth = flags & 4 ? 2 : 4;
      position = start + 24;
      var p = values(bytes, position, vertices * 3, 8), positions = new Float64Array(vertices * 3);
      for (var i = 0; i < positions.length; i++) positions[i] = p.getFloat64(i * 8, true);
      position += vertices * 24;
      obj.triangles = integers(values(bytes, position, corners, indexWidth), corners, indexWidth);
      position = align(position + corners * indexWidth, 4);
      var n = values(bytes, position, normalCount * 3, 4);
      position += normalCount * 12;
      var lookup = table ? integers(values(bytes, position, corners, normalWidth), corners, normalWidth) : null;
      var normals = new Float32Array(corners * 3);
      for (var c = 0; c < corners; c++) {
        var index = lookup ? lookup[c] : c;
        for (var axis = 0; axis < 3; axis++) normals[c * 3 + axis] = n.getFloat32((index * 3 + axis) * 4, true);
      }
      obj.positions = positions;
      obj.cornerNormals = normals;
      position = start + length;
    });
    return scene;
  }

  /* Returns a promise of the scene with objects[].positions, triangles and cornerNormals. */
  function decode(text) {
    var root;
    try { root = JSON.parse(text); } catch (e) { return Promise.reject(new Error('The embedded 3D scene is unreadable.')); }
    if (!root.encoding) return Promise.resolve(root);
    if (root.encoding !== ENCODING && root.encoding !== 'gzip-base64') return Promise.reject(new Error('Unsupported 3D scene encoding.'));
    return gunzip(bytesFromBase64Url(root.payload || '')).then(function (bytes) {
      if (root.encoding === 'gzip-base64') return JSON.parse(new TextDecoder('utf-8').decode(bytes));
      if (root.version !== 1) throw new Error('Unsupported compact 3D scene version.');
      return decodeBinary(bytes, root.byteLength);
    });
  }

  global.RkSceneCodec = { decode: decode, decodeBinary: decodeBinary };
})(typeof window !== 'undefined' ? window : globalThis);
