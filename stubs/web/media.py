"""File makers for the web stand-in (stubs/web): PNG images, WAV audio and EPUB
books, made from the catalogue's own values with the standard library."""
import io
import math
import struct
import zipfile
import zlib
from xml.sax.saxutils import escape


def colour(seed):
    """A stable RGB colour from any string."""
    h = zlib.crc32(seed.encode())
    return (64 + h % 160, 64 + (h >> 8) % 160, 64 + (h >> 16) % 160)


def png(width, height, seed, band=0):
    """A PNG of width x height in the colour of `seed`, with `band` dark stripes
    (so two pages of one chapter differ)."""
    r, g, b = colour(seed)
    rows = []
    for y in range(height):
        dark = band and (y * (band * 2 + 1) // height) % 2 == 1
        px = bytes((r // 3, g // 3, b // 3) if dark else (r, g, b))
        rows.append(b"\0" + px * width)
    raw = zlib.compress(b"".join(rows), 9)

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))

    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", raw) + chunk(b"IEND", b""))


def wav(seconds, seed, rate=8000):
    """A mono 16-bit WAV tone of `seconds`, its pitch taken from `seed`."""
    freq = 220 + zlib.crc32(seed.encode()) % 440
    n = int(seconds * rate)
    data = b"".join(struct.pack("<h", int(8000 * math.sin(2 * math.pi * freq * i / rate))) for i in range(n))
    return (b"RIFF" + struct.pack("<I", 36 + len(data)) + b"WAVEfmt "
            + struct.pack("<IHHIIHH", 16, 1, 1, rate, rate * 2, 2, 16) + b"data" + struct.pack("<I", len(data)) + data)


def epub(title, author, chapters):
    """An EPUB 2 book; `chapters` is a list of (heading, [paragraphs])."""
    buf = io.BytesIO()
    z = zipfile.ZipFile(buf, "w")
    z.writestr(zipfile.ZipInfo("mimetype"), "application/epub+zip")
    z.writestr("META-INF/container.xml",
               '<?xml version="1.0"?><container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container">'
               '<rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/>'
               '</rootfiles></container>')
    items, spine = [], []
    for i, (heading, paras) in enumerate(chapters, 1):
        body = "".join("<p>%s</p>" % escape(p) for p in paras)
        z.writestr("OEBPS/ch%d.xhtml" % i,
                   '<?xml version="1.0" encoding="utf-8"?><html xmlns="http://www.w3.org/1999/xhtml"><head><title>%s</title>'
                   '</head><body><h1>%s</h1>%s</body></html>' % (escape(heading), escape(heading), body))
        items.append('<item id="ch%d" href="ch%d.xhtml" media-type="application/xhtml+xml"/>' % (i, i))
        spine.append('<itemref idref="ch%d"/>' % i)
    z.writestr("OEBPS/content.opf",
               '<?xml version="1.0" encoding="utf-8"?><package xmlns="http://www.idpf.org/2007/opf" version="2.0" '
               'unique-identifier="id"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/"><dc:title>%s</dc:title>'
               '<dc:creator>%s</dc:creator><dc:identifier id="id">%s</dc:identifier><dc:language>en</dc:language>'
               '</metadata><manifest>%s</manifest><spine>%s</spine></package>'
               % (escape(title), escape(author), escape(title), "".join(items), "".join(spine)))
    z.close()
    return buf.getvalue()
