#!/usr/bin/env bash
# Builds and tests the whole solution on a clean Debian machine (run as root).
# Installs what the tests need: libgdiplus and a CJK font for System.Drawing, CUPS with a PDF
# printer (the stand-in for the label printer), socat (serial port pairs) and gcc (the pty shim).
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
for p in libgdiplus fonts-wqy-zenhei cups printer-driver-cups-pdf socat gcc; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# The label printer stand-in: a CUPS PDF printer named PDF, made the default printer. cups-pdf
# writes the jobs to the Out folder of /etc/cups/cups-pdf.conf (root's ~/PDF by default).
lpstat -r 2>/dev/null | grep -q "is running" || cupsd
for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
lpstat -v PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -E
lpadmin -d PDF

dotnet build SteelPipeWeighingSystem.sln -nologo -v q
# The pty shim (stubs/ptyshim) lets the serial-scale test open a socat pty with DTR/RTS on.
gcc -shared -fPIC -O2 -o stubs/ptyshim/ptyshim.so stubs/ptyshim/ptyshim.c -ldl
log=$(mktemp)
set +e
LD_PRELOAD="$PWD/stubs/ptyshim/ptyshim.so" dotnet test tests/SteelPipeWeighingSystem.Tests --no-build -nologo -v q --logger "console;verbosity=normal" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
set -e
passed=$(grep -oP '^\s*Passed:\s*\K\d+' "$log" | tail -1 || true)
failed=$(grep -oP '^\s*Failed:\s*\K\d+' "$log" | tail -1 || true)
echo "${passed:-0} passed, ${failed:-0} failed"
exit "$rc"
