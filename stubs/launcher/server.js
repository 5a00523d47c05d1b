// Stand-in for the launcher's Node server: serves a page naming the installed version on 127.0.0.1:8787
// and stops on POST /api/shutdown. Writes nothing to stdout or stderr.
const http = require('http');
const fs = require('fs');
const path = require('path');

const version = JSON.parse(fs.readFileSync(path.join(__dirname, 'data', 'update-channel.json'), 'utf8')).version;
const server = http.createServer((req, res) => {
  if (req.method === 'POST' && req.url === '/api/shutdown') {
    res.end('ok', () => { server.close(); process.exit(0); });
  } else if (req.method === 'GET' && req.url === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end('<!doctype html><title>Everglen</title><h1>Everglen ' + version + '</h1>');
  } else {
    res.writeHead(404);
    res.end();
  }
});
server.listen(8787, '127.0.0.1');
