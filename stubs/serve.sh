#!/bin/sh
# Stand-in for the update server: builds the installer stand-in into stubs/updates and serves that folder.
cd "$(dirname "$0")"
dotnet build setup -o updates
exec python3 -m http.server 8000 --bind 127.0.0.1 --directory updates
