// Stands in for a MongoDB server, which this machine doesn't have: the database commands that
// MongoDB.Driver sends for the program's work. Queries, updates and aggregation are handed to
// mingo; this file only reads the commands and shapes the replies as a server does.
'use strict';
const { Long, ObjectId, calculateObjectSize, serialize, deserialize } = require('bson');
const mingo = require('mingo');
const { ID_INDEX, idKey } = require('./store');

const MAX_BSON_SIZE = 16 * 1024 * 1024;
const BATCH_BYTES = 8 * 1024 * 1024;

class CommandError extends Error {
  constructor(code, codeName, errmsg) {
    super(errmsg);
    this.reply = { ok: 0, errmsg, code, codeName };
  }
}
const nsNotFound = () => new CommandError(26, 'NamespaceNotFound', 'ns not found');
// The commands a connection may send before it has signed in, when the server has accounts.
const OPEN_COMMANDS = ['hello', 'ismaster', 'isMaster', 'ping', 'buildInfo', 'buildinfo', 'saslStart', 'saslContinue'];

// $text stands for a case-insensitive word match over every string field of a document
// (the program's text indexes cover all fields); it becomes a $where predicate for mingo.
const words = (text) => String(text).toLowerCase().split(/[^\p{L}\p{N}]+/u).filter(Boolean);

function collectWords(value, into) {
  if (typeof value === 'string') words(value).forEach((w) => into.add(w));
  else if (Array.isArray(value)) value.forEach((v) => collectWords(v, into));
  else if (value && value.constructor === Object) Object.values(value).forEach((v) => collectWords(v, into));
}

function withText(filter) {
  if (Array.isArray(filter)) return filter.map(withText);
  if (!filter || filter.constructor !== Object) return filter;
  const out = {};
  for (const [key, value] of Object.entries(filter)) {
    if (key === '$text') {
      const terms = words(value.$search);
      out.$where = function () {
        const found = new Set();
        collectWords(this, found);
        return terms.some((t) => found.has(t));
      };
    } else {
      out[key] = ['$and', '$or', '$nor'].includes(key) ? value.map(withText) : value;
    }
  }
  return out;
}

const queryOptions = (cmd) => (cmd.collation ? { collation: cmd.collation } : {});
const matching = (docs, filter, options = {}) => mingo.find(docs, withText(filter || {}), {}, options).all();

class Commands {
  constructor(store) {
    this.store = store;
    this.cursors = new Map();
    this.nextCursorId = 1;
  }

  run(cmd, connection) {
    const name = Object.keys(cmd)[0];
    const handler = this.handlers[name] || this.handlers[name.toLowerCase()];
    if (!handler) throw new CommandError(59, 'CommandNotFound', `no such command: '${name}'`);
    if (this.authRequired && !connection.user && !OPEN_COMMANDS.includes(name)) {
      throw new CommandError(13, 'Unauthorized', `command ${name} requires authentication`);
    }
    return { ...handler.call(this, cmd, cmd.$db, connection), ok: 1 };
  }

  // A cursor reply: the first batch goes out now, the rest waits under a cursor id for getMore.
  cursorReply(db, coll, docs, batchSize, singleBatch) {
    const ns = `${db}.${coll}`;
    const batch = takeBatch(docs, batchSize);
    let id = 0;
    if (docs.length && !singleBatch) {
      id = this.nextCursorId++;
      this.cursors.set(id, { ns, docs });
    }
    return { cursor: { firstBatch: batch, id: Long.fromNumber(id), ns } };
  }

  upsertSeed(filter) {
    // The equality fields of an upsert's filter become the fields of the new document.
    const seed = {};
    for (const [key, value] of Object.entries(filter || {})) {
      if (key === '$and') value.forEach((f) => Object.assign(seed, this.upsertSeed(f)));
      else if (key.startsWith('$')) continue;
      else if (value && value.constructor === Object && Object.keys(value).some((k) => k.startsWith('$'))) {
        if ('$eq' in value) seed[key] = value.$eq;
      } else seed[key] = value;
    }
    return seed;
  }

