// Stands in for a MongoDB server, which this machine doesn't have: a small server on 127.0.0.1
// that speaks the MongoDB wire protocol (OP_MSG, and OP_QUERY for the driver's first handshake)
// to MongoDB.Driver. BSON is read and written by the bson package; the commands are in
// commands.js, the data in store.js.
//
//   node server.js [port] [data folder] [--user NAME --password PASSWORD]
//                                            port defaults to 27017; without a folder the data
//                                            lives in memory only. --user and --password give the
//                                            account the installer creates (users.js): with it
//                                            every connection has to sign in; without it none.
'use strict';
const net = require('net');
const { serialize, deserialize } = require('bson');
const { Store } = require('./store');
const { Commands, CommandError } = require('./commands');
const { startUser } = require('./users');

const OP_REPLY = 1;
const OP_QUERY = 2004;
const OP_MSG = 2013;
const CHECKSUM_PRESENT = 1;
const MORE_TO_COME = 2;

const args = process.argv.slice(2);
const option = (name) => (args.includes(name) ? args.splice(args.indexOf(name), 2)[1] : undefined);
const user = option('--user');
const password = option('--password');
const port = Number(args[0] || 27017);
const commands = new Commands(new Store(args[1]));
if (user || password) startUser(commands, user, password);
let nextRequestId = 1;
let nextConnectionId = 1;

const readDocument = (buf, pos) => deserialize(buf.subarray(pos, pos + buf.readInt32LE(pos)));

function cstring(buf, pos) {
  const end = buf.indexOf(0, pos);
  return [buf.toString('utf8', pos, end), end + 1];
}

function header(length, responseTo, opCode) {
  const h = Buffer.alloc(16);
  h.writeInt32LE(length, 0);
  h.writeInt32LE(nextRequestId++, 4);
  h.writeInt32LE(responseTo, 8);
  h.writeInt32LE(opCode, 12);
  return h;
}

function execute(cmd, connection) {
  try {
    return commands.run(cmd, connection);
  } catch (e) {
    if (e instanceof CommandError) return e.reply;
    console.error(e);
    return { ok: 0, errmsg: String(e.message || e), code: 1, codeName: 'InternalError' };
  }
}

// OP_MSG: flag bits, then sections: kind 0 is the command document, kind 1 a named sequence of
// documents (insert's "documents", update's "updates", ...) that joins the command under its name.
function onMsg(buf, requestId, connection) {
  const flags = buf.readUInt32LE(16);
  const end = buf.length - (flags & CHECKSUM_PRESENT ? 4 : 0);
  let cmd;
  const sequences = {};
  for (let pos = 20; pos < end;) {
    const kind = buf[pos++];
    const size = buf.readInt32LE(pos);
    if (kind === 0) {
      cmd = readDocument(buf, pos);
    } else {
      const [name, start] = cstring(buf, pos + 4);
      const docs = [];
      for (let p = start; p < pos + size; p += buf.readInt32LE(p)) docs.push(readDocument(buf, p));
      sequences[name] = docs;
    }
    pos += size;
  }
  const reply = serialize(execute(Object.assign(cmd, sequences), connection), { ignoreUndefined: true });
  if (flags & MORE_TO_COME) return null;
  const body = Buffer.concat([Buffer.alloc(4), Buffer.from([0]), reply]);
  return Buffer.concat([header(16 + body.length, requestId, OP_MSG), body]);
}

// OP_QUERY on "<db>.$cmd": only the driver's first handshake comes this way; answered by OP_REPLY.
function onQuery(buf, requestId, connection) {
  const [ns, pos] = cstring(buf, 20);
  let query = readDocument(buf, pos + 8);
  if (query.$query) query = query.$query;
  const cmd = { ...query, $db: ns.slice(0, ns.indexOf('.')) };
  const reply = serialize(execute(cmd, connection), { ignoreUndefined: true });
  const body = Buffer.alloc(20);
  body.writeInt32LE(1, 16); // numberReturned; flags, cursor id and startingFrom stay 0
  return Buffer.concat([header(16 + body.length + reply.length, requestId, OP_REPLY), body, reply]);
}

const server = net.createServer((socket) => {
  const connection = { id: nextConnectionId++ };
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const message = pending.subarray(0, pending.readInt32LE(0));
      pending = pending.subarray(message.length);
      const requestId = message.readInt32LE(4);
      const opCode = message.readInt32LE(12);
      let reply = null;
      if (opCode === OP_MSG) reply = onMsg(message, requestId, connection);
      else if (opCode === OP_QUERY) reply = onQuery(message, requestId, connection);
      else console.error(`unsupported opCode ${opCode}`);
      if (reply) socket.write(reply);
    }
  });
  socket.on('error', () => socket.destroy());
});

server.listen(port, '127.0.0.1', () => console.log(`mongod stand-in listening on 127.0.0.1:${port}`));
