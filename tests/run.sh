#!/bin/bash
# The project's test command: builds outside the namespace (NuGet needs the network), starts the mail
# test host, runs the tests inside its namespace, always stops the host, and exits with the tests' code.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build Email_Manager_Pro.sln
trap 'bash tests/mailhost.sh stop' EXIT
bash tests/mailhost.sh start
ip netns exec emtest dotnet test tests/Email_Manager_Pro.Tests.csproj --no-build
