#!/usr/bin/env python3
"""Stand-in for the firmware files of the update server: builds, next to this script, one zip per
device of update.xml, holding a .dfu file (a made-up payload with a valid DFU 1.1 suffix for
VID 0x1313 and the device's PID, bcdDevice from the firmware version)."""
import io, os, struct, zipfile, zlib

HERE = os.path.dirname(os.path.abspath(__file__))
FIRMWARE = {"upTEMP_1.2.4": (0x80F8, 0x0124), "upTEC_2.0.1": (0x80F9, 0x0201)}

for name, (pid, bcd) in FIRMWARE.items():
    payload = bytes((i * 31 + pid) & 0xFF for i in range(4096))
    body = payload + struct.pack("<HHHH", bcd, pid, 0x1313, 0x0100) + b"UFD" + bytes([16])
    dfu = body + struct.pack("<I", ~zlib.crc32(body) & 0xFFFFFFFF)
    with zipfile.ZipFile(os.path.join(HERE, name + ".zip"), "w") as archive:
        archive.writestr(name + ".dfu", dfu)
