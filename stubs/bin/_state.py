# Shared part of the Windows tool stand-ins in this folder (net.exe, cmdkey.exe, reg.exe, ...):
# the state folder named by SHAREMEDIC_STATE and its TAB-separated files, calls.log, the OEM code
# page the program reads console output with, this PC's identity, the Z:\ form in which this PC's
# Linux folders are shown to Windows callers, and Mono's file-backed registry (one folder per key,
# lower case, holding values.xml).
import os
import re
import socket
import sys
from xml.etree import ElementTree
from xml.sax.saxutils import escape

S = os.environ.get('SHAREMEDIC_STATE', '')
if not S.startswith('/') or not os.path.isdir(S):
    sys.stderr.write('%s: SHAREMEDIC_STATE does not name a state folder\n' % os.path.basename(sys.argv[0]))
    sys.exit(1)

# Mono decodes a child's output with the OEM code page of the current culture (949 for Korean,
# 437 otherwise)
_lang = os.environ.get('LC_ALL') or os.environ.get('LANG') or ''
OEM = 'cp949' if _lang.lower().startswith('ko') else 'cp437'

TOOL = os.path.basename(sys.argv[0])
OK = 'The command completed successfully.\n\n'


def record(words):
    line = ' '.join(words).replace('\r', ' ').replace('\n', ' ')
    with open(os.path.join(S, 'calls.log'), 'a', encoding='utf-8') as f:
        f.write(line + '\n')


def start():
    """Records the call in calls.log and returns the arguments as Mono handed them."""
    argv = [os.fsencode(a).decode('utf-8', 'replace') for a in sys.argv[1:]]
    record([TOOL] + argv)
    return argv


def out(text, code=None):
    sys.stdout.buffer.write(text.replace('\r\n', '\n').replace('\n', '\r\n').encode(OEM, 'replace'))
    sys.stdout.flush()
    if code is not None:
        sys.exit(code)


def read(name):
    try:
        with open(os.path.join(S, name), encoding='utf-8') as f:
            return [l.rstrip('\r\n').split('\t') for l in f if l.strip('\r\n')]
    except FileNotFoundError:
        return []


def write(name, rows):
    p = os.path.join(S, name)
    tmp = '%s.%d.tmp' % (p, os.getpid())
    with open(tmp, 'w', encoding='utf-8') as f:
        f.writelines('\t'.join(r) + '\n' for r in rows)
    os.replace(tmp, p)


def field(row, i):
    return row[i] if len(row) > i else ''


def same(a, b):
    return a.lower() == b.lower()


def machine():
    return socket.gethostname().split('.')[0]


def is_self(host):
    h = host.lower()
    return (h in [x.lower() for x in os.environ.get('SHAREMEDIC_SELF_IPS', '127.0.0.1').split()]
            or h in (machine().lower(), 'localhost'))


def unc(arg):
    """\\\\host\\share as typed; Mono's splitting may have left a single leading backslash."""
    return '\\\\' + arg.lstrip('\\')


def split_unc(u):
    parts = u.lstrip('\\').split('\\')
    return parts[0], (parts[1] if len(parts) > 1 else '')


def to_win(path):
    return 'Z:' + path.replace('/', '\\') if path.startswith('/') else path


def from_win(path):
    if re.match(r'^[Zz]:[\\/]', path):
        return '/' + path[3:].replace('\\', '/')
    return path


def shares():
    return read('shares.tsv')


def find(rows, name):
    for r in rows:
        if same(r[0], name):
            return r
    return None


# accounts: users.tsv, groups.tsv and the well-known names and SIDs every Windows PC has
WELL_KNOWN = ['Everyone', 'Administrators', 'Users', 'Guests', 'Authenticated Users', 'SYSTEM',
              'Network', 'Interactive', 'Remote Desktop Users', 'Backup Operators', 'CREATOR OWNER']


def account(who):
    """The account's name as this PC knows it, or None; a PC\\ or BUILTIN\\ prefix is dropped."""
    if who.startswith('*S-'):
        return who
    name = who.split('\\')[-1]
    for n in [r[0] for r in read('users.tsv')] + [r[0] for r in read('groups.tsv')] + WELL_KNOWN:
        if same(n, name):
            return n
    return None


# Mono's registry: HKLM under $MONO_REGISTRY_PATH/LocalMachine, HKCU under
# $HOME/.mono/registry/CurrentUser
def reg_dir(key):
    hive, _, rest = key.partition('\\')
    hive = hive.upper()
    if hive in ('HKLM', 'HKEY_LOCAL_MACHINE') and os.environ.get('MONO_REGISTRY_PATH'):
        base = os.path.join(os.environ['MONO_REGISTRY_PATH'], 'LocalMachine')
    elif hive in ('HKCU', 'HKEY_CURRENT_USER') and os.environ.get('HOME'):
        base = os.path.join(os.environ['HOME'], '.mono', 'registry', 'CurrentUser')
    else:
        return None
    parts = [p.lower() for p in rest.split('\\') if p]
    return os.path.join(base, *parts) if parts else base


def reg_values(d):
    """[(name, type, data)]: data is text, or a list of texts for string-array."""
    try:
        root = ElementTree.parse(os.path.join(d, 'values.xml')).getroot()
    except (OSError, ElementTree.ParseError):
        return []
    vals = []
    for v in root.findall('value'):
        t = v.get('type', 'string')
        data = [s.text or '' for s in v.findall('string')] if t == 'string-array' else (v.text or '')
        vals.append((v.get('name', ''), t, data))
    return vals


def reg_set(d, name, typ, data):
    vals = [v for v in reg_values(d) if not same(v[0], name)] + [(name, typ, data)]
    body = ''
    for n, t, x in vals:
        body += '<value name="%s"\ntype="%s">' % (escape(n, {'"': '&quot;'}), t)
        body += ('\n' + ''.join('<string>%s</string>\n' % escape(s) for s in x)) if t == 'string-array' else escape(x)
        body += '</value>\n'
    os.makedirs(d, exist_ok=True)
    tmp = os.path.join(d, 'values.xml.%d.tmp' % os.getpid())
    with open(tmp, 'w', encoding='utf-8') as f:
        f.write('<values>\n' + body + '</values>\n')
    os.replace(tmp, os.path.join(d, 'values.xml'))
