/* Starts the viewer: decodes the embedded scene, then wires the renderer, the orbit camera
   (drag: rotate, right-drag or Shift-drag: pan, wheel: zoom, click: select), the palette and the
   toolbar. */
(function () {
  'use strict';
  var canvas = document.getElementById('rk-canvas');
  RkBridge.status('Loading model…');
  RkSceneCodec.decode(document.getElementById('rk-scene').textContent).then(start).catch(function (e) {
    RkBridge.error('The 3D model could not be shown: ' + e.message);
  });

  function start(scene) {
    document.title = scene.title || '3D model';
    var renderer = new RkRenderer(canvas);
    renderer.setScene(scene);
    var state = { colorMode: scene.colorRules && !scene.useSourceColors ? 'rules' : 'cad', showInsulation: true, selected: -1 };
    var camera = { yaw: -Math.PI / 4, pitch: Math.PI / 6, distance: 1, target: [0, 0, 0], radius: 1 };
    var byHandle = {};
    scene.objects.forEach(function (obj, index) { byHandle[obj.handle] = index; });

    function fit() {
      var b = RkGeometry.bounds(scene.objects);
      camera.target = b.center; camera.radius = b.radius; camera.distance = b.radius * 2.6;
      redraw();
    }
    function view() {
      var c = camera, cos = Math.cos(c.pitch);
      var dir = [Math.cos(c.yaw) * cos, Math.sin(c.yaw) * cos, Math.sin(c.pitch)];
      var eye = [c.target[0] + dir[0] * c.distance, c.target[1] + dir[1] * c.distance, c.target[2] + dir[2] * c.distance];
      var aspect = Math.max(canvas.clientWidth, 1) / Math.max(canvas.clientHeight, 1);
      var near = Math.max(c.distance - c.radius * 4, c.distance / 1000), far = c.distance + c.radius * 4;
      var matrix = RkGeometry.multiply(RkGeometry.perspective(Math.PI / 4, aspect, near, far), RkGeometry.lookAt(eye, c.target, [0, 0, 1]));
      return { matrix: matrix, light: dir, colorMode: state.colorMode, selected: state.selected, showInsulation: state.showInsulation };
    }
    function redraw() { renderer.draw(view(), false); }
    function select(index) {
      var obj = scene.objects[index];
      if (obj && obj.isInsulation && byHandle[obj.ownerHandle] !== undefined) index = byHandle[obj.ownerHandle];
      state.selected = index; palette.show(index); redraw();
    }

    var palette = new RkPalette(document.getElementById('rk-palette'), scene, select);
    new RkTools(document.getElementById('rk-toolbar'), document.getElementById('rk-panel'), scene, state, redraw, fit);

    var drag = null;
    canvas.addEventListener('contextmenu', function (e) { e.preventDefault(); });
    canvas.addEventListener('mousedown', function (e) { drag = { x: e.clientX, y: e.clientY, pan: e.button === 2 || e.shiftKey, moved: false }; });
    window.addEventListener('mouseup', function (e) {
      if (drag && !drag.moved && e.target === canvas) { var r = canvas.getBoundingClientRect(); select(renderer.pick(view(), e.clientX - r.left, e.clientY - r.top)); }
      drag = null;
    });
    window.addEventListener('mousemove', function (e) {
      if (!drag) return;
      var dx = e.clientX - drag.x, dy = e.clientY - drag.y;
      if (Math.abs(dx) + Math.abs(dy) > 2) drag.moved = true;
      drag.x = e.clientX; drag.y = e.clientY;
      if (drag.pan) {
        var scale = camera.distance / Math.max(canvas.clientHeight, 1);
        var right = [-Math.sin(camera.yaw), Math.cos(camera.yaw), 0];
        var up = RkGeometry.cross([Math.cos(camera.yaw), Math.sin(camera.yaw), 0], right);
        for (var i = 0; i < 3; i++) camera.target[i] += (-dx * right[i] + dy * up[i]) * scale;
      } else {
        camera.yaw -= dx * 0.008;
        camera.pitch = Math.max(-1.55, Math.min(1.55, camera.pitch + dy * 0.008));
      }
      redraw();
    });
    canvas.addEventListener('wheel', function (e) {
      e.preventDefault();
      camera.distance = Math.max(camera.radius / 500, camera.distance * Math.pow(1.0015, e.deltaY));
      redraw();
    }, { passive: false });
    window.addEventListener('resize', redraw);

    fit();
    RkBridge.status(scene.objects.length + ' objects. Drag to rotate, right-drag to pan, wheel to zoom, click to select.');
  }
})();
