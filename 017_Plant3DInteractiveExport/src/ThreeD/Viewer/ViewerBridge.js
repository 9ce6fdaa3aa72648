/* Status line: loading progress, hints and errors. */
(function (global) {
  'use strict';
  var line = document.getElementById('rk-status');
  global.RkBridge = {
    status: function (text) { line.className = ''; line.textContent = text; },
    error: function (text) { line.className = 'rk-error'; line.textContent = text; }
  };
})(window);
