#!/usr/bin/env bash
# Builds the FFmpeg 7.1 shared libraries that FFmpeg.AutoGen 7.1.1 loads (Debian 12 ships only 5.1)
# from Debian 13's ffmpeg source package into /opt/ffmpeg-7.1. Does nothing when they are there.
set -euo pipefail
prefix=/opt/ffmpeg-7.1
[ -e "$prefix/lib/libavcodec.so.61" ] && exit 0

export DEBIAN_FRONTEND=noninteractive
apt-get update -y
apt-get install -y --no-install-recommends nasm pkg-config zlib1g-dev xz-utils make gcc dpkg-dev

# The Debian mirror this machine already uses, read from its own source entries.
uri=$(grep -hoE '^URIs:[[:space:]]*[^[:space:]]+' /etc/apt/sources.list.d/*.sources 2>/dev/null | awk '{print $2}' | grep -v security | head -n 1 || true)
if [ -z "$uri" ]; then
  uri=$(grep -hE '^deb[[:space:]]' /etc/apt/sources.list 2>/dev/null | grep -v security | awk '{for (i = 2; i <= NF; i++) if ($i !~ /^\[/ && $i !~ /\]$/) {print $i; exit}}' || true)
fi
[ -n "$uri" ] || { echo "No Debian source entry found on this machine." >&2; exit 1; }

work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
mkdir -p "$work/lists/partial"
echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $uri trixie main" > "$work/sources.list"
apt_opts=(-o "Dir::Etc::SourceList=$work/sources.list" -o Dir::Etc::SourceParts=/dev/null -o "Dir::State::Lists=$work/lists")
apt-get "${apt_opts[@]}" update
(cd "$work" && apt-get "${apt_opts[@]}" source --download-only ffmpeg)

tar -xf "$(ls "$work"/ffmpeg_7.1*.orig.tar.* | grep -v '\.asc$' | head -n 1)" -C "$work"
cd "$(find "$work" -maxdepth 1 -type d -name 'ffmpeg-7.1*' | head -n 1)"
./configure --prefix="$prefix" --enable-shared --disable-static --disable-programs --disable-doc \
  --disable-everything --disable-autodetect --disable-avdevice --disable-postproc --disable-network \
  --enable-zlib --enable-protocol=file --enable-demuxer=mov,matroska,avi,mjpeg,image2 \
  --enable-decoder=h264,hevc,vp8,vp9,mpeg4,mjpeg,png,rawvideo \
  --enable-parser=h264,hevc,vp8,vp9,mpeg4video,mjpeg,png --enable-encoder=mjpeg \
  --enable-filter=buffer,buffersink,crop,transpose,hflip,vflip,scale,format,null
make -j"$(nproc)"
make install
