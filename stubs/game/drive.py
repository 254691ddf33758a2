#!/usr/bin/env python3
"""STAND-IN for a racing game (a host these machines lack); not product code.

Plays a short drive -- pull away, shift up through the gears, brake hard from speed, shift down,
stop -- as UDP telemetry packets in the layout the program's parser for the chosen game reads,
sent to 127.0.0.1:<port>, while a process named as the game runs (a renamed copy of `sleep`) so
the program's process detection sees the game.

  python3 stubs/game/drive.py --game dirt-rally [--port 20777] [--loop] [--no-process]

Layouts (little-endian): Codemasters legacy "extradata" (DiRT Rally, DiRT 4, F1): 264 bytes,
floats speed m/s @28, throttle @116, brake @124, gear @132 (0 = N, 10 = R), rpm/10 @148.
EA WRC (custom structure): 32 bytes, u64 uid, speed m/s, throttle, brake, gear/neutral/reverse/max
index bytes, rpm, max rpm. Richard Burns Rally (NGP): 664 bytes, throttle @28, brake @32, int gear
@44 (0 = R, 1 = N), speed km/h @60, rpm @136. Forza "Data Out": Motorsport 331 bytes / Horizon
324 bytes, int race-on @0, max rpm @8, rpm @16, speed m/s @244/@256, throttle @303/@315, brake
@304/@316, gear @307/@319.
"""
import argparse
import os
import shutil
import signal
import socket
import struct
import subprocess
import sys
import tempfile
import time

GAMES = {
    # game id: (layout, default process name)
    "dirt-rally": ("codemasters", "dirtrally2"),
    "dirt-4": ("codemasters", "dirt4"),
    "f1": ("codemasters", "F1_2018"),
    "wrc": ("wrc", "WRC"),
    "richard-burns-rally": ("rbr", "RichardBurnsRally_SSE"),
    "forza": ("forza-motorsport", "ForzaMotorsport"),
    "forza-horizon": ("forza-horizon", "ForzaHorizon5"),
}

MAX_RPM = 8000.0
GEAR_TOP_KMH = [0, 45, 80, 115, 150, 185]  # upshift speed for gears 1..5


def drive(rate):
    """Yields (speed m/s, throttle, brake, gear, rpm) for one drive at `rate` samples a second."""
    dt = 1.0 / rate
    speed, gear = 0.0, 0
    for _ in range(int(rate * 1.0)):                      # idle in neutral
        yield 0.0, 0.0, 0.0, 0, 900.0
    gear = 1
    while speed * 3.6 < 140:                              # pull away and shift up
        if speed * 3.6 > GEAR_TOP_KMH[gear]:
            for _ in range(int(rate * 0.15)):             # clutch in: throttle off for the shift
                yield speed, 0.0, 0.0, gear, 3000.0
            gear += 1
        speed += 4.0 * dt
        yield speed, 1.0, 0.0, gear, rpm_for(speed, gear)
    for _ in range(int(rate * 0.5)):                      # lift
        yield speed, 0.0, 0.0, gear, rpm_for(speed, gear)
    while speed > 0:                                      # brake hard (~1.2 g), shifting down
        speed = max(0.0, speed - 11.8 * dt)
        while gear > 1 and speed * 3.6 < GEAR_TOP_KMH[gear - 1] - 10:
            gear -= 1
        yield speed, 0.0, 1.0, gear, rpm_for(speed, gear)
    for _ in range(int(rate * 1.0)):                      # stopped, back to neutral
        yield 0.0, 0.0, 0.3, 0, 900.0


def rpm_for(speed, gear):
    top = GEAR_TOP_KMH[min(gear, 5)] or 45
    return max(900.0, min(MAX_RPM, speed * 3.6 / top * MAX_RPM * 0.95))


def packet(layout, uid, speed, throttle, brake, gear, rpm):
    if layout == "codemasters":
        data = bytearray(264)
        raw_gear = 10.0 if gear < 0 else float(gear)
        for offset, value in ((28, speed), (116, throttle), (124, brake), (132, raw_gear), (148, rpm / 10), (252, MAX_RPM / 10)):
            struct.pack_into("<f", data, offset, value)
        return bytes(data)
    if layout == "wrc":
        # gear list: index 0 = neutral, 1..6 = forward, 7 = reverse
        index = 7 if gear < 0 else gear
        return struct.pack("<QfffBBBBff", uid, speed, throttle, brake, index, 0, 7, 6, rpm, MAX_RPM)
    if layout == "rbr":
        data = bytearray(664)
        struct.pack_into("<f", data, 28, throttle)
        struct.pack_into("<f", data, 32, brake)
        struct.pack_into("<i", data, 44, 0 if gear < 0 else gear + 1)
        struct.pack_into("<f", data, 60, speed * 3.6)
        struct.pack_into("<f", data, 136, rpm)
        return bytes(data)
    horizon = layout == "forza-horizon"
    data = bytearray(324 if horizon else 331)
    base = 12 if horizon else 0
    struct.pack_into("<i", data, 0, 1)
    struct.pack_into("<f", data, 8, MAX_RPM)
    struct.pack_into("<f", data, 16, rpm)
    struct.pack_into("<f", data, 244 + base, speed)
    data[303 + base] = round(throttle * 255)
    data[304 + base] = round(brake * 255)
    data[307 + base] = max(gear, 0)
    return bytes(data)


def main():
    parser = argparse.ArgumentParser(description="Stand-in racing game: plays a drive as UDP telemetry.")
    parser.add_argument("--game", required=True, choices=sorted(GAMES))
    parser.add_argument("--port", type=int, default=20777)
    parser.add_argument("--rate", type=int, default=60, help="packets per second")
    parser.add_argument("--loop", action="store_true", help="drive again and again")
    parser.add_argument("--process", help="process name to run while driving (default: the game's)")
    parser.add_argument("--no-process", action="store_true", help="send packets without a game process")
    parser.add_argument("--linger", type=float, default=0, help="seconds the process stays after the drive")
    args = parser.parse_args()

    def stop(*_):
        raise KeyboardInterrupt

    signal.signal(signal.SIGTERM, stop)
    layout, default_process = GAMES[args.game]
    process = None
    workdir = tempfile.mkdtemp(prefix="galdavan-game.")
    if not args.no_process:
        exe = os.path.join(workdir, args.process or default_process)
        shutil.copy(shutil.which("sleep"), exe)
        process = subprocess.Popen([exe, "100000"])
        print(f"game process '{os.path.basename(exe)}' running as pid {process.pid}", flush=True)
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    target = ("127.0.0.1", args.port)
    print(f"sending {args.game} ({layout}) packets to {target[0]}:{target[1]} at {args.rate} Hz", flush=True)
    uid = 0
    try:
        while True:
            last_gear = None
            for speed, throttle, brake, gear, rpm in drive(args.rate):
                uid += 1
                sock.sendto(packet(layout, uid, speed, throttle, brake, gear, rpm), target)
                if gear != last_gear:
                    print(f"  t={uid / args.rate:6.2f}s gear {gear} at {speed * 3.6:5.1f} km/h"
                          f" throttle {throttle:.1f} brake {brake:.1f}", flush=True)
                    last_gear = gear
                time.sleep(1.0 / args.rate)
            if not args.loop:
                break
        time.sleep(args.linger)
    except KeyboardInterrupt:
        pass
    finally:
        if process:
            process.kill()
            process.wait()
        shutil.rmtree(workdir, ignore_errors=True)
        print("drive over; game process ended", flush=True)


if __name__ == "__main__":
    sys.exit(main())
