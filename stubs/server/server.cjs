'use strict';
// Stand-in for the GarriZa sign-in service and the game's room server, on 127.0.0.1:443 over TLS.
// Standard input takes `drop` (closes every socket) and `expire` (revokes every token, closes every socket with 4003).
const fs = require('fs');
const https = require('https');
const path = require('path');
const crypto = require('crypto');
const readline = require('readline');
const { WebSocketServer } = require('ws');
const { create, TICK } = require('../Runtime/match.cjs');

const catalog = JSON.parse(fs.readFileSync(path.join(__dirname, '..', '..', 'src', 'Resources', 'DesktopCatalog.json'), 'utf8'));
const devices = new Map(); // device -> { code, token }
const tokens = new Map(); // token -> account id
const rooms = new Map(); // room code -> match room
const sockets = new Map(); // account id -> socket
let accounts = 0;

const secret = () => crypto.randomBytes(18).toString('hex');
const bearer = (req) => (req.headers.authorization || '').replace(/^Bearer /, '');

function answer(res, status, body, type = 'application/json') {
  res.writeHead(status, { 'Content-Type': type });
  res.end(typeof body === 'string' ? body : JSON.stringify(body));
}

const server = https.createServer({
  key: fs.readFileSync(path.join(__dirname, 'cert', 'server.key')),
  cert: fs.readFileSync(path.join(__dirname, 'cert', 'server.pem')),
}, (req, res) => {
  const url = new URL(req.url, 'https://battle.example');
  if (req.method === 'POST' && url.pathname === '/client/device') {
    const device = secret(), code = crypto.randomBytes(3).toString('hex').toUpperCase();
    devices.set(device, { code, token: null });
    return answer(res, 200, { device, code, verifyUrl: 'https://battle.example/verify?code=' + code });
  }
  if (req.method === 'GET' && url.pathname === '/verify') {
    const entry = [...devices.values()].find((d) => d.code === url.searchParams.get('code'));
    if (!entry) return answer(res, 404, '<p>Код не найден.</p>', 'text/html; charset=utf-8');
    if (!entry.token) tokens.set(entry.token = secret(), 'garriza-' + ++accounts);
    return answer(res, 200, '<p>Устройство подтверждено. Вернитесь в игру.</p>', 'text/html; charset=utf-8');
  }
  if (req.method === 'POST' && url.pathname === '/client/token') {
    const entry = devices.get(bearer(req));
    if (!entry) return answer(res, 404, { error: 'unknown device' });
    if (!entry.token || !tokens.has(entry.token)) return answer(res, 202, { status: 'pending' });
    return answer(res, 200, { token: entry.token, id: tokens.get(entry.token), owner: false });
  }
  if (req.method === 'GET' && url.pathname === '/api/me') {
    const id = tokens.get(bearer(req));
    return id ? answer(res, 200, { id, owner: false }) : answer(res, 401, { error: 'unknown token' });
  }
  answer(res, 404, { error: 'not found' });
});

const wss = new WebSocketServer({ noServer: true });
server.on('upgrade', (req, socket, head) => {
  const id = tokens.get(bearer(req));
  if (new URL(req.url, 'https://battle.example').pathname !== '/play' || !id) {
    socket.end('HTTP/1.1 401 Unauthorized\r\nConnection: close\r\n\r\n');
    return;
  }
  wss.handleUpgrade(req, socket, head, (ws) => play(ws, id));
});

const deliver = (id, message) => {
  const ws = sockets.get(id);
  if (ws && ws.readyState === ws.OPEN) ws.send(JSON.stringify(message));
};

function play(ws, id) {
  const old = sockets.get(id);
  if (old) old.terminate();
  sockets.set(id, ws);
  let room = null;
  ws.send(JSON.stringify({ kind: 'welcome', id, owner: false }));
  ws.on('message', (data) => {
    let c;
    try { c = JSON.parse(data.toString()); } catch (e) { return; }
    if (c.kind === 'create') {
      let code;
      do code = crypto.randomBytes(3).toString('hex').toUpperCase(); while (rooms.has(code));
      room = create(code, catalog, deliver, { id, name: c.name, skin: c.skin }, c);
      rooms.set(code, room);
      deliver(id, { kind: 'joined', id: code });
    } else if (c.kind === 'join') {
      const found = rooms.get(String(c.room).toUpperCase());
      if (!found) return deliver(id, { kind: 'error', text: 'Комната не найдена.' });
      room = found;
      room.add({ id, name: c.name, skin: c.skin });
      deliver(id, { kind: 'joined', id: room.id });
    } else if (c.kind === 'leave' && room) {
      if (!room.leave(id)) rooms.delete(room.id);
      room = null;
      deliver(id, { kind: 'left' });
    } else if (room) room.command(id, c);
  });
  ws.on('close', () => {
    if (sockets.get(id) !== ws) return;
    sockets.delete(id);
    if (room) room.drop(id);
  });
}

setInterval(() => rooms.forEach((room) => room.tick()), TICK * 1000);

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const command = line.trim();
  if (command === 'expire') tokens.clear();
  if (command === 'drop' || command === 'expire') for (const ws of sockets.values()) ws.close(command === 'expire' ? 4003 : 1012);
  console.log(command + ' done');
});

server.listen(443, '127.0.0.1', () => console.log('listening on 127.0.0.1:443'));
