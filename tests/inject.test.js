// Runs src/Assets/inject.js against a fake window and bridge, as WebView2 adds it to every page.
const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const vm = require('node:vm');

const script = fs.readFileSync(path.join(__dirname, '../src/Assets/inject.js'), 'utf8');

test('shortcuts call the bridge and other keys pass untouched', () => {
  const calls = [];
  let onKeyDown;
  const bridge = {};
  ['ExportPdf', 'SignOut', 'ShowAboutDialog'].forEach((name) => { bridge[name] = () => calls.push(name); });
  const window = {
    chrome: { webview: { hostObjects: { bridge } } },
    addEventListener: (type, listener, capture) => { if (type === 'keydown' && capture) onKeyDown = listener; },
  };
  vm.runInNewContext(script, { window });
  const press = (key, ctrlKey, shiftKey) => {
    const event = { key, ctrlKey, shiftKey, prevented: false, preventDefault() { this.prevented = true; } };
    onKeyDown(event);
    return event.prevented;
  };
  assert.ok(press('E', true, true));
  assert.ok(press('L', true, true));
  assert.ok(press('F1', false, false));
  assert.ok(!press('e', true, false));
  assert.deepStrictEqual(calls, ['ExportPdf', 'SignOut', 'ShowAboutDialog']);

  // A page without the bridge gets no listener and no error.
  vm.runInNewContext(script, { window: { addEventListener: () => assert.fail('listener added') } });
});
