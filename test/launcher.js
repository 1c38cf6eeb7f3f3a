// Starts the built launcher with mono and talks HTTP to it on 127.0.0.1.
const { spawn } = require('node:child_process');
const fs = require('node:fs');
const http = require('node:http');
const os = require('node:os');
const path = require('node:path');

const exe = path.join(__dirname, '..', 'bin', 'Debug', 'net48', 'DerpyDinoHunter.exe');

function start(args, options = {}) {
  const child = spawn(options.command || 'mono', [...(options.prefix || []), exe, ...args], { env: { ...process.env, ...options.env } });
  child.stderrText = '';
  child.stderr.on('data', data => { child.stderrText += data; });
  child.exited = new Promise(resolve => child.on('exit', code => resolve(code)));
  return child;
}

async function waitFor(check, seconds = 30) {
  for (const end = Date.now() + seconds * 1000; Date.now() < end; await new Promise(r => setTimeout(r, 100))) {
    const value = check();
    if (value) return value;
  }
  throw new Error('timed out waiting');
}

function backgroundArgs(root, data, statusFile, owner, maxSeconds) {
  return ['--automated', '--serve-only', '--audit-root', root, '--data-dir', data,
    '--status-file', statusFile, '--parent-pid', String(owner), '--max-seconds', String(maxSeconds)];
}

// The background mode in a new audit root, owned by this test process; resolves once it is ready.
async function background() {
  const root = fs.mkdtempSync(path.join(os.tmpdir(), 'audit-'));
  const statusFile = path.join(root, 'status.json');
  const child = start(backgroundArgs(root, path.join(root, 'data'), statusFile, process.pid, 60));
  const status = await waitFor(() => fs.existsSync(statusFile) && JSON.parse(fs.readFileSync(statusFile, 'utf8')));
  return { child, status, port: status.port, saves: path.join(root, 'data', 'Saves') };
}

function call(port, method, urlPath, body, headers = {}) {
  return new Promise((resolve, reject) => {
    const request = http.request({ host: '127.0.0.1', port, method, path: urlPath, headers }, response => {
      const chunks = [];
      response.on('data', chunk => chunks.push(chunk));
      response.on('end', () => resolve({ status: response.statusCode, headers: response.headers, body: Buffer.concat(chunks) }));
    });
    request.on('error', reject);
    request.end(body);
  });
}

module.exports = { start, waitFor, backgroundArgs, background, call };
