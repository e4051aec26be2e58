#!/bin/sh
# Stand-in for TRobot's update server: serves the files of folder $1 over HTTP on 127.0.0.1, port $2 (default 8000).
exec python3 -m http.server --bind 127.0.0.1 --directory "$1" "${2:-8000}"
