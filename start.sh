#!/usr/bin/env bash
# Builds and starts the program on 127.0.0.1: the EC2 stand-in on port 5000, fastcgi-mono-server4
# serving src/ on port 9000, and nginx on port 8080 in the foreground.
set -e
cd "$(dirname "$0")"
dotnet build src -v q -nologo
python3 stubs/ec2_server.py 5000 &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
trap 'kill $(jobs -p)' EXIT
nginx -p "$PWD/" -c nginx.conf
