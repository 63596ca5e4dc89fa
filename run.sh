#!/usr/bin/env bash
# 像用户一样在终端里用 Wine 运行安装程序：发布安装程序，用 stubs/UpdateServer.cs（发布服务器替身）提供一个构建，
# 把 JUDGE_MANIFEST_URL 指向它，然后运行安装程序；其余参数（--silent、--force、--uninstall）原样传给安装程序。
# 用法：bash run.sh [--build 某.exe] [--version 1.0.0] [--port 18080] [安装程序参数…]
set -euo pipefail
cd "$(dirname "$0")"
build='' version=1.0.0 port=18080 args=()
while [ $# -gt 0 ]; do
  case "$1" in
    --build) build=$(realpath "$2"); shift ;;
    --version) version=$2; shift ;;
    --port) port=$2; shift ;;
    *) args+=("$1") ;;
  esac
  shift
done
export WINEPREFIX=${WINEPREFIX:-$HOME/.wine} WINEDEBUG=${WINEDEBUG:--all}
[ -d "$WINEPREFIX/drive_c" ] || WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i
rid=win-x64; [ "$(dpkg --print-architecture)" = arm64 ] && rid=win-arm64
dotnet publish src -c Release -r $rid -o out > /dev/null
# 没有指定构建时，用 Wine 前缀里的 ping.exe 当作裁判端构建。
dotnet run --file stubs/UpdateServer.cs -- "${build:-$WINEPREFIX/drive_c/windows/system32/ping.exe}" "$version" "$port" &
server=$!
trap 'pkill -P $server; kill $server 2> /dev/null' EXIT
until (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do sleep 1; done
export JUDGE_MANIFEST_URL=http://127.0.0.1:$port/apks/judge-update.json
WINEDLLOVERRIDES=winemenubuilder.exe=d wine out/JudgeInstaller.exe "${args[@]}"
