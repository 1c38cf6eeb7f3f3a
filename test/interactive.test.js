const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const net = require('node:net');
const os = require('node:os');
const path = require('node:path');
const { start, waitFor, call } = require('./launcher');

test('the interactive start opens the game through the Chrome stand-in and ends on quit', async () => {
  const home = fs.mkdtempSync(path.join(os.tmpdir(), 'player-'));
  // The stand-in goes where FindBrowser looks for a per-user Chrome, as the README's start command puts it.
  const chrome = path.join(home, 'share', 'Google', 'Chrome', 'Application', 'chrome.exe');
  fs.mkdirSync(path.dirname(chrome), { recursive: true });
  fs.copyFileSync(path.join(__dirname, '..', 'stubs', 'chrome.sh'), chrome);
  fs.chmodSync(chrome, 0o755);
  const port = await new Promise(resolve => { const s = net.createServer().listen(0, '127.0.0.1', () => { const p = s.address().port; s.close(() => resolve(p)); }); });
  const data = path.join(home, 'data'), statusFile = path.join(home, 'status.json');
  const child = start(['--data-dir', data, '--port', String(port), '--status-file', statusFile],
    { command: 'xvfb-run', prefix: ['-a', 'mono'], env: { XDG_DATA_HOME: path.join(home, 'share'), MONO_IOMAP: 'all' } });
  const status = await waitFor(() => fs.existsSync(statusFile) && fs.readFileSync(statusFile, 'utf8'));
  assert.deepStrictEqual(JSON.parse(status), { title: 'DerpyDinoHunter', version: '0.100', port });
  assert.strictEqual((await call(port, 'GET', '/')).status, 200);
  // Only the browser writes into its profile, so files there show that it started.
  await waitFor(() => fs.readdirSync(path.join(data, 'Engine')).length > 0);
  assert.ok(fs.existsSync(path.join(data, 'Saves')));
  assert.strictEqual((await call(port, 'POST', '/quit')).status, 204);
  assert.strictEqual(await child.exited, 0);
});
