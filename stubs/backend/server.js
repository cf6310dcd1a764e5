// Stand-in for the ordering backend and its realtime channel, so the connector can run on a
// machine without them. It is not the backend: one shop, all state in memory, on 127.0.0.1 only.
// It serves the connector's HTTP API (src/Api), the signed document downloads and the Socket.IO
// channel (src/Realtime) on one port, and the shop's side (entering a pairing code, adding orders,
// setting the mode, cancelling, revoking) as plain HTTP routes under /shop/.
//
//   node server.js PORT [--url-ttl SECONDS]     PORT 0 takes any free port; the port is printed.
'use strict';
const http = require('http');
const crypto = require('crypto');
const { Server } = require('socket.io');

const args = process.argv.slice(2);
const port = Number(args[0] ?? 0);
const ttlFlag = args.indexOf('--url-ttl');
// Document URLs live 300 seconds, or less when the command line says so.
const urlTtl = ttlFlag >= 0 ? Math.min(300, Number(args[ttlFlag + 1])) : 300;
const CODE_TTL_MS = 10 * 60 * 1000;
const MAX_ATTEMPTS = 3;
const secret = crypto.randomBytes(32);

const shop = { id: 'shop_1', name: null, mode: 'Auto' };
const codes = new Map();      // code -> { installId, expiresAt, entered, claimed }
const devices = new Map();    // token -> device
const orders = [];            // oldest first
const idempotent = new Map(); // method path key -> first answer
let counter = 0;
const next = (prefix) => `${prefix}_${++counter}`;

class Failure {
  constructor(status, code, category, message) { Object.assign(this, { status, code, category, message }); }
}
const fail = (status, code, category, message) => { throw new Failure(status, code, category, message); };

// A waiting order is one not yet claimed, or whose open dispatch hasn't been reported dispatched.
const waiting = (o) => o.state === 'waiting' || o.state === 'claimed';
const queue = () => orders.filter(waiting);
const current = (o) => o.dispatches.find((d) => d.id === o.currentDispatch);

function sign(path, expires) {
  return crypto.createHmac('sha256', secret).update(`${path}|${expires}`).digest('hex');
}

function dispatchBody(order, dispatch, base) {
  const expires = Math.floor(Date.now() / 1000) + urlTtl;
  return {
    order_id: order.id,
    short_id: order.shortId,
    dispatch_id: dispatch.id,
    attempt: dispatch.attempt,
    documents: order.documents.map((d, i) => {
      const path = `/files/${d.id}`;
      return {
        document_id: d.id,
        position: i + 1,
        url: `${base}${path}?expires=${expires}&sig=${sign(path, expires)}`,
        url_expires_in_seconds: urlTtl,
        page_count: d.pageCount,
        copies: d.copies,
        paper_size: d.paperSize,
        colour_mode: d.colourMode,
        duplex: d.duplex,
      };
    }),
    payment_method: order.paymentMethod,
    payment_verification: order.paymentVerification,
    approval_state: order.approvalState,
    manual_print_authorized_by: order.manualPrintAuthorizedBy,
    dispatch_mode: dispatch.mode,
  };
}

function newDispatch(order, mode) {
  const dispatch = { id: next('dsp'), attempt: order.attempts + 1, mode, dispatched: false, spoolerJobId: null };
  order.dispatches.push(dispatch);
  // A new dispatch replaces any open one, which goes stale.
  order.currentDispatch = dispatch.id;
  order.state = 'claimed';
  return dispatch;
}

function orderFor(id) {
  return orders.find((o) => o.id === id) ?? fail(404, 'ORDER_NOT_FOUND', 'not_found', 'There is no such order.');
}

// The dispatch a report names must be its order's current one, and the order still open.
function currentDispatch(order, dispatchId) {
  const dispatch = current(order);
  if (!dispatch || dispatch.id !== dispatchId || ['cancelled', 'failed', 'completed'].includes(order.state))
    fail(409, 'DISPATCH_STALE', 'conflict', 'This dispatch is no longer current.');
  return dispatch;
}

function device(req) {
  const auth = req.headers.authorization ?? '';
  const found = auth.startsWith('Bearer ') ? devices.get(auth.slice(7)) : undefined;
  if (!found || found.revoked) fail(401, 'UNAUTHORIZED', 'auth', 'This device is not linked to a shop.');
  found.lastSeen = new Date().toISOString();
  return found;
}

