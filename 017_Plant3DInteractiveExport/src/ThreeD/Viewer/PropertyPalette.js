/* The side panel: search by name, layer or Plant property value, the matching objects, and the
   properties of the selected object. */
(function (global) {
  'use strict';
  function element(tag, text, className) {
    var e = document.createElement(tag);
    if (text !== undefined) e.textContent = text;
    if (className) e.className = className;
    return e;
  }

  function Palette(host, scene, onSelect) {
    this.scene = scene; this.onSelect = onSelect;
    host.appendChild(element('h2', 'Objects'));
    this.search = element('input'); this.search.type = 'search'; this.search.placeholder = 'Search name, layer or property';
    this.results = element('div', undefined, 'rk-results');
    this.title = element('h2', 'No object selected');
    this.properties = element('div', undefined, 'rk-properties');
    host.appendChild(this.search); host.appendChild(this.results); host.appendChild(this.title); host.appendChild(this.properties);
    var self = this;
    this.search.addEventListener('input', function () { self.filter(self.search.value); });
    this.filter('');
  }

  Palette.prototype.matches = function (obj, text) {
    if (!text) return true;
    text = text.toLowerCase();
    if ((obj.name || '').toLowerCase().indexOf(text) >= 0 || (obj.layer || '').toLowerCase().indexOf(text) >= 0) return true;
    var properties = obj.properties || {};
    return Object.keys(properties).some(function (key) { return String(properties[key]).toLowerCase().indexOf(text) >= 0; });
  };

  /* Lists the matching owners (not insulation shells) and returns their indexes. */
  Palette.prototype.filter = function (text) {
    var self = this, found = [];
    this.results.textContent = '';
    this.scene.objects.forEach(function (obj, index) {
      if (obj.isInsulation || !self.matches(obj, text)) return;
      found.push(index);
      if (found.length > 500) return;
      var row = element('div', obj.name || obj.handle);
      row.title = obj.layer;
      row.addEventListener('click', function () { self.onSelect(index); });
      self.results.appendChild(row);
    });
    return found;
  };

  Palette.prototype.show = function (index) {
    this.properties.textContent = '';
    var obj = index >= 0 ? this.scene.objects[index] : null;
    this.title.textContent = obj ? (obj.name || obj.handle) : 'No object selected';
    if (!obj) return;
    var table = element('table'), rows = [['Handle', obj.handle], ['Layer', obj.layer]];
    var properties = obj.properties || {};
    Object.keys(properties).sort().forEach(function (key) { rows.push([key, properties[key]]); });
    rows.forEach(function (pair) {
      var tr = element('tr'); tr.appendChild(element('td', pair[0])); tr.appendChild(element('td', String(pair[1])));
      table.appendChild(tr);
    });
    this.properties.appendChild(table);
  };

  global.RkPalette = Palette;
})(window);
