// Stands in for a MongoDB server, which this machine doesn't have: the stand-in's data.
// Databases hold collections; a collection holds its documents in insertion order, a map of
// them by _id and its index specs. With a data folder each collection is kept in
// <folder>/<database>/<collection>.json as canonical Extended JSON, rewritten after each change.
'use strict';
const fs = require('fs');
const path = require('path');
const { EJSON, serialize, deserialize } = require('bson');

const ID_INDEX = { v: 2, key: { _id: 1 }, name: '_id_' };

// The key under which a value stands in a collection's _id map: its canonical Extended JSON,
// so 1 and "1", or a Guid and its string, stay apart.
const idKey = (id) => EJSON.stringify({ id }, { relaxed: false });

class Collection {
  constructor(docs = [], indexes = [ID_INDEX]) {
    this.docs = docs;
    this.indexes = indexes;
    this.byId = new Map(docs.map((d) => [idKey(d._id), d]));
  }

  has(id) { return this.byId.has(idKey(id)); }

  get(id) { return this.byId.get(idKey(id)); }

  insert(doc) {
    this.docs.push(doc);
    this.byId.set(idKey(doc._id), doc);
  }

  replace(oldDoc, newDoc) {
    this.docs[this.docs.indexOf(oldDoc)] = newDoc;
    this.byId.set(idKey(newDoc._id), newDoc);
  }

  remove(doc) {
    this.docs.splice(this.docs.indexOf(doc), 1);
    this.byId.delete(idKey(doc._id));
  }
}

class Store {
  constructor(dir) {
    this.dir = dir;
    this.dbs = new Map();
    if (dir) this.load();
  }

  load() {
    fs.mkdirSync(this.dir, { recursive: true });
    for (const db of fs.readdirSync(this.dir)) {
      const dbDir = path.join(this.dir, db);
      if (!fs.statSync(dbDir).isDirectory()) continue;
      for (const file of fs.readdirSync(dbDir).filter((f) => f.endsWith('.json'))) {
        const data = EJSON.parse(fs.readFileSync(path.join(dbDir, file), 'utf8'), { relaxed: false });
        // Through BSON and back, so loaded values take the same form as those off the wire.
        const docs = data.docs.map((d) => deserialize(serialize(d)));
        this.database(db).set(file.slice(0, -5), new Collection(docs, data.indexes));
      }
    }
  }

  database(name) {
    if (!this.dbs.has(name)) this.dbs.set(name, new Map());
    return this.dbs.get(name);
  }

  collection(db, name, create = false) {
    const colls = this.database(db);
    if (!colls.has(name) && create) colls.set(name, new Collection());
    return colls.get(name);
  }

  save(db, name) {
    if (!this.dir) return;
    const dbDir = path.join(this.dir, db);
    const file = path.join(dbDir, name + '.json');
    const coll = this.database(db).get(name);
    if (!coll) {
      fs.rmSync(file, { force: true });
      return;
    }
    fs.mkdirSync(dbDir, { recursive: true });
    fs.writeFileSync(file + '.tmp', EJSON.stringify({ indexes: coll.indexes, docs: coll.docs }, { relaxed: false }));
    fs.renameSync(file + '.tmp', file);
  }

  drop(db, name) {
    const existed = this.database(db).delete(name);
    this.save(db, name);
    return existed;
  }

  dropDatabase(db) {
    this.dbs.delete(db);
    if (this.dir) fs.rmSync(path.join(this.dir, db), { recursive: true, force: true });
  }
}

module.exports = { Store, ID_INDEX, idKey };
