#!/usr/bin/env python3
"""Stand-in for the maker's update server (https://update.example), which cannot be reached here.

The real server only hosts static files; this adds the release step and hands the hosting on to
Python's static file server. Given a version and a folder of program files it writes
  www/markdown-to-docx/markdown-to-docx_{version}.zip
  www/markdown-to-docx/latest.json   (tool, version, file, sha256 of that zip)
then serves www/ on 127.0.0.1. Point the program at it with MARKDOWN_TO_DOCX_UPDATE_URL.

Usage: publish_and_serve.py VERSION PROGRAM_DIR [PORT]
"""
import hashlib, json, os, sys, zipfile
from pathlib import Path

TOOL = "markdown-to-docx"


def main():
    if len(sys.argv) not in (3, 4):
        sys.exit(__doc__.rsplit("Usage: ", 1)[1])
    version, program_dir = sys.argv[1], Path(sys.argv[2])
    port = sys.argv[3] if len(sys.argv) == 4 else "8000"
    www = Path(__file__).resolve().parent / "www"
    tool_dir = www / TOOL
    tool_dir.mkdir(parents=True, exist_ok=True)

    package = tool_dir / f"{TOOL}_{version}.zip"
    with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
        for path in sorted(p for p in program_dir.rglob("*") if p.is_file()):
            archive.write(path, path.relative_to(program_dir).as_posix())

    manifest = {
        "tool": TOOL,
        "version": version,
        "file": package.name,
        "sha256": hashlib.sha256(package.read_bytes()).hexdigest(),
    }
    (tool_dir / "latest.json").write_text(json.dumps(manifest, indent=2), encoding="utf-8")
    print(f"Published {package.name}; serving {www} on http://127.0.0.1:{port}", flush=True)
    print(f"MARKDOWN_TO_DOCX_UPDATE_URL=http://127.0.0.1:{port}", flush=True)
    os.execvp(sys.executable, [sys.executable, "-m", "http.server", "--bind", "127.0.0.1", "--directory", str(www), port])


if __name__ == "__main__":
    main()
