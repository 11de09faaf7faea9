// Stands in for a Mitsubishi PLC on the MC protocol: 3E binary frames on 127.0.0.1, port from the
// first argument (default 5002). Batch read (0401) and batch write (1401) of D words kept in
// memory; anything else gets an error end code.
const net = require("net");

const port = Number(process.argv[2] || 5002);
const D = new Uint16Array(65536);
const DEVICE_D = 0xa8;

function answer(endCode, data) {
    const out = Buffer.alloc(11 + data.length);
    out.writeUInt16BE(0xd000, 0);
    out.writeUInt8(0x00, 2);
    out.writeUInt8(0xff, 3);
    out.writeUInt16LE(0x03ff, 4);
    out.writeUInt8(0x00, 6);
    out.writeUInt16LE(2 + data.length, 7);
    out.writeUInt16LE(endCode, 9);
    data.copy(out, 11);
    return out;
}

function handle(frame) {
    const command = frame.readUInt16LE(11);
    const subcommand = frame.readUInt16LE(13);
    const head = frame.readUIntLE(15, 3);
    const device = frame.readUInt8(18);
    const points = frame.readUInt16LE(19);
    if (subcommand !== 0 || device !== DEVICE_D || head + points > D.length) {
        return answer(0xc059, Buffer.alloc(0));
    }
    if (command === 0x0401) {
        const data = Buffer.alloc(points * 2);
        for (let i = 0; i < points; i++) data.writeUInt16LE(D[head + i], i * 2);
        return answer(0, data);
    }
    if (command === 0x1401 && frame.length >= 21 + points * 2) {
        for (let i = 0; i < points; i++) D[head + i] = frame.readUInt16LE(21 + i * 2);
        return answer(0, Buffer.alloc(0));
    }
    return answer(0xc059, Buffer.alloc(0));
}

net.createServer((socket) => {
    let pending = Buffer.alloc(0);
    socket.on("data", (chunk) => {
        pending = Buffer.concat([pending, chunk]);
        while (pending.length >= 9) {
            const size = 9 + pending.readUInt16LE(7);
            if (pending.length < size) break;
            const frame = pending.subarray(0, size);
            pending = pending.subarray(size);
            socket.write(frame.length >= 21 ? handle(frame) : answer(0xc051, Buffer.alloc(0)));
        }
    });
    socket.on("error", () => socket.destroy());
}).listen(port, "127.0.0.1", () => console.log(`mc device on 127.0.0.1:${port}`));
