// Stand-in, not Cisco software: an SSH server that plays a Cisco ASA (interactive CLI, `show clock`
// exec) and a Cisco IOS device (`netconf` subsystem, edit-config with a cli-config-data-block) for
// the agent's Cisco clients. It opens each imported PKCS#12 with its passphrase and serves that
// certificate and key on its TLS port.
'use strict';
const fs = require('fs');
const path = require('path');
const tls = require('tls');
const crypto = require('crypto');
const { execFileSync } = require('child_process');
const { parseArgs } = require('util');
const { Server, utils } = require('ssh2');

const env = process.env;
const { values: opt } = parseArgs({
  options: {
    host: { type: 'string', default: env.CISCO_HOST ?? 'localhost' },
    'ssh-port': { type: 'string', default: env.CISCO_SSH_PORT ?? '22' },
    'tls-port': { type: 'string', default: env.CISCO_TLS_PORT ?? '8443' },
    user: { type: 'string', default: env.CISCO_USER },
    password: { type: 'string', default: env.CISCO_PASSWORD },
    'enable-password': { type: 'string', default: env.CISCO_ENABLE_PASSWORD },
    hostname: { type: 'string', default: env.CISCO_HOSTNAME ?? 'cisco-standin' },
    state: { type: 'string', default: env.CISCO_STATE_DIR },
  },
});
if (!opt.user || !opt.password) {
  console.error('usage: node server.js --user U --password P [--enable-password E] [--host H] [--ssh-port 22] [--tls-port 8443] [--state DIR]');
  process.exit(2);
}

// Host key, a first self-signed certificate and the saved startup config live in the state
// directory (created at first start, never committed).
const stateDir = opt.state ?? path.join(__dirname, 'state', `${opt.host}_${opt['ssh-port']}`);
fs.mkdirSync(stateDir, { recursive: true });
const file = (name) => path.join(stateDir, name);
if (!fs.existsSync(file('ssh_host_ed25519_key')))
  fs.writeFileSync(file('ssh_host_ed25519_key'), utils.generateKeyPairSync('ed25519').private, { mode: 0o600 });
if (!fs.existsSync(file('self-signed.crt')))
  execFileSync('openssl', ['req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:P-256', '-nodes',
    '-days', '3650', '-subj', `/CN=${opt.hostname}`, '-keyout', file('self-signed.key'), '-out', file('self-signed.crt')], { stdio: 'ignore' });

const sha = (s) => crypto.createHash('sha256').update(String(s)).digest();
const same = (a, b) => crypto.timingSafeEqual(sha(a), sha(b));

// Running identity: the last imported trustpoint (base64 PKCS#12 + passphrase); `write memory` saves it.
let running = fs.existsSync(file('startup-config.json')) ? JSON.parse(fs.readFileSync(file('startup-config.json'))) : null;
const context = (id) => id
  ? { pfx: Buffer.from(id.pkcs12, 'base64'), passphrase: id.passphrase }
  : { key: fs.readFileSync(file('self-signed.key')), cert: fs.readFileSync(file('self-signed.crt')) };
const tlsServer = tls.createServer(context(running), (s) => { s.on('error', () => {}); s.end(); });
tlsServer.on('tlsClientError', () => {});

function importPkcs12(trustpoint, b64, passphrase) {
  const id = { trustpoint, pkcs12: b64, passphrase };
  tls.createSecureContext(context(id)); // throws on a wrong passphrase or a damaged file
  tlsServer.setSecureContext(context(id));
  running = id;
  console.log(`imported PKCS#12 into trustpoint ${trustpoint}; now served on TLS port ${opt['tls-port']}`);
}

const clock = () => {
  const d = new Date();
  const p = (n, w = 2) => String(n).padStart(w, '0');
  return `${p(d.getUTCHours())}:${p(d.getUTCMinutes())}:${p(d.getUTCSeconds())}.${p(d.getUTCMilliseconds(), 3)} UTC ` +
    d.toUTCString().replace(/^(\w+), (\d+) (\w+) (\d+).*$/, (_, w, day, mon, y) => `${w} ${mon} ${Number(day)} ${y}`);
};

