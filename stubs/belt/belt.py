#!/usr/bin/env python3
"""STAND-IN for the GaldaVan shakebelt (a USB-serial device these machines lack).

Not the product: a small program that plays the belt's firmware on a pseudo-terminal so the
program's real serial code can talk to it. It answers the host's line protocol (IDENTIFY, PING,
SET_INTENSITY, PULSE, STOP, SAFE_STOP) and prints every line it receives with a time stamp.
When the host opens the port at the touch-reset baud (1200), the belt "resets" into an AVR109
bootloader on a NEW pty (listed the same way), keeps the pages written to it, answers read-back
from them, and on exit comes back as the belt reporting --fw-after-flash.

Ports are made visible to SerialPort.GetPortNames() through --sysdir (a folder the start script
bind-mounts over /sys/class/tty: <name>/device/tty) and /dev/<name> links to the ptys.
"""
import argparse
import datetime
import os
import select
import signal
import sys
import termios
import time

TOUCH_BAUD = termios.B1200


def log(text):
    stamp = datetime.datetime.now().strftime("%H:%M:%S.%f")[:-3]
    print(f"{stamp} {text}", flush=True)


class Port:
    """One pty published as /dev/<name> with a fake sysfs entry."""

    def __init__(self, name, sysdir, devdir):
        self.name, self.sysdir, self.devdir = name, sysdir, devdir
        self.master, self.slave = os.openpty()
        attrs = termios.tcgetattr(self.slave)
        attrs[3] &= ~(termios.ECHO | termios.ICANON | termios.ISIG | termios.IEXTEN)
        attrs[0] &= ~(termios.ICRNL | termios.IXON)
        attrs[1] &= ~termios.OPOST
        termios.tcsetattr(self.slave, termios.TCSANOW, attrs)
        self.link = os.path.join(devdir, name)
        if os.path.lexists(self.link):
            os.unlink(self.link)
        os.symlink(os.ttyname(self.slave), self.link)
        os.makedirs(os.path.join(sysdir, name, "device", "tty"), exist_ok=True)
        log(f"PORT {self.link} -> {os.ttyname(self.slave)}")

    def speed(self):
        return termios.tcgetattr(self.master)[5]

    def read(self, timeout):
        ready, _, _ = select.select([self.master], [], [], timeout)
        if not ready:
            return b""
        try:
            return os.read(self.master, 4096)
        except OSError:
            return b""

    def write(self, data):
        os.write(self.master, data)

    def close(self):
        for path in (self.link,):
            if os.path.lexists(path):
                os.unlink(path)
        entry = os.path.join(self.sysdir, self.name)
        for sub in ("device/tty", "device", ""):
            try:
                os.rmdir(os.path.join(entry, sub))
            except OSError:
                pass
        os.close(self.master)
        os.close(self.slave)
        log(f"PORT {self.link} gone")


def answer(line, state):
    """Reply to one host line as the belt's firmware would."""
    parts = line.split()
    if not parts:
        return None
    cmd, args = parts[0], parts[1:]

    def numbers(count):
        return len(args) == count and all(a.isdigit() for a in args)

    if cmd == "IDENTIFY":
        return (f"DEVICE VENDOR=GALDAVAN PRODUCT=shakebelt TYPE=SHAKEBELT FW={state['fw']} "
                "CHANNELS=1 CAP=PULSE,INTENSITY")
    if cmd == "PING":
        return "PONG"
    if cmd == "STATUS":
        return f"STATUS READY=1 FAULT=0 CURRENT_INTENSITY={state['intensity']}"
    if cmd == "SET_INTENSITY" and numbers(1) and int(args[0]) <= 100:
        state["intensity"] = int(args[0])
        return "OK"
    if cmd == "PULSE" and numbers(4) and int(args[0]) <= 100:
        return "OK"
    if cmd in ("STOP", "SAFE_STOP") and not args:
        state["intensity"] = 0
        return "OK"
    return f"ERR CODE=BAD_COMMAND MESSAGE=unknown or malformed command: {line}"


def run_belt(port, state):
    """Serve the line protocol until the host touches the port at 1200 baud."""
    buffer = b""
    while True:
        if port.speed() == TOUCH_BAUD:
            log("TOUCH-RESET seen (1200 baud): rebooting into the bootloader")
            time.sleep(0.3)
            return
        buffer += port.read(0.05)
        while b"\n" in buffer:
            raw, buffer = buffer.split(b"\n", 1)
            line = raw.decode("ascii", "replace").strip()
            if not line:
                continue
            log(f"RX {line}")
            reply = answer(line, state)
            if reply:
                port.write((reply + "\n").encode("ascii"))
                log(f"TX {reply}")


