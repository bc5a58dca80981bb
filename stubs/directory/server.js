#!/usr/bin/env node
'use strict'
/*
 * README — stubs/directory
 *
 * A small LDAP server that stands in for an Active Directory domain controller.
 * It was written for this project's tests of the directory worker
 * (Prinetor/.../Workers/Audit/AdWorker.cs and the schema reader) from what
 * those callers send and expect; it is not derived from any directory
 * product's source. It runs on Node.js 20 with ldapjs 3.0.7.
 *
 *   npm ci --prefix stubs/directory        (once; node_modules is git-ignored)
 *   node stubs/directory/server.js --port 3890 [--data file.json] [--max-page-size 3] [--verbose]
 *
 * It listens on 127.0.0.1 only and prints "listening 127.0.0.1:<port>" on stdout
 * when ready (--port 0 picks a free port; the line shows which). State is kept
 * in memory: changes are never written back to the data file.
 *
 * What it does, as AD does:
 *  - rootDSE (base "", scope base): defaultNamingContext, schemaNamingContext,
 *    configurationNamingContext, namingContexts, highestCommittedUSN (rises with
 *    every change), supportedControl, ...
 *  - simple bind with "alice", "alice@corp.example.com", "CORP\alice" or a DN;
 *    the password is checked against the entry's "password" in the data file
 *    (never returned). Anonymous bind is accepted; searches work anonymously,
 *    writes need an authenticated bind. A disabled account cannot bind.
 *  - search: and, or, not, =, >=, presence, substrings, extensible match
 *    with the bit rule 1.2.840.113556.1.4.803 (AND); binary values (objectGUID=\0a\1b...) compared as bytes;
 *    attribute names without case (values come back with the data's casing);
 *    objectCategory by short name ((objectCategory=person) matches
 *    CN=Person,CN=Schema,...); integers compared as numbers; scopes base, one
 *    and sub (not crossing into another naming context); size limit
 *    (sizeLimitExceeded after the limit); typesOnly.
 *  - paged results control 1.2.840.113556.1.4.319 with cookies; the page size
 *    is min(client's size, --max-page-size) so paging really happens. The
 *    DomainScope (1.2.840.113556.1.4.1339) and SearchOptions (.1340) controls
 *    are accepted; no control is rejected, critical or not.
 *  - modify add / replace / delete (delete without values removes
 *    the attribute), one USN per modify: the entry's uSNChanged and the
 *    rootDSE's highestCommittedUSN both take the new value. DN-valued
 *    attributes (manager, ...) must name an existing entry and are stored as
 *    that entry's DN; integer attributes must be integers; binary attributes
 *    (objectGUID, thumbnailPhoto, ...) are stored and returned as raw bytes.
 *
 * Data file (data.json): { domain: {netbiosName, dnsName}, rootDSE: {...},
 * entries: [{dn, password?, attributes: {name: value | [values]}}] } where a
 * value is a string, number, boolean (TRUE/FALSE), {"guid": "..."} (16 bytes in
 * .NET Guid.ToByteArray() order) or {"base64": "..."} (raw bytes).
 *
 * ldapjs 3.0.7 needs a few work-arounds, all made below in "ldapjs patches":
 *  - it refuses a bind name that is not a DN before any handler runs, so bind
 *    requests are taken off its message stream and answered here;
 *  - its filter toString() (called for logging on every request) crashes on
 *    binary equality values, so it is replaced with a binary-safe one, and the
 *    raw bytes of equality values are kept for matching;
 *  - it loses binary values of modify/add requests, so those are read from the
 *    request's raw BER;
 *  - a request it cannot parse gets an LDAP error answer instead of a dropped
 *    connection.
 */

const fs = require('fs')
const path = require('path')
const crypto = require('crypto')

const ldap = require('ldapjs')
const messages = require('@ldapjs/messages')
const filters = require('@ldapjs/filter')
const { BerReader } = require('@ldapjs/asn1')
const Attribute = require('@ldapjs/attribute')
const { PagedResultsControl } = require('@ldapjs/controls')

// ---------------------------------------------------------------- arguments

function parseArgs (argv) {
  const opts = { port: null, data: path.join(__dirname, 'data.json'), maxPageSize: 3, verbose: false }
  for (let i = 0; i < argv.length; i++) {
    const a = argv[i]
    const val = () => {
      if (i + 1 >= argv.length) usage(`missing value for ${a}`)
      return argv[++i]
    }
    if (a === '--port') opts.port = toInt(val(), a)
    else if (a === '--data') opts.data = path.resolve(val())
    else if (a === '--max-page-size') opts.maxPageSize = toInt(val(), a)
    else if (a === '--verbose' || a === '-v') opts.verbose = true
    else if (a === '--help' || a === '-h') usage()
    else usage(`unknown argument ${a}`)
  }
  if (opts.port === null) usage('--port is required')
  if (opts.maxPageSize < 1) usage('--max-page-size must be at least 1')
  return opts
}
function toInt (s, name) {
  if (!/^\d+$/.test(s)) usage(`${name} needs a whole number, got "${s}"`)
  return parseInt(s, 10)
}
function usage (err) {
  if (err) process.stderr.write(`error: ${err}\n`)
  process.stderr.write('usage: node server.js --port <n> [--data <file>] [--max-page-size <n>] [--verbose]\n')
  process.exit(err ? 2 : 0)
}

const opts = parseArgs(process.argv.slice(2))
const vlog = opts.verbose ? (...a) => process.stderr.write(a.join(' ') + '\n') : () => {}

// ---------------------------------------------------------------- result codes

const RC = {
  success: 0,
  operationsError: 1,
  protocolError: 2,
  sizeLimitExceeded: 4,
  compareFalse: 5,
  compareTrue: 6,
  authMethodNotSupported: 7,
  noSuchAttribute: 16,
  undefinedAttributeType: 17,
  constraintViolation: 19,
  attributeOrValueExists: 20,
  invalidAttributeSyntax: 21,
  noSuchObject: 32,
  invalidDNSyntax: 34,
  invalidCredentials: 49,
  insufficientAccessRights: 50,
  unwillingToPerform: 53,
  namingViolation: 64,
  objectClassViolation: 65,
  notAllowedOnNonLeaf: 66,
  notAllowedOnRDN: 67,
  entryAlreadyExists: 68,
  other: 80
}

