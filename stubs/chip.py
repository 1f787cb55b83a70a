#!/usr/bin/env python3
"""Stand-in for the BLE chips on one serial port: a pseudo-terminal linked at PORT that speaks the
chip's download protocol (sync, erase, RAM load, run, CRC-checked flash writes) for COUNT chips one
after another. Each chip has a 512 KiB flash image from 0x18000000, erased to 0xFF. Once a chip has
had flash writes, the next sync means the next chip is in: the finished image is saved as
chipN.bin in DIR. After the last chip no sync is answered. With BAD, the data of flash write
number BAD arrives with its first byte changed, as line noise would leave it, so its CRC fails.

usage: chip.py PORT COUNT DIR [BAD]
"""
import os
import sys
import tty
import zlib

FLASH_BASE = 0x18000000
FLASH_SIZE = 0x80000


def main():
    port, count, folder = sys.argv[1], int(sys.argv[2]), sys.argv[3]
    bad = int(sys.argv[4]) if len(sys.argv) > 4 else 0
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)

    def read(n):
        data = b""
        while len(data) < n:
            data += os.read(master, n - len(data))
        return data

    def reply(code, body=b""):
        os.write(master, bytes([0xA5, 0xA5, code, 0x00]) + body + b"\xe5")

    chip, written, writes = 1, False, 0
    flash = bytearray(b"\xff" * FLASH_SIZE)
    while True:
        b = read(1)[0]
        if chip > count:
            continue
        if b == 0x55:
            if written:
                path = os.path.join(folder, "chip%d.bin" % chip)
                with open(path + ".tmp", "wb") as f:
                    f.write(flash)
                os.replace(path + ".tmp", path)  # whole, once it is there
                chip, written = chip + 1, False
                flash = bytearray(b"\xff" * FLASH_SIZE)
                if chip > count:
                    continue
            os.write(master, b"\xaa")
        elif b == 0x5A and read(1)[0] == 0x5A:
            cmd = int.from_bytes(read(2), "little")
            if cmd == 0x11:
                flash = bytearray(b"\xff" * FLASH_SIZE)
                reply(0x91)
            elif cmd == 0x04:
                reply(0x84)
            elif cmd in (0x02, 0x10):
                addr = int.from_bytes(read(4), "little")
                data = read(int.from_bytes(read(4), "little"))
                if cmd == 0x02:
                    reply(0x82)
                    continue
                writes += 1
                if writes == bad:
                    data = bytes([data[0] ^ 0xFF]) + data[1:]
                crc = zlib.crc32(data)
                if crc == int.from_bytes(read(4), "little"):
                    flash[addr - FLASH_BASE:addr - FLASH_BASE + len(data)] = data
                    written = True
                reply(0x90, crc.to_bytes(4, "little"))


if __name__ == "__main__":
    main()
