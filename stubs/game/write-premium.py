#!/usr/bin/env python3
"""Stand-in for the game client's main.premium: writes it in the Current layout for a launcher name.

Usage: write-premium.py <main.premium path> <launcher name>
The file is exactly 3,081,160 bytes. Its 65-byte header holds launcher type 1, the executable name
<name>.exe (bytes 1-32) and the launcher name (bytes 33-64), each byte encoded so that
LauncherRequirementService.Read decodes it: ((53 + encoded) & 0xFF) ^ index ^ 0xDA.
"""
import sys

CURRENT_SIZE = 3081160
DECODE_KEY = 53

path, name = sys.argv[1], sys.argv[2]
header = bytearray(65)
header[0] = 1
executable = (name + ".exe").encode("ascii")
launcher = name.encode("ascii")
if len(executable) > 32:
    sys.exit("write-premium.py: the launcher name is too long")
header[1:1 + len(executable)] = executable
header[33:33 + len(launcher)] = launcher
data = bytearray(CURRENT_SIZE)
for index, value in enumerate(header):
    data[index] = ((value ^ index ^ 0xDA) - DECODE_KEY) & 0xFF
with open(path, "wb") as output:
    output.write(data)
