#!/usr/bin/env python3
"""Lets Photino.Native 4.0.22's linux-x64 library (the only version served) load on Debian 12.

The library asks glibc for GLIBC_2.38 (__isoc23_strtoll/strtoull) and libstdc++ for GLIBCXX_3.4.31
(std::string::_M_replace_cold); Debian 12 has glibc 2.36 and GCC 12's libstdc++. This builds
compat.c into libPhotinoCompat.so beside the library, makes the library need it (found through
$ORIGIN), marks those two version needs weak and lets the three symbols bind without a version,
so they come from libPhotinoCompat.so. Usage: patch.py <folder holding Photino.Native.so>.
Run again on a patched library it does nothing."""
import os, struct, subprocess, sys

MISSING = {b"GLIBC_2.38", b"GLIBCXX_3.4.31"}
PROVIDED = {b"__isoc23_strtoll", b"__isoc23_strtoull",
            b"_ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEE15_M_replace_coldEPcmPKcmm"}
COMPAT = "libPhotinoCompat.so"

folder = sys.argv[1]
lib = os.path.join(folder, "Photino.Native.so")
needed = subprocess.run(["patchelf", "--print-needed", lib], check=True, capture_output=True, text=True).stdout.split()
if COMPAT in needed:
    sys.exit(0)
subprocess.run(["gcc", "-shared", "-fPIC", "-O2", "-o", os.path.join(folder, COMPAT),
                os.path.join(os.path.dirname(os.path.abspath(__file__)), "compat.c")], check=True)
subprocess.run(["patchelf", "--set-rpath", "$ORIGIN", lib], check=True)
subprocess.run(["patchelf", "--add-needed", COMPAT, lib], check=True)

data = bytearray(open(lib, "rb").read())
shoff, = struct.unpack_from("<Q", data, 0x28)
shentsize, shnum = struct.unpack_from("<HH", data, 0x3A)
sections = [struct.unpack_from("<IIQQQQIIQQ", data, shoff + i * shentsize) for i in range(shnum)]
by_type = {s[1]: s for s in sections}
dynsym, versym, verneed = by_type[11], by_type[0x6fffffff], by_type[0x6ffffffe]
strtab = sections[dynsym[6]][4]

def string(offset):
    start = strtab + offset
    return bytes(data[start:data.index(0, start)])

weak = set()
at = verneed[4]
while True:
    _, count, _, aux, following = struct.unpack_from("<HHIII", data, at)
    a = at + aux
    for _ in range(count):
        _, flags, other, name, next_aux = struct.unpack_from("<IHHII", data, a)
        if string(name) in MISSING:
            struct.pack_into("<H", data, a + 4, flags | 2)  # VER_FLG_WEAK: not fatal when absent
            weak.add(other)
        a += next_aux
    if not following:
        break
    at += following

for i in range(dynsym[5] // 24):
    slot = versym[4] + 2 * i
    if struct.unpack_from("<H", data, slot)[0] & 0x7FFF in weak:
        name = string(struct.unpack_from("<I", data, dynsym[4] + 24 * i)[0])
        if name not in PROVIDED:
            sys.exit(f"patch.py: {name.decode()} needs a missing version and compat.c lacks it")
        struct.pack_into("<H", data, slot, 1)  # VER_NDX_GLOBAL: bind to any definition
open(lib, "wb").write(data)
