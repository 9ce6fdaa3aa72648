/* The toolbar: fit the view, switch Color Rules and CAD colours, show insulation, show the
   diagnostics and legend panel. */
(function (global) {
  'use strict';
  function Tools(toolbar, panel, scene, state, redraw, fit) {
    function button(icon, label, pressed, onClick) {
      var b = document.createElement('button');
      b.innerHTML = icon; b.appendChild(document.createTextNode(label));
      if (pressed !== null) b.setAttribute('aria-pressed', String(pressed));
      b.addEventListener('click', function () { onClick(b); });
      toolbar.appendChild(b);
      return b;
    }
    button(RkIcons.fit, 'Fit', null, function () { fit(); });
    if (scene.colorRules)
      button(RkIcons.colors, 'Color Rules', state.colorMode === 'rules', function (b) {
        state.colorMode = state.colorMode === 'rules' ? 'cad' : 'rules';
        b.setAttribute('aria-pressed', String(state.colorMode === 'rules')); redraw();
      });
    if (scene.objects.some(function (o) { return o.isInsulation; }))
      button(RkIcons.insulation, 'Insulation', state.showInsulation, function (b) {
        state.showInsulation = !state.showInsulation; b.setAttribute('aria-pressed', String(state.showInsulation)); redraw();
      });
    button(RkIcons.issues, 'Info', false, function (b) {
      panel.hidden = !panel.hidden; b.setAttribute('aria-pressed', String(!panel.hidden));
      if (!panel.hidden) { panel.textContent = ''; panel.appendChild(RkDocument.legend(scene)); panel.appendChild(RkDocument.issues(scene)); }
    });
  }
  global.RkTools = Tools;
})(window);