  // One statement of an update command; returns { n, nModified, upserted }.
  updateOne(db, collName, { q, u, upsert, multi, arrayFilters, collation }) {
    const coll = this.store.collection(db, collName, upsert);
    const replacement = !Array.isArray(u) && !Object.keys(u).some((k) => k.startsWith('$'));
    let found = coll ? matching(coll.docs, q, collation ? { collation } : {}) : [];
    if (!multi) found = found.slice(0, 1);
    let nModified = 0;
    for (const doc of found) {
      if (replacement) {
        coll.replace(doc, { _id: doc._id, ...without(u, '_id') });
        nModified++;
      } else {
        const { $setOnInsert, ...modifier } = u;
        if (mingo.update(doc, modifier, arrayFilters, q).length) nModified++;
      }
    }
    if (found.length || !upsert) return { n: found.length, nModified };

    let doc;
    if (replacement) {
      doc = { _id: u._id ?? this.upsertSeed(q)._id ?? new ObjectId(), ...without(u, '_id') };
    } else {
      const { _id, ...seed } = this.upsertSeed(q);
      doc = _id === undefined ? {} : { _id };
      mingo.update(doc, { $set: seed });
      const { $setOnInsert, ...modifier } = u;
      mingo.update(doc, { ...modifier, $set: { ...modifier.$set, ...$setOnInsert } }, arrayFilters);
      doc = { _id: doc._id ?? new ObjectId(), ...without(doc, '_id') };
    }
    if (coll.has(doc._id)) throw duplicateKey(db, collName, doc._id);
    coll.insert(doc);
    return { n: 1, nModified: 0, upserted: doc._id };
  }
}

function without(doc, key) {
  const { [key]: _, ...rest } = doc;
  return rest;
}

function takeBatch(docs, batchSize) {
  // Takes from the front of docs as many as batchSize allows (all when 0) and fit one reply.
  let count = 0;
  let bytes = 0;
  const limit = batchSize > 0 ? batchSize : docs.length;
  while (count < limit && count < docs.length) {
    bytes += calculateObjectSize(docs[count]);
    if (count > 0 && bytes > BATCH_BYTES) break;
    count++;
  }
  return docs.splice(0, count);
}

function duplicateKey(db, coll, id) {
  const err = new CommandError(11000, 'DuplicateKey',
    `E11000 duplicate key error collection: ${db}.${coll} index: _id_ dup key: { _id: ${JSON.stringify(id)} }`);
  err.reply.keyPattern = { _id: 1 };
  err.reply.keyValue = { _id: id };
  return err;
}

// Writes stop at the first error when ordered (the default), and go on past it when not.
function eachWrite(cmd, items, write) {
  const writeErrors = [];
  items.forEach((item, index) => {
    if (writeErrors.length && cmd.ordered !== false) return;
    try {
      write(item, index);
    } catch (e) {
      if (!(e instanceof CommandError)) throw e;
      const { code, errmsg, keyPattern, keyValue } = e.reply;
      writeErrors.push({ index, code, errmsg, keyPattern, keyValue });
    }
  });
  return writeErrors.length ? { writeErrors } : {};
}

const hello = (cmd, db, connection) => ({
  ...(cmd.helloOk ? { helloOk: true } : {}),
  isWritablePrimary: true,
  ismaster: true,
  maxBsonObjectSize: MAX_BSON_SIZE,
  maxMessageSizeBytes: 48000000,
  maxWriteBatchSize: 100000,
  localTime: new Date(),
  logicalSessionTimeoutMinutes: 30,
  connectionId: connection.id,
  minWireVersion: 0,
  maxWireVersion: 21,
  readOnly: false,
});

