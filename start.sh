#!/usr/bin/env bash
# Starts the program with its stand-ins: `bash start.sh` (installs and builds what is missing),
# `bash start.sh install` (only installs the packages), `bash start.sh standins` (only the stand-ins,
# until Ctrl+C). The devices folder is $SCALE_DEVICES, by default a copy of stubs/devices.
set -u
cd "$(dirname "$0")"
install() {
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq && apt-get install -y -qq mono-devel xvfb xauth >/dev/null &&
    apt-get install -y -qq --no-install-recommends cups printer-driver-cups-pdf >/dev/null
}
printer() {
  pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
  for i in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.1; done
  lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd && lpoptions -d PDF >/dev/null
}
standins() {  # SQL Server stand-in on 127.0.0.1:1433 and the LSG/TSG scale stand-in
  # The scales' files change as the program works with them: use a copy of stubs/devices.
  export SCALE_DEVICES="${SCALE_DEVICES:-$HOME/.local/share/scale-devices}"
  [ -d "$SCALE_DEVICES" ] || { mkdir -p "$(dirname "$SCALE_DEVICES")" && cp -r stubs/devices "$SCALE_DEVICES"; }
  dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 "${SQL_DATA:-$HOME/.local/share/sqlserver-standin}" &
  PIDS="$!"
  for i in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 0.1; done
  mono stubs/ScaleSimulator/bin/Debug/net48/ScaleSimulator.exe "$SCALE_DEVICES" & PIDS="$PIDS $!"
  trap 'kill $PIDS 2>/dev/null' EXIT
}
case "${1:-}" in
  install) install; exit ;;
  standins) standins; wait; exit ;;
esac
command -v mono >/dev/null || install
[ -f ValneNo/bin/Debug/net48/ValneNo.exe ] || dotnet build ScaleManager.sln -nologo -v q || exit 1
printer
standins
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :77 -screen 0 1280x1024x24 -nolisten tcp & PIDS="$PIDS $!"; export DISPLAY=:77; sleep 1
fi
mono ValneNo/bin/Debug/net48/ValneNo.exe
# The database watch restarts the program as a new process and ends this one: keep the stand-ins while it runs.
while pgrep -f ValneNo/bin/Debug/net48/ValneNo.exe >/dev/null; do sleep 2; done
