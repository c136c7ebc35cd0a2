#!/usr/bin/env python3
"""Points ModernPos at this machine before it starts (not a stand-in itself).

Writes settings into the database the program uses ($XDG_DATA_HOME/ModernPos/modernpos.db,
default ~/.local/share); the program keeps stored values and only adds missing defaults.
Always sets FritzBoxIp=127.0.0.1 (the FritzBox stand-in), then every KEY=VALUE argument:

    python3 stubs/local_settings.py OnlineEnabled=true OnlineApiUrl=http://127.0.0.1:8765/api/
"""
import os, sqlite3, sys

data = os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share")
folder = os.path.join(data, "ModernPos")
os.makedirs(folder, exist_ok=True)
pairs = [("FritzBoxIp", "127.0.0.1")] + [tuple(arg.split("=", 1)) for arg in sys.argv[1:]]
with sqlite3.connect(os.path.join(folder, "modernpos.db")) as db:
    db.execute("CREATE TABLE IF NOT EXISTS Settings (Key TEXT PRIMARY KEY, Value TEXT NOT NULL DEFAULT '')")
    db.executemany("INSERT INTO Settings (Key, Value) VALUES (?, ?) ON CONFLICT(Key) DO UPDATE SET Value=excluded.Value", pairs)
for key, value in pairs:
    print(f"{key}={value}")
