"""Stand-in for MangaDex (api.mangadex.org and uploads.mangadex.org) used by
Tanuki's MangaDex, Manhwa and ToonComics sources. Not the real service: it
answers their requests by computing from its own catalogue
(data/mangadex.json) and draws covers and page images with media.png.

uploads.mangadex.org serves covers (/covers/{mangaId}/{fileName}[.256.jpg|.512.jpg])
and is also the at-home baseUrl for pages (/data/{hash}/{file}, /data-saver/...).
Responses hold only the fields the sources read."""
import datetime
import hashlib
import json
import os
import uuid

import media

HOSTS = {"api.mangadex.org", "uploads.mangadex.org"}
PAGE_HOST = "uploads.mangadex.org"  # the at-home baseUrl host; its /data paths are served here too
NS = uuid.UUID("bb00a2ae-54c3-46ab-a469-18c639eef689")
DEFAULT_RATINGS = ["safe", "suggestive", "erotica"]  # what the real API uses when contentRating[] is absent


def _uid(*parts):
    return str(uuid.uuid5(NS, "/".join(parts)))


def _nums(spec):
    """'1-10,10.5,11-12' -> '1'..'10', '10.5', '11', '12'."""
    for part in spec.split(","):
        a, sep, b = part.partition("-")
        if sep:
            yield from (str(n) for n in range(int(a), int(b) + 1))
        else:
            yield part


