'use strict';
// Stand-in for the game's simulator: the match rules of one room, shared by offline.cjs and the room server.
// Chance comes from Math.random; a room ticks 30 times a second and reports each tick to its members.

const TICK = 1 / 30, RADIUS = 18, SPEED = 140, SHOT_SPEED = 420, RELOAD = 0.45, DAMAGE = 20, HP = 100;

const round2 = (v) => Math.round(v * 100) / 100;
const pick = (list) => list[Math.floor(Math.random() * list.length)];

/** Distance from a point to a wall rectangle (0 inside it). */
function gap(x, y, w) {
  const dx = Math.max(w.x - x, 0, x - (w.x + w.w)), dy = Math.max(w.y - y, 0, y - (w.y + w.h));
  return Math.hypot(dx, dy);
}

class Room {
  /** catalog: the parsed DesktopCatalog; deliver(memberId, message) sends one message to one member. */
  constructor(id, catalog, deliver) {
    Object.assign(this, { id, catalog, deliver, host: null, phase: 'lobby', map: 'auto', bots: 3, round: 0, winner: '',
      left: 0, clock: 0, roster: [], players: [], shots: [], zones: [], events: [], offers: {}, inputs: {}, stats: {},
      layout: null, ending: -1, drafted: 0, serial: 1 });
  }

  add(member) {
    const known = this.roster.find((m) => m.id === member.id);
    if (known) Object.assign(known, member, { online: true });
    else this.roster.push({ id: member.id, name: member.name, skin: member.skin, online: true });
    if (!this.host) this.host = member.id;
  }

  drop(id) {
    const member = this.roster.find((m) => m.id === id);
    if (member) member.online = false;
  }

  /** Removes a member and hands the host on; true while anyone is still online. */
  leave(id) {
    this.roster = this.roster.filter((m) => m.id !== id);
    this.players = this.players.filter((p) => p.id !== id);
    delete this.offers[id];
    if (this.host === id) this.host = (this.roster.find((m) => m.online) || { id: null }).id;
    return this.roster.some((m) => m.online);
  }

  command(id, c) {
    if (c.kind === 'input') this.inputs[id] = Object.assign(this.inputs[id] || {}, c, { dash: c.dash || (this.inputs[id] || {}).dash, pulse: c.pulse || (this.inputs[id] || {}).pulse });
    else if (c.kind === 'pick') this.choose(id, c.card);
    else if (id !== this.host) return;
    else if (c.kind === 'settings') {
      this.bots = Math.max(0, Math.min(8, c.bots | 0));
      if (c.map === 'auto' || this.catalog.maps.some((m) => m.id === c.map)) this.map = c.map;
    } else if (c.kind === 'start' && (this.phase === 'lobby' || this.phase === 'result')) this.begin();
  }

  begin() {
    const map = this.map === 'auto' ? pick(this.catalog.maps) : this.catalog.maps.find((m) => m.id === this.map);
    this.map = map.id;
    this.layout = JSON.parse(map.layout);
    this.free = null;
    this.stats = {};
    this.round = 0;
    this.next();
  }

  next() {
    this.round++;
    Object.assign(this, { phase: 'countdown', left: 3, clock: 0, winner: '', shots: [], zones: [], offers: {}, inputs: {}, ending: -1 });
    const crews = this.roster.filter((m) => m.online).map((m) => ({ id: m.id, name: m.name, skin: m.skin, bot: false }));
    for (let i = 1; i <= this.bots; i++) crews.push({ id: 'bot' + i, name: 'Бот ' + i, skin: pick(this.catalog.skins).id, bot: true });
    this.players = [];
    for (const crew of crews.slice(0, 12)) {
      const stat = this.stats[crew.id] = this.stats[crew.id] || { score: 0, cards: [], ability: '' };
      const [x, y] = this.spawn();
      this.players.push(Object.assign(crew, { x, y, a: 0, t: 0, hp: HP, maxHp: HP, vx: 0, vy: 0, dash: 0, dashCd: 0, pulseCd: 0,
        guard: 0, cards: stat.cards, ability: stat.ability, score: stat.score, reload: 0 }));
    }
  }

