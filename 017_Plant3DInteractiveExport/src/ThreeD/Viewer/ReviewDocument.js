/* The panel texts: the export diagnostics and the Color Rules legend. */
(function (global) {
  'use strict';
  function element(tag, text) { var e = document.createElement(tag); if (text !== undefined) e.textContent = text; return e; }

  function swatch(color) {
    var s = element('span'); s.className = 'rk-swatch';
    if (color) s.style.background = 'rgb(' + color.map(function (c) { return Math.round(c * 255); }).join(',') + ')';
    return s;
  }

  global.RkDocument = {
    issues: function (scene) {
      var box = element('div');
      box.appendChild(element('h3', 'Export diagnostics'));
      var list = element('ul');
      (scene.issueSummary && scene.issueSummary.length ? scene.issueSummary : scene.issues || []).forEach(function (line) { list.appendChild(element('li', line)); });
      if (!list.childNodes.length) list.appendChild(element('li', 'No diagnostics.'));
      box.appendChild(list);
      return box;
    },
    legend: function (scene) {
      var rules = scene.colorRules, box = element('div');
      if (!rules) return box;
      box.appendChild(element('h3', 'Color Rules: ' + rules.name + ' (' + rules.propertyName + ')'));
      var list = element('ul'); list.className = 'rk-legend';
      (rules.items || []).forEach(function (item) {
        var li = element('li'); li.appendChild(swatch(item.color)); li.appendChild(document.createTextNode(' ' + item.label + ' (' + item.count + ')'));
        list.appendChild(li);
      });
      box.appendChild(list);
      return box;
    }
  };
})(window);
