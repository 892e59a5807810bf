#!/usr/bin/env python3
"""Build step of the EtcCompress stand-in: GNU ld reads '@' in a symbol name as a symbol version, so
the library is linked with '$' in the decorated names (and --hash-style=sysv); this puts the '@' back
in its dynamic symbol names and rebuilds the hash table that dlsym searches. Usage: export_names.py LIB"""
import struct, sys

path = sys.argv[1]
data = bytearray(open(path, "rb").read())
shoff, = struct.unpack_from("<Q", data, 0x28)
shentsize, shnum = struct.unpack_from("<HH", data, 0x3A)
sections = [struct.unpack_from("<IIQQQQIIQQ", data, shoff + i * shentsize) for i in range(shnum)]
SHT_HASH, SHT_DYNSYM = 5, 11
dynsym = next(s for s in sections if s[1] == SHT_DYNSYM)
hash_section = next(s for s in sections if s[1] == SHT_HASH)
dynstr = sections[dynsym[6]]


def name_of(offset):
    end = data.index(0, dynstr[4] + offset)
    return data[dynstr[4] + offset:end]


def elf_hash(name):
    h = 0
    for c in name:
        h = ((h << 4) + c) & 0xFFFFFFFF
        g = h & 0xF0000000
        h = (h ^ (g >> 24)) & ~g
    return h


count = dynsym[5] // dynsym[9]
names = []
for i in range(count):
    offset, = struct.unpack_from("<I", data, dynsym[4] + i * dynsym[9])
    name = name_of(offset)
    if name.startswith(b"?dmp"):
        name = name.replace(b"$", b"@")
        data[dynstr[4] + offset:dynstr[4] + offset + len(name)] = name
    names.append(name)

nbucket, nchain = struct.unpack_from("<II", data, hash_section[4])
buckets, chains = [0] * nbucket, [0] * nchain
for i in range(1, count):
    b = elf_hash(names[i]) % nbucket
    chains[i], buckets[b] = buckets[b], i
struct.pack_into("<%dI" % (nbucket + nchain), data, hash_section[4] + 8, *buckets, *chains)
open(path, "wb").write(bytes(data))
