#!/bin/bash
# stubs/build.sh DIR [DIR...]
#
# Builds the plain stand-ins in stubs/ (not the real native parts) and lays them out
# beside a built grouper executable, e.g. HRGGrouperc/bin/Debug:
#   DIR/libkernel32.so + DIR/Obtanix.Grouper.PluginLoader.dll.config   stand-in for kernel32.dll
#   DIR/Plugins/plugins.txt + DIR/Plugins/SampleGrouper_x64.dll        stand-in grouping plug-in
#   DIR/PluginData/SampleGrouper/                                      its data (plain and .enc)
# Run `dotnet build HRGGrouper.sln` first. Needs gcc, dotnet and mono.
# Built files go to stubs/build/ (ignored by git) and are copied into each DIR.
set -e

if [ $# -lt 1 ]; then
    echo "usage: $0 DIR [DIR...]   (e.g. HRGGrouperc/bin/Debug)" >&2
    exit 2
fi

here="$(cd "$(dirname "$0")" && pwd)"
name=SampleGrouper
build="$here/build"
rm -rf "$build"
mkdir -p "$build/PluginData/$name"

# Native libraries (64-bit, as Mono runs here; PluginManager asks for <name>_x64.dll).
gcc -shared -fPIC -O2 -Wall -o "$build/libkernel32.so" "$here/kernel32/kernel32.c" -ldl
gcc -shared -fPIC -O2 -Wall -o "$build/${name}_x64.dll" "$here/plugin/samplegrouper.c"

# The encrypt tool, then the .enc files with the keys their readers use:
# reports (ReportingModule.GetReport): <name>obtanix
# DBVersion/Pricing_Version (BatchProcessor.GetVersions): <name>ENCRYPTION_KEY_SUFFIX
dotnet build "$here/EncryptTool/EncryptTool.csproj" -nologo -v q -clp:NoSummary
encrypt="$here/EncryptTool/bin/Debug/EncryptTool.exe"
data="$build/PluginData/$name"
mono "$encrypt" "${name}obtanix" "$here/data/reports.json" "$data/reports.json.enc"
mono "$encrypt" "${name}ENCRYPTION_KEY_SUFFIX" "$here/data/DBVersion.csv" "$data/DBVersion.csv.enc"
mono "$encrypt" "${name}ENCRYPTION_KEY_SUFFIX" "$here/data/Pricing_Version.csv" "$data/Pricing_Version.csv.enc"
for f in rdfmappings.json DBVersion.csv Pricing_Version.csv Code.csv ValidationLists.csv grouptable.csv; do
    cp "$here/data/$f" "$data/"
done

for dir in "$@"; do
    if [ ! -d "$dir" ]; then
        echo "$0: $dir is not a directory (build the solution first)" >&2
        exit 1
    fi
    if [ ! -f "$dir/Obtanix.Grouper.PluginLoader.dll" ]; then
        echo "$0: note: $dir has no Obtanix.Grouper.PluginLoader.dll yet" >&2
    fi
    mkdir -p "$dir/Plugins" "$dir/PluginData/$name"
    cp "$build/libkernel32.so" "$here/kernel32/Obtanix.Grouper.PluginLoader.dll.config" "$dir/"
    cp "$here/plugin/plugins.txt" "$build/${name}_x64.dll" "$dir/Plugins/"
    cp "$data"/* "$dir/PluginData/$name/"
    echo "laid out stand-ins in $dir"
done
