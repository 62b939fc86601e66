// Stands in for a MongoDB server, which this machine doesn't have: its accounts and their
// sign-in. Accounts are kept as the server keeps them, in admin.system.users of the store (so in
// the data folder when one is given), with SCRAM-SHA-256 keys. The commands are the ones the
// program's shell scripts send (createUser, dropUser, and usersInfo for db.getUser) and the
// SCRAM-SHA-256 exchange the driver signs in with (saslStart, saslContinue; RFC 5802, RFC 7677).
// Passwords are used as given: SASLprep leaves the ASCII ones the installer allows unchanged.
'use strict';
const crypto = require('crypto');
const { Binary, UUID } = require('bson');
const { Commands, CommandError } = require('./commands');

const MECHANISM = 'SCRAM-SHA-256';
const ITERATIONS = 15000;

const hmac = (key, text) => crypto.createHmac('sha256', key).update(text).digest();
const sha256 = (data) => crypto.createHash('sha256').update(data).digest();
const accounts = (store, create) => store.collection('admin', 'system.users', create);
const accountId = (db, user) => `${db}.${user}`;
const authFailed = () => new CommandError(18, 'AuthenticationFailed', 'Authentication failed.');
// "a=1,b=2" (a SCRAM message) as { a: '1', b: '2' }.
const attributes = (text) => Object.fromEntries(text.split(',').map((a) => [a[0], a.slice(2)]));
const payloadText = (payload) => Buffer.from(payload.buffer).toString('utf8');

function scramKeys(password) {
  const salt = crypto.randomBytes(28);
  const salted = crypto.pbkdf2Sync(password, salt, ITERATIONS, 32, 'sha256');
  return {
    iterationCount: ITERATIONS,
    salt: salt.toString('base64'),
    storedKey: sha256(hmac(salted, 'Client Key')).toString('base64'),
    serverKey: hmac(salted, 'Server Key').toString('base64'),
  };
}

// Adds the account, or gives an existing one of that name the new password and roles.
function putUser(store, db, user, pwd, roles) {
  const coll = accounts(store, true);
  const doc = { _id: accountId(db, user), userId: new UUID(), user, db, credentials: { [MECHANISM]: scramKeys(pwd) }, roles };
  const old = coll.get(doc._id);
  if (old) coll.replace(old, doc);
  else coll.insert(doc);
  store.save('admin', 'system.users');
}

// The account given when the server starts stands for the installer's createUser (same roles);
// from then on every connection has to sign in.
function startUser(commands, user, pwd) {
  const roles = ['dbAdminAnyDatabase', 'userAdminAnyDatabase', 'readWriteAnyDatabase', 'clusterAdmin'].map((role) => ({ role, db: 'admin' }));
  putUser(commands.store, 'admin', user, pwd, roles);
  commands.authRequired = true;
}

const { handlers } = Commands.prototype;

// hello's saslSupportedMechs names an account as "<db>.<user>"; the answer lists its mechanisms.
for (const name of ['hello', 'ismaster', 'isMaster']) {
  const base = handlers[name];
  handlers[name] = function (cmd, db, connection) {
    const reply = base.call(this, cmd, db, connection);
    if (cmd.saslSupportedMechs && accounts(this.store)?.has(cmd.saslSupportedMechs)) reply.saslSupportedMechs = [MECHANISM];
    return reply;
  };
}

Object.assign(handlers, {
  createUser(cmd, db) {
    if (accounts(this.store)?.has(accountId(db, cmd.createUser))) {
      throw new CommandError(51003, 'Location51003', `User "${cmd.createUser}@${db}" already exists`);
    }
    putUser(this.store, db, cmd.createUser, cmd.pwd, cmd.roles);
    return {};
  },

  dropUser(cmd, db) {
    const coll = accounts(this.store);
    const doc = coll?.get(accountId(db, cmd.dropUser));
    if (!doc) throw new CommandError(11, 'UserNotFound', `User '${cmd.dropUser}@${db}' not found`);
    coll.remove(doc);
    this.store.save('admin', 'system.users');
    return {};
  },

  // usersInfo: "<user>" or { user, db }; the account without its keys.
  usersInfo(cmd, db) {
    const { user, db: userDb = db } = typeof cmd.usersInfo === 'string' ? { user: cmd.usersInfo } : cmd.usersInfo;
    const doc = accounts(this.store)?.get(accountId(userDb, user));
    const users = doc ? [{ _id: doc._id, userId: doc.userId, user: doc.user, db: doc.db, roles: doc.roles, mechanisms: [MECHANISM] }] : [];
    return { users };
  },

  // client-first "n,,n=<user>,r=<client nonce>"; answers "r=<nonce>,s=<salt>,i=<iterations>".
  saslStart(cmd, db, connection) {
    connection.conversation = null;
    const clientFirst = payloadText(cmd.payload);
    const bare = clientFirst.slice(clientFirst.indexOf(',', clientFirst.indexOf(',') + 1) + 1);
    const { n, r } = attributes(bare);
    const account = accounts(this.store)?.get(accountId(db, n.replace(/=2C/g, ',').replace(/=3D/g, '=')));
    if (cmd.mechanism !== MECHANISM || !account) throw authFailed();
    const keys = account.credentials[MECHANISM];
    const serverFirst = `r=${r}${crypto.randomBytes(24).toString('base64')},s=${keys.salt},i=${keys.iterationCount}`;
    connection.conversation = { account, nonce: attributes(serverFirst).r, messages: `${bare},${serverFirst}`, skipEmptyExchange: !!cmd.options?.skipEmptyExchange };
    return { conversationId: 1, done: false, payload: new Binary(Buffer.from(serverFirst)) };
  },

  // client-final "c=biws,r=<nonce>,p=<proof>": the proof is checked against the stored key and
  // the server signature goes back, which the client checks in turn.
  saslContinue(cmd, db, connection) {
    const conversation = connection.conversation;
    if (!conversation) throw authFailed();
    if (conversation.signedIn) {
      connection.conversation = null;
      return { conversationId: 1, done: true, payload: new Binary(Buffer.alloc(0)) };
    }
    const clientFinal = payloadText(cmd.payload);
    const { r, p } = attributes(clientFinal);
    const keys = conversation.account.credentials[MECHANISM];
    const storedKey = Buffer.from(keys.storedKey, 'base64');
    const authMessage = `${conversation.messages},${clientFinal.slice(0, clientFinal.lastIndexOf(',p='))}`;
    const signature = hmac(storedKey, authMessage);
    const clientKey = Buffer.from(Buffer.from(p || '', 'base64').map((b, i) => b ^ signature[i]));
    if (r !== conversation.nonce || !sha256(clientKey).equals(storedKey)) {
      connection.conversation = null;
      throw authFailed();
    }
    connection.user = conversation.account._id;
    conversation.signedIn = true;
    if (conversation.skipEmptyExchange) connection.conversation = null;
    const serverFinal = `v=${hmac(Buffer.from(keys.serverKey, 'base64'), authMessage).toString('base64')}`;
    return { conversationId: 1, done: conversation.skipEmptyExchange, payload: new Binary(Buffer.from(serverFinal)) };
  },
});

module.exports = { startUser };