Commands.prototype.handlers = {
  hello,
  ismaster: hello,
  isMaster: hello,
  ping: () => ({}),
  buildInfo: () => ({ version: '7.0.0', versionArray: [7, 0, 0, 0], gitVersion: 'stand-in', bits: 64, maxBsonObjectSize: MAX_BSON_SIZE }),
  buildinfo: () => Commands.prototype.handlers.buildInfo(),
  endSessions: () => ({}),
  getLastError: () => ({ err: null, n: 0 }),

  listDatabases(cmd) {
    const databases = [...this.store.dbs].filter(([, colls]) => colls.size).map(([name]) => ({ name, sizeOnDisk: 0, empty: false }));
    return { databases, totalSize: 0 };
  },

  dropDatabase(cmd, db) {
    this.store.dropDatabase(db);
    return { dropped: db };
  },

  listCollections(cmd, db) {
    const infos = [...this.store.database(db).keys()].map((name) => ({
      name, type: 'collection', options: {}, info: { readOnly: false }, idIndex: ID_INDEX,
    }));
    return this.cursorReply(db, '$cmd.listCollections', matching(infos, cmd.filter), cmd.cursor?.batchSize);
  },

  create(cmd, db) {
    if (this.store.collection(db, cmd.create)) throw new CommandError(48, 'NamespaceExists', `Collection ${db}.${cmd.create} already exists.`);
    this.store.collection(db, cmd.create, true);
    this.store.save(db, cmd.create);
    return {};
  },

  drop(cmd, db) {
    this.store.drop(db, cmd.drop);
    return { ns: `${db}.${cmd.drop}` };
  },

  listIndexes(cmd, db) {
    const coll = this.store.collection(db, cmd.listIndexes);
    if (!coll) throw nsNotFound();
    return this.cursorReply(db, cmd.listIndexes, [...coll.indexes], cmd.cursor?.batchSize);
  },

  createIndexes(cmd, db) {
    const created = !this.store.collection(db, cmd.createIndexes);
    const coll = this.store.collection(db, cmd.createIndexes, true);
    const numIndexesBefore = coll.indexes.length;
    for (const index of cmd.indexes) {
      if (!coll.indexes.some((i) => i.name === index.name)) coll.indexes.push({ v: 2, ...index });
    }
    this.store.save(db, cmd.createIndexes);
    return { createdCollectionAutomatically: created, numIndexesBefore, numIndexesAfter: coll.indexes.length };
  },

  dropIndexes(cmd, db) {
    const coll = this.store.collection(db, cmd.dropIndexes);
    if (!coll) throw nsNotFound();
    const nIndexesWas = coll.indexes.length;
    const names = [].concat(cmd.index);
    coll.indexes = coll.indexes.filter((i) => i.name === '_id_' || !(names.includes('*') || names.includes(i.name)));
    this.store.save(db, cmd.dropIndexes);
    return { nIndexesWas };
  },

  find(cmd, db) {
    const coll = this.store.collection(db, cmd.find);
    const options = queryOptions(cmd);
    let cursor = mingo.find(coll ? coll.docs : [], withText(cmd.filter || {}), cmd.projection || {}, options);
    if (cmd.sort) cursor = cursor.sort(cmd.sort);
    if (cmd.skip) cursor = cursor.skip(cmd.skip);
    if (cmd.limit) cursor = cursor.limit(Math.abs(cmd.limit));
    const singleBatch = cmd.singleBatch || cmd.limit < 0;
    return this.cursorReply(db, cmd.find, cursor.all(), cmd.batchSize, singleBatch);
  },

  getMore(cmd, db) {
    const id = Number(cmd.getMore);
    const cursor = this.cursors.get(id);
    if (!cursor) throw new CommandError(43, 'CursorNotFound', `cursor id ${id} not found`);
    const nextBatch = takeBatch(cursor.docs, cmd.batchSize);
    if (!cursor.docs.length) this.cursors.delete(id);
    return { cursor: { nextBatch, id: Long.fromNumber(cursor.docs.length ? id : 0), ns: cursor.ns } };
  },

  killCursors(cmd) {
    const ids = cmd.cursors.map(Number);
    const cursorsKilled = ids.filter((id) => this.cursors.delete(id));
    const cursorsNotFound = ids.filter((id) => !cursorsKilled.includes(id));
    return { cursorsKilled: cursorsKilled.map((id) => Long.fromNumber(id)), cursorsNotFound: cursorsNotFound.map((id) => Long.fromNumber(id)), cursorsAlive: [], cursorsUnknown: [] };
  },

  aggregate(cmd, db) {
    const coll = this.store.collection(db, cmd.aggregate);
    const pipeline = cmd.pipeline.map((stage) => (stage.$match ? { $match: withText(stage.$match) } : stage));
    const results = mingo.aggregate(coll ? coll.docs : [], pipeline, {
      ...queryOptions(cmd), processingMode: mingo.ProcessingMode.CLONE_INPUT,
    });
    return this.cursorReply(db, cmd.aggregate, results, cmd.cursor?.batchSize);
  },

  count(cmd, db) {
    const coll = this.store.collection(db, cmd.count);
    let n = coll ? matching(coll.docs, cmd.query, queryOptions(cmd)).length : 0;
    n = Math.max(0, n - (cmd.skip || 0));
    return { n: cmd.limit ? Math.min(n, Math.abs(cmd.limit)) : n };
  },

  distinct(cmd, db) {
    const coll = this.store.collection(db, cmd.distinct);
    const docs = coll ? matching(coll.docs, cmd.query, queryOptions(cmd)) : [];
    const values = new Map();
    for (const { v } of mingo.aggregate(docs, [{ $project: { _id: 0, v: `$${cmd.key}` } }])) {
      if (v !== undefined) [].concat(v).forEach((x) => values.set(idKey(x), x));
    }
    return { values: [...values.values()] };
  },

  insert(cmd, db) {
    const coll = this.store.collection(db, cmd.insert, true);
    let n = 0;
    const errors = eachWrite(cmd, cmd.documents, (doc) => {
      if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
      if (coll.has(doc._id)) throw duplicateKey(db, cmd.insert, doc._id);
      coll.insert(doc);
      n++;
    });
    this.store.save(db, cmd.insert);
    return { n, ...errors };
  },

  update(cmd, db) {
    let n = 0;
    let nModified = 0;
    const upserted = [];
    const errors = eachWrite(cmd, cmd.updates, (statement, index) => {
      const result = this.updateOne(db, cmd.update, statement);
      n += result.n;
      nModified += result.nModified;
      if (result.upserted !== undefined) upserted.push({ index, _id: result.upserted });
    });
    this.store.save(db, cmd.update);
    return { n, nModified, ...(upserted.length ? { upserted } : {}), ...errors };
  },

  delete(cmd, db) {
    const coll = this.store.collection(db, cmd.delete);
    let n = 0;
    const errors = eachWrite(cmd, cmd.deletes, ({ q, limit, collation }) => {
      if (!coll) return;
      let found = matching(coll.docs, q, collation ? { collation } : {});
      if (limit === 1) found = found.slice(0, 1);
      found.forEach((doc) => coll.remove(doc));
      n += found.length;
    });
    if (coll) this.store.save(db, cmd.delete);
    return { n, ...errors };
  },

  findAndModify(cmd, db) {
    const coll = this.store.collection(db, cmd.findAndModify);
    let docs = coll ? matching(coll.docs, cmd.query, queryOptions(cmd)) : [];
    if (cmd.sort) docs = mingo.find(docs, {}).sort(cmd.sort).all();
    const before = docs[0];
    const project = (doc) => (doc && cmd.fields ? mingo.find([doc], {}, cmd.fields).all()[0] : doc) ?? null;
    if (cmd.remove) {
      if (before) coll.remove(before);
      this.store.save(db, cmd.findAndModify);
      return { lastErrorObject: { n: before ? 1 : 0 }, value: project(before) };
    }
    const old = before && deserialize(serialize(before));
    const q = before ? { _id: before._id } : cmd.query;
    const result = this.updateOne(db, cmd.findAndModify, { q, u: cmd.update, upsert: cmd.upsert, arrayFilters: cmd.arrayFilters });
    this.store.save(db, cmd.findAndModify);
    const current = this.store.collection(db, cmd.findAndModify)?.get(before ? before._id : result.upserted);
    const lastErrorObject = { n: result.n, updatedExisting: !!before, ...(result.upserted !== undefined ? { upserted: result.upserted } : {}) };
    return { lastErrorObject, value: project(cmd.new ? current : old) };
  },
};

module.exports = { Commands, CommandError };
