# Stand-in _progres programs for `dalrofen-dba doctor` (issue 5): the wrapper the command writes to
# run one of the Dalrofen application's diagnostics (RUN VALUE("<file>.p").), which runs that file's
# program through the same handlers, and the sample diagnostic the stand-in site ships
# (site/dba/diagnostics/receipting/vat-rates.p), answered from the stored Parameter rows.
import os, re
import __main__
from oestub import die, opened

RUN_FILE = re.compile(r'\s*RUN\s+VALUE\s*\(\s*"((?:[^"~]|~.)*)"\s*\)\s*\.\s*', re.I)


def _code(src):
    return re.sub(r"/\*.*?\*/", "", src, flags=re.S)


def run_file(session, src, param):
    path = __main__.unabl(RUN_FILE.fullmatch(_code(src))[1])
    if not os.path.exists(path):
        die('** "%s" was not found. (293)' % path)
    inner = open(path, encoding="latin-1").read()
    next(run for match, run in __main__.HANDLERS if match(inner))(session, inner, param)


def _decimal(text):
    try:
        return float(text)
    except ValueError:
        return None


def vat_rates(session, src, param):
    with opened(__main__.need(session).db, write=False) as (state, lk):
        rows = state.get("schema", {}).get("tables", {}).get("Parameter", {}).get("rows", [])
    rates = [r for r in rows if r.get("Code", "").upper().startswith("VAT-")]
    for r in rates:
        rate = _decimal(r.get("Value", ""))
        print("VATRATE|%s|%s|%s" % (r["Code"], r.get("Value", ""), "OK" if rate is not None and 0 <= rate <= 100 else "BAD"))
    if not rates:
        print("VATRATE-NONE|no VAT rate parameter (VAT-...) is set: a payment with VAT cannot be declared")
    print("VATRATE-COUNT|%d" % len(rates))


HANDLERS = [
    (lambda src: RUN_FILE.fullmatch(_code(src)) is not None, run_file),
    (lambda src: "VATRATE-COUNT|" in src and "FOR EACH Parameter" in src, vat_rates),
]