const connector = {
  'POST pairing/request': ({ body }) => {
    let code;
    do code = crypto.randomBytes(8).toString('base64').replace(/[^A-Z0-9]/gi, '').toUpperCase().slice(0, 8);
    while (code.length < 8 || codes.has(code));
    const expiresAt = Date.now() + CODE_TTL_MS;
    codes.set(code, { installId: body.install_id, label: body.device_label, expiresAt, entered: false, claimed: false });
    return { code, expires_at: new Date(expiresAt).toISOString(), poll_interval_seconds: 3 };
  },
  'POST pairing/claim': ({ body }) => {
    const entry = codes.get(body.code);
    if (!entry || entry.installId !== body.install_id || entry.claimed)
      fail(404, 'PAIRING_CODE_UNKNOWN', 'not_found', 'This pairing code is not known.');
    if (Date.now() >= entry.expiresAt) fail(410, 'PAIRING_CODE_EXPIRED', 'expired', 'This pairing code has expired.');
    if (!entry.entered) fail(409, 'PAIRING_PENDING', 'pending', 'The code has not been entered in the shop yet.');
    entry.claimed = true;
    const token = crypto.randomBytes(24).toString('base64url');
    const found = { id: next('dev'), token, label: entry.label, installId: entry.installId, revoked: false,
      spoolState: null, printerName: null, lastSeen: null };
    devices.set(token, found);
    return { device_id: found.id, shop_id: shop.id, device_token: token };
  },
  'POST heartbeat': ({ req, body }) => {
    const found = device(req);
    found.spoolState = body.spool_state;
    found.printerName = body.printer_name;
    return { mode: shop.mode, shop_id: shop.id };
  },
  'GET me': ({ req }) => {
    const found = device(req);
    return { device_id: found.id, shop: { id: shop.id, name: shop.name, mode: shop.mode }, printer_name: found.printerName };
  },
  'GET queue': ({ req }) => {
    device(req);
    return {
      mode: shop.mode,
      orders: queue().map((o, i) => ({
        order_id: o.id, short_id: o.shortId, pages_billed: o.pagesBilled, document_count: o.documents.length,
        payment_captured_at: o.paymentCapturedAt, sla_deadline_at: o.slaDeadlineAt, payment_method: o.paymentMethod,
        manual_print_authorized_by: o.manualPrintAuthorizedBy, is_head: i === 0,
      })),
    };
  },
  'POST orders/:id/claim': ({ req, body, id, base }) => {
    device(req);
    const order = orderFor(id);
    if (shop.mode === 'Paused') fail(409, 'SHOP_PAUSED', 'conflict', 'The shop has paused printing.');
    if (body.mode === 'Auto' && shop.mode !== 'Auto') fail(409, 'MODE_STALE', 'conflict', 'The shop is no longer in Auto mode.');
    if (!waiting(order)) fail(409, 'ORDER_TRANSITION_FORBIDDEN', 'conflict', 'This order is not waiting to print.');
    if (body.mode === 'Auto') {
      if (queue()[0] !== order) fail(409, 'NOT_QUEUE_HEAD', 'conflict', 'Another order prints first.');
      if (body.spool_state !== 'idle') fail(409, 'PRINTER_BUSY', 'conflict', 'The printer is not idle.');
    }
    return dispatchBody(order, newDispatch(order, body.mode), base);
  },
  'POST orders/:id/document-url': ({ req, body, id, base }) => {
    device(req);
    const order = orderFor(id);
    return dispatchBody(order, currentDispatch(order, body.dispatch_id), base);
  },
  'POST orders/:id/dispatched': ({ req, body, id }) => {
    device(req);
    const order = orderFor(id);
    const dispatch = currentDispatch(order, body.dispatch_id);
    dispatch.dispatched = true;
    dispatch.spoolerJobId = body.spooler_job_id ?? null;
    order.state = 'dispatched';
    changed();
    return { accepted: true };
  },
  'POST orders/:id/dispatch-error': ({ req, body, id, base }) => {
    device(req);
    const order = orderFor(id);
    currentDispatch(order, body.dispatch_id);
    order.attempts += 1;
    order.lastFailure = body.reason ?? null;
    if (order.attempts >= MAX_ATTEMPTS) {
      order.state = 'failed';
      changed();
      return { retry: false, attempts: order.attempts, dispatch: null };
    }
    const mode = current(order).mode;
    return { retry: true, attempts: order.attempts, dispatch: dispatchBody(order, newDispatch(order, mode), base) };
  },
  'POST orders/:id/completed': ({ req, body, id }) => {
    device(req);
    const order = orderFor(id);
    // A second completion of the same dispatch, under a new key, is a transition from completed.
    if (order.state === 'completed' && order.currentDispatch === body.dispatch_id)
      fail(409, 'INVALID_STATE_TRANSITION', 'conflict', 'This order is already completed.');
    currentDispatch(order, body.dispatch_id);
    const wasWaiting = waiting(order);
    order.state = 'completed';
    if (wasWaiting) changed();
    return { state: 'completed' };
  },
};

