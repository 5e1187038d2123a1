"""Stand-in for archive.org (not the real Internet Archive), part of the web stand-in (stubs/web).

Serves, computed from data/archive.json: /advancedsearch.php (a small Lucene-style query parser:
field:(a OR b), field:"phrase", field:[lo TO hi], bare words, AND/OR/NOT, parentheses),
/metadata/{id}, /services/img/{id} (a PNG cover for any id, catalogued or not),
/download/{id}/{file} and /download/{id}/page/n{N}, and the item servers'
/BookReader/BookReaderImages.php page images.

Files are made on request from the catalogue: page images are PNG even when named .jpg or .jp2;
CBZ and _jp2.zip files are zips of PNG pages; CBR is a RAR 4.x archive of stored PNG pages;
PDFs draw each page as coloured rectangles with vector operators; EPUBs come from the item's
"chapters"; audio files (.mp3, .ogg, .m4a) hold WAV bytes under those names, as long as the
file's catalogue "length".
"""
import functools
import io
import json
import os
import re
import struct
import zipfile
import zlib

import media

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "archive.json"), encoding="utf-8") as _f:
    CAT = json.load(_f)
ITEMS = {it["identifier"]: it for it in CAT["items"]}
HOSTS = {"archive.org"} | set(CAT["servers"])

FORMATS = {".cbz": "Comic Book ZIP", ".cbr": "Comic Book RAR", ".pdf": "Text PDF", ".epub": "EPUB",
           ".jpg": "JPEG", ".jpeg": "JPEG", ".png": "PNG", ".mp3": "VBR MP3", ".ogg": "Ogg Vorbis", ".m4a": "M4A"}
META_KEYS = ("identifier", "title", "creator", "publisher", "description", "date", "subject",
             "imagecount", "mediatype", "collection")
EXACT_FIELDS = ("identifier", "collection", "mediatype")
TEXT_FIELDS = ("title", "creator", "description", "subject")


def location(ident):
    """The item's storage server and directory, stable for its identifier."""
    h = zlib.crc32(ident.encode())
    return CAT["servers"][h % len(CAT["servers"])], "/%d/items/%s" % (h % 30 + 1, ident)


def find_file(it, name):
    return next((f for f in it.get("files", []) if f["name"] == name), None)


# ---- metadata ----

