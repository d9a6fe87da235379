#!/usr/bin/env bash
# Lays the stand-in install of the point-of-sale program and its online marketing agent where
# Gen3Update looks for it under Mono with MONO_IOMAP=all: ProgramFiles is empty there, so the
# folder is "/Shortcuts Software/Point Of Sale". Running it again resets the install.
set -e
here="$(cd "$(dirname "$0")" && pwd)"
folder="/Shortcuts Software/Point Of Sale"
mkdir -p "$folder"
cp "$here"/pos/*.config "$folder"/
dotnet build "$here/POSOnlineMarketing" -o "$folder"
