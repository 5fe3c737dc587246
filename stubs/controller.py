#!/usr/bin/env python3
"""Stand-in for the controller at the other end of VeldaNia's serial line (a device, not rebuilt).

Opens a raw pseudo-terminal, points the port setting COM1 at it, starts the program from the
build's output folder and answers each byte with the top bit set (the program's sync byte) with
one 48-byte frame: 0xAA, 0x55, data bytes 2 to 46 as last set, and byte 47 the sum of bytes 0 to
46 modulo 256. Data bytes are set with OFFSET=VALUE words, on the command line and on lines of
standard input while it runs. It ends when the program ends."""
import os, pty, select, subprocess, sys, threading, tty

data = bytearray(48)


def set_bytes(words):
    for word in words:
        offset, value = word.split("=")
        data[int(offset, 0)] = int(value, 0)


def read_input():
    for line in sys.stdin:
        set_bytes(line.split())


set_bytes(sys.argv[1:])
master, slave = pty.openpty()
tty.setraw(slave)
folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "VeldaNia", "bin", "Debug", "net48")
program = subprocess.Popen(["mono", "VeldaNia.exe"], cwd=folder, env=dict(os.environ, COM1=os.ttyname(slave)))
threading.Thread(target=read_input, daemon=True).start()
while program.poll() is None:
    if select.select([master], [], [], 0.2)[0]:
        for byte in os.read(master, 64):
            if byte & 0x80:
                frame = bytes([0xAA, 0x55]) + data[2:47]
                os.write(master, frame + bytes([sum(frame) % 256]))
