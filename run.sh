#!/usr/bin/env bash
# The start: builds the plugin, copies it (plugin.json, DLL, Views) into the host's Plugins/ folder, then starts the
# Fortnox stand-in (127.0.0.1:5081), the licence stand-in (127.0.0.1:5082) and the nopCommerce stand-in host
# (http://127.0.0.1:5080/Admin) together. Ctrl+C stops all three.
# ARTIFACTS_PATH=/some/folder ./run.sh builds into that folder instead of the projects' bin/ and obj/.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
artifacts=()
[ -n "${ARTIFACTS_PATH:-}" ] && artifacts=(--artifacts-path "$ARTIFACTS_PATH")

# the build output folder of a project: output <project name> <project folder>
output() { if [ -n "${ARTIFACTS_PATH:-}" ]; then echo "$ARTIFACTS_PATH/bin/$1/debug"; else echo "$root/$2/bin/Debug/net10.0"; fi; }

for project in src/MelveVo.Plugin.Misc.FortnoxIntegration.csproj stubs/FortnoxApi stubs/LicenceServer stubs/NopHost; do
    dotnet build "$project" "${artifacts[@]}" -nologo -v q
done

plugin=stubs/NopHost/Plugins/MelveVo.Plugin.Misc.FortnoxIntegration
built=$(output MelveVo.Plugin.Misc.FortnoxIntegration src)
rm -rf "$plugin" && mkdir -p "$plugin"
cp "$built"/plugin.json "$built"/MelveVo.Plugin.Misc.FortnoxIntegration.dll "$built"/MelveVo.Plugin.Misc.FortnoxIntegration.pdb "$plugin"/
cp -r "$built"/Views "$plugin"/

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT INT TERM
(cd stubs/FortnoxApi && exec dotnet "$(output FortnoxApi stubs/FortnoxApi)/FortnoxApi.dll" --urls http://127.0.0.1:5081) & pids+=($!)
(cd stubs/LicenceServer && exec dotnet "$(output LicenceServer stubs/LicenceServer)/LicenceServer.dll" --urls http://127.0.0.1:5082) & pids+=($!)
(cd stubs/NopHost && exec dotnet "$(output NopHost stubs/NopHost)/NopHost.dll") & pids+=($!)
echo "Starting: Fortnox stand-in http://127.0.0.1:5081, licence stand-in http://127.0.0.1:5082, host http://127.0.0.1:5080"
echo "Open http://127.0.0.1:5080/Admin/Plugin/List (Ctrl+C stops everything)"
wait -n