class Bootloader:
    """AVR109 (Caterina-style) bootloader over raw bytes, with an in-memory flash."""

    def __init__(self, port, signature, flash_bytes):
        self.port = port
        self.signature = signature
        self.flash = bytearray([0xFF]) * flash_bytes
        self.address = 0  # word address
        self.pending = b""

    def take(self, count, timeout=2.0):
        deadline = time.monotonic() + timeout
        while len(self.pending) < count and time.monotonic() < deadline:
            self.pending += self.port.read(0.05)
        if len(self.pending) < count:
            return None
        data, self.pending = self.pending[:count], self.pending[count:]
        return data

    def serve(self, idle_timeout):
        last = time.monotonic()
        written = read = 0
        while time.monotonic() - last < idle_timeout:
            head = self.take(1, 0.2)
            if head is None:
                continue
            last = time.monotonic()
            cmd = chr(head[0])
            if cmd == "S":
                self.port.write(b"CATERIN")
                log("BOOT S -> CATERIN")
            elif cmd == "s":
                sig = self.signature
                self.port.write(bytes([sig & 0xFF, (sig >> 8) & 0xFF, (sig >> 16) & 0xFF]))
                log(f"BOOT s -> 0x{sig:06X}")
            elif cmd in "PLe":
                if cmd == "e":
                    self.flash[:] = b"\xFF" * len(self.flash)
                self.port.write(b"\r")
                log(f"BOOT {cmd}")
            elif cmd in "TDCclxy":
                # AVR109 commands with a one-byte argument (device type, EEPROM byte, flash
                # word byte, lock bits, LED): the byte is consumed, not read as a command.
                self.take(1)
                self.port.write(b"\r")
                log(f"BOOT {cmd} (one-byte argument)")
            elif cmd == "A":
                hi_lo = self.take(2)
                self.address = (hi_lo[0] << 8) | hi_lo[1]
                self.port.write(b"\r")
            elif cmd == "B":
                hdr = self.take(3)
                size = (hdr[0] << 8) | hdr[1]
                data = self.take(size)
                start = self.address * 2
                if data is None or hdr[2] != ord("F") or start + size > len(self.flash):
                    self.port.write(b"?")
                    log(f"BOOT B rejected at 0x{start:04X}")
                    continue
                self.flash[start:start + size] = data
                self.address += size // 2
                written += size
                self.port.write(b"\r")
                log(f"BOOT B {size} bytes @0x{start:04X}")
            elif cmd == "g":
                hdr = self.take(3)
                size = (hdr[0] << 8) | hdr[1]
                start = self.address * 2
                self.port.write(bytes(self.flash[start:start + size]))
                self.address += size // 2
                read += size
                log(f"BOOT g {size} bytes @0x{start:04X}")
            elif cmd == "E":
                self.port.write(b"\r")
                log(f"BOOT E (wrote {written} bytes, read back {read} bytes): leaving the bootloader")
                return written > 0
            else:
                self.port.write(b"?")
                log(f"BOOT unknown command 0x{head[0]:02X}")
        log("BOOT idle timeout: leaving the bootloader with the old firmware")
        return False


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--name", default="ttyBELT0", help="application port name")
    parser.add_argument("--boot-name", default="ttyBELT1", help="bootloader port name")
    parser.add_argument("--fw", default="1.0.0", help="firmware version the belt reports")
    parser.add_argument("--fw-after-flash", default=None, help="version reported after a flash")
    parser.add_argument("--signature", default="0x1E9587", help="MCU signature (ATmega32U4)")
    parser.add_argument("--flash-bytes", type=int, default=32768)
    parser.add_argument("--sysdir", required=True)
    parser.add_argument("--devdir", default="/dev")
    parser.add_argument("--boot-idle-timeout", type=float, default=15.0)
    args = parser.parse_args()

    def stop(*_):
        raise KeyboardInterrupt

    signal.signal(signal.SIGTERM, stop)
    state = {"fw": args.fw, "intensity": 0}
    log(f"BELT up: FW={args.fw}")
    try:
        while True:
            port = Port(args.name, args.sysdir, args.devdir)
            try:
                run_belt(port, state)
            finally:
                port.close()
            boot_port = Port(args.boot_name, args.sysdir, args.devdir)
            try:
                flashed = Bootloader(boot_port, int(args.signature, 0), args.flash_bytes).serve(args.boot_idle_timeout)
            finally:
                boot_port.close()
            if flashed and args.fw_after_flash:
                state["fw"] = args.fw_after_flash
            log(f"BELT back: FW={state['fw']}")
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
