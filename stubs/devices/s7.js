// Stands in for a Siemens S7 PLC: a real S7 server (node-snap7) on 127.0.0.1, port from the first
// argument (default 1102), serving data blocks DB1 and DB2 of 512 bytes each.
const snap7 = require("node-snap7");

const port = Number(process.argv[2] || 1102);
const server = new snap7.S7Server();
server.SetParam(server.LocalPort, port);
server.RegisterArea(server.srvAreaDB, 1, Buffer.alloc(512));
server.RegisterArea(server.srvAreaDB, 2, Buffer.alloc(512));
// Held by the global object: once nothing refers to the server, garbage collection stops it and
// node exits.
global.server = server;
server.StartTo("127.0.0.1", (err) => {
    if (err) {
        console.error(server.ErrorText(err));
        process.exit(1);
    }
    console.log(`s7 device on 127.0.0.1:${port}`);
});
