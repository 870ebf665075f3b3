// Stand-in for the POS web server (server.js beside PetPos.exe), which is a separate program not in
// this repository: answers the launcher's readiness probe and serves a plain cashier page.
const http = require('http');

const page = '<!DOCTYPE html><html><head><meta charset="utf-8"><title>收银台</title></head>' +
  '<body><h1>收银台</h1><p>这是 POS 服务的替身（stubs/server.js）。</p></body></html>';

http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/api/bootstrap') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ ok: true }));
  } else if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(page);
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(Number(process.env.PORT), '127.0.0.1');
