// Stands in for the FlexDisk service, a separate server that commands hypervisors and virtual
// machines and is not in the tree: the HTTPS web API that 018's FlexDiskManager clients call
// (FlexDiskGetWebApi, FlexDiskPostWebApi, FlexDiskDeleteWebApi). It keeps what they post in memory
// and starts empty: no hypervisor is asked, so disks, tasks and the rest are only what was posted.
// The certificate is self-signed, made at each start for localhost, 127.0.0.1 and this machine's
// name; --cert FILE writes it out so that the caller can be made to trust it.
//
//   node server.js [port] --user NAME --password PASSWORD [--cert FILE]     port defaults to 4443
'use strict';
const https = require('https');
const os = require('os');
const fs = require('fs');
const crypto = require('crypto');
const JSON5 = require('json5');
const selfsigned = require('selfsigned');

const args = process.argv.slice(2);
const option = (name) => { const i = args.indexOf(name); return i < 0 ? undefined : args.splice(i, 2)[1]; };
const account = { username: option('--user'), password: option('--password') };
const certFile = option('--cert');
const port = Number(args[0] || 4443);
if (!account.username || account.password === undefined) throw new Error('--user NAME --password PASSWORD are required');

// Each path after /api/ ('*' stands for an id) says where its items are kept. coll: a collection
// (by default the path's first name); by: only the items whose field `by` is the path's first id,
// key: the field the path's last id matches; inside: a property of the item the path names (a
// list, or one object); merge: the request's fields are set on the item the path names; task: a
// change answered by a finished task; single: one object; open: answered without a session (the
// host's heartbeat reads api/product with no sign-in).
const table = {
  'disks': { task: 'Create disk' }, 'disks/*': { task: 'Delete disk' }, 'disks/search': {}, 'disks/*/search': { kind: true },
  'disks/*/assignees': { coll: 'assignments', by: 'DiskId' }, 'disks/*/assignments/*': { coll: 'assignments', by: 'DiskId', key: 'Sid' },
  'disks/*/links': { inside: 'Links' }, 'disks/*/links/*': { inside: 'Links' },
  'disks/*/datastores': { inside: 'MirroredDatastores', task: 'Mirror disk' }, 'disks/*/datastores/*': { inside: 'MirroredDatastores', task: 'Remove mirror' },
  'disks/*/mounts/*': { coll: 'mounts', by: 'DiskId' },
  'disks/*/bucketsize': { merge: true }, 'disks/*/tag': { merge: true }, 'disks/*/lockstate': { merge: true },
  'assignments': {}, 'assignees': { coll: 'assignments' }, 'mounts': {}, 'pools': {}, 'datastores': {},
  'vihosts': {}, 'vihosts/*/datastores': { inside: 'Datastores' },
  'vcs': {}, 'vcs/*': {}, 'vcs/*/datastores': { coll: 'datastores', by: 'VirtualCenterId' }, 'vcs/*/hostcredentials': { inside: 'HostCredentials', object: true },
  'viewservers': {}, 'viewservers/*': {}, 'hostvms': { task: 'Import virtual machine' }, 'hostvms/existing': { coll: 'hostvms' },
  'tasks': {}, 'tasks/*': {}, 'tasks/*/cancelrequests': { merge: { CancelRequested: true } },
  'events': { wrap: (list) => ({ TotalEvents: list.length, EventList: list }) }, 'events/search': {},
  'sslcertificates': {}, 'attachrequests': {}, 'reconcile/tasks': { reconcile: true },
  'config': { single: true }, 'product': { single: true, open: true },
};
const store = {};
const items = (name) => store[name] || (store[name] = []);
const sessions = new Set();
let nextTaskId = 1;

class Refusal extends Error { constructor(status, message) { super(message); this.status = status; } }
const key = (o, name) => o && Object.keys(o).find((k) => k.toLowerCase() === name.toLowerCase());
const get = (o, path) => path.split('.').reduce((v, name) => (v == null ? undefined : v[key(v, name)]), o);
const find = (list, id, field = 'Id') => list.find((o) => String(get(o, field)) === id || (field === 'Id' && String(get(o, 'MirrorId')) === id));

