// Stand-in for the editor's local server (server.cjs), which is not in this repository.
// Only what the launcher calls: GET /api/state and the page it opens, on 127.0.0.1:5177.
const http = require("http");

const state = { uiBuild: "pgm-pvw-v2-guides-art" };

http.createServer((request, response) => {
  const path = request.url.split("?")[0];
  if (request.method === "GET" && path === "/api/state") {
    response.writeHead(200, { "Content-Type": "application/json" });
    response.end(JSON.stringify(state));
  } else if (request.method === "GET" && path === "/") {
    response.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
    response.end("<!doctype html><title>Zenvenix ATEM Supersource Editor</title><h1>Zenvenix ATEM Supersource Editor</h1>");
  } else {
    response.writeHead(404);
    response.end();
  }
}).listen(5177, "127.0.0.1", () => console.log("Servidor en http://127.0.0.1:5177"));