def record(it):
    server, d = location(it["identifier"])
    meta = {k: it[k] for k in META_KEYS if k in it}
    lengths = {os.path.splitext(f["name"])[0]: float(f["length"]) for f in it.get("files", []) if "length" in f}
    if lengths:
        s = int(sum(lengths.values()))
        meta["runtime"] = "%d:%02d:%02d" % (s // 3600, s // 60 % 60, s % 60)
    files = []
    for f in it.get("files", []):
        name = f["name"]
        jp2 = name.endswith("_jp2.zip")
        e = {"name": name, "source": f.get("source", "derivative" if jp2 else "original"),
             "format": "Single Page Processed JP2 ZIP" if jp2 else FORMATS.get(os.path.splitext(name)[1].lower(), "Data")}
        if jp2:
            e["filecount"] = str(f["pages"])
        e.update({k: f[k] for k in ("title", "length") if k in f})
        files.append(e)
    return {"metadata": meta, "files": files, "server": server, "dir": d}


# ---- search ----

TOKEN = re.compile(r'\w+:\[[^\]]*\]|"[^"]*"|[()]|[^\s()"]+')


def values(it, field):
    v = it.get(field)
    if v is None:
        return []
    if isinstance(v, list):
        return [str(x) for x in v]
    if field == "subject":
        return [s.strip() for s in v.split(";") if s.strip()]
    return [str(v)]


def term_test(field, word):
    word = word.strip('"').strip()
    if not word or word == "*":
        return lambda it: True
    pat = re.compile(r"(?<!\w)" + re.escape(word).replace(r"\*", r"\w*") + r"(?!\w)", re.I)
    fields = (field,) if field else TEXT_FIELDS
    match = pat.fullmatch if field in EXACT_FIELDS else pat.search
    return lambda it: any(match(v) for f in fields for v in values(it, f))


def parse(q):
    """Turns a query into a test on catalogue items."""
    toks, pos = TOKEN.findall(q), [0]

    def peek():
        return toks[pos[0]] if pos[0] < len(toks) else None

    def take():
        pos[0] += 1
        return toks[pos[0] - 1]

    def disj(field):
        alts = [conj(field)]
        while peek() == "OR":
            take()
            alts.append(conj(field))
        return lambda it: any(a(it) for a in alts)

    def conj(field):
        parts = [unary(field)]
        while peek() not in (None, ")", "OR"):
            if peek() == "AND":
                take()
            parts.append(unary(field))
        return lambda it: all(p(it) for p in parts)

    def unary(field):
        if peek() == "NOT":
            take()
            inner = unary(field)
            return lambda it: not inner(it)
        return primary(field)

    def primary(field):
        t = take() if peek() is not None else None
        if t is None:
            return lambda it: True
        if t == "(":
            e = disj(field)
            if peek() == ")":
                take()
            return e
        m = re.fullmatch(r"(\w+):\[\s*(\S+)\s+TO\s+(\S+)\s*\]", t)
        if m:
            f, lo, hi = m.groups()
            return lambda it: any((lo == "*" or v >= lo) and (hi == "*" or v[:len(hi)] <= hi) for v in values(it, f))
        m = re.fullmatch(r"(\w+):(.*)", t)
        if m:
            return term_test(m.group(1), m.group(2)) if m.group(2) else primary(m.group(1))
        return term_test(field, t)

    return disj(None)


def search(query):
    arg = lambda k, d: (query.get(k) or [d])[0]
    test = parse(arg("q", ""))
    hits = sorted((it for it in CAT["items"] if test(it)), key=lambda it: it["identifier"])
    for s in reversed(query.get("sort[]", [])):
        field, _, direction = s.strip().partition(" ")
        field = "title" if field == "titleSorter" else field

        def key(it, field=field):
            v = it.get(field, "")
            v = v[0] if isinstance(v, list) and v else v
            return (0, v, "") if isinstance(v, (int, float)) else (1, 0, str(v).lower())
        hits.sort(key=key, reverse=direction.strip().lower() == "desc")
    rows, page = int(arg("rows", "50")), max(1, int(arg("page", "1")))
    start = (page - 1) * rows
    fl = query.get("fl[]") or ["identifier"]
    docs = [{k: it[k] for k in fl if k in it} for it in hits[start:start + rows]]
    return {"response": {"numFound": len(hits), "start": start, "docs": docs}}


# ---- files ----

def page_png(ident, volume, i):
    """Page i of a volume: the volume's colour, with i + 1 stripes (wrapping after 12)."""
    return media.png(480, 680, ident + "/" + volume, band=i % 12 + 1)


def zipped(entries):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, "w") as z:
        for name, data in entries:
            z.writestr(name, data)
    return buf.getvalue()


def rar(entries):
    """A RAR 4.x archive whose files are stored (method 0x30), with header and file CRCs."""
    def block(kind, flags, body):
        head = struct.pack("<BHH", kind, flags, 7 + len(body)) + body
        return struct.pack("<H", zlib.crc32(head) & 0xFFFF) + head
    dostime = (2020 - 1980) << 25 | 1 << 21 | 1 << 16
    out = b"Rar!\x1a\x07\x00" + block(0x73, 0, bytes(6))
    for name, data in entries:
        n = name.encode()
        body = struct.pack("<IIBIIBBHI", len(data), len(data), 0, zlib.crc32(data), dostime, 20, 0x30, len(n), 0x20)
        out += block(0x74, 0x8000, body + n) + data
    return out + block(0x7B, 0x4000, b"")


def pdf(seed, n, w=480, h=680):
    """A PDF of n pages drawn like page_png: the seed's colour with i + 1 dark stripes."""
    r, g, b = (c / 255 for c in media.colour(seed))
    objs = ["<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [%s] /Count %d >>" % (" ".join("%d 0 R" % (3 + 2 * i) for i in range(n)), n)]
    for i in range(n):
        k = 2 * (i % 12 + 1) + 1
        ops = "%.3f %.3f %.3f rg 0 0 %d %d re f\n%.3f %.3f %.3f rg\n" % (r, g, b, w, h, r / 3, g / 3, b / 3)
        ops += "".join("0 %.2f %d %.2f re f\n" % (h - (j + 1) * h / k, w, h / k) for j in range(1, k, 2))
        objs.append("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 %d %d] /Contents %d 0 R >>" % (w, h, 4 + 2 * i))
        objs.append("<< /Length %d >>\nstream\n%sendstream" % (len(ops), ops))
    out, offsets = b"%PDF-1.4\n", []
    for i, o in enumerate(objs, 1):
        offsets.append(len(out))
        out += b"%d 0 obj\n%s\nendobj\n" % (i, o.encode())
    xref = len(out)
    out += b"xref\n0 %d\n0000000000 65535 f \n" % (len(objs) + 1) + b"".join(b"%010d 00000 n \n" % o for o in offsets)
    return out + b"trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n" % (len(objs) + 1, xref)