  /** A place at least 100 from the map's edges, 40 from walls and apart from the tanks placed so far. */
  spawn() {
    const { w, h, walls } = this.layout;
    let x = w / 2, y = h / 2;
    for (let tries = 0; tries < 300; tries++) {
      x = 100 + Math.random() * (w - 200);
      y = 100 + Math.random() * (h - 200);
      if (walls.every((wall) => gap(x, y, wall) >= 40) && this.players.every((p) => Math.hypot(p.x - x, p.y - y) > 60)) break;
    }
    return [x, y];
  }

  choose(id, card) {
    const offer = this.offers[id];
    const known = this.catalog.cards.find((c) => c.id === card);
    if (this.phase !== 'draft' || !offer || !offer.includes(card) || !known) return;
    const stat = this.stats[id];
    stat.cards = stat.cards.concat(card);
    if (known.slot === 'ability') stat.ability = card;
    const tank = this.players.find((p) => p.id === id);
    if (tank) Object.assign(tank, { cards: stat.cards, ability: stat.ability });
    delete this.offers[id];
  }

  blocked(x, y, margin = 0) {
    const { w, h, walls } = this.layout, r = RADIUS + margin;
    return x < r || y < r || x > w - r || y > h - r || walls.some((wall) => gap(x, y, wall) < r);
  }

  cue(type, p, x, y, a) {
    this.events.push({ type, p, x: round2(x), y: round2(y), a: round2(a || 0), tx: 0, ty: 0 });
  }

  hurt(tank, amount) {
    if (tank.hp <= 0 || tank.guard > 0) return;
    tank.hp = Math.max(0, tank.hp - amount);
    if (tank.hp === 0) this.cue('pop', tank.id, tank.x, tank.y);
  }

  /** What a bot does: drive toward the nearest live human (else the nearest live tank), aim, and fire inside 260. */
  steer(bot, live) {
    const others = live.filter((p) => p !== bot);
    const pool = others.some((p) => !p.bot) ? others.filter((p) => !p.bot) : others;
    const target = pool.sort((p, q) => Math.hypot(p.x - bot.x, p.y - bot.y) - Math.hypot(q.x - bot.x, q.y - bot.y))[0];
    if (!target) return { x: 0, y: 0, angle: bot.t, fire: false };
    const dx = target.x - bot.x, dy = target.y - bot.y, far = Math.hypot(dx, dy);
    const clear = !this.layout.walls.some((w) => this.crosses(bot, target, w));
    let x = 0, y = 0;
    if (far > 120 || !clear) [x, y] = this.route(bot, target);
    else if (far < 60) [x, y] = [-Math.sign(dx), -Math.sign(dy)];
    return { x, y, angle: Math.atan2(dy, dx), fire: far < 260 };
  }

  /** Whether a shot between two tanks would meet a wall (sampled every 8 units). */
  crosses(a, b, wall) {
    const steps = Math.ceil(Math.hypot(b.x - a.x, b.y - a.y) / 8);
    for (let i = 1; i < steps; i++) if (gap(a.x + (b.x - a.x) * i / steps, a.y + (b.y - a.y) * i / steps, wall) <= 6) return true;
    return false;
  }

  /** The way round the walls: a step toward the neighbouring 20-unit cell nearest the target. */
  route(bot, target) {
    const C = 20, cols = Math.ceil(this.layout.w / C), rows = Math.ceil(this.layout.h / C);
    const cell = (x, y) => Math.min(rows - 1, Math.floor(y / C)) * cols + Math.min(cols - 1, Math.floor(x / C));
    if (!this.free) this.free = Array.from({ length: cols * rows }, (_, i) => !this.blocked((i % cols + 0.5) * C, (Math.floor(i / cols) + 0.5) * C, 3));
    const dist = new Int32Array(cols * rows).fill(-1), queue = [cell(target.x, target.y)];
    dist[queue[0]] = 0;
    const near = (i) => [i % cols > 0 && i - 1, i % cols < cols - 1 && i + 1, i - cols, i + cols].filter((n) => n !== false && n >= 0 && n < cols * rows);
    for (let k = 0; k < queue.length; k++) for (const n of near(queue[k])) if (dist[n] < 0 && this.free[n]) dist[n] = dist[queue[k]] + 1, queue.push(n);
    const own = cell(bot.x, bot.y), centre = (i) => [(i % cols + 0.5) * C, (Math.floor(i / cols) + 0.5) * C];
    const best = near(own).filter((n) => dist[n] >= 0).sort((a, b) => dist[a] - dist[b])[0];
    if (best === undefined) return [Math.sign(Math.round((target.x - bot.x) / 40)), Math.sign(Math.round((target.y - bot.y) / 40))];
    // It moves along the step to the next cell and lines up across it with its own cell, so it never catches a corner.
    const [ox, oy] = centre(own), [nx, ny] = centre(best), toward = (d) => (Math.abs(d) < 2.5 ? 0 : Math.sign(d));
    return nx !== ox ? [Math.sign(nx - ox), toward(oy - bot.y)] : [toward(ox - bot.x), Math.sign(ny - oy)];
  }

