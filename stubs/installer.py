#!/usr/bin/env python3
"""Stand-in for the agent's installer, which writes configuration.dat beside ZenlaTor.exe on Windows.

    python3 stubs/installer.py DIR SERVER CONFIGDB DESTINATIONDB

writes DIR/configuration.dat as Config reads it: server name, configuration database connection string
and destination database connection string joined by Common.Separator, encoded as Common.EncryptString
does (each character XOR 9000 in hexadecimal, leading 2s and 3s trimmed, the whole text reversed).
"""
import os
import sys

SEPARATOR = "<<!LEPSEP!>>"


def encrypt(text):
    return "".join(format(ord(c) ^ 9000, "X").lstrip("23") for c in text)[::-1]


if __name__ == "__main__":
    if len(sys.argv) != 5:
        sys.exit(__doc__)
    with open(os.path.join(sys.argv[1], "configuration.dat"), "w") as f:
        f.write(encrypt(SEPARATOR.join(sys.argv[2:])))
