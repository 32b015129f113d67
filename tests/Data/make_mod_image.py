#!/usr/bin/env python3
"""Writes a small ACR-NEMA MOD disk image (512-byte blocks) in the layout the Acrnema/Access decoders read.

Usage: python3 make_mod_image.py OUT.img [--uids] [--private] [--shadow]
(--uids: each object also carries the SOP class, SOP instance, study and series UIDs of its object key and the rest of
the pixel module (bits stored, high bit, pixel representation), as objects written by a DICOM-aware system do; the
PIIM view normalizes an object by its SOP class.
--private: the object key's 16-byte field (0018,0015) is described as the private (0009,1001), which no dictionary knows.
--shadow: each object ends with a shadow attribute (8001,0001) of 8 bytes after its pixel data.)
Block addresses count 512-byte blocks; every structure fills whole 1024-byte sectors (two blocks each):
  0 VOL1 volume label, 2 VOL2 user label 1 (key descriptors, directory table at 10), 4 VOL3 user label 2,
  10/12 directory table entries (the last one valid), 14 a slot with status byte 1 (end of the table),
  20 PKEY directory (10 patients over two sectors; the last 8 share the DOBJ directory of the second),
  24/26 DOBJ directories, 30/32/34 ACR-NEMA objects (each led by (0008,0001) Length to End).
All numbers are little endian (an object's image number (0020,0013) a 32-bit binary number, as the object decoder
reads an integer attribute); strings are space padded. Key fields are text, numbers too: the key decoder reads each as one.
"""
import struct
import sys

SECTOR = 1024


def s(text, n):
    return text.encode("latin-1").ljust(n, b" ")[:n]


def sector(data, count=1):
    assert len(data) <= count * SECTOR, len(data)
    return data.ljust(count * SECTOR, b"\0")


def tag(group, element):
    return struct.pack("<HH", group, element)


PKEY = [((0x0010, 0x0010), 64), ((0x0010, 0x0020), 16), ((0x0010, 0x0030), 8),
        ((0x0010, 0x0040), 2), ((0x0008, 0x0020), 8), ((0x0020, 0x0010), 8)]
OKEY = [((0x0008, 0x0016), 26), ((0x0008, 0x0018), 26), ((0x0008, 0x0020), 8), ((0x0008, 0x0030), 6),
        ((0x0008, 0x0060), 2), ((0x0018, 0x0015), 16), ((0x0020, 0x000D), 26), ((0x0020, 0x000E), 26),
        ((0x0020, 0x0010), 8), ((0x0020, 0x0011), 4), ((0x0020, 0x0013), 4), ((0x0028, 0x0010), 2),
        ((0x0028, 0x0011), 2), ((0x0028, 0x0100), 2), ((0x7FE0, 0x0010), 2)]


def descriptor(entries):
    return b"".join(tag(*t) + struct.pack("<h", n) for t, n in entries)


def volume_label():
    return sector(s("VOL1", 4) + s("01", 2) + s("0600", 4) + struct.pack("<h", 0) + s("TESTMOD1", 8)
                  + s("2026.12.13", 10) + s("10:00:00", 8) + s("Test Hospital", 64)
                  + struct.pack("<ii", 594000, 580000) + s("IMAGEFILE", 16) + s("MOD ", 4))


def user_label1(dir_table, private=False):
    okeys = [((0x0009, 0x1001) if private and t == (0x0018, 0x0015) else t, n) for t, n in OKEY]
    return sector(s("VOL2", 4) + s("01", 2) + struct.pack("<hh", 2, dir_table)
                  + descriptor(PKEY) + descriptor(okeys) + struct.pack("<i", 40))


def user_label2():
    return sector(s("VOL3", 4) + s("01", 2) + s("2026.12.13", 10) + struct.pack("<h", 1))


def dir_entry(time, pkey_dir, pkey_kb, next_free):
    return sector(s("2026.12.13", 10) + s(time, 8) + struct.pack("<hiih", 4, next_free, pkey_dir, pkey_kb)
                  + s("  ", 2) + struct.pack("<h", 0))


