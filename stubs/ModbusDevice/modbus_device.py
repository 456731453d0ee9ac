# Stand-in for the Modbus TCP alarm devices (Maxibus, ADAM-6060): a pymodbus 3.0 server with
# coils, discrete inputs and holding registers, addresses 0..65535 (0-based, as sent on the wire).
# Usage: /usr/bin/python3 modbus_device.py [IP] [PORT]   (default 127.0.0.1 502)
# Stdin lines (0-based addresses):
#   co ADDR VALUE | di ADDR VALUE | hr ADDR VALUE   set a value, answered with ok once it is in place
#   get co ADDR   | get di ADDR   | get hr ADDR     print the value (coils/inputs as 0/1)
import asyncio
import sys
import threading

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartAsyncTcpServer

FC = {"co": 1, "di": 2, "hr": 3}


def block():
    return ModbusSequentialDataBlock(0, [0] * 65536)


def read_stdin(slave):
    for line in sys.stdin:
        parts = line.split()
        try:
            if len(parts) == 3 and parts[0] == "get":
                value = slave.getValues(FC[parts[1]], int(parts[2]), 1)[0]
                print(int(value), flush=True)
            elif len(parts) == 3:
                slave.setValues(FC[parts[0]], int(parts[1]), [int(parts[2])])
                print("ok", flush=True)
        except (KeyError, ValueError, IndexError) as exc:
            print("error", exc, flush=True)


async def main():
    ip = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 502
    slave = ModbusSlaveContext(di=block(), co=block(), hr=block(), ir=block(), zero_mode=True)
    context = ModbusServerContext(slaves=slave, single=True)
    server = await StartAsyncTcpServer(context=context, address=(ip, port),
                                       defer_start=True, allow_reuse_address=True)
    task = asyncio.create_task(server.serve_forever())
    await server.serving
    print("ready", flush=True)
    threading.Thread(target=read_stdin, args=(slave,), daemon=True).start()
    await task


asyncio.run(main())
