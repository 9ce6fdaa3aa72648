/* WebGL renderer: one vertex buffer per object (triangles expanded with their corner normals),
   two-sided diffuse light from the camera, opaque objects first, then transparent ones, and
   picking by drawing each object in its own id colour. */
(function (global) {
  'use strict';
  var VERTEX = 'attribute vec3 aPos; attribute vec3 aNormal; uniform mat4 uMvp; varying vec3 vNormal;' +
    'void main() { gl_Position = uMvp * vec4(aPos, 1.0); vNormal = aNormal; }';
  var FRAGMENT = 'precision mediump float; uniform vec3 uColor; uniform float uAlpha; uniform vec3 uLight; uniform float uFlat; varying vec3 vNormal;' +
    'void main() { if (uFlat > 0.5) { gl_FragColor = vec4(uColor, 1.0); return; }' +
    ' float d = abs(dot(normalize(vNormal), uLight)); gl_FragColor = vec4(uColor * (0.35 + 0.65 * d), uAlpha); }';

  function compile(gl, type, source) {
    var shader = gl.createShader(type);
    gl.shaderSource(shader, source); gl.compileShader(shader);
    if (!gl.getShaderParameter(shader, gl.COMPILE_STATUS)) throw new Error(gl.getShaderInfoLog(shader));
    return shader;
  }

  function Renderer(canvas) {
    var gl = canvas.getContext('webgl', { antialias: true, preserveDrawingBuffer: true });
    if (!gl) throw new Error('WebGL is not available in this browser.');
    this.gl = gl; this.canvas = canvas; this.items = [];
    var program = gl.createProgram();
    gl.attachShader(program, compile(gl, gl.VERTEX_SHADER, VERTEX));
    gl.attachShader(program, compile(gl, gl.FRAGMENT_SHADER, FRAGMENT));
    gl.linkProgram(program);
    if (!gl.getProgramParameter(program, gl.LINK_STATUS)) throw new Error(gl.getProgramInfoLog(program));
    this.program = program;
    this.loc = {
      pos: gl.getAttribLocation(program, 'aPos'), normal: gl.getAttribLocation(program, 'aNormal'),
      mvp: gl.getUniformLocation(program, 'uMvp'), color: gl.getUniformLocation(program, 'uColor'),
      alpha: gl.getUniformLocation(program, 'uAlpha'), light: gl.getUniformLocation(program, 'uLight'), flat: gl.getUniformLocation(program, 'uFlat')
    };
  }

  Renderer.prototype.setScene = function (scene) {
    var gl = this.gl;
    this.items = scene.objects.map(function (obj, index) {
      var corners = obj.triangles.length, data = new Float32Array(corners * 6);
      for (var c = 0; c < corners; c++) {
        var v = obj.triangles[c] * 3;
        data[c * 6] = obj.positions[v]; data[c * 6 + 1] = obj.positions[v + 1]; data[c * 6 + 2] = obj.positions[v + 2];
        var n = obj.cornerNormals && obj.cornerNormals.length === corners * 3;
        data[c * 6 + 3] = n ? obj.cornerNormals[c * 3] : 0; data[c * 6 + 4] = n ? obj.cornerNormals[c * 3 + 1] : 0; data[c * 6 + 5] = n ? obj.cornerNormals[c * 3 + 2] : 1;
      }
      var buffer = gl.createBuffer();
      gl.bindBuffer(gl.ARRAY_BUFFER, buffer);
      gl.bufferData(gl.ARRAY_BUFFER, data, gl.STATIC_DRAW);
      return { obj: obj, index: index, buffer: buffer, count: corners, visible: true };
    });
  };

  /* view: {matrix, light, colorMode: 'rules' | 'cad', selected, showInsulation} */
  Renderer.prototype.draw = function (view, pick) {
    var gl = this.gl, loc = this.loc, self = this;
    var width = this.canvas.clientWidth * (window.devicePixelRatio || 1), height = this.canvas.clientHeight * (window.devicePixelRatio || 1);
    if (this.canvas.width !== Math.round(width) || this.canvas.height !== Math.round(height)) { this.canvas.width = Math.round(width); this.canvas.height = Math.round(height); }
    gl.viewport(0, 0, this.canvas.width, this.canvas.height);
    gl.clearColor(pick ? 0 : 0.93, pick ? 0 : 0.945, pick ? 0 : 0.957, 1);
    gl.clear(gl.COLOR_BUFFER_BIT | gl.DEPTH_BUFFER_BIT);
    gl.enable(gl.DEPTH_TEST);
    gl.useProgram(this.program);
    gl.uniformMatrix4fv(loc.mvp, false, view.matrix);
    gl.uniform3fv(loc.light, view.light);
    gl.uniform1f(loc.flat, pick ? 1 : 0);
    var shown = this.items.filter(function (item) { return item.visible && (view.showInsulation || !item.obj.isInsulation); });
    var appearance = shown.map(function (item) { return { item: item, look: self.look(item, view) }; });
    var opaque = appearance.filter(function (a) { return pick || a.look.alpha >= 0.999; });
    var clear = pick ? [] : appearance.filter(function (a) { return a.look.alpha < 0.999; });
    gl.disable(gl.BLEND); gl.depthMask(true);
    opaque.forEach(function (a) { self.drawItem(a.item, pick ? idColor(a.item.index) : a.look.color, 1); });
    if (clear.length) {
      gl.enable(gl.BLEND); gl.blendFunc(gl.SRC_ALPHA, gl.ONE_MINUS_SRC_ALPHA); gl.depthMask(false);
      clear.forEach(function (a) { self.drawItem(a.item, a.look.color, a.look.alpha); });
      gl.depthMask(true); gl.disable(gl.BLEND);
    }
  };

  Renderer.prototype.look = function (item, view) {
    var obj = item.obj, color = obj.color, alpha = obj.opacity;
    if (view.colorMode === 'rules' && obj.ruleColor) { color = obj.ruleColor; alpha = Math.min(alpha, obj.ruleOpacity); }
    if (item.index === view.selected) color = [1, 0.55, 0.1];
    return { color: color, alpha: alpha };
  };

  Renderer.prototype.drawItem = function (item, color, alpha) {
    var gl = this.gl, loc = this.loc;
    gl.bindBuffer(gl.ARRAY_BUFFER, item.buffer);
    gl.enableVertexAttribArray(loc.pos); gl.vertexAttribPointer(loc.pos, 3, gl.FLOAT, false, 24, 0);
    gl.enableVertexAttribArray(loc.normal); gl.vertexAttribPointer(loc.normal, 3, gl.FLOAT, false, 24, 12);
    gl.uniform3fv(loc.color, color); gl.uniform1f(loc.alpha, alpha);
    gl.drawArrays(gl.TRIANGLES, 0, item.count);
  };

  /* Object index under a canvas pixel (CSS pixels), or -1. */
  Renderer.prototype.pick = function (view, x, y) {
    var gl = this.gl, ratio = window.devicePixelRatio || 1, pixel = new Uint8Array(4);
    this.draw(view, true);
    gl.readPixels(Math.round(x * ratio), Math.round(this.canvas.height - y * ratio), 1, 1, gl.RGBA, gl.UNSIGNED_BYTE, pixel);
    this.draw(view, false);
    var id = pixel[0] + pixel[1] * 256 + pixel[2] * 65536;
    return id === 0 ? -1 : id - 1;
  };

  function idColor(index) { var id = index + 1; return [(id & 255) / 255, (id >> 8 & 255) / 255, (id >> 16 & 255) / 255]; }

  global.RkRenderer = Renderer;
})(window);
