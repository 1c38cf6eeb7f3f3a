const test = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { background, call } = require('./launcher');

test('saves are written, kept one version back and deleted', async () => {
  const { child, port, saves } = await background();
  assert.strictEqual((await call(port, 'PUT', '/save/slot-1', '{"catches":1}')).status, 204);
  assert.strictEqual((await call(port, 'GET', '/save/slot-1')).body.toString(), '{"catches":1}');
  assert.strictEqual((await call(port, 'POST', '/save/slot-1', '{"catches":2}')).status, 204);
  assert.strictEqual((await call(port, 'GET', '/save/slot-1')).body.toString(), '{"catches":2}');
  assert.strictEqual(fs.readFileSync(path.join(saves, 'slot-1.json.bak'), 'utf8'), '{"catches":1}');
  assert.strictEqual((await call(port, 'DELETE', '/save/slot-1')).status, 204);
  assert.strictEqual((await call(port, 'GET', '/save/slot-1')).status, 404);
  assert.strictEqual(fs.readFileSync(path.join(saves, 'slot-1.json.bak'), 'utf8'), '{"catches":2}');
  child.kill();
});

test('the save service refuses bad keys, bodies, methods, paths and origins', async () => {
  const { child, port } = await background();
  assert.strictEqual((await call(port, 'PUT', '/save/Slot_1', '{}')).status, 400);
  assert.strictEqual((await call(port, 'PUT', '/save/' + 'a'.repeat(65), '{}')).status, 400);
  assert.strictEqual((await call(port, 'PUT', '/save/slot', '1')).status, 413);
  assert.strictEqual((await call(port, 'PATCH', '/save/slot', '{}')).status, 405);
  assert.strictEqual((await call(port, 'GET', '/saves')).status, 404);
  assert.strictEqual((await call(port, 'PUT', '/save/slot', '{}', { Origin: 'http://localhost:' + port })).status, 403);
  assert.strictEqual((await call(port, 'PUT', '/save/slot', '{}', { Origin: 'http://127.0.0.1:' + port })).status, 204);
  child.kill();
});

test('POST /quit answers 204 and the launcher exits with 0', async () => {
  const { child, port } = await background();
  assert.strictEqual((await call(port, 'POST', '/quit')).status, 204);
  assert.strictEqual(await child.exited, 0);
});