// One CLI session. ASA ('ca') starts in user EXEC mode; IOS ('pki', the NETCONF CLI block) in
// global configuration. run() takes one line and returns what the device prints.
function cli(dialect, mode) {
  const asa = dialect === 'ca';
  const bad = asa ? "ERROR: % Invalid input detected at '^' marker." : "% Invalid input detected at '^' marker.";
  const s = { mode, awaitingEnable: false, paste: null, closed: false };
  s.prompt = () => opt.hostname + { exec: '>', enable: '#', config: '(config)#', trustpoint: '(config-ca-trustpoint)#' }[s.mode] + ' ';
  s.run = (line) => {
    line = line.trim();
    if (s.awaitingEnable) {
      s.awaitingEnable = false;
      if (same(line, opt['enable-password'] ?? opt.password)) { s.mode = 'enable'; return ''; }
      return asa ? 'Invalid password' : '% Bad secrets';
    }
    if (s.paste) {
      if (line !== 'quit') { s.paste.data += line; return ''; }
      const { trustpoint, passphrase, data } = s.paste;
      s.paste = null;
      try {
        importPkcs12(trustpoint, data, passphrase);
        return asa ? 'INFO: Import PKCS12 operation completed successfully' : '% PKCS #12 import successful.';
      } catch (e) {
        console.log(`PKCS#12 import into ${trustpoint} failed: ${e.message}`);
        return asa ? 'ERROR: Import PKCS12 operation failed' : '% PKCS #12 import failed.';
      }
    }
    if (line === '' || line.startsWith('!')) return '';
    if (line === 'show clock') return clock();
    let m;
    switch (s.mode) {
      case 'exec':
        if (asa && line === 'enable') { s.awaitingEnable = true; return 'Password: '; }
        if (['exit', 'logout', 'quit'].includes(line)) { s.closed = true; return 'Logoff'; }
        break;
      case 'enable':
        if (line === 'configure terminal') { s.mode = 'config'; return ''; }
        if (line === 'write memory') {
          fs.writeFileSync(file('startup-config.json'), JSON.stringify(running), { mode: 0o600 });
          return 'Building configuration...\n[OK]';
        }
        if (line === 'disable') { s.mode = 'exec'; return ''; }
        if (['exit', 'logout', 'quit'].includes(line)) { s.closed = true; return 'Logoff'; }
        break;
      case 'trustpoint':
        if (line === 'enrollment terminal') return '';
        if (line === 'exit') { s.mode = 'config'; return ''; }
      // falls through: global commands are accepted in a sub-mode, as on the device
      case 'config':
        if (new RegExp(`^crypto ${dialect} trustpoint \\S+$`).test(line)) { s.mode = 'trustpoint'; return ''; }
        m = asa ? /^crypto ca import (\S+) pkcs12 (\S+)$/.exec(line) : /^crypto pki import (\S+) pkcs12 terminal password (\S+)$/.exec(line);
        if (m) {
          s.mode = 'config';
          s.paste = { trustpoint: m[1], passphrase: m[2], data: '' };
          return 'Enter the base 64 encoded pkcs12.\nEnd with the word "quit" on a line by itself:';
        }
        if (line === 'end' || (line === 'exit' && s.mode === 'config')) { s.mode = asa ? 'enable' : 'config'; return ''; }
        break;
    }
    return bad;
  };
  return s;
}

// Splits a byte stream into lines ending in CR, LF or CRLF.
function lines(stream, onLine) {
  let buf = '', cr = false;
  stream.on('data', (d) => {
    for (const c of d.toString('utf8')) {
      if (c === '\n' && cr) { cr = false; continue; }
      cr = c === '\r';
      if (c === '\r' || c === '\n') { const l = buf; buf = ''; onLine(l); } else buf += c;
    }
  });
}

function asaShell(ch) {
  const s = cli('ca', 'exec');
  ch.write(`Type help or '?' for a list of available commands.\r\n${s.prompt()}`);
  lines(ch, (line) => {
    if (s.closed) return;
    const secret = s.awaitingEnable || s.paste;
    const out = s.run(line);
    if (!secret || /Invalid|failed/.test(out)) console.log(`asa> ${secret ? '(secret)' : line.split(' ').slice(0, 4).join(' ')}${/Invalid|failed/.test(out) ? `: ${out}` : ''}`);
    ch.write((secret ? '' : line) + '\r\n' + (out && !out.endsWith(': ') ? out.replace(/\n/g, '\r\n') + '\r\n' : out));
    if (s.closed) return ch.close();
    if (!s.awaitingEnable && !s.paste) ch.write(s.prompt());
  });
}