class LdapError extends Error {
  constructor (code, message, matchedDN = '') {
    super(message)
    this.code = code
    this.matchedDN = matchedDN
  }
}

// ---------------------------------------------------------------- DN helpers

/** Splits a DN string into [{type, value}] (value unescaped). Throws on bad syntax. */
function splitDn (dn) {
  const s = String(dn).trim()
  if (s === '') return []
  const rdns = []
  let cur = ''
  let i = 0
  const parts = []
  while (i < s.length) {
    const c = s[i]
    if (c === '\\') {
      cur += s.slice(i, i + 2)
      if (/^[0-9a-fA-F]{2}$/.test(s.slice(i + 1, i + 3))) { cur += s[i + 2]; i += 3 } else i += 2
      continue
    }
    if (c === ',' || c === ';') { parts.push(cur); cur = ''; i++; continue }
    cur += c
    i++
  }
  parts.push(cur)
  for (const p of parts) {
    const eq = indexOfUnescaped(p, '=')
    if (eq < 1) throw new LdapError(RC.invalidDNSyntax, `invalid DN syntax: "${dn}"`)
    const type = p.slice(0, eq).trim()
    if (!/^([a-zA-Z][a-zA-Z0-9-]*|\d+(\.\d+)*)$/.test(type)) throw new LdapError(RC.invalidDNSyntax, `invalid attribute type "${type}" in DN "${dn}"`)
    rdns.push({ type, value: unescapeDnValue(p.slice(eq + 1).trim()) })
  }
  return rdns
}
function indexOfUnescaped (s, ch) {
  for (let i = 0; i < s.length; i++) {
    if (s[i] === '\\') { i++; continue }
    if (s[i] === ch) return i
  }
  return -1
}
function unescapeDnValue (v) {
  if (v.startsWith('"') && v.endsWith('"') && v.length >= 2) v = v.slice(1, -1)
  const bytes = []
  for (let i = 0; i < v.length; i++) {
    if (v[i] === '\\' && i + 1 < v.length) {
      const hex = v.slice(i + 1, i + 3)
      if (/^[0-9a-fA-F]{2}$/.test(hex)) { bytes.push(parseInt(hex, 16)); i += 2; continue }
      bytes.push(...Buffer.from(v[i + 1])); i++; continue
    }
    bytes.push(...Buffer.from(v[i]))
  }
  return Buffer.from(bytes).toString('utf8')
}
function normRdn (r) {
  return r.type.toLowerCase() + '=' + r.value.toLowerCase().replace(/([,+="\\<>;#])/g, '\\$1')
}
/** Normalized (case-folded, canonical escaping) DN used as a key. */
function normDn (dn) { return splitDn(dn).map(normRdn).join(',') }
function tryNormDn (dn) { try { return normDn(dn) } catch { return null } }
function parentNdn (ndn) {
  const rdns = splitDn(ndn)
  return rdns.slice(1).map(normRdn).join(',')
}

/** An object ldapjs accepts as a DN but that prints our DN string verbatim. */
function dnObject (dn) {
  return { [Symbol.toStringTag]: 'LdapDn', toString: () => dn }
}

// ---------------------------------------------------------------- values

function generalizedTime (d = new Date()) {
  const p = (n, w = 2) => String(n).padStart(w, '0')
  return `${d.getUTCFullYear()}${p(d.getUTCMonth() + 1)}${p(d.getUTCDate())}${p(d.getUTCHours())}${p(d.getUTCMinutes())}${p(d.getUTCSeconds())}.0Z`
}

/** GUID string -> 16 bytes in .NET Guid.ToByteArray() order (first three groups little-endian). */
function guidToBytes (g) {
  const hex = String(g).replace(/[{}-]/g, '')
  if (!/^[0-9a-fA-F]{32}$/.test(hex)) throw new Error(`bad GUID "${g}"`)
  const b = Buffer.from(hex, 'hex')
  return Buffer.concat([Buffer.from(b.subarray(0, 4)).reverse(), Buffer.from(b.subarray(4, 6)).reverse(), Buffer.from(b.subarray(6, 8)).reverse(), b.subarray(8)])
}
function bytesToGuid (b) {
  if (!Buffer.isBuffer(b) || b.length !== 16) return null
  const h = Buffer.concat([Buffer.from(b.subarray(0, 4)).reverse(), Buffer.from(b.subarray(4, 6)).reverse(), Buffer.from(b.subarray(6, 8)).reverse(), b.subarray(8)]).toString('hex')
  return `${h.slice(0, 8)}-${h.slice(8, 12)}-${h.slice(12, 16)}-${h.slice(16, 20)}-${h.slice(20)}`
}

function jsonValueToLdap (v, where) {
  if (typeof v === 'string') return v
  if (typeof v === 'number') {
    if (!Number.isInteger(v)) throw new Error(`${where}: only whole numbers are allowed`)
    return String(v)
  }
  if (typeof v === 'bigint') return v.toString()
  if (typeof v === 'boolean') return v ? 'TRUE' : 'FALSE'
  if (v && typeof v === 'object') {
    if (typeof v.guid === 'string') return guidToBytes(v.guid)
    if (typeof v.base64 === 'string') return Buffer.from(v.base64, 'base64')
    if (typeof v.hex === 'string') return Buffer.from(v.hex, 'hex')
  }
  throw new Error(`${where}: unsupported value ${JSON.stringify(v)}`)
}

const isInt = (s) => typeof s === 'string' && /^[+-]?\d+$/.test(s.trim())

// ---------------------------------------------------------------- directory state

class Entry {
  constructor (dn) {
    this.dn = dn
    this.ndn = normDn(dn)
    this.attrs = new Map() // lowercased name -> { name, values: (string|Buffer)[] }
    this.password = null
  }

  get (name) {
    const a = this.attrs.get(name.toLowerCase())
    return a ? a.values : []
  }

  set (name, values) {
    const key = name.toLowerCase()
    if (!values || values.length === 0) { this.attrs.delete(key); return }
    const existing = this.attrs.get(key)
    this.attrs.set(key, { name: existing ? existing.name : name, values })
  }

  clone () {
    const e = Object.create(Entry.prototype)
    e.dn = this.dn
    e.ndn = this.ndn
    e.password = this.password
    e.attrs = new Map()
    for (const [k, v] of this.attrs) e.attrs.set(k, { name: v.name, values: v.values.slice() })
    return e
  }
}

const dir = {
  domain: { netbiosName: 'CORP', dnsName: 'corp.example.com' },
  rootDse: {},
  entries: new Map(), // ndn -> Entry, in tree order
  children: new Map(), // ndn -> [child ndn]
  namingContexts: new Set(), // ndns
  highestUsn: 0,
  schemaAttrs: new Map(), // lower lDAPDisplayName -> { name, syntax, single, systemOnly }
  attrById: new Map(), // attributeID -> lDAPDisplayName
  classCategory: new Map() // lower lDAPDisplayName -> defaultObjectCategory DN
}

const SYSTEM_ATTRS = new Set(['objectguid', 'distinguishedname', 'usnchanged', 'usncreated', 'whencreated', 'whenchanged', 'instancetype', 'objectclass', 'name'])
const BINARY_SYNTAXES = new Set(['2.5.5.10', '2.5.5.15', '2.5.5.17'])
const INT_SYNTAXES = new Set(['2.5.5.9', '2.5.5.16'])
const DN_SYNTAX = '2.5.5.1'
const KNOWN_DN_ATTRS = new Set(['distinguishedname', 'manager', 'member', 'memberof', 'objectcategory', 'defaultobjectcategory', 'directreports', 'managedby'])
const KNOWN_BINARY_ATTRS = new Set(['objectguid', 'objectsid', 'thumbnailphoto', 'jpegphoto', 'schemaidguid', 'attributesecurityguid', 'ntsecuritydescriptor', 'omobjectclass'])

function syntaxOf (attrLower) {
  const s = dir.schemaAttrs.get(attrLower)
  if (s) return s.syntax
  if (KNOWN_DN_ATTRS.has(attrLower)) return DN_SYNTAX
  if (KNOWN_BINARY_ATTRS.has(attrLower)) return '2.5.5.10'
  return null
}

function loadData (file) {
  const raw = JSON.parse(fs.readFileSync(file, 'utf8'))
  if (raw.domain) Object.assign(dir.domain, raw.domain)
  dir.rootDse = raw.rootDSE || {}
  if (!Array.isArray(raw.entries)) throw new Error(`${file}: "entries" must be an array`)

  for (const je of raw.entries) {
    if (typeof je.dn !== 'string') throw new Error(`${file}: every entry needs a "dn"`)
    const e = new Entry(je.dn)
    if (dir.entries.has(e.ndn)) throw new Error(`${file}: duplicate entry ${je.dn}`)
    for (const [name, v] of Object.entries(je.attributes || {})) {
      const vals = (Array.isArray(v) ? v : [v]).map((x) => jsonValueToLdap(x, `${je.dn} ${name}`))
      e.set(name, vals)
    }
    if (typeof je.password === 'string') e.password = je.password
    addEntryToTree(e)
  }

  // Naming contexts: from the rootDSE section, else every entry whose parent is not in the data.
  let ncs = dir.rootDse.namingContexts || [dir.rootDse.defaultNamingContext].filter(Boolean)
  if ([].concat(ncs).length === 0) {
    ncs = [...dir.entries.values()].filter((e) => !dir.entries.has(parentNdn(e.ndn))).map((e) => e.dn)
    dir.rootDse.namingContexts = ncs
  }
  if (!dir.rootDse.defaultNamingContext && ncs.length > 0) dir.rootDse.defaultNamingContext = [].concat(ncs)[0]
  for (const nc of [].concat(ncs)) dir.namingContexts.add(normDn(nc))

  // Schema maps from attributeSchema / classSchema entries.
  for (const e of dir.entries.values()) {
    const oc = e.get('objectClass').map((x) => String(x).toLowerCase())
    const ldn = e.get('lDAPDisplayName')[0]
    if (!ldn) continue
    if (oc.includes('attributeschema')) {
      dir.schemaAttrs.set(String(ldn).toLowerCase(), {
        name: String(ldn),
        syntax: String(e.get('attributeSyntax')[0] || ''),
        single: String(e.get('isSingleValued')[0] || '').toUpperCase() === 'TRUE',
        systemOnly: String(e.get('systemOnly')[0] || '').toUpperCase() === 'TRUE'
      })
      const id = e.get('attributeID')[0]
      if (id) dir.attrById.set(String(id), String(ldn))
    } else if (oc.includes('classschema')) {
      const cat = e.get('defaultObjectCategory')[0]
      if (cat) dir.classCategory.set(String(ldn).toLowerCase(), String(cat))
    }
  }

  let max = Number(raw.highestCommittedUSN || 0)
  for (const e of dir.entries.values()) {
    for (const a of ['uSNChanged', 'uSNCreated']) {
      const v = e.get(a)[0]
      if (isInt(v)) max = Math.max(max, parseInt(v, 10))
    }
  }
  dir.highestUsn = max
  for (const e of dir.entries.values()) {
    if (!isInt(e.get('uSNChanged')[0])) e.set('uSNChanged', [String(++dir.highestUsn)])
    if (!isInt(e.get('uSNCreated')[0])) e.set('uSNCreated', [e.get('uSNChanged')[0]])
  }
}

/** Fills the attributes every AD object has, then links the entry into the tree. */
function addEntryToTree (e) {
  const rdn = splitDn(e.dn)[0]
  e.set('distinguishedName', [e.dn])
  if (rdn) {
    if (e.get('name').length === 0) e.set('name', [rdn.value])
    if (e.get(rdn.type).length === 0) e.set(rdn.type, [rdn.value])
  }
  if (e.get('objectGUID').length === 0) e.set('objectGUID', [crypto.createHash('md5').update('guid:' + e.ndn).digest()])
  dir.entries.set(e.ndn, e)
  if (e.ndn !== '') {
    const p = parentNdn(e.ndn)
    if (!dir.children.has(p)) dir.children.set(p, [])
    dir.children.get(p).push(e.ndn)
  }
}

function nextUsn () { return ++dir.highestUsn }

function stamp (e, usn) {
  e.set('uSNChanged', [String(usn)])
  e.set('whenChanged', [generalizedTime()])
}

function rootDseEntry () {
  const e = Object.create(Entry.prototype)
  e.dn = ''
  e.ndn = ''
  e.password = null
  e.attrs = new Map()
  e.isRootDse = true
  for (const [k, v] of Object.entries(dir.rootDse)) e.set(k, (Array.isArray(v) ? v : [v]).map((x) => jsonValueToLdap(x, `rootDSE ${k}`)))
  e.set('highestCommittedUSN', [String(dir.highestUsn)])
  e.set('currentTime', [generalizedTime()])
  return e
}

/** Nearest existing ancestor, for matchedDN in noSuchObject answers. */
function matchedDnFor (dn) {
  let rdns
  try { rdns = splitDn(dn) } catch { return '' }
  for (let i = 1; i < rdns.length; i++) {
    const e = dir.entries.get(rdns.slice(i).map(normRdn).join(','))
    if (e) return e.dn
  }
  return ''
}

// ---------------------------------------------------------------- attribute names and comparison

/** "thumbnailPhoto;binary" -> "thumbnailphoto"; an attributeID -> its lDAPDisplayName. */
function attrKey (name) {
  let n = String(name || '').split(';')[0].trim()
  if (/^\d+(\.\d+)+$/.test(n) && dir.attrById.has(n)) n = dir.attrById.get(n)
  return n.toLowerCase()
}

function valueToString (v) { return Buffer.isBuffer(v) ? v.toString('utf8') : String(v) }
function valueToBytes (v) { return Buffer.isBuffer(v) ? v : Buffer.from(String(v), 'utf8') }

/** Equality of a stored value with an asserted value (bytes), by the attribute's syntax. */
function valuesEqual (key, stored, assertedBytes) {
  const syn = syntaxOf(key)
  if (Buffer.isBuffer(stored) || BINARY_SYNTAXES.has(syn)) return valueToBytes(stored).equals(assertedBytes)
  const a = valueToString(stored)
  const b = assertedBytes.toString('utf8')
  if (syn === DN_SYNTAX) {
    const na = tryNormDn(a)
    const nb = tryNormDn(b)
    if (na !== null && nb !== null) return na === nb
  }
  if (isInt(a) && isInt(b)) return BigInt(a.trim()) === BigInt(b.trim())
  return a.toLowerCase() === b.toLowerCase()
}

/** -1 / 0 / 1 ordering of a stored value against an asserted one (numbers as numbers). */
function compareValues (key, stored, assertedStr) {
  const a = valueToString(stored)
  if (isInt(a) && isInt(assertedStr)) {
    const x = BigInt(a.trim())
    const y = BigInt(assertedStr.trim())
    return x < y ? -1 : x > y ? 1 : 0
  }
  const x = a.toLowerCase()
  const y = assertedStr.toLowerCase()
  return x < y ? -1 : x > y ? 1 : 0
}

/** AD's short-name match for objectCategory: "person" -> CN=Person,CN=Schema,... */
function objectCategoryMatches (storedDn, asserted) {
  const want = asserted.trim()
  if (want.includes('=')) return tryNormDn(storedDn) === tryNormDn(want)
  const cat = dir.classCategory.get(want.toLowerCase())
  if (cat && tryNormDn(cat) === tryNormDn(storedDn)) return true
  let first
  try { first = splitDn(storedDn)[0] } catch { return false }
  if (!first) return false
  const squash = (s) => s.toLowerCase().replace(/-/g, '')
  return squash(first.value) === squash(want)
}

// ---------------------------------------------------------------- filter evaluation

function evalFilter (f, e) {
  switch (f.type) {
    case 'AndFilter': return f.clauses.every((c) => evalFilter(c, e))
    case 'OrFilter': return f.clauses.some((c) => evalFilter(c, e))
    case 'NotFilter': return !evalFilter(f.filter, e)
    case 'PresenceFilter': {
      const key = attrKey(f.attribute)
      if (key === 'objectclass') return true
      return e.get(key).length > 0
    }
    case 'EqualityFilter': {
      const key = attrKey(f.attribute)
      const bytes = f.rawBytes || Buffer.from(String(f.value ?? ''), 'utf8')
      if (key === 'objectcategory') {
        const asserted = bytes.toString('utf8')
        return e.get(key).some((v) => objectCategoryMatches(valueToString(v), asserted))
      }
      return e.get(key).some((v) => valuesEqual(key, v, bytes))
    }
    case 'GreaterThanEqualsFilter': {
      const key = attrKey(f.attribute)
      return e.get(key).some((v) => compareValues(key, v, String(f.value)) >= 0)
    }
    case 'SubstringFilter': {
      const key = attrKey(f.attribute)
      const lc = (s) => (s == null ? s : String(s).toLowerCase())
      const initial = lc(f.initial)
      const any = (f.any || []).map(lc)
      const fin = lc(f.final)
      return e.get(key).some((v) => {
        const s = valueToString(v).toLowerCase()
        let pos = 0
        if (initial) { if (!s.startsWith(initial)) return false; pos = initial.length }
        for (const part of any) {
          const at = s.indexOf(part, pos)
          if (at < 0) return false
          pos = at + part.length
        }
        if (fin) { if (s.length - fin.length < pos || !s.endsWith(fin)) return false }
        return true
      })
    }
    case 'ExtensibleFilter': return evalExtensible(f, e)
    default:
      return false
  }
}

const RULE_BIT_AND = '1.2.840.113556.1.4.803'

function evalExtensible (f, e) {
  const rule = f.matchingRule
  const key = attrKey(f.matchType || f.attribute || '')
  const asserted = String(f.value ?? '')
  if (rule === RULE_BIT_AND) {
    if (!isInt(asserted)) return false
    const mask = BigInt.asUintN(64, BigInt(asserted.trim()))
    return e.get(key).some((v) => {
      const s = valueToString(v)
      if (!isInt(s)) return false
      const n = BigInt.asUintN(64, BigInt(s.trim()))
      return (n & mask) === mask
    })
  }
  if (rule) return false // unknown matching rule: Undefined
  const bytes = Buffer.from(asserted, 'utf8')
  if (key && e.get(key).some((v) => valuesEqual(key, v, bytes))) return true
  return false
}

// ---------------------------------------------------------------- searching

const SCOPE_BASE = 0
const SCOPE_ONE = 1
const SCOPE_SUB = 2

function* walk (ndn, scope, isStart = true) {
  const e = dir.entries.get(ndn)
  if (!e) return
  if (scope === SCOPE_BASE) { yield e; return }
  if (scope === SCOPE_SUB) yield e
  for (const c of dir.children.get(ndn) || []) {
    if (dir.namingContexts.has(c)) continue // another naming context: not crossed
    if (scope === SCOPE_ONE) { const ce = dir.entries.get(c); if (ce) yield ce } else yield * walk(c, SCOPE_SUB, false)
  }
}

function candidates (baseDn, scope) {
  if (baseDn.trim() === '') {
    if (scope === SCOPE_BASE) return [rootDseEntry()]
    // Base "" with a deeper scope: every naming context (like a phantom root).
    const out = []
    for (const nc of dir.namingContexts) {
      if (scope === SCOPE_ONE) { const e = dir.entries.get(nc); if (e) out.push(e) } else out.push(...walk(nc, SCOPE_SUB))
    }
    return out
  }
  const ndn = normDn(baseDn)
  if (!dir.entries.has(ndn)) {
    throw new LdapError(RC.noSuchObject, `0000208D: NameErr: DSID-0310028D, problem 2001 (NO_OBJECT), data 0, best match of: '${matchedDnFor(baseDn)}'`, matchedDnFor(baseDn))
  }
  return [...walk(ndn, scope)]
}

/** Builds the attribute list of a result entry: requested names without case, data's casing out. */
function resultAttributes (e, requested, typesOnly) {
  const wanted = requested.map((a) => String(a).trim()).filter((a) => a !== '')
  const all = wanted.length === 0 || wanted.includes('*') || wanted.includes('+')
  const names = new Set(wanted.map(attrKey))
  if (!all && wanted.length === 1 && wanted[0] === '1.1') return []
  const out = []
  for (const [key, a] of e.attrs) {
    if (!all && !names.has(key)) continue
    out.push(new Attribute({ type: a.name, values: typesOnly ? [] : a.values.map((v) => (Buffer.isBuffer(v) ? Buffer.from(v) : v)) }))
  }
  return out
}

function sendEntry (res, e, req) {
  const entry = new messages.SearchResultEntry({
    messageId: res.messageId,
    objectName: dnObject(e.dn),
    attributes: resultAttributes(e, req.attributes, req.typesOnly)
  })
  res.send(entry)
}

const PAGED_OID = PagedResultsControl.OID
const MAX_PAGED_STATES = 64

function searchHandler (req, res, next) {
  const raw = readRequest(req.__raw)
  const baseDn = raw ? raw.body.readString() : req.baseObject.toString()
  const scope = req.scope
  const filterText = safeFilterString(req.filter)
  const paged = req.controls.find((c) => c.type === PAGED_OID)

  try {
    let list
    let state
    const conn = req.connection
    conn.__paged = conn.__paged || new Map()

    if (paged && paged.value.cookie && paged.value.cookie.length > 0) {
      const key = paged.value.cookie.toString('hex')
      state = conn.__paged.get(key)
      conn.__paged.delete(key)
      if (!state) throw new LdapError(RC.unwillingToPerform, '00002024: paged results cookie is not known on this connection (expired, used already, or from another connection)')
    } else {
      list = candidates(baseDn, scope).filter((e) => evalFilter(req.filter, e))
      state = { list: list.map((e) => (e.isRootDse ? e : e.ndn)), pos: 0, sent: 0 }
    }

    const sizeLimit = req.sizeLimit > 0 ? req.sizeLimit : Infinity
    const fetch = (item) => (typeof item === 'string' ? dir.entries.get(item) : item)

    if (paged) {
      const asked = paged.value.size
      let cookie = Buffer.alloc(0)
      if (asked > 0) {
        const pageSize = Math.min(asked, opts.maxPageSize)
        let inPage = 0
        while (state.pos < state.list.length && inPage < pageSize && state.sent < sizeLimit) {
          const e = fetch(state.list[state.pos++])
          if (!e) continue
          sendEntry(res, e, req)
          inPage++
          state.sent++
        }
        if (state.pos < state.list.length) {
          if (state.sent >= sizeLimit) {
            vlog(`search base="${baseDn}" scope=${scope} filter=${filterText} paged: size limit ${req.sizeLimit} reached`)
            res.addControl(new PagedResultsControl({ value: { size: 0, cookie } }))
            return end(res, next, RC.sizeLimitExceeded, 'Size Limit Exceeded')
          }
          cookie = crypto.randomBytes(12)
          if (conn.__paged.size >= MAX_PAGED_STATES) conn.__paged.delete(conn.__paged.keys().next().value)
          conn.__paged.set(cookie.toString('hex'), state)
        }
        vlog(`search base="${baseDn}" scope=${scope} filter=${filterText} paged ask=${asked} page=${pageSize}: sent ${inPage}, ${state.sent}/${state.list.length} so far, ${cookie.length ? 'more' : 'done'}`)
      } else {
        vlog(`search base="${baseDn}" paged size 0: search abandoned`)
      }
      res.addControl(new PagedResultsControl({ value: { size: 0, cookie } }))
      return end(res, next, RC.success)
    }

    let sent = 0
    for (const item of state.list) {
      if (sent >= sizeLimit) {
        vlog(`search base="${baseDn}" scope=${scope} filter=${filterText}: ${state.list.length} match, size limit ${req.sizeLimit}`)
        return end(res, next, RC.sizeLimitExceeded, 'Size Limit Exceeded')
      }
      const e = fetch(item)
      if (!e) continue
      sendEntry(res, e, req)
      sent++
    }
    vlog(`search base="${baseDn}" scope=${scope} filter=${filterText} attrs=${JSON.stringify(req.attributes)}: ${sent} entries`)
    return end(res, next, RC.success)
  } catch (err) {
    vlog(`search base="${baseDn}" filter=${filterText}: error ${err.code || ''} ${err.message}`)
    return fail(res, next, err)
  }
}

function end (res, next, code, message = '', matchedDN = '') {
  res.diagnosticMessage = message
  res.matchedDN = matchedDN
  res.end(code)
  return next()
}
function fail (res, next, err) {
  if (err instanceof LdapError) return end(res, next, err.code, err.message, err.matchedDN)
  process.stderr.write(`directory stub: internal error: ${err.stack || err}\n`)
  return end(res, next, RC.other, `internal error: ${err.message}`)
}

// ---------------------------------------------------------------- writes

function requireBound (conn) {
  const who = conn.__who
  if (!who) {
    throw new LdapError(RC.insufficientAccessRights, '00000005: SecErr: DSID-03152857, problem 4003 (INSUFF_ACCESS_RIGHTS), data 0 (an authenticated bind is needed to change the directory)')
  }
  return who
}

/** Turns request values (Buffers) into stored values for one attribute, checking the syntax. */
function convertValues (name, bufs) {
  const key = attrKey(name)
  const syn = syntaxOf(key)
  return bufs.map((b) => {
    if (BINARY_SYNTAXES.has(syn)) return Buffer.from(b)
    const s = b.toString('utf8')
    if (INT_SYNTAXES.has(syn)) {
      if (!isInt(s)) throw new LdapError(RC.invalidAttributeSyntax, `00000057: LdapErr: DSID-0C090D8A, comment: Error in attribute conversion operation, data 0 (${name} needs an integer, got "${s}")`)
      return BigInt(s.trim()).toString()
    }
    if (syn === '2.5.5.8') {
      if (!/^(true|false)$/i.test(s)) throw new LdapError(RC.invalidAttributeSyntax, `${name} needs TRUE or FALSE, got "${s}"`)
      return s.toUpperCase()
    }
    if (syn === DN_SYNTAX) {
      const ndn = tryNormDn(s)
      if (ndn === null || ndn === '') throw new LdapError(RC.invalidDNSyntax, `00002081: NameErr: DSID-03050F42, problem 2003 (BAD_ATT_SYNTAX), data 0 (${name} needs a DN, got "${s}")`)
      const target = dir.entries.get(ndn)
      if (!target) throw new LdapError(RC.noSuchObject, `0000208D: NameErr: DSID-03100213, problem 2001 (NO_OBJECT), data 0 (${name} refers to "${s}", which does not exist)`, matchedDnFor(s))
      return target.dn
    }
    return s
  })
}

function hasValue (key, values, v) {
  const bytes = valueToBytes(v)
  return values.some((x) => valuesEqual(key, x, bytes))
}

function checkWritable (entry, name) {
  const key = attrKey(name)
  const rdn = splitDn(entry.dn)[0]
  if (rdn && key === rdn.type.toLowerCase()) throw new LdapError(RC.notAllowedOnRDN, `00000057: ${name} is the naming attribute of ${entry.dn}; rename the object instead`)
  const s = dir.schemaAttrs.get(key)
  if (SYSTEM_ATTRS.has(key) || (s && s.systemOnly)) throw new LdapError(RC.constraintViolation, `0000209A: AtrErr: DSID-0315286E, problem 1005 (CONSTRAINT_ATT_TYPE), data 0 (${name} is system-only)`)
}

function checkSingle (key, name, values) {
  const s = dir.schemaAttrs.get(key)
  if (s && s.single && values.length > 1) throw new LdapError(RC.constraintViolation, `00002082: AtrErr: DSID-031519B1, problem 1005 (CONSTRAINT_ATT_TYPE), data 0 (${name} is single-valued)`)
}

function modifyHandler (req, res, next) {
  try {
    modifyCore(req.connection, req.__raw)
    return end(res, next, RC.success)
  } catch (err) {
    vlog(`modify: error ${err.code || ''} ${err.message}`)
    return fail(res, next, err)
  }
}

/** Applies a ModifyRequest read from its raw BER; throws LdapError on refusal. */
function modifyCore (conn, raw) {
  requireBound(conn)
  const r = readRequest(raw)
  const dn = r.body.readString()
  const changes = readChanges(r.body)
  const target = dir.entries.get(normDn(dn))
  if (!target) throw new LdapError(RC.noSuchObject, `0000208D: NameErr: DSID-03100213, problem 2001 (NO_OBJECT), data 0, best match of: '${matchedDnFor(dn)}'`, matchedDnFor(dn))

  const e = target.clone()
  for (const ch of changes) {
    const key = attrKey(ch.type)
    const name = dir.schemaAttrs.get(key)?.name || ch.type.split(';')[0]
    checkWritable(e, name)
    const current = e.get(key)
    switch (ch.op) {
      case 0: { // add
        if (ch.values.length === 0) throw new LdapError(RC.protocolError, `add of ${name} without values`)
        const vals = convertValues(name, ch.values)
        const merged = current.slice()
        for (const v of vals) {
          if (hasValue(key, merged, v)) throw new LdapError(RC.attributeOrValueExists, `00002083: AtrErr: DSID-03151904, problem 1006 (ATT_OR_VALUE_EXISTS), data 0 (${name})`)
          merged.push(v)
        }
        if (dir.schemaAttrs.get(key)?.single && current.length > 0) throw new LdapError(RC.attributeOrValueExists, `00002083: AtrErr: DSID-03151904, problem 1006 (ATT_OR_VALUE_EXISTS), data 0 (${name} is single-valued and already set)`)
        checkSingle(key, name, merged)
        e.set(name, merged)
        break
      }
      case 1: { // delete
        if (current.length === 0) throw new LdapError(RC.noSuchAttribute, `00002080: AtrErr: DSID-03151F14, problem 1001 (NO_ATTRIBUTE_OR_VAL), data 0 (${name})`)
        if (ch.values.length === 0) { e.set(name, []); break }
        let left = current.slice()
        for (const b of ch.values) {
          if (!hasValue(key, left, b)) throw new LdapError(RC.noSuchAttribute, `00002080: AtrErr: DSID-03151F14, problem 1001 (NO_ATTRIBUTE_OR_VAL), data 0 (${name} has no value "${b.toString('utf8')}")`)
          left = left.filter((x) => !valuesEqual(key, x, valueToBytes(b)))
        }
        e.set(name, left)
        break
      }
      case 2: { // replace
        const vals = convertValues(name, ch.values)
        checkSingle(key, name, vals)
        e.set(name, vals)
        break
      }
      default:
        throw new LdapError(RC.protocolError, `unknown modify operation ${ch.op}`)
    }
  }
  const usn = nextUsn()
  stamp(e, usn)
  dir.entries.set(e.ndn, e)
  vlog(`modify ${dn}: ${changes.map((c) => ['add', 'delete', 'replace'][c.op] + ' ' + c.type).join(', ')} -> uSNChanged ${usn}`)
}

// ---------------------------------------------------------------- raw BER reading

/**
 * Positions a reader on the body of a request's protocolOp.
 */
function readRequest (raw) {
  if (!raw) return null
  const r = new BerReader(raw)
  r.readSequence()
  const messageId = r.readInt()
  const tag = r.peek()
  r.readSequence()
  return { messageId, tag, body: r }
}

function readPartialAttribute (r) {
  const type = r.readString()
  r.readSequence(0x31)
  const end = r.offset + r.length
  const values = []
  while (r.offset < end) values.push(Buffer.from(r.readString(0x04, true)))
  return { type, values }
}
/** Reads the changes of a ModifyRequest: [{op, type, values: Buffer[]}]. */
function readChanges (r) {
  r.readSequence()
  const end = r.offset + r.length
  const out = []
  while (r.offset < end) {
    r.readSequence()
    const op = r.readEnumeration()
    r.readSequence()
    const pa = readPartialAttribute(r)
    out.push({ op, type: pa.type, values: pa.values })
  }
  return out
}

// ---------------------------------------------------------------- bind

function findBindAccount (name) {
  const n = name.trim()
  const all = [...dir.entries.values()]
  const byAttr = (attr, v) => all.find((e) => e.get(attr).some((x) => valueToString(x).toLowerCase() === v.toLowerCase()))
  if (n.includes('=')) {
    const ndn = tryNormDn(n)
    return ndn === null ? null : dir.entries.get(ndn) || null
  }
  const bs = n.indexOf('\\')
  if (bs > 0) {
    const dom = n.slice(0, bs).toLowerCase()
    const user = n.slice(bs + 1)
    if (dom !== dir.domain.netbiosName.toLowerCase() && dom !== dir.domain.dnsName.toLowerCase()) return null
    return byAttr('sAMAccountName', user) || null
  }
  if (n.includes('@')) {
    const hit = byAttr('userPrincipalName', n)
    if (hit) return hit
    const [user, dom] = [n.slice(0, n.lastIndexOf('@')), n.slice(n.lastIndexOf('@') + 1).toLowerCase()]
    if (dom === dir.domain.dnsName.toLowerCase() || dom === dir.domain.netbiosName.toLowerCase()) return byAttr('sAMAccountName', user) || null
    return null
  }
  return byAttr('sAMAccountName', n) || null
}

const BAD_CREDENTIALS = '80090308: LdapErr: DSID-0C09056B, comment: AcceptSecurityContext error, data 52e, v4563'
const ACCOUNT_DISABLED = '80090308: LdapErr: DSID-0C09056B, comment: AcceptSecurityContext error, data 533, v4563'

function handleBind (conn, msg) {
  const send = (status, diagnosticMessage = '') => {
    const resp = new messages.BindResponse({ messageId: msg.messageId, status, diagnosticMessage })
    conn.write(resp.toBer().buffer)
  }
  let version, name, tag, creds
  try {
    const r = new BerReader(msg.__raw)
    r.readSequence()
    r.readInt()
    r.readSequence(0x60)
    version = r.readInt()
    name = r.readString()
    tag = r.peek()
    if (tag === 0x80) creds = r.readString(0x80, true).toString('utf8')
  } catch (err) {
    return send(RC.protocolError, `malformed bind request: ${err.message}`)
  }
  conn.__who = null
  conn.__paged = new Map()
  if (version !== 3 && version !== 2) return send(RC.protocolError, `unsupported LDAP version ${version}`)
  if (tag !== 0x80) {
    vlog(`bind name="${name}" SASL: refused`)
    return send(RC.authMethodNotSupported, '00002027: LdapErr: DSID-0C090AC6, comment: only simple binds are supported by this directory stand-in')
  }
  if (name === '' && creds === '') { vlog('bind anonymous: ok'); return send(RC.success) }
  if (creds === '') {
    vlog(`bind name="${name}" without password: refused`)
    return send(RC.unwillingToPerform, '00002028: LdapErr: DSID-0C090B6F, comment: unauthenticated bind (name without password) is not allowed')
  }
  const acct = findBindAccount(name)
  if (!acct || acct.password === null || acct.password !== creds) {
    vlog(`bind name="${name}": invalid credentials`)
    return send(RC.invalidCredentials, BAD_CREDENTIALS)
  }
  const uac = valueToString(acct.get('userAccountControl')[0] ?? '0')
  if (isInt(uac) && (BigInt(uac) & 2n) === 2n) {
    vlog(`bind name="${name}": account disabled`)
    return send(RC.invalidCredentials, ACCOUNT_DISABLED)
  }
  conn.__who = { dn: acct.dn, sam: valueToString(acct.get('sAMAccountName')[0] ?? '') }
  vlog(`bind name="${name}" as ${acct.dn}: ok`)
  return send(RC.success)
}

// ---------------------------------------------------------------- ldapjs patches

/** Binary-safe string form of a filter value: printable ASCII stays, every other byte is \xx. */
function escapeBytes (buf) {
  let s = ''
  for (const b of buf) {
    if (b >= 0x20 && b < 0x7f && b !== 0x2a && b !== 0x28 && b !== 0x29 && b !== 0x5c) s += String.fromCharCode(b)
    else s += '\\' + b.toString(16).padStart(2, '0')
  }
  return s
}

function safeFilterString (f) {
  try { return f.toString() } catch { return '(?)' }
}

{
  const EqualityFilter = filters.EqualityFilter
  const origParse = EqualityFilter.parse
  // Keep the asserted value's raw bytes for matching (objectGUID=\0a\1b...).
  EqualityFilter.parse = function (buffer) {
    const f = origParse.call(this, buffer)
    const r = new BerReader(buffer)
    r.readSequence()
    r.readString()
    const bytes = r.readString(0x04, true)
    Object.defineProperty(f, 'rawBytes', { value: Buffer.from(bytes || Buffer.alloc(0)), enumerable: false })
    return f
  }
  EqualityFilter.prototype.toString = function () {
    const bytes = this.rawBytes || Buffer.from(String(this.value ?? ''), 'utf8')
    return '(' + this.attribute + '=' + escapeBytes(bytes) + ')'
  }
  // SearchRequest.parseToPojo turns the filter it read from BER into a string
  // and the SearchRequest constructor parses that string again, which loses
  // escaped bytes and refuses some attribute names. Hand the constructor the
  // filter objects read from BER instead.
  const SearchRequest = messages.SearchRequest
  const origPojo = SearchRequest.parseToPojo
  SearchRequest.parseToPojo = function (ber) {
    const start = ber.offset
    const pojo = origPojo.call(this, ber)
    const r = new BerReader(ber.buffer)
    r.setOffset(start)
    r.readSequence()
    r.readString() // baseObject
    r.readEnumeration() // scope
    r.readEnumeration() // derefAliases
    r.readInt() // sizeLimit
    r.readInt() // timeLimit
    r.readBoolean() // typesOnly
    pojo.filter = filters.parseBer(new BerReader(r.readRawBuffer(r.peek())))
    return pojo
  }
  // The other filter kinds: never let their toString() (used for logging) throw.
  for (const cls of [filters.ApproximateFilter, filters.GreaterThanEqualsFilter, filters.LessThanEqualsFilter,
    filters.SubstringFilter, filters.ExtensibleFilter, filters.PresenceFilter]) {
    const orig = cls.prototype.toString
    cls.prototype.toString = function () {
      try { return orig.call(this) } catch { return '(' + (this.attribute || '') + '=' + escapeBytes(Buffer.from(String(this.value ?? ''), 'utf8')) + ')' }
    }
  }
}

{
  // Keep each request's raw BER (binary-safe reading of modify/add/bind), and
  // turn a request ldapjs cannot parse into one we answer with an error.
  const origParse = messages.LdapMessage.parse
  messages.LdapMessage.parse = function (ber) {
    const raw = Buffer.from(ber.buffer)
    let msg
    try {
      msg = origParse.call(this, ber)
    } catch (err) {
      let messageId, protocolOp
      try {
        const r = new BerReader(raw)
        r.readSequence()
        messageId = r.readInt()
        protocolOp = r.peek()
      } catch {
        throw err
      }
      return { __parseError: err, __raw: raw, messageId, protocolOp }
    }
    msg.__raw = raw
    return msg
  }
}

const RESPONSE_OP = { 0x60: 0x61, 0x63: 0x65, 0x66: 0x67, 0x68: 0x69, 0x4a: 0x6b, 0x6c: 0x6d, 0x6e: 0x6f, 0x77: 0x78 }

function answerParseError (conn, msg) {
  if (msg.protocolOp === 0x60) return handleBind(conn, msg) // e.g. SASL, which ldapjs cannot parse
  const op = RESPONSE_OP[msg.protocolOp]
  if (msg.protocolOp === 0x66) {
    // ldapjs cannot parse some modify requests; they are read from raw BER here.
    let status = RC.success
    let diagnosticMessage = ''
    let matchedDN = ''
    try {
      modifyCore(conn, msg.__raw)
    } catch (err) {
      if (!(err instanceof LdapError)) process.stderr.write(`directory stub: internal error: ${err.stack || err}\n`)
      status = err.code || RC.other
      diagnosticMessage = err.message
      matchedDN = err.matchedDN || ''
      vlog(`modify: error ${status} ${err.message}`)
    }
    conn.write(new messages.LdapResult({ messageId: msg.messageId, protocolOp: op, status, diagnosticMessage, matchedDN }).toBer().buffer)
    return
  }
  vlog(`request op 0x${(msg.protocolOp || 0).toString(16)} could not be parsed: ${msg.__parseError.message}`)
  if (!op) return // abandon / unbind / unknown: nothing to answer
  const isDn = /DN|equals sign|attribute type|rdn/i.test(msg.__parseError.message)
  const resp = new messages.LdapResult({
    messageId: msg.messageId,
    protocolOp: op,
    status: isDn ? RC.invalidDNSyntax : RC.protocolError,
    diagnosticMessage: `request could not be decoded: ${msg.__parseError.message}`
  })
  conn.write(resp.toBer().buffer)
}

// ---------------------------------------------------------------- server

const noop = () => {}
const logger = {
  trace: noop,
  debug: noop,
  info: noop,
  warn: opts.verbose ? (...a) => vlog('ldapjs warn:', ...a.map(String)) : noop,
  error: (...a) => process.stderr.write('ldapjs error: ' + a.map(String).join(' ') + '\n'),
  fatal: (...a) => process.stderr.write('ldapjs fatal: ' + a.map(String).join(' ') + '\n'),
  child () { return logger }
}

try {
  loadData(opts.data)
} catch (err) {
  process.stderr.write(`cannot load ${opts.data}: ${err.message}\n`)
  process.exit(1)
}

let server = null
server = ldap.createServer({
  log: logger,
  connectionRouter (conn) {
    server.newConnection(conn)
    conn.__who = null
    const parser = conn.parser
    const origEmit = parser.emit
    parser.emit = function (event, msg, ...rest) {
      if (event === 'message' && msg) {
        try {
          if (msg.__parseError) { answerParseError(conn, msg); return true }
          if (msg.protocolOp === 0x60) { handleBind(conn, msg); return true }
        } catch (err) {
          process.stderr.write(`directory stub: error answering a request: ${err.stack || err}\n`)
          return true
        }
      }
      return origEmit.call(this, event, msg, ...rest)
    }
  }
})

server.search('', searchHandler)
server.modify('', modifyHandler)

let listening = false
server.on('error', (err) => {
  process.stderr.write(`directory stub: server error: ${err.message}\n`)
  if (!listening) process.exit(1)
})
server.on('clientError', (err) => vlog('client error:', err && err.message))

server.listen(opts.port, '127.0.0.1', () => {
  listening = true
  const addr = server.address()
  process.stdout.write(`listening 127.0.0.1:${addr.port}\n`)
  vlog(`data ${opts.data}: ${dir.entries.size} entries, highestCommittedUSN ${dir.highestUsn}, max page size ${opts.maxPageSize}`)
})

const stop = () => process.exit(0)
process.on('SIGTERM', stop)
process.on('SIGINT', stop)