// Query keys that page, sort or search; every other key (HostVm.Kind) asks for a field's value.
const CONTROLS = ['pagenumber', 'numperpage', 'sortfield', 'sortorder', 'filtertext', 'properties', 'values', 'starttime', 'updatedscache', 'filepath'];
function select(list, q, search) {
  const has = (o, value) => JSON.stringify(o ?? '').toLowerCase().includes(value.toLowerCase());
  for (const [name, value] of q) if (!CONTROLS.includes(name.toLowerCase())) list = list.filter((o) => String(get(o, name)).toLowerCase() === value.toLowerCase());
  if (q.get('FilterText')) list = list.filter((o) => has(o, q.get('FilterText')));
  if (q.get('StartTime')) list = list.filter((o) => new Date(get(o, 'Time')) >= new Date(q.get('StartTime')));
  if (search && q.get('properties')) {
    const fields = q.get('properties').split(','), values = (q.get('values') || '').split(',');
    list = list.filter((o) => fields.some((f, i) => values[i] && has(get(o, f), values[i])));
  }
  const total = list.length, field = q.get('SortField'), size = Number(q.get('NumPerPage')), page = Math.max(Number(q.get('PageNumber')) || 1, 1);
  if (field) list = [...list].sort((a, b) => (get(a, field) > get(b, field) ? 1 : get(a, field) < get(b, field) ? -1 : 0) * (/^desc/i.test(q.get('SortOrder')) ? -1 : 1));
  return { list: size > 0 ? list.slice((page - 1) * size, page * size) : list, total };
}

// A finished task for a change the stand-in made at once.
function task(description) {
  const now = new Date().toISOString();
  const t = { Id: nextTaskId++, Description: description, StartTime: now, CompleteTime: now, ProgressPercent: 100, LastStatus: 'Completed', Result: 'Success', CancelRequested: false };
  items('tasks').push(t);
  return t;
}

// The table entry for a path: the one with the fewest ids among those that fit; a last name
// 'info' asks for the count of what the path lists.
function route(segments) {
  const info = segments.length > 1 && segments[segments.length - 1].toLowerCase() === 'info';
  const parts = info ? segments.slice(0, -1) : segments;
  let best;
  for (const path of Object.keys(table)) {
    const p = path.split('/');
    if (p.length !== parts.length || !p.every((s, i) => s === '*' || s === parts[i].toLowerCase())) continue;
    const ids = parts.filter((s, i) => p[i] === '*');
    if (!best || ids.length < best.ids.length) best = { path, ids, info, spec: table[path] };
  }
  if (!best) throw new Refusal(404, `No such path: /api/${segments.join('/')}`);
  return best;
}

function handle(method, segments, q, body) {
  const { path, ids, info, spec } = route(segments);
  const name = segments[0].toLowerCase();
  const list = items(spec.coll || name);
  const missing = (what, id) => new Refusal(404, `No ${what} ${id}`);
  const done = (item) => (spec.task ? task(`${spec.task} ${ids[0] || item.Id}`) : item);

  if (spec.single) return list[0] || {};
  if (spec.reconcile) { store.mounts = items('mounts').filter((m) => find(items('disks'), String(get(m, 'DiskId')))); return ''; }
  if (spec.merge || spec.inside) {
    const owner = find(items(name), ids[0]);
    if (!owner) throw missing(name, ids[0]);
    if (spec.merge) return Object.assign(owner, spec.merge === true ? body : spec.merge) && '';
    const prop = key(owner, spec.inside) || spec.inside;
    if (method === 'GET') {
      if (owner[prop] == null && spec.object) throw missing(spec.inside, 'on ' + ids[0]);
      return info ? { TotalCount: (owner[prop] || []).length } : owner[prop] || [];
    }
    if (method === 'DELETE' && ids.length > 1) {
      const hit = find(owner[prop] || [], ids[1]);
      if (!hit) throw missing(spec.inside, ids[1]);
      owner[prop].splice(owner[prop].indexOf(hit), 1);
    } else if (method === 'DELETE') delete owner[prop];
    else owner[prop] = body;
    return done(owner);
  }
  const mine = spec.by ? list.filter((o) => String(get(o, spec.by)) === ids[0]) : list;
  const itemId = spec.kind ? undefined : ids[spec.by ? 1 : 0];
  if (method === 'GET' && itemId === undefined) {
    const query = new URLSearchParams(q);
    if (spec.kind) query.set('HostVm.Kind', ids[0]);
    const search = path.endsWith('search');
    const { list: page, total } = select(mine, query, search);
    if (info) return { TotalCount: total };
    if (search && name === 'disks') return { Disks: page, TotalCount: total };
    return spec.wrap ? spec.wrap(page) : page;
  }
  let item = itemId === undefined ? undefined : find(mine, itemId, spec.key);
  if (!item && itemId !== undefined) throw missing(name, itemId);
  if (method === 'GET') {
    if (q.get('filepath')) throw new Refusal(404, `No file ${q.get('filepath')} on ${itemId}: the stand-in keeps no disk contents`);
    return item;
  }
  if (method === 'DELETE') return list.splice(list.indexOf(item), 1) && done(item);
  // POST or PUT: updates the item the path or the body's Id names, or creates it.
  const bodyId = get(body, 'Id');
  if (!item && bodyId != null && bodyId !== '') item = find(list, String(bodyId));
  if (!item) list.push(item = { Id: bodyId != null && bodyId !== '' ? String(bodyId) : crypto.randomUUID() });
  for (const k of Object.keys(body)) if (k.toLowerCase() !== 'id') item[k] = body[k];
  return done(item);
}

