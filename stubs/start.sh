#!/bin/sh
# Start script: zips the game stand-in into the package, serves stubs/server with python3's http.server
# as the stand-in update server on 127.0.0.1:8000, and runs the launcher against its window.jsp.
set -e
cd "$(dirname "$0")"
python3 -m zipfile -c server/package.zip OnePieceOnline.exe
python3 -m http.server 8000 --bind 127.0.0.1 --directory server &
trap 'kill $!' EXIT
mkdir -p "${XDG_DATA_HOME:-$HOME/.local/share}"
HOME_DATA=http://127.0.0.1:8000/window.jsp dotnet run --project ../src
