#!/usr/bin/env bash
# Builds everything and runs all tests under Mono with the xunit console; ends with "N passed, N failed".
set -uo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
cd "$root"
bash scripts/setup.sh || exit 1

mkdir -p .run
touch .run/build.stamp.new
if ! dotnet build TrainingManager.slnx -nologo -v q -clp:NoSummary < /dev/null; then
  echo "build failed" >&2
  exit 1
fi
mv .run/build.stamp.new .run/build.stamp   # scripts/start.sh need not build again

packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')"
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xml="$root/.run/test-results.xml"
rm -f "$xml"
mono --debug "$runner" tests/TrainingManager.Tests/bin/Debug/net48/TrainingManager.Tests.dll -noshadow -xml "$xml" < /dev/null
rc=$?

if ! grep -q "<assembly " "$xml" 2>/dev/null; then echo "the test runner gave no results" >&2; exit 1; fi
count() { local n; n=$(grep -o "<assembly [^>]*" "$xml" | grep -o " $1=\"[0-9]*\"" | grep -o '[0-9]*' | head -n 1); echo "${n:-0}"; }
total=$(count total); passed=$(count passed); failed=$(( $(count failed) + $(count errors) ))
if [ "$total" = 0 ] && [ "$rc" = 0 ]; then echo "no tests found"; exit 0; fi
echo "$passed passed, $failed failed"
[ "$rc" = 0 ] && [ "$failed" = 0 ]
