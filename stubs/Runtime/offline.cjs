'use strict';
// Stand-in for the game's offline simulator: one room over standard input and output, one JSON object a line.
// It writes nothing to standard error and exits when its standard input ends.
const fs = require('fs');
const path = require('path');
const readline = require('readline');
const { create, TICK } = require('./match.cjs');

const catalog = JSON.parse(fs.readFileSync(path.join(__dirname, '..', 'Data', 'Resources', 'DesktopCatalog.json'), 'utf8'));
const me = 'pilot';
const send = (message) => process.stdout.write(JSON.stringify(message) + '\n');
let room = null;

send({ kind: 'welcome', id: me, owner: false });
readline.createInterface({ input: process.stdin }).on('line', (line) => {
  let c;
  try { c = JSON.parse(line); } catch (e) { return; }
  if (c.kind === 'create' && !room) {
    room = create('offline', catalog, (id, m) => send(m), { id: me, name: c.name, skin: c.skin }, c);
    send({ kind: 'joined', id: room.id });
  } else if (c.kind === 'leave' && room) {
    room = null;
    send({ kind: 'left' });
  } else if (room) room.command(me, c);
}).on('close', () => process.exit(0));
setInterval(() => room && room.tick(), TICK * 1000);
