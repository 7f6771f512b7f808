#!/usr/bin/env bash
# Installs, as root on Debian (x86 or Arm), what building and running the game need
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y --no-install-recommends libsdl2-2.0-0 libopenal-dev libfreeimage-dev libfreetype-dev \
    ffmpeg fonts-dejavu-core xvfb xauth libgl1-mesa-dri xdotool
# dotnet-mgcb runs these names for audio; the package it would fetch for them is not served
ln -sf "$(command -v ffprobe)" /usr/local/bin/mgcb-ffprobe
ln -sf "$(command -v ffmpeg)" /usr/local/bin/mgcb-ffmpeg
