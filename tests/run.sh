#!/usr/bin/env bash
# 빌드 후 테스트 전체 실행: 서버 스탠드인(127.0.0.1:8000)과 mosquitto(127.0.0.1:1883)를 띄우고,
# stubs/bin을 PATH 앞에 둔 채 xvfb 화면에서 dotnet test. 끝나면 띄운 것을 정리합니다.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ParkingCapture.sln
# DESKTOP_SESSION=KDE: Mono WinForms가 GTK2를 읽어 들이지 않게 함(OpenCvSharpExtern의 GTK3와 한 프로세스에 섞이면 중단됨)
export PATH="$PWD/stubs/bin:$PATH" PARKING_SERVER_URL="http://127.0.0.1:8000" DESKTOP_SESSION=KDE
export SC_STATE_DIR="$(mktemp -d)" STUB_LOG="$(mktemp)"
pids=()
export PARKING_BROKER_DIR="$SC_STATE_DIR/broker"
trap 'kill "${pids[@]}" "$(cat "$PARKING_BROKER_DIR/mosquitto.pid")" 2>/dev/null || true' EXIT
bash stubs/server/start-broker.sh
dotnet stubs/server/bin/Debug/net10.0/server.dll --urls "$PARKING_SERVER_URL" > "$SC_STATE_DIR/server.log" 2>&1 & pids+=($!)
for _ in $(seq 60); do curl -fs -o /dev/null "$PARKING_SERVER_URL/api/ingest/app-version" && break; sleep 0.5; done
xvfb-run -a dotnet test ParkingCapture.sln --no-build "$@"
