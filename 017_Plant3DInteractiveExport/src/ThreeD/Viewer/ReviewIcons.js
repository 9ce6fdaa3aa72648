/* Toolbar icons as inline SVG. */
(function (global) {
  'use strict';
  function svg(path) { return '<svg viewBox="0 0 16 16" width="16" height="16" fill="none" stroke="currentColor" stroke-width="1.5">' + path + '</svg>'; }
  global.RkIcons = {
    fit: svg('<path d="M2 6V2h4M10 2h4v4M14 10v4h-4M6 14H2v-4"/>'),
    colors: svg('<circle cx="8" cy="8" r="6"/><path d="M8 2v12M2 8h12"/>'),
    insulation: svg('<rect x="2" y="5" width="12" height="6" rx="3"/><path d="M5 8h6"/>'),
    issues: svg('<path d="M8 2l6 12H2z"/><path d="M8 7v3M8 12v.5"/>')
  };
})(window);