def key_dir(kind, descr, records, kb=1):
    data = s(kind, 4) + struct.pack("<iih", kb, 1, len(records))
    for values, (idx, off) in records:
        data += b"".join(s(v, n) if isinstance(v, str) else v for v, (_, n) in zip(values, descr))
        data += struct.pack("<ii", idx, off)
    return sector(data, kb)


def attr(group, element, value):
    return tag(group, element) + struct.pack("<i", len(value)) + value


def acr_object(modality, number, name, pixels, uid=None, shadow=False):
    uids = (attr(0x0008, 0x0016, s("1.2.840.10008.5.1.4.1.1.7", 26)) + attr(0x0008, 0x0018, s(uid, 12))) if uid else b""
    bits = (attr(0x0028, 0x0101, struct.pack("<H", 12)) + attr(0x0028, 0x0102, struct.pack("<H", 11))
            + attr(0x0028, 0x0103, struct.pack("<H", 0))) if uid else b""
    study = (attr(0x0020, 0x000D, s("1.2.3.4", 8)) + attr(0x0020, 0x000E, s("1.2.3.4.1", 10))) if uid else b""
    rest = (attr(0x0008, 0x0010, s("ACR-NEMA 2.0", 12)) + uids + attr(0x0008, 0x0060, s(modality, 2))
            + attr(0x0010, 0x0010, s(name, len(name) + len(name) % 2)) + study + attr(0x0020, 0x0013, struct.pack("<i", number))
            + attr(0x0028, 0x0010, struct.pack("<H", 4)) + attr(0x0028, 0x0011, struct.pack("<H", 4))
            + attr(0x0028, 0x0100, struct.pack("<H", 16)) + bits + attr(0x7FE0, 0x0010, pixels)
            + (attr(0x8001, 0x0001, bytes(range(8))) if shadow else b""))
    return sector(attr(0x0008, 0x0001, struct.pack("<i", len(rest))) + rest)


def okey(modality, number, uid):
    return [s("1.2.840.10008.5.1.4.1.1.7", 26), s(uid, 26), "20261213", "100000", modality, "",
            s("1.2.3.4", 26), s("1.2.3.4.1", 26), "1", s(str(number), 4), s(str(number), 4),
            "4", "4", "16", "0"]


def main(path, uids=False, private=False, shadow=False):
    blocks = {
        0: volume_label(),
        2: user_label1(10, private),
        4: user_label2(),
        10: dir_entry("09:00:00", 20, 1, 30),
        12: dir_entry("10:00:00", 20, 2, 36),
        14: sector(b"\1"),
        20: key_dir("PKEY", PKEY, [(["Doe^John", "P001", "19700101", "M", "20261213", "S1"], (24, 1)),
                                   (["Roe^Jane", "P002", "19800202", "F", "20261213", "S2"], (26, 1))]
                                  + [(["Test^Patient%d" % i, "P%03d" % i, "19900101", "O", "20261213", "S%d" % i], (26, 1))
                                     for i in range(3, 11)], 2),
        24: key_dir("DOBJ", OKEY, [(okey("OT", 1, "1.2.3.4.1.1"), (30, 1)), (okey("OT", 2, "1.2.3.4.1.2"), (32, 1))]),
        26: key_dir("DOBJ", OKEY, [(okey("MR", 1, "1.2.3.5.1.1"), (34, 1))]),
        30: acr_object("OT", 1, "Doe^John", bytes(range(32)), uids and "1.2.3.4.1.1", shadow),
        32: acr_object("OT", 2, "Doe^John", bytes(range(32, 64)), uids and "1.2.3.4.1.2", shadow),
        34: acr_object("MR", 1, "Roe^Jane", bytes(range(64, 96)), uids and "1.2.3.5.1.1", shadow),
    }
    with open(path, "wb") as out:
        for block in sorted(blocks):
            out.seek(block * 512)
            out.write(blocks[block])


if __name__ == "__main__":
    main(sys.argv[1], "--uids" in sys.argv[2:], "--private" in sys.argv[2:], "--shadow" in sys.argv[2:])
