#!/bin/sh
# Stand-in for the parking server's MQTT broker: starts a local mosquitto for stubs/server in the background.
# It writes the password file from the "mqtt" user/password of seed.json (or the data file given as $1) with
# mosquitto_passwd -b, then runs mosquitto with mosquitto.conf (127.0.0.1:1883) inside its state folder
# $PARKING_BROKER_DIR (default /tmp/parking-broker), where its log and pid are kept.
# Stop it with:  kill "$(cat /tmp/parking-broker/mosquitto.pid)"
set -eu
HERE=$(cd "$(dirname "$0")" && pwd)
SEED=${1:-$HERE/seed.json}
DIR=${PARKING_BROKER_DIR:-/tmp/parking-broker}

# "user": "..." / "password": "..." inside the "mqtt": { ... } object of the data file
field() { sed -n '/"mqtt"/,/}/p' "$SEED" | sed -n "s/.*\"$1\" *: *\"\([^\"]*\)\".*/\1/p" | head -n 1; }
MQTT_USER=$(field user)
MQTT_PASS=$(field password)
[ -n "$MQTT_USER" ] && [ -n "$MQTT_PASS" ] || { echo "start-broker: no mqtt user/password in $SEED" >&2; exit 1; }

mkdir -p "$DIR"
cd "$DIR"
if [ -f mosquitto.pid ] && kill -0 "$(cat mosquitto.pid)" 2>/dev/null; then
    echo "start-broker: mosquitto already running (pid $(cat mosquitto.pid))"
    exit 0
fi
rm -f mosquitto.passwd
: > mosquitto.passwd
chmod 600 mosquitto.passwd
mosquitto_passwd -b mosquitto.passwd "$MQTT_USER" "$MQTT_PASS"
# mosquitto started as root drops to the "mosquitto" user before it reads the password file
if [ "$(id -u)" = 0 ] && id mosquitto >/dev/null 2>&1; then chown mosquitto mosquitto.passwd; fi

nohup mosquitto -c "$HERE/mosquitto.conf" > mosquitto.log 2>&1 &
echo $! > mosquitto.pid
sleep 1
if ! kill -0 "$(cat mosquitto.pid)" 2>/dev/null; then
    echo "start-broker: mosquitto did not start:" >&2
    cat mosquitto.log >&2
    exit 1
fi
echo "start-broker: mosquitto on 127.0.0.1:1883 (user $MQTT_USER), pid $(cat mosquitto.pid), log $DIR/mosquitto.log"
