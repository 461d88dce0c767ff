#!/usr/bin/env python3
# Stand-in for the communication node (CN) server, the partner of the VN server's command connector.
# Usage: python3 cnserver.py <port> [upstream-records-file]
# It connects to 127.0.0.1:<port> (retrying until the VN server listens), prints each request and each
# write (WRITE <phi> <hex>), and serves reads from the upstream records file, whose format is:
#   one record per line: <phi> <index> <hex>      (blank lines and lines starting with '#' are ignored)
# The hex is relayed as is. Requests:  SENDDV;LENGTH=<8 digits>;<SENDPACKET|READPACKET|READPUBLIC>;<contents>
# (contents: KEY=VALUE pairs joined by ';', LENGTH = number of characters of the contents).
# Replies: RESPDV;LENGTH=<8 digits>;<command>;<payload> (LENGTH = payload length; 00000000 marks an error,
# the payload then being the error text).
import socket
import sys
import time

TRAILER = "0" * 10  # stands for the 5-byte security trailer that the connector strips from a read


def load_records(path):
    records = {}
    with open(path) as f:
        for line in f:
            parts = line.split()
            if parts and not parts[0].startswith("#"):
                records[(int(parts[0]), int(parts[1]))] = parts[2] if len(parts) > 2 else ""
    return records


def answer(command, contents, records):
    values = dict(pair.split("=", 1) for pair in contents.split(";"))
    if command == "SENDPACKET":
        print("WRITE %s %s" % (values["PHI"], values["DATA"]), flush=True)
        return "OK"
    if command == "READPACKET":
        return records.get((int(values["PHI"]), int(values["INDEX"])), "") + TRAILER
    if command == "READPUBLIC":
        return "00" * int(values["RESPLEN"])
    raise ValueError("unknown command " + command)


def reply(sock, command, payload, error=False):
    text = "RESPDV;LENGTH=%08d;%s;%s" % (0 if error else len(payload), command, payload)
    sock.sendall(text.encode("ascii"))


def serve(sock, records):
    buf = ""
    while True:
        data = sock.recv(4096)
        if not data:
            return
        buf += data.decode("ascii")
        while buf.count(";") >= 3:
            kind, length, command, rest = buf.split(";", 3)
            try:
                if kind != "SENDDV" or not length.startswith("LENGTH="):
                    raise ValueError("bad request header")
                size = int(length[7:])
            except ValueError as e:
                print("REQUEST %s" % buf, flush=True)
                reply(sock, command, "Cannot parse request: %s" % e, True)
                buf = ""
                break
            if len(rest) < size:
                break
            contents, buf = rest[:size], rest[size:]
            print("REQUEST %s;%s;%s;%s" % (kind, length, command, contents), flush=True)
            try:
                reply(sock, command, answer(command, contents, records))
            except (ValueError, KeyError) as e:
                reply(sock, command, "Cannot process request: %s" % e, True)


def main():
    port = int(sys.argv[1])
    records = load_records(sys.argv[2]) if len(sys.argv) > 2 else {}
    while True:
        try:
            sock = socket.create_connection(("127.0.0.1", port))
            break
        except OSError:
            time.sleep(0.2)
    print("CONNECTED %d" % port, flush=True)
    try:
        serve(sock, records)
    except ConnectionError:
        pass
    sock.close()


if __name__ == "__main__":
    main()
