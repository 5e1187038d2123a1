"""Project Gutenberg, Open Library and LibriVox part of the web stand-in (stubs/web).

Not the real services: a small replacement computing every answer from its own
catalogue, data/books.json (one record per work, shared by the three services).
- m.gutenberg.org: OPDS (Atom) search feed (query, sort_order, start_index; 25 a page,
  rel="next" link while more follow) and a book's own feed /ebooks/{n}.opds;
  www.gutenberg.org: covers (/cache/epub/{n}/pg{n}.cover.*.jpg) and EPUBs
  (/ebooks/{n}.epub[3][.images|.noimages]) made by media.epub from the work's text.
- openlibrary.org: search.json, trending/daily.json, subjects/{s}.json, works/{id}.json,
  works/{id}/editions.json, books/{id}.json, authors/{id}.json; covers.openlibrary.org:
  /b/id/{n}-S|M|L.jpg and /b/olid/{olid}-S|M|L.jpg. Keys are derived from the Gutenberg
  number (work OL{900000+n}W, edition OL{9000000+10n+k}M, cover 10000000+n).
  An edition's EPUB is on archive.org (another module) through its ocaid.
- librivox.org: /api/feed/audiobooks (id, title with ^ = starts with, limit, offset,
  extended=1 adds sections). Section listen_urls are https://www.librivox.org/audio/{section}_64kb.mp3,
  served here: the bytes are WAV (media.wav), named .mp3 like the real files. Covers
  are taken by the app from url_iarchive on archive.org (the archive module).
Images named .jpg are PNG bytes (media.png), sent as image/png.
"""
import json
import os
import re
import urllib.parse
import zlib
from xml.sax.saxutils import escape, quoteattr

import media

HOSTS = {"m.gutenberg.org", "www.gutenberg.org", "openlibrary.org", "covers.openlibrary.org",
         "librivox.org", "www.librivox.org"}

DATA = json.load(open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "books.json")))
WORKS = sorted(DATA["works"], key=lambda w: -w["downloads"])  # most popular first
BY_PG = {w["pg"]: w for w in WORKS}
AUDIO = DATA["librivox"]
NOT_FOUND = (404, "text/html", b"<html><body><h1>404 Not Found</h1></body></html>")


def js(obj, status=200):
    return status, "application/json", json.dumps(obj).encode()


def arg(query, name, default=None):
    return query.get(name, [default])[0]


def num(query, name, default):
    try:
        return int(arg(query, name, default))
    except (TypeError, ValueError):
        return default


def matches(w, text):
    """Every word of `text` appears in the title, author or subjects, ignoring case."""
    hay = " ".join([w["title"], w["author"]] + w["subjects"]).lower()
    return all(word in hay for word in text.lower().split())


def handle(host, path, query, base):
    if host == "m.gutenberg.org":
        return gutenberg_feed(path, query)
    if host == "www.gutenberg.org":
        return gutenberg_file(path)
    if host == "openlibrary.org":
        return openlibrary(path, query)
    if host == "covers.openlibrary.org":
        return ol_cover(path, query)
    if host == "librivox.org":
        return librivox(path, query)
    return librivox_audio(path)


# ---- Project Gutenberg ---------------------------------------------------------------

FEED_HEAD = ('<?xml version="1.0" encoding="utf-8"?>\n<feed xmlns="http://www.w3.org/2005/Atom" '
             'xmlns:dcterms="http://purl.org/dc/terms/" xmlns:opensearch="http://a9.com/-/spec/opensearch/1.1/">')


def atom(xml):
    return 200, "application/atom+xml;profile=opds-catalog;charset=utf-8", xml.encode()