def _load():
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data", "mangadex.json"), encoding="utf-8") as f:
        cat = json.load(f)
    tags = {t["name"]["en"]: t for t in cat["tags"]}
    manga, chapters = {}, {}
    for m in cat["manga"]:
        m["tagRecs"] = [tags[n] for n in m["tags"]]
        m["cover"] = _uid(m["id"], "cover") + ".jpg"
        m["chapterRecs"] = []
        for run in m["chapters"]:
            start = datetime.datetime.fromisoformat(run["start"] + "T12:00:00+00:00")
            for i, num in enumerate(_nums(run["nums"])):
                cid = _uid(m["id"], run["lang"], run["group"], num)
                per = run.get("perVol")
                ch = {"id": cid, "manga": m, "chapter": num, "lang": run["lang"], "group": run["group"],
                      "volume": str(int((max(float(num), 1) - 1) // per) + 1) if per else None,
                      "title": run.get("titles", {}).get(num),
                      "pages": run["pages"] + (i * 5) % 7,
                      "publishAt": (start + datetime.timedelta(days=i * run["every"])).isoformat(),
                      "hash": hashlib.md5(cid.encode()).hexdigest()}
                m["chapterRecs"].append(ch)
                chapters[cid] = ch
        m["langs"] = {c["lang"] for c in m["chapterRecs"]}
        m["latest"] = max((c["publishAt"] for c in m["chapterRecs"]), default="")
        manga[m["id"]] = m
    return cat["tags"], manga, chapters, {c["hash"]: c for c in chapters.values()}


TAGS, MANGA, CHAPTERS, BY_HASH = _load()


def _json(status, obj):
    return status, "application/json", json.dumps(obj, ensure_ascii=False).encode()


def _error(status, detail):
    title = {400: "Bad Request", 404: "Not Found"}[status]
    return _json(status, {"result": "error", "errors": [{"status": status, "title": title, "detail": detail}]})


def _first(q, key, default=""):
    return q.get(key, [default])[0]


def _page_of(q, default_limit):
    limit, offset = int(_first(q, "limit", default_limit)), int(_first(q, "offset", 0))
    return limit, offset


def _orders(q, fields):
    """The order[...] parameters in the order given, checked against the fields allowed."""
    out = []
    for k, v in q.items():
        if k.startswith("order[") and k.endswith("]"):
            if k[6:-1] not in fields or v[0] not in ("asc", "desc"):
                raise ValueError("bad order " + k)
            out.append((fields[k[6:-1]], v[0] == "desc"))
    return out


def _sorted(items, orders):
    items = list(items)
    for key, desc in reversed(orders):  # stable sorts: the first order given is the primary one
        items.sort(key=key, reverse=desc)
    return items


def _rel(kind, rid, attrs, includes):
    return dict({"id": rid, "type": kind}, **({"attributes": attrs} if kind in includes else {}))


def _manga_json(m, includes):
    rels = [_rel(kind, _uid("person", n), {"name": n}, includes) for kind in ("author", "artist") for n in m[kind + "s"]]
    rels.append(_rel("cover_art", _uid(m["id"], "cover"), {"fileName": m["cover"]}, includes))
    return {"id": m["id"],
            "attributes": {"title": m["title"], "altTitles": m["altTitles"], "description": m["description"],
                           "status": m["status"],
                           "tags": [{"id": t["id"], "attributes": {"name": t["name"]}} for t in m["tagRecs"]]},
            "relationships": rels}


def _names(m):
    return [v.casefold() for d in [m["title"], *m["altTitles"]] for v in d.values()]


def _manga_list(q):
    ratings = q.get("contentRating[]", DEFAULT_RATINGS)
    title = _first(q, "title").strip().casefold()
    inc, exc = set(q.get("includedTags[]", [])), set(q.get("excludedTags[]", []))
    orig, avail = q.get("originalLanguage[]"), set(q.get("availableTranslatedLanguage[]", []))
    need_chapters = _first(q, "hasAvailableChapters") in ("true", "1")
    found = []
    for m in MANGA.values():
        tag_ids = {t["id"] for t in m["tagRecs"]}
        if (m["contentRating"] in ratings and (not title or any(title in n for n in _names(m)))
                and inc <= tag_ids and not exc & tag_ids and (not orig or m["originalLanguage"] in orig)
                and (not avail or avail & m["langs"]) and (not need_chapters or m["chapterRecs"])):
            found.append(m)

    def relevance(m):  # a title query ranks exact, then prefix, then substring matches; ties by follows
        names = _names(m)
        score = (3 if title in names else 2 if any(n.startswith(title) for n in names) else 1) if title else 0
        return score, m["follows"]

    found = _sorted(found, _orders(q, {"relevance": relevance, "followedCount": lambda m: m["follows"],
                                       "rating": lambda m: m["rating"], "createdAt": lambda m: m["createdAt"],
                                       "latestUploadedChapter": lambda m: m["latest"]}))
    limit, offset = _page_of(q, 10)
    includes = q.get("includes[]", [])
    return {"data": [_manga_json(m, includes) for m in found[offset:offset + limit]], "total": len(found)}


def _num(s):
    try:
        return float(s)
    except (TypeError, ValueError):
        return -1.0


def _feed(m, q):
    langs, ratings = q.get("translatedLanguage[]"), q.get("contentRating[]", DEFAULT_RATINGS)
    chs = [c for c in m["chapterRecs"] if not langs or c["lang"] in langs] if m["contentRating"] in ratings else []
    chs = _sorted(chs, _orders(q, {"chapter": lambda c: _num(c["chapter"]), "volume": lambda c: _num(c["volume"]),
                                   "publishAt": lambda c: c["publishAt"]}))
    limit, offset = _page_of(q, 100)
    includes = q.get("includes[]", [])
    return {"data": [{"id": c["id"],
                      "attributes": {"chapter": c["chapter"], "volume": c["volume"], "title": c["title"],
                                     "translatedLanguage": c["lang"], "pages": c["pages"], "publishAt": c["publishAt"]},
                      "relationships": [_rel("scanlation_group", _uid("group", c["group"]), {"name": c["group"]}, includes)]}
                     for c in chs[offset:offset + limit]],
            "total": len(chs)}


def _page_file(c, n, saver):
    return "x%d-%s.%s" % (n, hashlib.md5(("%s%d" % (c["hash"], n)).encode()).hexdigest()[:16], "jpg" if saver else "png")


def _at_home(c):
    return {"baseUrl": "https://" + PAGE_HOST,
            "chapter": {"hash": c["hash"],
                        "data": [_page_file(c, n, False) for n in range(1, c["pages"] + 1)],
                        "dataSaver": [_page_file(c, n, True) for n in range(1, c["pages"] + 1)]}}


def _api(parts, q):
    if parts == ["manga"]:
        return _json(200, _manga_list(q))
    if parts == ["manga", "tag"]:
        return _json(200, {"data": [{"id": t["id"], "attributes": {"name": t["name"], "group": t["group"]}} for t in TAGS]})
    if len(parts) in (2, 3) and parts[0] == "manga" and parts[2:] in ([], ["feed"]):
        m = MANGA.get(parts[1])
        if not m:
            return _error(404, "Manga with id %s not found" % parts[1])
        return _json(200, _feed(m, q) if len(parts) == 3 else {"data": _manga_json(m, q.get("includes[]", []))})
    if len(parts) == 3 and parts[:2] == ["at-home", "server"]:
        c = CHAPTERS.get(parts[2])
        return _json(200, _at_home(c)) if c else _error(404, "Chapter with id %s not found" % parts[2])
    return _error(404, "No route for /" + "/".join(parts))


def _uploads(parts):
    if len(parts) == 3 and parts[0] == "covers" and parts[1] in MANGA:
        m = MANGA[parts[1]]
        if parts[2] in (m["cover"], m["cover"] + ".256.jpg", m["cover"] + ".512.jpg"):
            return 200, "image/png", media.png(200, 300, m["id"])
    if len(parts) == 3 and parts[0] in ("data", "data-saver") and parts[1] in BY_HASH:
        c, saver = BY_HASH[parts[1]], parts[0] == "data-saver"
        n = parts[2][1:].partition("-")[0]
        if n.isdigit() and 1 <= int(n) <= c["pages"] and parts[2] == _page_file(c, int(n), saver):
            w, h = (200, 300) if saver else (400, 600)
            return 200, "image/png", media.png(w, h, c["id"], band=int(n))
    return _error(404, "No file /" + "/".join(parts))


def handle(host, path, query, base):
    parts = [p for p in path.split("/") if p]
    try:
        return _api(parts, query) if host == "api.mangadex.org" else _uploads(parts)
    except ValueError as e:  # a malformed limit, offset or order parameter
        return _error(400, str(e))
