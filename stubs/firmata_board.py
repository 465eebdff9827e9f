#!/usr/bin/env python3
"""Stand-in for an Arduino running StandardFirmata 2.3 on a USB serial port; the device itself is
not rebuilt. It opens a pseudo-terminal, links PATH to it and answers as such a board does,
printing one line for each thing it does.

    firmata_board.py PATH [COMMAND...]

With a COMMAND it runs it and ends when it ends. Without one it runs until its standard input
closes, taking a reading from each line: 'A3 700' sets analog pin 3 to 700, 'D2 1' sets input
pin 2 high. Like a board that resets when its port is opened again, it forgets modes and
reports when the port is closed.
"""
import os
import select
import signal
import subprocess
import sys
import time
import tty

MAJOR, MINOR, FIRMWARE = 2, 3, "StandardFirmata"
MODES = {0: "INPUT", 1: "OUTPUT", 2: "ANALOG", 3: "PWM", 4: "SERVO"}
OUTPUT, SERVO = 1, 4
# Length of each message by its command byte, or by its command nibble where the low nibble is a
# pin or port.
LENGTHS = {0xF4: 3, 0xF9: 1, 0xFF: 1}
NIBBLE_LENGTHS = {0x90: 3, 0xE0: 3, 0xC0: 2, 0xD0: 2}


def say(text):
    print(text, flush=True)


def to_7bit_pair(value):
    return [value & 0x7F, (value >> 7) & 0x7F]


def from_7bit_pairs(data):
    return [data[i] | (data[i + 1] << 7) for i in range(0, len(data) - 1, 2)]


class Board:
    def __init__(self, master):
        self.master = master
        self.message = []
        self.readings = {}
        self.inputs = 0
        self.reset()

    def reset(self):
        self.modes = {}
        self.analog_reports = set()
        self.digital_reports = {}
        self.interval = 0.019

    def send(self, data):
        os.write(self.master, bytes(data))

    def feed(self, data):
        for b in data:
            if self.message[:1] == [0xF0] or (self.message and b < 0x80):
                self.message.append(b)
            elif b >= 0x80:
                self.message = [b]
            else:
                continue
            command = self.message[0]
            if command == 0xF0:
                complete = len(self.message) > 1 and b == 0xF7
            else:
                complete = len(self.message) == LENGTHS.get(command, NIBBLE_LENGTHS.get(command & 0xF0))
            if complete:
                self.handle(self.message)
                self.message = []

    def handle(self, message):
        command, low = message[0], message[0] & 0x0F
        data = from_7bit_pairs(message[1:])[0] if len(message) == 3 else None
        if command == 0xF0:
            self.sysex(message[1], message[2:-1])
        elif command == 0xF9:
            self.send([0xF9, MAJOR, MINOR])
            say("protocol version %d.%d sent" % (MAJOR, MINOR))
        elif command == 0xFF:
            self.reset()
            say("reset")
        elif command == 0xF4:
            self.modes[message[1]] = message[2]
            say("pin %d mode %s" % (message[1], MODES.get(message[2], message[2])))
        elif command & 0xF0 == 0x90:
            for pin in range(8 * low, 8 * low + 8):
                if self.modes.get(pin) == OUTPUT:
                    say("pin %d %s" % (pin, "HIGH" if data >> (pin - 8 * low) & 1 else "LOW"))
        elif command & 0xF0 == 0xE0:
            if self.modes.get(low) == SERVO:
                say("servo %d at %d" % (low, data))
            else:
                say("pin %d analog write %d" % (low, data))
        elif command & 0xF0 == 0xC0:
            (self.analog_reports.add if message[1] else self.analog_reports.discard)(low)
            say("report analog pin %d %s" % (low, "on" if message[1] else "off"))
        elif command & 0xF0 == 0xD0:
            self.digital_reports.pop(low, None)
            if message[1]:
                self.digital_reports[low] = None
                self.report_digital()
            say("report digital port %d %s" % (low, "on" if message[1] else "off"))

    def sysex(self, command, data):
        if command == 0x79:
            name = [b for c in FIRMWARE for b in to_7bit_pair(ord(c))]
            self.send([0xF0, 0x79, MAJOR, MINOR] + name + [0xF7])
            say("firmware %d.%d %s sent" % (MAJOR, MINOR, FIRMWARE))
        elif command == 0x70 and data:
            say("servo %d config %s" % (data[0], "/".join(str(v) for v in from_7bit_pairs(data[1:]))))
        elif command == 0x7A and data:
            milliseconds = from_7bit_pairs(data)[0]
            self.interval = milliseconds / 1000.0
            say("sampling interval %d ms" % milliseconds)

    def report_digital(self):
        for port, sent in self.digital_reports.items():
            levels = (self.inputs >> (8 * port)) & 0xFF
            if levels != sent:
                self.send([0x90 | port] + to_7bit_pair(levels))
                self.digital_reports[port] = levels

    def report_analog(self):
        for pin in sorted(self.analog_reports):
            self.send([0xE0 | pin] + to_7bit_pair(self.readings.get(pin, 0)))

    def read(self, line):
        pin, value = map(int, line[1:].split())
        if line.startswith("A"):
            self.readings[pin] = value
            say("analog pin %d reads %d" % (pin, value))
        elif line.startswith("D"):
            self.inputs = self.inputs | (1 << pin) if value else self.inputs & ~(1 << pin)
            say("input pin %d %s" % (pin, "HIGH" if value else "LOW"))
            self.report_digital()

    def run(self, child):
        poller = select.poll()
        poller.register(self.master, select.POLLIN)
        stdin, pending = sys.stdin.fileno(), b""
        if child is None:
            poller.register(stdin, select.POLLIN)
        next_sample = time.monotonic()
        while child is None or child.poll() is None:
            events = dict(poller.poll(max(0.0, next_sample - time.monotonic()) * 1000))
            port_events = events.get(self.master, 0)
            if port_events & select.POLLIN:
                try:
                    self.feed(os.read(self.master, 4096))
                except OSError:
                    pass
            if port_events & select.POLLHUP:
                # Nothing holds the port open: forget modes and reports, so nothing is sent.
                self.reset()
                time.sleep(0.01)
            if stdin in events:
                chunk = os.read(stdin, 4096)
                if not chunk:
                    return
                *lines, pending = (pending + chunk).split(b"\n")
                for line in lines:
                    if line.strip():
                        self.read(line.decode())
            if time.monotonic() >= next_sample:
                self.report_analog()
                next_sample = time.monotonic() + self.interval


def main():
    path, command = sys.argv[1], sys.argv[2:]
    master, slave = os.openpty()
    tty.setraw(slave)
    device = os.ttyname(slave)
    os.close(slave)
    if os.path.islink(path):
        os.unlink(path)
    os.symlink(device, path)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(143))
    try:
        say("board on %s (%s)" % (path, device))
        child = subprocess.Popen(command) if command else None
        Board(master).run(child)
        return child.returncode if child else 0
    finally:
        os.unlink(path)


if __name__ == "__main__":
    sys.exit(main())