// A form field's text as the value it stands for: whole numbers and True/False.
const typed = (v) => (/^-?\d+$/.test(v) ? Number(v) : /^(true|false)$/i.test(v) ? v.toLowerCase() === 'true' : v);
function parseBody(req, text) {
  if (!text) return {};
  if (/x-www-form-urlencoded/.test(req.headers['content-type'] || '')) return Object.fromEntries([...new URLSearchParams(text)].map(([k, v]) => [k, typed(v)]));
  return JSON5.parse(text);
}

function answer(res, status, body, headers = {}) {
  const text = typeof body === 'string' ? body : JSON.stringify(body);
  res.writeHead(status, { 'Content-Type': typeof body === 'string' ? 'text/plain; charset=utf-8' : 'application/json; charset=utf-8', ...headers });
  res.end(text);
}

async function main() {
  const names = [...new Set(['localhost', os.hostname().toLowerCase()])];
  // A name of its own for each start, so that a client trusting two of them tells them apart.
  const pems = await selfsigned.generate([{ name: 'commonName', value: os.hostname().toLowerCase() }, { shortName: 'OU', value: `FlexDisk stand-in ${crypto.randomUUID()}` }], {
    keySize: 2048, algorithm: 'sha256', notAfterDate: new Date(Date.now() + 365 * 86400000),
    extensions: [{ name: 'basicConstraints', cA: true }, { name: 'keyUsage', digitalSignature: true, keyEncipherment: true, keyCertSign: true },
      { name: 'extKeyUsage', serverAuth: true },
      { name: 'subjectAltName', altNames: [...names.map((value) => ({ type: 2, value })), { type: 7, ip: '127.0.0.1' }, { type: 7, ip: '::1' }] }],
  });
  if (certFile) fs.writeFileSync(certFile, pems.cert);

  const server = https.createServer({ key: pems.private, cert: pems.cert }, (req, res) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => {
      const url = new URL(req.url, 'https://stand-in');
      const text = Buffer.concat(chunks).toString('utf8');
      const session = /(?:^|;\s*)flexdisk-session=([^;]+)/.exec(req.headers.cookie || '')?.[1];
      try {
        if (url.pathname === '/login' && req.method === 'POST') {
          // The client signs in with {username:"...",password:"..."} (names unquoted), and keeps the cookie.
          const login = JSON5.parse(text);
          if (login.username !== account.username || login.password !== account.password) return answer(res, 401, 'Wrong user name or password');
          const token = crypto.randomBytes(24).toString('hex');
          sessions.add(token);
          return answer(res, 200, { username: login.username }, { 'Set-Cookie': `flexdisk-session=${token}; Path=/; Secure; HttpOnly` });
        }
        const segments = url.pathname.split('/').filter(Boolean).map(decodeURIComponent);
        const open = segments[0] === 'api' && segments.length > 1 && table[segments.slice(1).join('/').toLowerCase()]?.open;
        if (!open && !sessions.has(session)) return answer(res, 401, 'Not signed in');
        if (segments.length === 0) return answer(res, 200, { username: account.username });
        if (segments[0] !== 'api' || segments.length < 2) throw new Refusal(404, `No such path: ${url.pathname}`);
        answer(res, 200, handle(req.method, segments.slice(1), url.searchParams, parseBody(req, text)));
      } catch (e) {
        answer(res, e.status || 400, e.message);
      }
    });
  });
  server.listen(port, () => console.log(`FlexDisk stand-in listening on https://${os.hostname()}:${port} for ${account.username}`));
}

main();