const shopSide = {
  'POST shop/pairing': ({ body }) => {
    const entry = codes.get(String(body.code ?? '').replace(/\s/g, '').toUpperCase());
    if (!entry || entry.claimed) fail(404, 'PAIRING_CODE_UNKNOWN', 'not_found', 'This pairing code is not known.');
    if (Date.now() >= entry.expiresAt) fail(410, 'PAIRING_CODE_EXPIRED', 'expired', 'This pairing code has expired.');
    entry.entered = true;
    if (body.shop_name) shop.name = body.shop_name;
    return { shop_id: shop.id, shop_name: shop.name };
  },
  'POST shop/orders': ({ body }) => {
    if (!Array.isArray(body.documents) || body.documents.length === 0)
      fail(400, 'VALIDATION', 'validation', 'An order needs at least one document.');
    const documents = body.documents.map((d) => ({
      id: next('doc'),
      pdf: Buffer.from(d.pdf_base64 ?? '', 'base64'),
      pageCount: d.page_count,
      copies: d.copies ?? 1,
      paperSize: d.paper_size ?? 'A4',
      colourMode: d.colour_mode ?? 'bw',
      duplex: d.duplex ?? false,
    }));
    const paymentMethod = body.payment_method ?? 'merchant_checkout';
    const order = {
      id: next('ord'),
      shortId: body.short_id ?? `J-${counter}`,
      documents,
      pagesBilled: documents.reduce((n, d) => n + d.pageCount * d.copies, 0),
      paymentMethod,
      paymentVerification: body.payment_verification ?? (paymentMethod === 'merchant_checkout' ? 'provider_verified' : 'unpaid'),
      approvalState: body.approval_state ?? 'accepted',
      manualPrintAuthorizedBy: body.manual_print_authorized_by ?? null,
      paymentCapturedAt: body.payment_captured_at ?? (paymentMethod === 'merchant_checkout' ? new Date().toISOString() : null),
      slaDeadlineAt: body.sla_deadline_at ?? null,
      state: 'waiting',
      attempts: 0,
      dispatches: [],
      currentDispatch: null,
      lastFailure: null,
    };
    orders.push(order);
    changed();
    return { order_id: order.id, short_id: order.shortId, pages_billed: order.pagesBilled };
  },
  'GET shop/orders': () => orders.map((o) => ({
    order_id: o.id, short_id: o.shortId, state: o.state, attempts: o.attempts, current_dispatch: o.currentDispatch,
    spooler_job_id: current(o)?.spoolerJobId ?? null, last_failure: o.lastFailure,
  })),
  'POST shop/mode': ({ body }) => {
    if (!['Auto', 'Assisted', 'Paused'].includes(body.mode))
      fail(400, 'VALIDATION', 'validation', 'The mode is Auto, Assisted or Paused.');
    shop.mode = body.mode;
    io.emit('mode.changed', { mode: shop.mode });
    return { mode: shop.mode };
  },
  'POST shop/orders/:id/cancel': ({ id }) => {
    const order = orderFor(id);
    if (['cancelled', 'completed'].includes(order.state))
      fail(409, 'ORDER_TRANSITION_FORBIDDEN', 'conflict', 'This order can no longer be cancelled.');
    const wasWaiting = waiting(order);
    order.state = 'cancelled';
    // Its current dispatch goes stale: any report on it answers DISPATCH_STALE.
    if (order.currentDispatch) io.emit('dispatch.cancel', { order_id: order.id, dispatch_id: order.currentDispatch });
    if (wasWaiting) changed();
    return { state: 'cancelled' };
  },
  'GET shop/devices': () => [...devices.values()].map((d) => ({
    device_id: d.id, label: d.label, revoked: d.revoked, spool_state: d.spoolState, printer_name: d.printerName, last_seen: d.lastSeen,
  })),
  'POST shop/devices/:id/revoke': ({ id }) => {
    const found = [...devices.values()].find((d) => d.id === id) ?? fail(404, 'DEVICE_NOT_FOUND', 'not_found', 'There is no such device.');
    found.revoked = true;
    for (const socket of io.sockets.sockets.values()) if (socket.data.device === found) socket.disconnect(true);
    return { revoked: true };
  },
};

