// Stand-in for the Desktop Connector's local server, which is not part of this project. It listens
// on 127.0.0.1:OBTEZA_PORT and answers GET /status with the object in
// <OBTEZA_STATE_ROOT>/connector-status.json (read on each request; an empty object when there is
// none) plus localServer from its own socket; other paths get 404. A hang or crash is made from
// outside (kill -STOP, kill).
const fs = require('fs');
const http = require('http');
const path = require('path');

const requestedPort = Number(process.env.OBTEZA_PORT);
const statusFile = path.join(process.env.OBTEZA_STATE_ROOT || '.', 'connector-status.json');

const server = http.createServer((request, response) => {
  if (request.method !== 'GET' || request.url !== '/status') {
    response.writeHead(404).end();
    return;
  }

  let status;
  try {
    status = fs.existsSync(statusFile) ? JSON.parse(fs.readFileSync(statusFile, 'utf8')) : {};
  } catch (error) {
    response.writeHead(500).end(String(error));
    return;
  }

  const { address, port } = server.address();
  status.localServer = { host: address, port, baseUrl: `http://${address}:${port}`, requestedPort };
  response.writeHead(200, { 'Content-Type': 'application/json' }).end(JSON.stringify(status));
});

server.listen(requestedPort, '127.0.0.1');