@functools.lru_cache(maxsize=32)
def make_file(ident, name):
    """(content type, bytes) of a file of a catalogued item, or None."""
    it = ITEMS.get(ident)
    if it is None:
        return None
    m = re.fullmatch(r"page/n(\d+)", name)
    if m:
        n = int(m.group(1))
        return ("image/png", page_png(ident, "page", n)) if n < int(it.get("imagecount", 0)) else None
    f = find_file(it, name)
    if f is None:
        return None
    stem, ext = os.path.splitext(name)
    jp2, ext = name.endswith("_jp2.zip"), ext.lower()
    stem = name[:-8] if jp2 else stem
    pages = [page_png(ident, stem, i) for i in range(f.get("pages", 0))]
    if jp2:
        vol = os.path.basename(stem)
        return "application/zip", zipped(("%s_jp2/%s_%04d.jp2" % (vol, vol, i), p) for i, p in enumerate(pages))
    if ext == ".cbz":
        return "application/vnd.comicbook+zip", zipped(("%03d.png" % (i + 1), p) for i, p in enumerate(pages))
    if ext == ".cbr":
        return "application/vnd.comicbook-rar", rar(("%03d.png" % (i + 1), p) for i, p in enumerate(pages))
    if ext == ".pdf":
        return "application/pdf", pdf(ident + "/" + stem, len(pages))
    if ext == ".epub":
        title = values(it, "title")[0]
        author = (values(it, "creator") or values(it, "publisher") or [""])[0]
        return "application/epub+zip", media.epub(title, author, it.get("chapters") or [(title, [it.get("description", "")])])
    if ext in (".jpg", ".jpeg", ".png"):
        return "image/png", media.png(480, 680, ident + "/" + name, band=2)
    if ext in (".mp3", ".ogg", ".m4a"):
        return "audio/wav", media.wav(float(f.get("length", 10)), ident + "/" + name)
    return None


def bookreader(host, query):
    arg = lambda k: (query.get(k) or [""])[0]
    ident = arg("id")
    it = ITEMS.get(ident)
    if it is None or location(ident)[0] != host:
        return None
    d = location(ident)[1] + "/"
    name = arg("zip")[len(d):] if arg("zip").startswith(d) else ""
    f = find_file(it, name) if name.endswith("_jp2.zip") else None
    vol = os.path.basename(name[:-8])
    m = re.fullmatch(re.escape(vol) + r"_jp2/" + re.escape(vol) + r"_(\d{4})\.jp2", arg("file"))
    if f is None or m is None or int(m.group(1)) >= f["pages"]:
        return None
    return page_png(ident, name[:-8], int(m.group(1)))


def handle(host, path, query, base):
    if host != "archive.org":
        body = bookreader(host, query) if path == "/BookReader/BookReaderImages.php" else None
        return (200, "image/png", body) if body else (404, "text/plain", b"not found")
    if path == "/advancedsearch.php":
        return 200, "application/json", json.dumps(search(query)).encode()
    m = re.fullmatch(r"/metadata/([^/]+)/?", path)
    if m:
        it = ITEMS.get(m.group(1))
        return 200, "application/json", json.dumps(record(it) if it else {}).encode()
    m = re.fullmatch(r"/services/img/([^/]+)/?", path)
    if m:
        return 200, "image/png", media.png(180, 260, "cover/" + m.group(1), band=3)
    m = re.fullmatch(r"/download/([^/]+)/(.+)", path)
    made = make_file(m.group(1), m.group(2)) if m else None
    if made:
        return 200, made[0], made[1]
    return 404, "text/plain", b"not found"
