#!/usr/bin/env python3
"""Writes the sample ROM that the EcuFlash stand-in's definitions (EcuFlash/rommetadata/mitsubishi/evo/90550001.xml,
which includes evo9base.xml) describe: a 1 MiB Mitsubishi ROM image for trying Live Tuner without a car.
Usage: make_sample_rom.py OUTPUT.bin"""
import struct
import sys

rom = bytearray(0x100000)


def put(address, data):
    rom[address:address + len(data)] = bytes(data)


def axis(address, raw_values):
    # the element count stands in the 2 bytes before an axis, as Populate_MapSelector reads it
    put(address - 2, struct.pack('>H', len(raw_values)))
    put(address, b''.join(struct.pack('>H', v) for v in raw_values))


put(0x5002A, bytes.fromhex('90550001'))  # xmlid
put(0x0BFF10, bytes.fromhex('12345678'))  # compared by Connect and Live Tune
put(0x0BFFF0, bytes.fromhex('9abcdef0'))  # compared by Start Logging

load_axis = [load * 32 // 10 for load in range(20, 200, 20)]  # 9 loads, scaling x*10/32
rpm_axis = [rpm * 256 // 1000 for rpm in range(500, 5500, 500)]  # 10 rpms, scaling x*1000/256

# 3D maps: a 7 byte header before the values (uint8), then for each load the values for each rpm
axis(0x60000, load_axis)
axis(0x60100, rpm_axis)
put(0x60200 - 7, [0x02, 0x06, 0x00, 0x06, 0x01, 0x09, 0x0a])
put(0x60200, [147 - 4 * x - y for x in range(9) for y in range(10)])  # AFR x 10

axis(0x61000, load_axis)
axis(0x61100, rpm_axis)
put(0x61200 - 7, [0x02, 0x06, 0x10, 0x06, 0x11, 0x09, 0x0a])
put(0x61200, [20 + 30 - 2 * x + y for x in range(9) for y in range(10)])  # timing + 20

# 2D map: a 4 byte header (uint8), one value for each rpm
axis(0x62000, [rpm * 256 // 1000 for rpm in range(1500, 5500, 500)])
put(0x62100 - 4, [0x01, 0x06, 0x20, 0x08])
put(0x62100, [4 * psi for psi in [6, 10, 14, 18, 20, 20, 19, 18]])  # psi x 4

# 1D map: one uint16 value, no header
put(0x63000, struct.pack('>H', 7000))

with open(sys.argv[1], 'wb') as f:
    f.write(rom)
