#!/usr/bin/env python3
# Stand-in for the I/O controller: answers the controller's serial protocol on a pseudo-terminal
# whose slave end is linked at LINK, so that the driver finds it among the serial ports.
# python3 stubs/controller.py LINK [--version V] [MODULE,PIN=VALUE ...]
import os
import pty
import re
import sys
import tty

MODULES = range(1, 5)
PINS = range(1, 9)


def valid(module, pin):
    return int(module) in MODULES and int(pin) in PINS


def pairs_valid(pairs):
    return all(re.fullmatch(r"(\d+),(\d+)", pair) and valid(*pair.split(",")) for pair in pairs)


def numbers(texts):
    try:
        [float(text) for text in texts]
        return True
    except ValueError:
        return False


def answer(line, version, readings):
    match = re.fullmatch(r"SET(\d+),(\d+),[HL]", line)
    if match:
        return ["ACK" if valid(*match.groups()) else "NACK"]
    match = re.fullmatch(r"GET(\d+),(\d+)", line)
    if match:
        if not valid(*match.groups()):
            return ["NACK", "NACK"]
        return [readings.get("%d,%d" % tuple(map(int, match.groups())), "0"), "ACK"]
    if line == "UCMCONTROL":
        return ["CONTROLLER " + version]
    if line == "HEARTBEAT":
        return ["ACK"]
    if line.startswith("HEARTBEATRESET") and ";" in line:
        off, on = line[len("HEARTBEATRESET"):].split(";", 1)
        values = off.split(",") if off else []
        off_pairs = [",".join(values[i:i + 2]) for i in range(0, len(values), 2)]
        on_pairs = on.split(";") if on else []
        return ["ACK" if pairs_valid(off_pairs + on_pairs) else "NACK"]
    match = re.fullmatch(r"PRESSURECAL((?:[^,]+,){0,2})", line)
    if match:
        return ["ACK" if numbers(match.group(1).split(",")[:-1]) else "NACK"]
    match = re.fullmatch(r"MAXPRESSURE(.+)", line)
    if match:
        return ["ACK" if numbers([match.group(1)]) else "NACK"]
    return ["NACK"]


def main():
    args = sys.argv[1:]
    link = args.pop(0)
    version = "1.0"
    if args[:1] == ["--version"]:
        version = args[1]
        args = args[2:]
    readings = dict(arg.split("=", 1) for arg in args)

    # The slave end stays open here too, so the pseudo-terminal outlives each connection.
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print("controller " + version + " at " + link, flush=True)

    pending = b""
    while True:
        pending += os.read(master, 1024)
        while b"\r" in pending:
            line, pending = pending.split(b"\r", 1)
            line = line.decode("ascii", "replace").strip()
            if not line:
                continue
            answers = answer(line, version, readings)
            # Printed before the answer is written, so the log holds it once the driver has read it.
            print(line + " -> " + " ".join(answers), flush=True)
            os.write(master, "".join(a + "\r" for a in answers).encode("ascii"))


main()
