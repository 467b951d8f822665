#!/bin/sh
# Builds the NVAPI stand-in (see nvapi_standin.c) as libnvapi64.so next to this script; the
# project copies it beside PubgLatencyOptimizer.exe, where Mono finds it for "nvapi64.dll".
set -e
cd "$(dirname "$0")"
gcc -std=c11 -O2 -Wall -Wextra -shared -fPIC -fvisibility=hidden -o libnvapi64.so nvapi_standin.c
