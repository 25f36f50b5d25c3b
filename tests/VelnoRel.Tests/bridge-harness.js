// Runs one injected bridge script under node with stand-ins for the page's
// window.chrome.webview, localStorage and fetch. Reads {script, token, body, fail, sync}
// from stdin (fail: the error fetch rejects with, or throws at once with sync); prints {result, posted, fetches} once the script's reply is out.
let input = '';
process.stdin.on('data', d => input += d).on('end', () => {
  const cfg = JSON.parse(input);
  const posted = [], fetches = [];
  globalThis.window = { chrome: { webview: { postMessage: m => posted.push(JSON.parse(m)) } } };
  globalThis.localStorage = {
    getItem: k => k === 'jubileeInspireAuth' && cfg.token ? JSON.stringify({ accessToken: cfg.token }) : null,
  };
  globalThis.fetch = (url, init) => {
    fetches.push({ url, init });
    if (cfg.fail && cfg.sync) throw new Error(cfg.fail);
    if (cfg.fail) return Promise.reject(new Error(cfg.fail));
    return Promise.resolve({ ok: true, status: 200, text: () => Promise.resolve(cfg.body) });
  };
  const result = eval(cfg.script);
  setTimeout(() => process.stdout.write(JSON.stringify({ result, posted, fetches })), 50);
});
