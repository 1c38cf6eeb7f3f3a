const test = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const fs = require('node:fs');
const os = require('node:os');
const path = require('node:path');
const { start, backgroundArgs, background, call } = require('./launcher');

test('background mode reports ready and serves the game', async () => {
  const { child, status, port } = await background();
  assert.deepStrictEqual({ ...status, pid: 0, port: 0 },
    { state: 'ready', automated: true, policy: 'primeval-background-v1', title: 'DerpyDinoHunter', version: '0.100', pid: 0, port: 0 });
  assert.strictEqual(status.pid, child.pid);
  assert.ok(port >= 47731 && port <= 47739);
  const game = fs.readFileSync(path.join(__dirname, '..', 'src', 'game.html'));
  for (const page of ['/', '/index.html']) {
    const reply = await call(port, 'GET', page);
    assert.strictEqual(reply.status, 200);
    assert.strictEqual(reply.headers['content-type'], 'text/html; charset=utf-8');
    assert.ok(reply.body.equals(game));
  }
  child.kill();
});

test('background mode refuses unsafe starts and ends at its time limit', async () => {
  const root = fs.mkdtempSync(path.join(os.tmpdir(), 'audit-'));
  const args = (status, data, owner) => backgroundArgs(root, data, status, owner, 1);

  const sleeper = spawn('sleep', ['30']);
  const notNode = start(args(path.join(root, 'a.json'), path.join(root, 'data'), sleeper.pid));
  assert.strictEqual(await notNode.exited, 1);
  sleeper.kill();
  const error = JSON.parse(fs.readFileSync(path.join(root, 'a.json'), 'utf8'));
  assert.strictEqual(error.state, 'error');
  assert.strictEqual(error.error, 'Background owner must be a live Node audit process.');

  const outside = start(args(path.join(root, 'b.json'), path.join(os.tmpdir(), 'outside-audit'), process.pid));
  assert.strictEqual(await outside.exited, 1);
  assert.match(outside.stderrText, /below the audit root/);
  assert.ok(!fs.existsSync(path.join(root, 'b.json')));

  fs.writeFileSync(path.join(root, 'c.json'), 'earlier run');
  const used = start(args(path.join(root, 'c.json'), path.join(root, 'data'), process.pid));
  assert.strictEqual(await used.exited, 1);
  assert.strictEqual(fs.readFileSync(path.join(root, 'c.json'), 'utf8'), 'earlier run');

  const timed = start(args(path.join(root, 'd.json'), path.join(root, 'data'), process.pid));
  assert.strictEqual(await timed.exited, 0);
  assert.strictEqual(JSON.parse(fs.readFileSync(path.join(root, 'd.json'), 'utf8')).state, 'ready');
});
