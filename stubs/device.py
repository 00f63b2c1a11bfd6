#!/usr/bin/env python3
"""Stand-in for the controller that SerialDevice drives: a plain stand-in, not the device.

  device.py tcp PORT   listens on 127.0.0.1:PORT
  device.py tty PATH   opens a pseudo-terminal in raw mode and links PATH to its slave end

For each frame it receives (from STX 2 to ETX 3) it checks the checksum the way
SerialDevice.CommandSintaxGenerate makes it: the byte values from the message number through the
command text, summed, modulo 100, as the two digits before ETX. A good frame is answered, in one
write, with ACK (6) followed by the frame exactly as received; a bad one with NAK (21) alone.
"""
import os
import pty
import socketserver
import sys
import termios
import time
import tty

STX, ETX, ACK, NAK = 2, 3, 6, 21


class Framer:
    """Collects bytes into frames and gives the answer to each frame completed."""

    def __init__(self):
        self.frame = None

    def feed(self, data):
        answers = []
        for byte in data:
            if byte == STX:
                self.frame = bytearray()
            if self.frame is None:
                continue
            self.frame.append(byte)
            if byte == ETX:
                answers.append(answer(bytes(self.frame)))
                self.frame = None
        return answers


def answer(frame):
    body, checksum = frame[1:-3], frame[-3:-1]
    if len(frame) >= 7 and checksum == b"%02d" % (sum(body) % 100):
        return bytes([ACK]) + frame
    return bytes([NAK])


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        framer = Framer()
        while True:
            data = self.request.recv(4096)
            if not data:
                return
            for reply in framer.feed(data):
                self.request.sendall(reply)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def serve_tty(path):
    master, slave = pty.openpty()
    tty.setraw(slave)
    initial = termios.tcgetattr(slave)
    name = os.ttyname(slave)
    os.close(slave)
    if os.path.islink(path):
        os.remove(path)
    os.symlink(name, path)
    framer = Framer()
    while True:
        try:
            data = os.read(master, 4096)
        except OSError:
            # EIO: no client holds the slave end. A pty keeps a client's settings, and glibc
            # refuses to set again what the pty did not take (7 data bits, parity), so the
            # port is put back as it was made before the next client opens it.
            fd = os.open(name, os.O_RDWR | os.O_NOCTTY)
            termios.tcsetattr(fd, termios.TCSANOW, initial)
            os.close(fd)
            time.sleep(0.01)
            continue
        for reply in framer.feed(data):
            os.write(master, reply)


def main():
    if len(sys.argv) != 3 or sys.argv[1] not in ("tcp", "tty"):
        sys.exit("usage: device.py tcp PORT | device.py tty PATH")
    if sys.argv[1] == "tcp":
        Server(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
    else:
        serve_tty(sys.argv[2])


if __name__ == "__main__":
    main()
