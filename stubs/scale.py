"""Stand-in for a CAS-style scale, a device: serves one weight in one protocol over TCP (127.0.0.1) or a pseudo-terminal.

python3 stubs/scale.py PROTOCOL WEIGHT [--unit UNIT] [--net] (--tcp PORT | --serial NAME)
CI_UNIVERSAL and MWP stream their line; DB2_NEW, ADH15 and DB2 answer each request (formats read off src/GetWeight.cs).
"""
import argparse
import os
import socket
import threading
import time
import tty

parser = argparse.ArgumentParser()
parser.add_argument("protocol", choices=["CI_UNIVERSAL", "DB2_NEW", "ADH15", "MWP", "DB2"])
parser.add_argument("weight")
parser.add_argument("--unit", default="kg")
parser.add_argument("--net", action="store_true")
where = parser.add_mutually_exclusive_group(required=True)
where.add_argument("--tcp", type=int, metavar="PORT")
where.add_argument("--serial", metavar="NAME")
args = parser.parse_args()

header = ("ST,NT," if args.net else "ST,GS,").encode()
unit = args.unit.ljust(2).encode()
packet = b"\x01\x02S" + args.weight.rjust(7).encode() + unit + b"\r\n\x03"  # DB2_NEW sends it after 06
DB2_REQUEST = b"\x01\x02\x01\xf2\xe2\x03\x04\x07"
line = {"CI_UNIVERSAL": header + args.weight.rjust(12).encode() + unit + b"\r\n",
        "MWP": header + args.weight.rjust(8).encode() + unit + b"\r\n"}.get(args.protocol)


def answer(request):
    if args.protocol == "DB2_NEW" and request.endswith(b"\x05\x11"):
        return b"\x06" + packet
    if args.protocol == "ADH15" and request.endswith(b"\x05"):
        return b"\x06"
    if args.protocol == "ADH15" and request.endswith(b"\x11"):
        return packet
    if args.protocol == "DB2" and request.endswith(DB2_REQUEST):
        return b"\x01\x02*" + b"%011d" % round(float(args.weight) * 100) + b"\x04\x06"


def serve(recv, send):
    try:
        while line:
            send(line)
            time.sleep(0.03)
        request = b""
        while True:
            data = recv()
            if not data:
                return
            for byte in data:
                request += bytes([byte])
                reply = answer(request)
                if reply:
                    send(reply)
                    request = b""
    except OSError:
        return


if args.tcp is not None:
    server = socket.create_server(("127.0.0.1", args.tcp))
    print("listening", flush=True)
    while True:
        client = server.accept()[0]
        threading.Thread(target=serve, args=(lambda c=client: c.recv(64), client.sendall), daemon=True).start()
else:
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.serial):
        os.unlink(args.serial)
    os.symlink(os.ttyname(slave), args.serial)
    print("listening", flush=True)
    serve(lambda: os.read(master, 64), lambda data: os.write(master, data))
