#!/usr/bin/env bash
# Prepares a stand-in machine in DIR (absolute, default /tmp/telsalin) for the
# stand-in server at URL (default http://127.0.0.1:5080), after `dotnet build`:
#   DIR/registry  MONO_REGISTRY_PATH: HKLM\Software\Telsalin\Install with Tenant and the URLs
#   DIR/install   the install folder, holding loguploader.exe
#   DIR/server    the server's folder: update.json and the stand-in agent's ZIP
set -eu
dir=${1:-/tmp/telsalin}
url=${2:-http://127.0.0.1:5080}
root=$(cd "$(dirname "$0")/.." && pwd)
key="$dir/registry/LocalMachine/software/telsalin/install"
mkdir -p "$key" "$dir/install" "$dir/server"
cat > "$key/values.xml" <<XML
<values>
<value name="Tenant" type="string">acme</value>
<value name="InstallDir" type="string">$dir/install</value>
<value name="UpdateJsonUrl" type="string">$url/update.json</value>
<value name="AgentZipUrl" type="string">$url/telsalin-native-messaging-agent-windows.zip</value>
<value name="ApiBase" type="string">$url/api</value>
</values>
XML
cp "$root/loguploader/bin/Debug/net48/loguploader.exe" "$dir/install/"
cp "$root/stubs/Agent/bin/Debug/telsalin-native-messaging-agent-windows.zip" "$dir/server/"
echo '{"version":"1.2.0"}' > "$dir/server/update.json"
