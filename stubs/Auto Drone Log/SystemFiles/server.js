// Stand-in for the Drone Log service, the maker's Node.js application that is not in this repository.
// GET /api/config answers with config.json as it is on disk; every other request gets public/index.html.
const http = require('http');
const fs = require('fs');
const path = require('path');

const PORT = 3010;

const app = http.createServer((request, response) => {
  if (request.method === 'GET' && request.url === '/api/config') {
    response.writeHead(200, { 'Content-Type': 'application/json' });
    response.end(fs.readFileSync(path.join(__dirname, 'config.json')));
    return;
  }

  response.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  response.end(fs.readFileSync(path.join(__dirname, 'public', 'index.html')));
});

app.listen(PORT, () => {
  console.log(`Drone Log stand-in listening on port ${PORT}`);
});
