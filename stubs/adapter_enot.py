#!/usr/bin/env python3
"""Stand-in for the remote adapter "ЕНОТ" (a server that can't be had here).

An MLLP server on 127.0.0.1 that prints each HL7 message it receives and answers with an ACK:
MSA|AA and the message's control id (MSH-10), or MSA|AE when the message has no specimen id
(OBR-3) or no OBX. Bare connects, such as the client's availability checks, are fine.
Usage: python3 stubs/adapter_enot.py [port]   (default 2575)
"""
import socketserver
import sys
import time

SB, EB, CR = b"\x0b", b"\x1c", b"\r"


def fields(message, name):
    return [seg.split("|") for seg in message.split("\r") if seg.startswith(name + "|")]


def build_ack(message):
    msh = (fields(message, "MSH") or [[""] * 12])[0] + [""] * 12
    obr = (fields(message, "OBR") or [[""] * 4])[0] + [""] * 4
    if not obr[3]:
        code, text = "AE", "Specimen ID (OBR-3) missing"
    elif not fields(message, "OBX"):
        code, text = "AE", "No OBX results"
    else:
        code, text = "AA", "Message accepted"
    stamp = time.strftime("%Y%m%d%H%M%S")
    return (f"MSH|^~\\&|ENOT||{msh[2]}|{msh[3]}|{stamp}||ACK^R01|ACK{stamp}|P|2.3.1\r"
            f"MSA|{code}|{msh[9]}|{text}\r")


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        buffer = b""
        while True:
            data = self.request.recv(4096)
            if not data:
                return
            buffer += data
            while SB in buffer and EB in buffer:
                start = buffer.index(SB)
                end = buffer.index(EB, start)
                message = buffer[start + 1:end].decode("utf-8", "replace")
                buffer = buffer[end + 1:].lstrip(CR)
                print("=== received ===\n" + message.replace("\r", "\n"), flush=True)
                ack = build_ack(message)
                print("=== ACK ===\n" + ack.replace("\r", "\n"), flush=True)
                self.request.sendall(SB + ack.encode("utf-8") + EB + CR)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 2575
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", port), Handler) as server:
        print(f"ЕНОТ stand-in listening on 127.0.0.1:{port}", flush=True)
        server.serve_forever()