function changed() { io.emit('queue.changed'); }

function route(method, path) {
  const [table, rest] = path.startsWith('/api/connector/') ? [connector, path.slice(15)] : [shopSide, path.slice(1)];
  for (const [pattern, handler] of Object.entries(table)) {
    const [verb, template] = pattern.split(' ');
    if (verb !== method) continue;
    const match = new RegExp(`^${template.replace(':id', '([^/]+)')}$`).exec(rest);
    if (match) return { handler, id: match[1] && decodeURIComponent(match[1]) };
  }
  return null;
}

function download(url, res) {
  const path = url.pathname;
  const expires = Number(url.searchParams.get('expires'));
  const given = Buffer.from(url.searchParams.get('sig') ?? '', 'hex');
  const wanted = Buffer.from(sign(path, expires), 'hex');
  const doc = orders.flatMap((o) => o.documents).find((d) => `/files/${d.id}` === path);
  if (given.length !== wanted.length || !crypto.timingSafeEqual(given, wanted) || Date.now() / 1000 >= expires || !doc)
    return send(res, 403, { error_code: 'URL_REJECTED', category: 'auth', message_for_client: 'This link is expired or not valid.' });
  res.writeHead(200, { 'content-type': 'application/pdf', 'content-length': doc.pdf.length });
  res.end(doc.pdf);
}

function send(res, status, body) {
  const text = JSON.stringify(body);
  res.writeHead(status, { 'content-type': 'application/json' });
  res.end(text);
}

const server = http.createServer((req, res) => {
  let raw = '';
  req.on('data', (chunk) => { raw += chunk; });
  req.on('end', () => {
    const url = new URL(req.url, `http://${req.headers.host}`);
    if (req.method === 'GET' && url.pathname.startsWith('/files/')) return download(url, res);
    const correlation = req.headers['x-correlation-id'] ?? crypto.randomUUID();
    const found = route(req.method, url.pathname);
    if (!found) return send(res, 404, { error_code: 'NOT_FOUND', category: 'not_found', message_for_client: 'No such route.', correlation_id: correlation });
    // The same idempotency key on the same route answers the first answer again.
    const key = req.headers['idempotency-key'] && `${req.method} ${url.pathname} ${req.headers['idempotency-key']}`;
    if (key && idempotent.has(key)) {
      const first = idempotent.get(key);
      return send(res, first.status, first.body);
    }
    let answer;
    try {
      const body = raw ? JSON.parse(raw) : {};
      answer = { status: 200, body: found.handler({ req, body, id: found.id, base: `http://${req.headers.host}` }) };
    } catch (error) {
      const e = error instanceof Failure ? error
        : new Failure(error instanceof SyntaxError ? 400 : 500, 'BAD_REQUEST', 'validation', String(error.message));
      answer = { status: e.status, body: { error_code: e.code, category: e.category, message_for_client: e.message, correlation_id: correlation } };
    }
    if (key) idempotent.set(key, answer);
    send(res, answer.status, answer.body);
  });
});

const io = new Server(server);
io.use((socket, next) => {
  const found = devices.get(socket.handshake.auth?.token);
  if (!found || found.revoked) return next(new Error('UNAUTHORIZED'));
  socket.data.device = found;
  next();
});
io.on('connection', (socket) => {
  socket.on('heartbeat', (payload, ack) => {
    const found = socket.data.device;
    if (found.revoked) return typeof ack === 'function' && ack({ ok: false, mode: shop.mode, error_code: 'UNAUTHORIZED' });
    found.spoolState = payload?.spooler_state ?? null;
    found.printerName = payload?.printer_name ?? null;
    found.lastSeen = new Date().toISOString();
    if (typeof ack === 'function') ack({ ok: true, mode: shop.mode, error_code: null });
  });
});

server.listen(port, '127.0.0.1', () => {
  console.log(`backend stand-in listening on http://127.0.0.1:${server.address().port}`);
});
