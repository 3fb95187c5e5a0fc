# Stand-in for the shared machinery of an OpenEdge install (the tools under $DLC/bin).
# Every database keeps its real state beside it:
#   <db>.db   JSON "control area": structure (extents), schema (.df statements), users,
#             table rows, after-image extent states, activity counters, backup marks
#   <db>.lk   JSON while the database is held (multi-user brokers + sessions, single-user, utility)
#   <db>.lg   the log, appended to by brokers and tools
# Nothing is canned: every answer is computed from that state and the arguments.
import contextlib, datetime, fcntl, hashlib, json, os, re, sys

BLOCK = 4096       # database block size
BI_BLOCK = 8192    # before-image / after-image block size


def die(msg, code=1):
    sys.stderr.write(msg.rstrip("\n") + "\n")
    sys.exit(code)


def dbpath(arg):
    """Database path without the .db suffix, absolute (relative paths resolve from the cwd)."""
    p = arg.strip().strip('"')
    if p.lower().endswith(".db"):
        p = p[:-3]
    return os.path.abspath(p)


def name_of(db):
    return os.path.basename(db)


def now():
    return datetime.datetime.now().astimezone()


def stamp():
    t = now()
    return t.strftime("%Y/%m/%d@%H:%M:%S.") + "%03d" % (t.microsecond // 1000) + t.strftime("%z")


def log(db, who, num, text):
    """Appends one line in the .lg layout OpenEdge uses."""
    with open(db + ".lg", "a") as f:
        f.write("[%s] P-%-6d T-0     I %-8s %2d: %s\n" % (stamp(), os.getpid(), who, num, text))


def alive(pid):
    try:
        os.kill(int(pid), 0)
    except ProcessLookupError:
        return False
    except PermissionError:
        return True
    try:  # a zombie (exited, not reaped) is not alive
        with open("/proc/%d/stat" % int(pid)) as f:
            return f.read().rsplit(")", 1)[1].split()[0] != "Z"
    except OSError:
        return False


def sha(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for chunk in iter(lambda: f.read(1 << 20), b""):
            h.update(chunk)
    return h.hexdigest()


def pwhash(user, pw):
    return hashlib.sha256(("%s:%s" % (user, pw)).encode()).hexdigest()


# ---------------------------------------------------------------- state ---------------

@contextlib.contextmanager
def opened(db, write=True):
    """Locks <db>.db and yields (state, lk); both are written back on a clean exit.
    lk is {} when the database is not held; an empty lk removes <db>.lk."""
    if not os.path.exists(db + ".db"):
        die("** %s.db: Cannot find database %s. (43)" % (db, name_of(db)))
    with open(db + ".db", "r+") as f:
        fcntl.flock(f, fcntl.LOCK_EX)
        state = json.loads(f.read() or "{}")
        lk = read_lk(db)
        yield state, lk
        if write:
            f.seek(0); f.truncate(); f.write(json.dumps(state, indent=1)); f.flush()
            write_lk(db, lk)


def read_lk(db):
    try:
        with open(db + ".lk") as f:
            lk = json.loads(f.read() or "{}")
    except (OSError, ValueError):
        return {}
    # prune what died: a crashed broker/session leaves a stale lock that the next open clears
    lk["brokers"] = [b for b in lk.get("brokers", []) if alive(b["pid"])]
    lk["sessions"] = [s for s in lk.get("sessions", []) if alive(s["pid"])]
    if not lk.get("mode") or (lk["mode"] == "multi-user" and not lk["brokers"]):
        return {}
    if lk.get("mode") in ("single-user", "utility") and not alive(lk.get("pid", 0)):
        return {}
    return lk


def write_lk(db, lk):
    if lk:
        with open(db + ".lk", "w") as f:
            f.write(json.dumps(lk))
    elif os.path.exists(db + ".lk"):
        os.remove(db + ".lk")


def holder_text(db, lk):
    if lk.get("mode") == "multi-user":
        return "** The database %s is in use in multi-user mode. (276)" % name_of(db)
    if lk.get("mode") == "single-user":
        return "** The database %s is in use in single-user mode. (263)" % name_of(db)
    if lk:
        return "** The database %s is in use by a utility (%s, pid %s). (263)" % (name_of(db), lk.get("tool"), lk.get("pid"))
    return None


@contextlib.contextmanager
def exclusive(db, tool):
    """Holds the database for an offline utility (holder answers 14 meanwhile)."""
    with opened(db) as (state, lk):
        if lk:
            die(holder_text(db, lk))
        lk.update(mode="utility", tool=tool, pid=os.getpid())
    try:
        yield
    finally:
        with opened(db) as (state, lk):
            if lk.get("pid") == os.getpid():
                lk.clear()


def touch_data(state, kb=4):
    """A committed write: marks the database changed since its last backup and fills the busy AI extent."""
    state["modified"] = now().isoformat()
    busy = [e for e in state["extents"] if e["type"] == "a" and e.get("status") == "Busy"]
    if busy:
        e = busy[0]
        e["used_kb"] = e.get("used_kb", 0) + kb
        if e.get("fixed_kb") and e["used_kb"] >= e["fixed_kb"]:
            e["used_kb"] = e["fixed_kb"]
            if not ai_switch(state):
                state.setdefault("notes", []).append("Failed to switch to next after-image extent")


def ai_extents(state):
    return [e for e in state["extents"] if e["type"] == "a"]


def ai_switch(state):
    ais = ai_extents(state)
    cur = next((i for i, e in enumerate(ais) if e.get("status") == "Busy"), None)
    if cur is None:
        return False
    for k in range(1, len(ais)):
        nxt = ais[(cur + k) % len(ais)]
        if nxt.get("status", "Empty") == "Empty":
            ais[cur]["status"] = "Full"
            state["ai_seq"] = state.get("ai_seq", 0) + 1
            nxt.update(status="Busy", used_kb=0, seq=state["ai_seq"])
            return True
        break
    return False


# ------------------------------------------------------------ structure ---------------

ST_LINE = re.compile(r'^(?P<t>[bdat])\s*(?:"(?P<area>[^"]+)"\s*:\s*(?P<num>\d+)\s*(?:,\s*(?P<rpb>\d+))?\s*(?:;\s*(?P<cls>\d+))?)?\s*'
                     r'(?:"(?P<qp>[^"]+)"|(?P<p>\S+))(?:\s+(?P<f>[fv])\s+(?P<kb>\d+))?', re.I)


def parse_st(text):
    out = []
    for raw in text.splitlines():
        line = raw.strip()
        if not line or line.startswith("#"):
            continue
        m = ST_LINE.match(line)
        if not m:
            raise ValueError("Syntax error in structure file line: " + line)
        e = {"type": m["t"].lower(), "path": m["qp"] or m["p"]}
        if m["area"]:
            e.update(area=m["area"], num=int(m["num"] or 0), rpb=int(m["rpb"] or 64), cls=int(m["cls"] or 1))
        if m["f"] and m["f"].lower() == "f":
            e["fixed_kb"] = int(m["kb"])
        out.append(e)
    return out


def spec(e):
    return '"%s":%d,%d;%d ' % (e["area"], e["num"], e["rpb"], e["cls"]) if e.get("area") else ""


def st_text(state):
    lines, last = [], None
    for e in state["extents"]:
        key = (e["type"], e.get("area")) if e["type"] != "a" else id(e)
        if key != last:
            lines.append("#")
            last = key
        p = '"%s"' % e["path"] if " " in e["path"] else e["path"]
        lines.append("%s %s%s%s" % (e["type"], spec(e), p, " f %d" % e["fixed_kb"] if e.get("fixed_kb") else ""))
    return "\n".join(lines) + "\n"


def ext_kb(e):
    if e.get("fixed_kb"):
        return e["fixed_kb"]
    return os.path.getsize(e["path"]) // 1024 if os.path.exists(e["path"]) else 0


def areas(state):
    """[(number, name, type, block size, [extents])] in .st order, the control area first."""
    res, seen = [(1, "Control Area", 6, BLOCK, [])], {}
    bi = [e for e in state["extents"] if e["type"] == "b"]
    if bi:
        res.append((3, "Primary Recovery Area", 3, BI_BLOCK, bi))
    for e in state["extents"]:
        if e["type"] == "d":
            if e["area"] not in seen:
                seen[e["area"]] = (e["num"], e["area"], 6, BLOCK, [])
                res.append(seen[e["area"]])
            seen[e["area"]][4].append(e)
    for i, e in enumerate(ai_extents(state), 1):
        res.append((1000 + i, "After Image Area %d" % i, 7, BI_BLOCK, [e]))
    return res


def new_extent_path(state, db, t, directory):
    nums = [int(m.group(1)) for e in state["extents"] for m in [re.search(r"\.%s(\d+)$" % t, e["path"])] if m]
    n = max(nums or [0]) + 1
    while os.path.exists(os.path.join(directory, "%s.%s%d" % (name_of(db), t, n))):
        n += 1
    return os.path.join(directory, "%s.%s%d" % (name_of(db), t, n))


def is_dir_entry(path):
    return os.path.isdir(path) or path.endswith(("/", "\\")) or not re.search(r"\.(db|[bdat]\d+)$", path, re.I)


def create_extent(e):
    os.makedirs(os.path.dirname(e["path"]) or ".", exist_ok=True)
    with open(e["path"], "ab") as f:
        size = (e.get("fixed_kb") or 64) * 1024
        if os.path.getsize(e["path"]) < size:
            f.truncate(size)  # sparse: the size is real, the disk use is not


def add_extents(state, db, entries):
    """prostrct add: appends the entries (directory-only entries get the next <db>.<t><n> name)."""
    added = []
    for e in entries:
        if is_dir_entry(e["path"]):
            e["path"] = new_extent_path(state, db, e["type"], e["path"].rstrip("/\\"))
        e["path"] = os.path.abspath(e["path"])
        if e["type"] == "d":
            same = [x for x in state["extents"] if x["type"] == "d" and x.get("area") == e.get("area")]
            if same and same[0]["num"] != e["num"]:
                raise ValueError("Area %s is number %d, not %d" % (e["area"], same[0]["num"], e["num"]))
            if same and not same[-1].get("fixed_kb"):   # OpenEdge fixes the variable tail at its size
                same[-1]["fixed_kb"] = max(ext_kb(same[-1]), 32)
        if e["type"] == "a":
            e.update(status="Empty", used_kb=0, seq=0)
        create_extent(e)
        pos = max([i for i, x in enumerate(state["extents"]) if x["type"] == e["type"] and x.get("area") == e.get("area")] or [len(state["extents"]) - 1])
        if e["type"] == "a":
            pos = len(state["extents"]) - 1
        state["extents"].insert(pos + 1, e)
        added.append(e)
    return added


# --------------------------------------------------------------- schema ---------------

HEAD = re.compile(r'^(ADD|UPDATE|DROP|RENAME)\s+(TABLE|FIELD|INDEX|SEQUENCE|PRIMARY INDEX)\s+"([^"]+)"(?:\s+(OF|ON)\s+"([^"]+)")?(.*)$', re.I)


def parse_df(text):
    """[(line, verb, kind, name, table, rest, [property lines])] — the statements of a .df."""
    stmts, cur = [], None
    # load_df skips /* ... */ comments (the banner MigrationGenerator writes); blanked, line numbers kept.
    text = re.sub(r"/\*.*?\*/", lambda m: re.sub(r"[^\n]", " ", m[0]), text.replace("\r\n", "\n"), flags=re.S)
    for n, raw in enumerate(text.split("\n"), 1):
        if raw.strip() == "." or raw.startswith("PSC"):
            break
        if not raw.strip():
            continue
        if raw[0] in " \t":
            if cur is None:
                raise ValueError("line %d: property outside a statement" % n)
            cur[6].append(raw.strip())
            continue
        m = HEAD.match(raw.strip())
        if not m:
            raise ValueError("line %d: unknown statement: %s" % (n, raw.strip()))
        cur = (n, m[1].upper(), m[2].upper(), m[3], m[5], m[6].strip(), [])
        stmts.append(cur)
    return stmts


def apply_df(schema, stmts, report):
    """Applies each statement; rejected ones are written to report(stmt, message) and skipped."""
    tables = schema.setdefault("tables", {})
    seqs = schema.setdefault("sequences", {})
    for st in stmts:
        n, verb, kind, name, table, rest, props = st
        t = tables.get(table) if table else None
        if kind == "SEQUENCE":
            if verb == "ADD" and name in seqs:
                report(st, 'Sequence "%s" already exists.' % name); continue
            if verb != "ADD" and name not in seqs:
                report(st, 'Sequence "%s" does not exist.' % name); continue
            if verb == "DROP": del seqs[name]
            else: seqs.setdefault(name, []); merge(seqs[name], props)
            continue
        if kind == "TABLE":
            if verb == "ADD":
                if name in tables: report(st, 'Table "%s" already exists.' % name); continue
                tables[name] = {"props": props, "fields": {}, "indexes": {}, "rows": []}
            elif name not in tables:
                report(st, 'Table "%s" does not exist.' % name)
            elif verb == "DROP":
                del tables[name]
            elif verb == "RENAME":
                tables[rest.split('"')[1]] = tables.pop(name)
            else:
                merge(tables[name]["props"], props)
            continue
        if t is None:
            report(st, 'Table "%s" does not exist.' % table); continue
        coll = t["fields"] if kind == "FIELD" else t["indexes"]
        what = "Field" if kind == "FIELD" else "Index"
        if kind == "PRIMARY INDEX":
            if name not in t["indexes"]: report(st, 'Index "%s" does not exist.' % name); continue
            for i in t["indexes"].values():
                i["props"] = [p for p in i["props"] if p.upper() != "PRIMARY"]
            t["indexes"][name]["props"].append("PRIMARY")
        elif verb == "ADD":
            if name in coll:
                report(st, '%s "%s" of "%s" already exists.' % (what, name, table)); continue
            if kind == "INDEX":
                missing = [f for p in props for f in re.findall(r'^INDEX-FIELD "([^"]+)"', p) if f not in t["fields"]]
                if missing:
                    report(st, 'Field "%s" of "%s" does not exist; cannot create index "%s".' % (missing[0], table, name)); continue
            coll[name] = {"rest": rest, "props": props}
        elif name not in coll:
            report(st, '%s "%s" of "%s" does not exist.' % (what, name, table))
        elif verb == "DROP":
            del coll[name]
        elif verb == "RENAME":
            coll[rest.split('"')[1]] = coll.pop(name)
        else:
            merge(coll[name]["props"], props)


def merge(props, new):
    for p in new:
        key = p.split()[0].upper()
        props[:] = [q for q in props if q.split()[0].upper() != key] + [p]


def dump_df(schema, tables="ALL"):
    out = []
    for s, props in schema.get("sequences", {}).items():
        out.append('ADD SEQUENCE "%s"\n%s\n' % (s, "".join("  %s\n" % p for p in props)))
    for tn, t in schema.get("tables", {}).items():
        if tables not in ("ALL", "", None) and tn not in tables.split(","):
            continue
        out.append('ADD TABLE "%s"\n%s' % (tn, "".join("  %s\n" % p for p in t["props"])))
        for fn, f in t["fields"].items():
            out.append('ADD FIELD "%s" OF "%s" %s\n%s' % (fn, tn, f["rest"], "".join("  %s\n" % p for p in f["props"])))
        for xn, x in t["indexes"].items():
            out.append('ADD INDEX "%s" ON "%s" %s\n%s' % (xn, tn, x["rest"], "".join("  %s\n" % p for p in x["props"])))
    body = "\n".join(o.replace(" \n", "\n", 1) for o in out)
    return "%s.\nPSC\ncpstream=ISO8859-1\n.\n%010d\n" % (body + "\n" if body else "", len(body))


# ---------------------------------------------------------------- brokers -------------

def cmdline(pid):
    try:
        with open("/proc/%s/cmdline" % pid, "rb") as f:
            return [a.decode(errors="replace") for a in f.read().split(b"\0") if a]
    except OSError:
        return []


def opt(args, flag, default=None):
    for i, a in enumerate(args[:-1]):
        if a == flag:
            return args[i + 1]
    return default


def broker_on_port(port):
    """(pid, args) of the running _mprosrv that listens on -S <port>, found from /proc like any process lister."""
    for pid in filter(str.isdigit, os.listdir("/proc")):
        args = cmdline(pid)
        if any(os.path.basename(a).startswith("_mprosrv") for a in args[:2]) and opt(args, "-S") == str(port):
            return int(pid), args
    return None, None


# ------------------------------------------------------ backup / copy -----------------

def content(state):
    """What a full verify compares: the database's data, not its activity counters."""
    return json.dumps([state.get("schema"), state.get("users")], sort_keys=True)


def install(target, src, file_for, answers):
    """Lays a database (state src, files from file_for(extent)) down at target (prorest/procopy).
    An existing target keeps its extent locations where the structures line up; new extents go
    beside target.db, renamed to the target's name. Asks before overwriting, as OpenEdge does."""
    tname, tdir = name_of(target), os.path.dirname(target)
    old = None
    if os.path.exists(target + ".db"):
        for q in ("Database %s already exists. Do you want to over write it? [y/n]: " % target,
                  "All data in %s will be lost. Continue? [y/n]: " % tname):
            sys.stdout.write(q); sys.stdout.flush()
            a = answers.readline().strip().lower()
            sys.stdout.write(a + "\n")
            if a not in ("y", "yes"):
                die("** Restore of %s cancelled; the database was not changed. (1613)" % tname)
        with opened(target, write=False) as (st, lk):
            if lk:
                die(holder_text(target, lk))
            old = st
    with open(target + ".db", "a"):
        pass
    with exclusive(target, "install"):
        state = json.loads(json.dumps(src))
        slots = {}
        for e in (old or {}).get("extents", []):
            slots.setdefault((e["type"], e.get("area")), []).append(e["path"])
        for e in state["extents"]:
            srcfile = file_for(e)
            mine = slots.get((e["type"], e.get("area")), [])
            base = os.path.basename(e["path"])
            e["path"] = mine.pop(0) if mine else os.path.join(tdir, tname + base[len(src["name"]):] if base.startswith(src["name"]) else base)
            if e["type"] == "a":
                e.update(status="Empty", used_kb=0, seq=0)
            if srcfile and os.path.exists(srcfile):
                if os.path.abspath(srcfile) != e["path"]:
                    with open(srcfile, "rb") as i, open(e["path"], "wb") as o:
                        o.write(i.read())
            else:
                if os.path.exists(e["path"]):
                    os.remove(e["path"])
                create_extent(e)
        state["name"] = tname
        state["ai_seq"] = 0
        with open(target + ".db", "r+") as f:
            fcntl.flock(f, fcntl.LOCK_EX)
            f.seek(0); f.truncate(); f.write(json.dumps(state, indent=1))
        with open(target + ".st", "w") as f:
            f.write(st_text(state))
    return state
