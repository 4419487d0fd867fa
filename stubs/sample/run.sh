#!/usr/bin/env bash
# Starts ProductConfig.exe on the sample host of stubs/sample: a vendor notebook with the
# support assistant 8.8, one network printer (sn1), and the host data of host.xml.
# The registry seed is copied to a fresh temp dir, so no run touches the machine's registry.
# Arguments go to the program: none (after a scan), /noreport or /firstboot.
set -e
here=$(cd "$(dirname "$0")" && pwd)
exe=${PRODUCTCONFIG_EXE:-$here/../../src/bin/Debug/net48/ProductConfig.exe}
[ -f "$exe" ] || dotnet build "$here/../../src" -v quiet
run=$(mktemp -d)
cp -r "$here/registry" "$run/registry"
mkdir -p "$run/home" "$run/programfiles"
# the program joins Windows paths with '\' (CommonApplicationData is /usr/share under Mono):
# File.Exists sees the file named with '\', XmlDocument.Load reads it as a URI with '/'
devices='/usr/share\MellaDor\IXVEVO Support Framework\Devices\'
mkdir -p "/usr/share/MellaDor/IXVEVO Support Framework/Devices/sn1"
for file in ConsumableConfigDyn.xml ProductUsageDyn.xml; do
  cp "$here/devices/sn1/$file" "${devices}sn1\\$file"
  cp "$here/devices/sn1/$file" "/usr/share/MellaDor/IXVEVO Support Framework/Devices/sn1/$file"
done
env MONO_REGISTRY_PATH="$run/registry" HOME="$run/home" LANG=en_US.UTF-8 \
  PRODUCTCONFIG_HOST_DATA="$here/host.xml" MCAFEE_STATUS_DIR="$here/mcafee" \
  PRODUCTCONFIG_TASKS="$run/tasks.xml" 'ProgramFiles(x86)'="$run/programfiles" \
  mono "$exe" "$@"
echo "registry: $run/registry/LocalMachine/software/velvito-calmelix/hpactivesupport"
echo "debug log: /usr/share\\MellaDor\\IXVEVO Support Framework\\Debug\\ProductConfig.log"
