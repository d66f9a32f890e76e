#!/bin/sh
# Stand-in OCR pack builder. The real pack's Python runtime cannot be had here, so this writes a
# .boxocr whose python/python.exe is a launcher for Debian's /usr/bin/python3 (with Debian's
# ocrmypdf and tesseract-ocr-kor), not for whatever python3 is first on PATH. The worker it lists
# is the Core's own embedded worker.py. Usage: stubs/OcrPack/build-pack.sh <pack.boxocr>
set -eu
out=$(realpath -m "${1:?usage: build-pack.sh <pack.boxocr>}")
worker="$(cd "$(dirname "$0")/../.." && pwd)/002_CalsaTraFolderPullerCore/src/Resources/worker.py"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/python"
printf '#!/bin/sh\nexec /usr/bin/python3 "$@"\n' > "$work/python/python.exe"
chmod 755 "$work/python/python.exe"
sum() { sha256sum "$1" | cut -d' ' -f1; }
cat > "$work/components.json" <<JSON
[{"target":"python/python.exe","kind":"pack","name":"python/python.exe","sha256":"$(sum "$work/python/python.exe")"},
 {"target":"worker.py","kind":"resource","name":"worker.py","sha256":"$(sum "$worker")"}]
JSON
rm -f "$out"
(cd "$work" && zip -q -r "$out" components.json python)
echo "$out"
