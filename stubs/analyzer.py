#!/usr/bin/env python3
"""Stand-in for the Dymind hematology analyzer (a device).

Sends an HL7 file MLLP-framed to the client's TCP port, as the analyzer does, and prints the ACK.
Line ends in the file are turned into the segment separator \\r.
Usage: python3 stubs/analyzer.py [file] [host] [port]   (defaults: stubs/sample_oru_r01.hl7 127.0.0.1 5100)
"""
import os
import socket
import sys

path = sys.argv[1] if len(sys.argv) > 1 else os.path.join(os.path.dirname(__file__), "sample_oru_r01.hl7")
host = sys.argv[2] if len(sys.argv) > 2 else "127.0.0.1"
port = int(sys.argv[3]) if len(sys.argv) > 3 else 5100

with open(path, encoding="utf-8") as f:
    message = "\r".join(line.rstrip("\r\n") for line in f if line.strip()) + "\r"

with socket.create_connection((host, port), timeout=30) as conn:
    conn.sendall(b"\x0b" + message.encode("utf-8") + b"\x1c\r")
    ack = b""
    while b"\x1c" not in ack:
        data = conn.recv(4096)
        if not data:
            break
        ack += data
print(ack.strip(b"\x0b\x1c\r").decode("utf-8", "replace").replace("\r", "\n"))
