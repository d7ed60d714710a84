#!/usr/bin/env python3
"""Stand-in for Launcher-Discovery.ps1 (reads Windows game launchers): lists the game folders found under the requested
custom roots and under each requested launcher's folder in $BELTEREL_LIBRARIES (one folder per launcher name).
Usage: launcher-discovery.py <app folder> -RequestFile <file> -OutputFile <file>"""
import json, os, sys

args = sys.argv
request_file, output_file = args[args.index("-RequestFile") + 1], args[args.index("-OutputFile") + 1]
try:
    with open(request_file, encoding="utf-8-sig") as f:
        request = json.load(f)
    libraries, base = [], os.environ.get("BELTEREL_LIBRARIES", "")
    roots = [(launcher, os.path.join(base, launcher)) for launcher in request.get("Launchers", []) if base]
    roots += [("Custom", root) for root in request.get("CustomRoots", [])]
    for launcher, root in roots:
        if os.path.isdir(root):
            for name in sorted(os.listdir(root)):
                if os.path.isdir(os.path.join(root, name)):
                    libraries.append({"Launcher": launcher, "Name": name, "Path": os.path.join(root, name)})
    result = {"Libraries": libraries, "Note": "Scanned %d folders." % len(roots)}
except (OSError, ValueError) as error:
    result = {"Error": "Library scan failed: " + str(error)}
with open(output_file, "w", encoding="utf-8") as f:
    json.dump(result, f)
