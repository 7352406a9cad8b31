#!/usr/bin/env python3
# Makes Game.exe, a plain stand-in for the game executable (an empty program built with mcs): its file version is
# 1.2.3.4 and it carries the consistency info as a Win32 resource whose type name is that version.
# The info lists readme.txt holding "installed game file\n" (20 bytes, byte sum 1860).
import os, struct, subprocess, tempfile

VERSION = '1.2.3.4'
INFO = b'{"Entries":[{"Path":"readme.txt","Size":20,"IsCritical":true,"Checksum":1860}]}'

def pad4(b): return b + b'\0' * (-len(b) % 4)
def wstr(s): return (s + '\0').encode('utf-16-le')

def block(key, value=b'', children=b'', vtype=1):
    head = pad4(struct.pack('<HHH', 0, 0, vtype) + wstr(key))[6:]
    length = 6 + len(head) + len(pad4(value)) + len(children) if children else 6 + len(head) + len(value)
    return pad4(struct.pack('<HHH', length, len(value) // (2 if vtype == 1 else 1), vtype) + head + pad4(value) + children)

def version_info(v):
    a, b, c, d = map(int, v.split('.'))
    fixed = struct.pack('<13I', 0xFEEF04BD, 0x10000, a << 16 | b, c << 16 | d, a << 16 | b, c << 16 | d, 0x3F, 0, 4, 1, 0, 0, 0)
    strings = block('StringFileInfo', children=block('040904b0', children=block('FileVersion', wstr(v))))
    variables = block('VarFileInfo', children=block('Translation', struct.pack('<HH', 0x409, 0x4b0), vtype=0))
    return block('VS_VERSION_INFO', fixed, strings + variables, vtype=0)

def name(n): return wstr(n.upper()) if isinstance(n, str) else struct.pack('<HH', 0xFFFF, n)

def entry(rtype, rname, lang, data):
    header = pad4(name(rtype) + name(rname)) + struct.pack('<IHHII', 0, 0x30, lang, 0, 0)
    return pad4(struct.pack('<II', len(data), 8 + len(header)) + header + data)

here = os.path.dirname(os.path.abspath(__file__))
with tempfile.TemporaryDirectory() as tmp:
    res, src = os.path.join(tmp, 'game.res'), os.path.join(tmp, 'game.cs')
    with open(res, 'wb') as f:
        f.write(entry(0, 0, 0, b'') + entry(16, 1, 0x409, version_info(VERSION)) + entry(VERSION, 1, 0, INFO))
    with open(src, 'w') as f:
        f.write('class Game { static void Main() { } }\n')
    subprocess.check_call(['mcs', '-win32res:' + res, '-out:' + os.path.join(here, 'Game.exe'), src])