def gutenberg_feed(path, query):
    if re.fullmatch(r"/ebooks/search\.opds/?", path):
        found = [w for w in WORKS if matches(w, arg(query, "query", ""))]  # popularity order
        start = max(num(query, "start_index", 1), 1)
        out = [FEED_HEAD, "<id>https://m.gutenberg.org/ebooks/search.opds/</id><title>Books</title>",
               "<opensearch:itemsPerPage>25</opensearch:itemsPerPage>"
               "<opensearch:startIndex>%d</opensearch:startIndex>" % start]
        if start - 1 + 25 < len(found):
            nxt = {k: v[0] for k, v in query.items()}
            nxt["start_index"] = start + 25
            out.append('<link rel="next" title="Next Page" type="application/atom+xml;profile=opds-catalog" href=%s/>'
                       % quoteattr("/ebooks/search.opds/?" + urllib.parse.urlencode(nxt)))
        for w in found[start - 1:start - 1 + 25]:
            out.append('<entry><title>%s</title><content type="text">%s</content>'
                       '<id>https://m.gutenberg.org/ebooks/%d.opds</id></entry>'
                       % (escape(w["title"]), escape(w["author"]), w["pg"]))
        return atom("".join(out) + "</feed>")
    m = re.fullmatch(r"/ebooks/(\d+)\.opds", path)
    w = m and BY_PG.get(int(m.group(1)))
    if not w:
        return NOT_FOUND
    first, _, last = w["author"].rpartition(" ")
    cats = "".join('<category scheme="http://purl.org/dc/terms/LCSH" term=%s/>' % quoteattr(s) for s in w["subjects"])
    links = "".join('<link type="application/epub+zip" rel="http://opds-spec.org/acquisition" title=%s '
                    'href="https://www.gutenberg.org/ebooks/%d.%s"/>' % (quoteattr(t), w["pg"], kind)
                    for kind, t in (("epub.noimages", "EPUB (no images)"), ("epub.images", "EPUB (with images)")))
    return atom(FEED_HEAD + '<id>https://m.gutenberg.org/ebooks/%d.opds</id><title>%s</title>'
                '<entry><title>%s</title><content type="xhtml"><div xmlns="http://www.w3.org/1999/xhtml">'
                '<p>Summary: %s</p></div></content><id>urn:gutenberg:%d</id>'
                '<author><name>%s</name></author>%s<dcterms:language>%s</dcterms:language>%s</entry></feed>'
                % (w["pg"], escape(w["title"]), escape(w["title"]), escape(w["summary"]), w["pg"],
                   escape(last + (", " + first if first else "")), cats, w.get("lang", "en"), links))


def gutenberg_file(path):
    m = re.fullmatch(r"/ebooks/(\d+)\.epub3?(\.images|\.noimages)?", path)
    w = m and BY_PG.get(int(m.group(1)))
    if w:
        chapters = [("Chapter %d" % i, [p]) for i, p in enumerate(w["text"], 1)]
        return 200, "application/epub+zip", media.epub(w["title"], w["author"], chapters)
    m = re.fullmatch(r"/cache/epub/(\d+)/pg(\d+)\.cover\.(medium|small)\.jpg", path)
    if m and m.group(1) == m.group(2) and int(m.group(1)) in BY_PG:
        size = (180, 270) if m.group(3) == "medium" else (60, 90)
        return 200, "image/png", media.png(*size, "pg%s" % m.group(1), 1)
    return NOT_FOUND


# ---- Open Library --------------------------------------------------------------------

def work_key(w):
    return "/works/OL%dW" % (900000 + w["pg"])


def author_key(name):
    return "/authors/OL%dA" % (100000 + zlib.crc32(name.encode()) % 900000)


def cover_id(w):
    return None if w.get("nocover") else 10000000 + w["pg"]


def editions(w):
    out = []
    for k, (publisher, date, *ocaid) in enumerate(w["editions"]):
        e = {"key": "/books/OL%dM" % (9000000 + 10 * w["pg"] + k), "title": w["title"], "publishers": [publisher],
             "publish_date": date, "works": [{"key": work_key(w)}], "type": {"key": "/type/edition"}}
        if ocaid:
            e["ocaid"] = ocaid[0]
        out.append(e)
    return out


def ol_doc(w):
    """A work as search.json and trending list it."""
    d = {"key": work_key(w), "title": w["title"], "author_name": [w["author"]],
         "author_key": [author_key(w["author"])[9:]], "first_publish_year": w["year"],
         "cover_edition_key": editions(w)[0]["key"][7:]}
    if cover_id(w):
        d["cover_i"] = cover_id(w)
    return d


def page(query, items, default_limit):
    limit = num(query, "limit", default_limit)
    offset = num(query, "offset", (num(query, "page", 1) - 1) * limit)
    return offset, items[offset:offset + limit]


