// Stands in for a Modbus TCP PLC: unit 1 on 127.0.0.1, port from the first argument (default 1502).
// One array of words in memory: what function code 16 writes, 3 (holding) and 4 (input) read
// back; function code 2 reads the same words bit by bit as discrete inputs.
const ModbusRTU = require("modbus-serial");

const port = Number(process.argv[2] || 1502);
const words = new Uint16Array(65536);

const vector = {
    getHoldingRegister: (addr) => words[addr],
    getInputRegister: (addr) => words[addr],
    getDiscreteInput: (addr) => ((words[addr >> 4] >> (addr & 15)) & 1) === 1,
    setRegister: (addr, value) => { words[addr] = value; },
};

const server = new ModbusRTU.ServerTCP(vector, { host: "127.0.0.1", port, unitID: 1 });
server.on("initialized", () => console.log(`modbus device on 127.0.0.1:${port}`));
server.on("socketError", (err) => console.error(err.message));