const NS = 'urn:ietf:params:xml:ns:netconf:base:1.0';
const unescape = (x) => x.replace(/&(lt|gt|amp|quot|apos|#x[0-9a-f]+|#\d+);/gi, (_, e) =>
  ({ lt: '<', gt: '>', amp: '&', quot: '"', apos: "'" })[e] ?? String.fromCodePoint(e[1].toLowerCase() === 'x' ? parseInt(e.slice(2), 16) : Number(e.slice(1))));
const rpcError = (tag, message) => `<rpc-error><error-type>${tag === 'operation-failed' ? 'application' : 'protocol'}</error-type>` +
  `<error-tag>${tag}</error-tag><error-severity>error</error-severity><error-message>${message.replace(/[<&]/g, (c) => c === '<' ? '&lt;' : '&amp;')}</error-message></rpc-error>`;
let sessionIds = 0;

// NETCONF over SSH (RFC 6242): end-of-message framing ("]]>]]>") unless both hellos announce
// base:1.1, then chunked framing. Text is handled as latin1 so chunk sizes count octets.
function netconf(ch) {
  let buf = '', chunked = null;
  const send = (xml) => {
    const x = Buffer.from(xml, 'utf8').toString('latin1');
    ch.write(Buffer.from(chunked ? `\n#${x.length}\n${x}\n##\n` : x + ']]>]]>', 'latin1'));
  };
  send(`<?xml version="1.0" encoding="UTF-8"?><hello xmlns="${NS}"><capabilities><capability>urn:ietf:params:netconf:base:1.0</capability>` +
    `<capability>urn:ietf:params:netconf:base:1.1</capability></capabilities><session-id>${++sessionIds}</session-id></hello>`);
  const next = () => {
    if (!chunked) {
      const i = buf.indexOf(']]>]]>');
      if (i < 0) return null;
      const msg = buf.slice(0, i); buf = buf.slice(i + 6); return msg;
    }
    let msg = '', pos = 0, m;
    for (;;) {
      if (buf.startsWith('\n##\n', pos)) { buf = buf.slice(pos + 4); return msg; }
      if (!(m = /^\n#(\d+)\n/.exec(buf.slice(pos, pos + 16))) || buf.length < pos + m[0].length + Number(m[1])) return null;
      msg += buf.substr(pos + m[0].length, Number(m[1])); pos += m[0].length + Number(m[1]);
    }
  };
  ch.on('data', (d) => {
    buf += d.toString('latin1');
    let msg;
    while (!ch.destroyed && (msg = next()) !== null) {
      msg = Buffer.from(msg, 'latin1').toString('utf8');
      if (chunked === null) {
        if (!/<hello[\s>]/.test(msg)) return ch.close();
        chunked = /<capability>\s*urn:ietf:params:netconf:base:1\.1\s*<\/capability>/.test(msg);
        continue;
      }
      const id = /<rpc\b[^>]*?\bmessage-id\s*=\s*("([^"]*)"|'([^']*)')/.exec(msg);
      const reply = (body) => send(`<?xml version="1.0" encoding="UTF-8"?><rpc-reply xmlns="${NS}"` +
        (id ? ` message-id="${id[2] ?? id[3]}"` : '') + `>${body}</rpc-reply>`);
      if (!id) { reply(rpcError('missing-attribute', 'message-id missing on rpc')); continue; }
      if (/<close-session\s*\/?>/.test(msg)) { reply('<ok/>'); return ch.close(); }
      const block = /<edit-config[\s>][\s\S]*<cli-config-data-block[^>]*>([\s\S]*?)<\/cli-config-data-block>/.exec(msg);
      if (!block) { reply(rpcError('operation-not-supported', 'only edit-config with cli-config-data-block is served')); continue; }
      const s = cli('pki', 'config');
      const errors = unescape(block[1]).split(/\r?\n/).map((l) => {
        if (!s.paste && l.trim()) console.log(`ios(config)# ${l.split(' ').slice(0, 4).join(' ')}`);
        return s.run(l);
      }).filter((o) => / failed|Invalid input/.test(o));
      if (s.paste) errors.push('% PKCS #12 paste not ended with quit.');
      reply(errors.length ? rpcError('operation-failed', errors.join('\n')) : '<ok/>');
    }
  });
}

new Server({ hostKeys: [fs.readFileSync(file('ssh_host_ed25519_key'))] }, (client) => {
  client.on('error', () => {});
  client.on('authentication', (ctx) => {
    if (ctx.method === 'password' && same(ctx.username, opt.user) && same(ctx.password, opt.password)) return ctx.accept();
    if (ctx.method === 'password') console.log(`login refused for ${ctx.username}`);
    ctx.reject(['password']);
  });
  client.on('session', (accept) => {
    const session = accept();
    session.on('pty', (ok) => ok && ok());
    session.on('shell', (ok) => asaShell(ok()));
    session.on('exec', (ok, _reject, info) => {
      const ch = ok();
      const s = cli('ca', 'exec');
      const out = s.run(info.command);
      console.log(`exec: ${info.command}`);
      ch.write(out + '\r\n');
      ch.exit(out.startsWith('ERROR') ? 1 : 0);
      ch.end();
    });
    session.on('subsystem', (ok, reject, info) => (info.name === 'netconf' ? netconf(ok()) : reject()));
  });
}).listen(Number(opt['ssh-port']), opt.host, () => console.log(`SSH (ASA CLI, IOS netconf) on ${opt.host}:${opt['ssh-port']}`));
tlsServer.listen(Number(opt['tls-port']), opt.host, () => console.log(`TLS on ${opt.host}:${opt['tls-port']}, state in ${stateDir}`));
