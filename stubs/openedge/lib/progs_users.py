# Stand-in _progres programs for the account work of `users` and `creds` (issue 9), written by
# Infrastructure/Security/UserAdminService.cs: list _User, create an account, delete one (never the
# last), and set an account's password. Values come in -param, fields split by CHR(1). Accounts
# are the database's state["users"] ({userid: {"password": pwhash, "name": ..., "disabled": bool}}),
# the same ones every _progres login is checked against. _Userid compares case-insensitively, as
# a character field does in ABL.
#
# OpenEdge's SQL engine logs in with the same _User accounts, so each change is mirrored into the
# SQL broker stand-in (stubs/sqlbroker) when it is running: the account becomes a PostgreSQL login
# role with CONNECT on the database's PostgreSQL database, dropped once no database has it. The
# stand-in's own roles are left alone.
import glob, os, subprocess
import __main__
from oestub import log, name_of, opened, pwhash

SQL_DIR = os.environ.get("SQLBROKER_DIR", "/tmp/dalrofen-sqlbroker")
SQL_PORT = os.environ.get("SQLBROKER_PORT", "54329")
SQL_OWN_ROLES = ("dba", "postgres", "sysprogress")


def _fields(param, n):
    f = (param or "").split("\x01")
    return f + [""] * (n - len(f))


def _find(users, userid):
    return next((k for k in users if k.lower() == userid.lower()), None)


def _mirror(db, sql, **values):
    """Runs `sql` (psql variables :'name') in the SQL broker stand-in, when one is running."""
    if not os.path.exists(os.path.join(SQL_DIR, "run", ".s.PGSQL.%s" % SQL_PORT)):
        return
    bins = sorted(glob.glob("/usr/lib/postgresql/*/bin/psql"))
    cmd = [bins[-1] if bins else "psql", "-X", "-q", "-v", "ON_ERROR_STOP=1", "-h", os.path.join(SQL_DIR, "run"),
           "-p", SQL_PORT, "-U", "postgres", "-d", "postgres", "-v", "db=" + name_of(db)]
    for k, v in values.items():
        cmd += ["-v", "%s=%s" % (k, v)]
    r = subprocess.run(cmd, input=sql, capture_output=True, text=True)
    if r.returncode != 0:
        log(db, "SQLSTUB", 0, "SQL mirror failed: %s" % " ".join(r.stderr.split()))


def list_users(s, src, param):
    with opened(__main__.need(s).db, write=False) as (state, lk):
        for uid, u in state.get("users", {}).items():
            print("USER|%s|%s|%s" % (uid, "Y" if u.get("disabled") else "N", u.get("name", "")))


def add_user(s, src, param):
    uid, pw, name = _fields(param, 3)[:3]
    with opened(__main__.need(s).db) as (state, lk):
        users = state.setdefault("users", {})
        if _find(users, uid) is not None:
            print("USER-EXISTS|" + uid)
            return
        users[uid] = {"password": pwhash(uid, pw), "name": name}
    if uid.lower() not in SQL_OWN_ROLES:
        _mirror(s.db, """
SELECT format('CREATE ROLE %I LOGIN', :'u') WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'u') \\gexec
SELECT format('ALTER ROLE %I PASSWORD %L', :'u', :'pw') \\gexec
SELECT format('GRANT CONNECT ON DATABASE %I TO %I', :'db', :'u') WHERE EXISTS (SELECT 1 FROM pg_database WHERE datname = :'db') \\gexec
""", u=uid, pw=pw)
    print("USER-ADDED|" + uid)


def remove_user(s, src, param):
    uid = param or ""
    with opened(__main__.need(s).db) as (state, lk):
        users = state.setdefault("users", {})
        key = _find(users, uid)
        if key is None:
            print("USER-MISSING|" + uid)
            return
        if len(users) == 1:
            print("USER-LAST|" + uid)
            return
        del users[key]
    if key.lower() not in SQL_OWN_ROLES:
        _mirror(s.db, """
SELECT format('REVOKE CONNECT ON DATABASE %I FROM %I', :'db', :'u')
 WHERE EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'u') AND EXISTS (SELECT 1 FROM pg_database WHERE datname = :'db') \\gexec
SELECT format('DROP ROLE %I', :'u') WHERE EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'u') AND NOT EXISTS
 (SELECT 1 FROM pg_database d, aclexplode(d.datacl) a JOIN pg_roles r ON r.oid = a.grantee WHERE r.rolname = :'u') \\gexec
""", u=key)
    print("USER-REMOVED|" + uid)


def change_password(s, src, param):
    uid, pw = _fields(param, 2)[:2]
    with opened(__main__.need(s).db) as (state, lk):
        users = state.setdefault("users", {})
        key = _find(users, uid)
        if key is None:
            print("USER-MISSING|" + uid)
            return
        users[key]["password"] = pwhash(key, pw)
    if key.lower() not in SQL_OWN_ROLES:
        _mirror(s.db, """
SELECT format('ALTER ROLE %I PASSWORD %L', :'u', :'pw') WHERE EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'u') \\gexec
""", u=key, pw=pw)
    print("PASSWORD-CHANGED|" + uid)


HANDLERS = [
    (lambda src: '"USER|"' in src and "FOR EACH _User" in src, list_users),
    (lambda src: "USER-ADDED|" in src and "CREATE _User" in src, add_user),
    (lambda src: "USER-REMOVED|" in src and "DELETE _User" in src, remove_user),
    (lambda src: "PASSWORD-CHANGED|" in src and "_User._Password" in src, change_password),
]