def openlibrary(path, query):
    if path == "/search.json":
        found = [w for w in WORKS if matches(w, arg(query, "q", ""))]
        offset, docs = page(query, found, 100)
        return js({"numFound": len(found), "start": offset, "numFoundExact": True, "q": arg(query, "q", ""),
                   "docs": [ol_doc(w) for w in docs]})
    if path == "/trending/daily.json":
        return js({"query": "/trending/daily", "days": 1, "hours": 0,
                   "works": [ol_doc(w) for w in page(query, WORKS, 100)[1]]})
    m = re.fullmatch(r"/subjects/([^/]+)\.json", path)
    if m:
        name = m.group(1).lower()
        found = [w for w in WORKS if name in [s.lower().replace(" ", "_") for s in w["subjects"]]]
        return js({"key": "/subjects/" + name, "name": name.replace("_", " "), "subject_type": "subject",
                   "work_count": len(found), "works": [
                       {"key": work_key(w), "title": w["title"], "edition_count": len(w["editions"]),
                        "authors": [{"key": author_key(w["author"]), "name": w["author"]}],
                        "cover_id": cover_id(w), "cover_edition_key": editions(w)[0]["key"][7:],
                        "first_publish_year": w["year"]} for w in page(query, found, 12)[1]]})
    m = re.fullmatch(r"(/(works|books|authors)/[^/]+?)(/editions)?\.json", path)
    key = m and m.group(1)
    if m and m.group(2) == "works":
        w = next((w for w in WORKS if work_key(w) == key), None)
        if w and m.group(3):
            eds = editions(w)
            return js({"links": {"self": path, "work": key}, "size": len(eds), "entries": page(query, eds, 50)[1]})
        if w:
            return js({"key": key, "title": w["title"], "type": {"key": "/type/work"},
                       "description": {"type": "/type/text", "value": w["summary"]}, "subjects": w["subjects"],
                       "authors": [{"author": {"key": author_key(w["author"])}, "type": {"key": "/type/author_role"}}],
                       **({"covers": [cover_id(w)]} if cover_id(w) else {})})
    elif m and not m.group(3) and m.group(2) == "books":
        e = next((e for w in WORKS for e in editions(w) if e["key"] == key), None)
        if e:
            return js(e)
    elif m and not m.group(3):
        name = next((w["author"] for w in WORKS if author_key(w["author"]) == key), None)
        if name:
            return js({"key": key, "name": name, "personal_name": name, "type": {"key": "/type/author"}})
    return js({"error": "notfound", "key": key or path}, 404)


def ol_cover(path, query):
    m = re.fullmatch(r"/b/(id|olid)/([^/]+)-([SML])\.jpg", path)
    known = m and (m.group(2) in [str(cover_id(w)) for w in WORKS] if m.group(1) == "id" else
                   "/books/" + m.group(2) in [e["key"] for w in WORKS for e in editions(w)])
    if known:
        width = {"S": 40, "M": 180, "L": 360}[m.group(3)]
        return 200, "image/png", media.png(width, width * 3 // 2, m.group(2), 2)
    if m and arg(query, "default") != "false":  # like the real service: a 1x1 blank unless default=false
        return 200, "image/png", media.png(1, 1, "blank")
    return NOT_FOUND


# ---- LibriVox ------------------------------------------------------------------------

def hms(seconds):
    return "%d:%02d:%02d" % (seconds // 3600, seconds // 60 % 60, seconds % 60)


def audiobook(a, extended):
    w = BY_PG[a["pg"]]
    first, _, last = w["author"].rpartition(" ")
    b = {"id": a["id"], "title": w["title"], "description": w["summary"], "language": "English",
         "num_sections": str(len(a["sections"])), "totaltime": hms(sum(s for _, s in a["sections"])),
         "authors": [{"first_name": first, "last_name": last}],
         "url_iarchive": "https://archive.org/details/" + a["ia"],
         "url_zip_file": "https://archive.org/compress/%s/formats=64KBPS MP3&file=/%s.zip" % (a["ia"], a["ia"])}
    if extended:
        b["sections"] = [{"id": str(sid), "section_number": str(i), "title": "Chapter %d" % i, "language": "English",
                          "playtime": hms(secs),
                          "listen_url": "https://www.librivox.org/audio/%d_64kb.mp3" % sid}
                         for i, (sid, secs) in enumerate(a["sections"], 1)]
    return b


def librivox(path, query):
    if path.rstrip("/") != "/api/feed/audiobooks":
        return NOT_FOUND
    found = AUDIO
    if "id" in query:
        found = [a for a in AUDIO if a["id"] == arg(query, "id")]
        if not found:  # the real API answers an unknown id with 404 and this error
            return js({"error": "Audiobooks could not be found"}, 404)
    title = arg(query, "title", "").lower()
    if title:
        found = [a for a in found if (BY_PG[a["pg"]]["title"].lower().startswith(title[1:]) if title[0] == "^"
                                      else title in BY_PG[a["pg"]]["title"].lower())]
    offset, limit = num(query, "offset", 0), num(query, "limit", 50)
    return js({"books": [audiobook(a, arg(query, "extended") == "1") for a in found[offset:offset + limit]]})


def librivox_audio(path):
    m = re.fullmatch(r"/audio/(\d+)_64kb\.mp3", path)
    secs = m and next((s for a in AUDIO for sid, s in a["sections"] if sid == int(m.group(1))), None)
    if not secs:
        return NOT_FOUND
    return 200, "audio/wav", media.wav(secs, "section%s" % m.group(1))
