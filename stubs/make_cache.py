#!/usr/bin/env python3
"""Stand-in for the thumbnail cache that the catalog's own application writes.

Usage: make_cache.py OUT.cache ID:FILE.jpg [ID:FILE.jpg ...]
Writes each JPEG as a thumbnail of image ID, its width read from the JPEG, in the layout that
TnIndex reads: a header (2, 32, 16, 1), then blocks of up to 4 records chained from offset 32,
then the JPEG data; the file is padded past 256 KB.
Block: record size, max records, offset of the first record, offset of the next block (0 ends).
Record (64 bytes): nonzero hash, tag "1+WIDTH" NUL-terminated, image id at 36, JPEG offset at 52,
JPEG size at 56. Unused record slots are zero.
"""
import struct, sys, zlib

PER_BLOCK, RECORD, BLOCK_HEAD = 4, 64, 16


def jpeg_width(data):
    pos = 2
    while pos < len(data):
        marker, length = data[pos + 1], struct.unpack('>H', data[pos + 2:pos + 4])[0]
        if 0xC0 <= marker <= 0xC3:
            return struct.unpack('>H', data[pos + 7:pos + 9])[0]
        pos += 2 + length
    raise SystemExit('no frame header in JPEG')


def main(out, specs):
    thumbs = []
    for spec in specs:
        image_id, path = spec.split(':', 1)
        with open(path, 'rb') as f:
            thumbs.append((int(image_id), f.read()))
    groups = [thumbs[i:i + PER_BLOCK] for i in range(0, len(thumbs), PER_BLOCK)] or [[]]
    block_size = BLOCK_HEAD + PER_BLOCK * RECORD
    data_at = 32 + len(groups) * block_size
    cache = bytearray(struct.pack('<4i', 2, 32, 16, 1).ljust(32, b'\0'))
    jpegs = bytearray()
    for n, group in enumerate(groups):
        start = 32 + n * block_size
        following = start + block_size if n + 1 < len(groups) else 0
        cache += struct.pack('<4I', RECORD, PER_BLOCK, start + BLOCK_HEAD, following)
        for image_id, jpeg in group:
            tag = ('1+%d' % jpeg_width(jpeg)).encode()
            record = struct.pack('<I', zlib.crc32(tag) | 1) + tag.ljust(32, b'\0')
            record += struct.pack('<i12xII4x', image_id, data_at + len(jpegs), len(jpeg))
            cache += record
            jpegs += jpeg
        cache += bytes(RECORD * (PER_BLOCK - len(group)))
    cache += jpegs
    with open(out, 'wb') as f:
        f.write(bytes(cache.ljust(300 * 1024, b'\0')))


if __name__ == '__main__':
    if len(sys.argv) < 2:
        raise SystemExit(__doc__)
    main(sys.argv[1], sys.argv[2:])