  fight(live) {
    for (const tank of live) {
      const input = tank.bot ? this.steer(tank, live) : this.inputs[tank.id] || {};
      tank.dash = Math.max(0, tank.dash - TICK);
      tank.dashCd = Math.max(0, tank.dashCd - TICK);
      tank.pulseCd = Math.max(0, tank.pulseCd - TICK);
      tank.guard = Math.max(0, tank.guard - TICK);
      tank.reload = Math.max(0, tank.reload - TICK);
      if (input.dash && tank.dashCd === 0) {
        Object.assign(tank, { dash: 0.25, dashCd: 3 });
        this.cue('dash', tank.id, tank.x, tank.y, tank.a);
      }
      if (input.pulse && tank.ability && tank.pulseCd === 0) this.ability(tank, live);
      input.dash = input.pulse = false;
      const x = Math.sign(input.x || 0), y = Math.sign(input.y || 0), norm = Math.hypot(x, y) || 1;
      const speed = SPEED * (tank.dash > 0 ? 3 : 1);
      tank.vx = x / norm * speed;
      tank.vy = y / norm * speed;
      if (!this.blocked(tank.x + tank.vx * TICK, tank.y)) tank.x += tank.vx * TICK;
      if (!this.blocked(tank.x, tank.y + tank.vy * TICK)) tank.y += tank.vy * TICK;
      if (x || y) tank.a = Math.atan2(tank.vy, tank.vx);
      if (typeof input.angle === 'number') tank.t = input.angle;
      if (input.fire && tank.reload === 0) {
        tank.reload = RELOAD;
        const sx = tank.x + Math.cos(tank.t) * 28, sy = tank.y + Math.sin(tank.t) * 28;
        this.shots.push({ id: this.serial++, x: sx, y: sy, vx: Math.cos(tank.t) * SHOT_SPEED, vy: Math.sin(tank.t) * SHOT_SPEED, r: 4, hot: false, fx: '', owner: tank.id });
        this.cue('fire', tank.id, sx, sy, tank.t);
      }
    }
    this.shots = this.shots.filter((shot) => {
      shot.x += shot.vx * TICK;
      shot.y += shot.vy * TICK;
      const { w, h, walls } = this.layout;
      if (walls.some((wall) => gap(shot.x, shot.y, wall) <= shot.r)) return this.cue('spark', shot.owner, shot.x, shot.y), false;
      if (shot.x < 0 || shot.y < 0 || shot.x > w || shot.y > h) return false;
      const struck = live.find((p) => p.id !== shot.owner && p.hp > 0 && Math.hypot(p.x - shot.x, p.y - shot.y) < RADIUS + shot.r);
      if (!struck) return true;
      this.cue('hit', struck.id, shot.x, shot.y);
      this.hurt(struck, DAMAGE);
      return false;
    });
    this.zones = this.zones.filter((zone) => {
      zone.left -= TICK;
      zone.arm = Math.max(0, zone.arm - TICK);
      const victim = zone.kind === 'mine' && zone.arm === 0 && live.find((p) => p.hp > 0 && Math.hypot(p.x - zone.x, p.y - zone.y) < zone.r + RADIUS);
      if (victim) {
        this.cue('burst', victim.id, zone.x, zone.y);
        this.hurt(victim, DAMAGE);
        return false;
      }
      return zone.left > 0;
    });
    if (this.clock >= 34) {
      const { w, h } = this.layout;
      const ring = Math.max(12, Math.hypot(w, h) / 2 * (1 - (this.clock - 34) / 39));
      for (const tank of live) if (Math.hypot(tank.x - w / 2, tank.y - h / 2) > ring) this.hurt(tank, 12 * TICK);
    }
  }

