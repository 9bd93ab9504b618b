// Lorrolor desktop page bridge. TrustedWebView runs it at the creation of every
// document, with the window's configuration in place; it speaks only for the
// top frame of the configured Engine origin.
(() => {
  'use strict';
  const config = __LORROLOR_CONFIG__;
  const CHANNEL = 'lorrolor.desktop.v1';
  const webview = window.chrome && window.chrome.webview;
  if (window !== window.top || location.origin !== config.origin || !webview) return;

  // Keep the built-ins this bridge relies on, as the page may replace them later.
  const post = webview.postMessage.bind(webview);
  const dispatch = window.dispatchEvent.bind(window);
  const DesktopEvent = window.CustomEvent;
  const freeze = Object.freeze;
  const assign = Object.assign;
  const defineProperty = Object.defineProperty;
  const PendingMap = Map;

  const documentId = Array.from(
    crypto.getRandomValues(new Uint8Array(16)),
    (value) => value.toString(16).padStart(2, '0')).join('');
  defineProperty(window, '__LORROLOR_DOCUMENT_ID__', {
    value: documentId, writable: false, enumerable: false, configurable: false
  });

  let grant = null;
  let sequence = 0;
  let waiting = [];
  const pending = new PendingMap();

  const failure = (code) => {
    const error = new Error(code);
    error.code = code;
    return error;
  };

  // Each call waits for the document's grant, then is matched to its reply by requestId.
  const send = (type, fields) => new Promise((resolve, reject) => {
    const dispatchRequest = () => {
      const requestId = String(++sequence);
      const token = grant.documentToken;
      pending.set(requestId, { resolve, reject, token });
      try {
        post(assign({}, fields, {
          channel: CHANNEL, nonce: config.nonce, documentId,
          documentToken: token, epoch: grant.epoch, requestId, type
        }));
      } catch (error) {
        pending.delete(requestId);
        reject(error);
      }
    };
    if (grant) dispatchRequest();
    else waiting.push(dispatchRequest);
  });

  const api = freeze({
    version: config.version,
    mode: config.mode,
    presentationMode: config.presentationMode,
    browser: config.browser === true,
    windowId: config.windowId,
    openExternal: (url) => send('openExternal', { url: String(url) }),
    localDesktopGrant: (name) => send('localDesktopGrant', name == null ? {} : { name: String(name) }),
    recoverLocalEngine: () => send('recoverLocalEngine', {}),
    browserRequest: (request) => request !== null && typeof request === 'object' && !Array.isArray(request)
      ? send('browser', { request })
      : Promise.reject(failure('invalid_request'))
  });
  defineProperty(window, 'lorrolorDesktop', {
    value: api, writable: false, enumerable: true, configurable: false
  });

  const accept = (message) => {
    if (message.documentId !== documentId || typeof message.documentToken !== 'string' ||
        !Number.isSafeInteger(message.epoch)) return;
    // Replies to an earlier grant never come: the desktop answers only the current one.
    for (const [requestId, entry] of pending) {
      if (entry.token !== message.documentToken) {
        pending.delete(requestId);
        entry.reject(failure('document_changed'));
      }
    }
    grant = freeze({ documentToken: message.documentToken, epoch: message.epoch });
    const queued = waiting;
    waiting = [];
    for (const run of queued) run();
    dispatch(new DesktopEvent('lorrolor:desktop-ready', { detail: api }));
  };

  const settle = (message) => {
    const entry = pending.get(message.requestId);
    if (!entry) return;
    pending.delete(message.requestId);
    if (message.ok === true) entry.resolve(message.data);
    else entry.reject(failure(typeof message.error === 'string' ? message.error : 'failed'));
  };

  webview.addEventListener('message', (event) => {
    const message = event.data;
    if (message === null || typeof message !== 'object' ||
        message.channel !== CHANNEL || message.nonce !== config.nonce) return;
    if (message.ready === true) {
      accept(message);
      return;
    }
    if (!grant || message.documentId !== documentId ||
        message.documentToken !== grant.documentToken || message.epoch !== grant.epoch) return;
    if (typeof message.requestId === 'string') settle(message);
    else if (message.message !== null && typeof message.message === 'object') {
      dispatch(new DesktopEvent('lorrolor:browser-event', { detail: message.message }));
    }
  });
})();
