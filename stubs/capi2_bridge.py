#!/usr/bin/env python3
"""Stand-in for the CAPI2 bridge program (IxroNorCapiBridge32.exe) that Capi2BridgeService starts.

Speaks the bridge's line protocol on standard output: "STATUS|<text>" for its state and
"CALL|<number>" for each incoming call. There is no ISDN card here: the caller numbers come from
a calls file (CAPI2_BRIDGE_CALLS, default /tmp/capi2-bridge-calls.txt), one number a line,
appended while the bridge runs. The program points CapiBridgePath at this file:

    python3 stubs/local_settings.py CallSource=CAPI2 CapiBridgePath=$PWD/stubs/capi2_bridge.py
    echo 0311234567 >> /tmp/capi2-bridge-calls.txt
"""
import os, sys, time

calls = os.environ.get("CAPI2_BRIDGE_CALLS", "/tmp/capi2-bridge-calls.txt")
parent = os.getppid()


def say(line):
    print(line, flush=True)


say("STATUS|initialisiere Controller 1")
try:
    handle = open(calls, "a+")
    handle.seek(0, os.SEEK_END)
except OSError as e:
    say(f"STATUS|Anrufdatei nicht lesbar: {e}")
    sys.exit(1)
say("STATUS|CAPI2 verbunden (Controller 1)")

# Ends with the program that started it (it is then re-parented).
line = ""
while os.getppid() == parent:
    line += handle.readline()
    if not line.endswith("\n"):
        time.sleep(0.2)
        continue
    if line.strip():
        say("CALL|" + line.strip())
    line = ""
