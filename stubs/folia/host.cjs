// Stand-in for the bundled Folia host (not Folia itself): it lets ClassNote's Folia pane start,
// bootstrap and show a page. It goes in <exe folder>/Folia/host.cjs next to node.exe.
// Started as `node host.cjs <dataFolder>` with the access key in CLASSNOTE_FOLIA_ACCESS; listens on a
// free 127.0.0.1 port, prints FOLIA_READY:<port> as its first line, serves /__classnote/start only
// when X-ClassNote-Folia-Bootstrap equals the key (403 otherwise), and exits when stdin ends.
'use strict';
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');

const data = process.argv[2];
const access = Buffer.from(process.env.CLASSNOTE_FOLIA_ACCESS || '');
if (!data || access.length === 0) {
  console.error('usage: CLASSNOTE_FOLIA_ACCESS=<key> node host.cjs <dataFolder>');
  process.exit(2);
}
fs.mkdirSync(data, { recursive: true });

const page = '<!doctype html><meta charset="utf-8"><title>Folia</title>' +
  '<body style="font-family:sans-serif;margin:40px"><h1>Folia</h1><p>Folia 本地服务替身正在运行。</p></body>';

const server = http.createServer((request, response) => {
  const path = new URL(request.url, 'http://127.0.0.1').pathname;
  if (request.method !== 'GET' || path !== '/__classnote/start') {
    response.writeHead(404, { 'content-type': 'text/plain' });
    return response.end('not found');
  }
  const given = Buffer.from(String(request.headers['x-classnote-folia-bootstrap'] || ''));
  if (given.length !== access.length || !crypto.timingSafeEqual(given, access)) {
    response.writeHead(403, { 'content-type': 'text/plain' });
    return response.end('forbidden');
  }
  response.writeHead(200, { 'content-type': 'text/html; charset=utf-8', 'cache-control': 'no-store' });
  response.end(page);
});

server.listen(0, '127.0.0.1', () => console.log('FOLIA_READY:' + server.address().port));
process.stdin.on('end', () => process.exit(0));
process.stdin.resume();