  ability(tank, live) {
    tank.pulseCd = 6;
    this.cue(tank.ability, tank.id, tank.x, tank.y, tank.t);
    if (tank.ability === 'pulse') {
      for (const other of live) if (other !== tank && Math.hypot(other.x - tank.x, other.y - tank.y) <= 110) this.hurt(other, DAMAGE);
    } else if (tank.ability === 'shield') tank.guard = 2;
    else this.zones.push({ id: this.serial++, kind: tank.ability, x: tank.x, y: tank.y, r: tank.ability === 'mine' ? 14 : 60, left: 6, arm: tank.ability === 'mine' ? 1 : 0 });
  }

  /** Ends a round: the survivor scores; a score of target ends the match, else the draft opens. */
  settle() {
    const survivor = this.players.find((p) => p.hp > 0);
    this.winner = survivor ? survivor.id : '';
    if (survivor) survivor.score = ++this.stats[survivor.id].score;
    if (survivor && survivor.score >= this.catalog.target) return Object.assign(this, { phase: 'result', shots: [], zones: [] });
    Object.assign(this, { phase: 'draft', left: 12, drafted: 0, shots: [], zones: [] });
    for (const p of this.players) {
      const free = this.catalog.cards.filter((c) => !p.cards.includes(c.id)).map((c) => c.id);
      if (!p.bot && p.id !== this.winner && free.length) this.offers[p.id] = free.sort(() => Math.random() - 0.5).slice(0, 3);
    }
  }

  tick() {
    this.events = [];
    if (this.phase === 'countdown' && (this.left -= TICK) <= 0) Object.assign(this, { phase: 'fight', left: 0 });
    else if (this.phase === 'fight') {
      this.clock += TICK;
      const live = this.players.filter((p) => p.hp > 0);
      this.fight(live);
      if (this.players.filter((p) => p.hp > 0).length <= 1 && this.ending < 0) this.ending = 1;
      if (this.ending >= 0 && (this.ending -= TICK) <= 0) this.settle();
    } else if (this.phase === 'draft') {
      this.left -= TICK;
      this.drafted += TICK;
      if ((this.drafted >= 2 && !Object.keys(this.offers).length) || this.left <= 0) this.next();
    }
    this.broadcast();
  }

  frame() {
    const tank = (p) => ({ id: p.id, name: p.name, skin: p.skin, bot: p.bot, x: round2(p.x), y: round2(p.y), a: round2(p.a), t: round2(p.t),
      hp: round2(p.hp), maxHp: p.maxHp, vx: round2(p.vx), vy: round2(p.vy), dash: round2(p.dash), dashCd: round2(p.dashCd),
      pulseCd: round2(p.pulseCd), guard: round2(p.guard), cards: p.cards, ability: p.ability, score: p.score });
    return { id: this.id, host: this.host, phase: this.phase, map: this.map, winner: this.winner, round: this.round, bots: this.bots,
      target: this.catalog.target, left: round2(this.left), clock: round2(this.clock),
      roster: this.roster.map((m) => ({ id: m.id, name: m.name, skin: m.skin, online: m.online })),
      players: this.players.map(tank),
      shots: this.shots.map((s) => ({ id: s.id, x: round2(s.x), y: round2(s.y), vx: round2(s.vx), vy: round2(s.vy), r: s.r, hot: s.hot, fx: s.fx })),
      props: [], blocks: this.layout ? this.layout.walls.map((_, i) => i) : [], events: this.events,
      zones: this.zones.map((z) => ({ id: z.id, kind: z.kind, x: round2(z.x), y: round2(z.y), r: z.r, left: round2(z.left), arm: round2(z.arm) })) };
  }

  broadcast() {
    const s = this.frame();
    for (const m of this.roster) if (m.online) this.deliver(m.id, { kind: 'state', s, offer: this.offers[m.id] || [] });
  }
}

/** Starts a room for a create command: a quick one goes straight into round 1's countdown. */
function create(id, catalog, deliver, member, c) {
  const room = new Room(id, catalog, deliver);
  room.add(member);
  room.bots = Math.max(0, Math.min(8, c.bots | 0));
  if (c.map === 'auto' || catalog.maps.some((m) => m.id === c.map)) room.map = c.map;
  if (c.quick) room.begin();
  return room;
}

module.exports = { Room, create, TICK };
