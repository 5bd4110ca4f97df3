#!/bin/sh
# Starts Velvotra against the STAND-IN update service and the STAND-IN game (see VelvotraFeed/Feed.cs):
# builds and publishes the launcher as one file, <data>/Velvotra, makes the feed (first run only), serves it on
# 127.0.0.1:$PORT and starts the launcher with --data-dir and --test-config.
# Usage: stubs/start.sh [data folder, outside /tmp] [feed work folder]
set -e
cd "$(dirname "$0")/.."
data=$(realpath -m "${1:-$HOME/velvotra-data}")
work=$(realpath -m "${2:-$HOME/velvotra-feed}")
port=${PORT:-8765}
dotnet publish Velvotra.Launcher.Desktop -c Release -r linux-x64 --self-contained false -p:PublishSingleFile=true \
  -p:IncludeNativeLibrariesForSelfExtract=true -p:DebugType=none -o "$work/build" >/dev/null
mkdir -p "$data" "$work/launcher"
cp "$work/build/VelvotraLauncher" "$data/Velvotra"
dotnet build stubs/VelvotraFeed >/dev/null
feed="dotnet stubs/VelvotraFeed/bin/Debug/net10.0/VelvotraFeed.dll"
if [ ! -f "$work/feed/channels/beta/linux-x64.json" ]; then
  $feed game "$work/game"
  $feed publish "$work" "$port" --game "$work/game" --sequence 1 --version 0.9.0 --notes "NEW: the first stand-in release."
  cp "$data/Velvotra" "$work/launcher/Velvotra"
  $feed publish "$work" "$port" --launcher "$work/launcher" --sequence 1
fi
if ! curl -sf "http://127.0.0.1:$port/channels/beta/linux-x64.json" >/dev/null; then
  $feed serve "$work" "$port" > "$work/serve.log" 2>&1 &
  echo "Feed served on 127.0.0.1:$port (process $!; it keeps serving until you stop it)."
  sleep 1
fi
"$data/Velvotra" --data-dir "$data" --test-config "$work/test-config.json"
