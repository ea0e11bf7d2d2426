#!/usr/bin/env bash
# Builds every project (the four parts, the stand-ins in stubs/, the example and the tests) and,
# unless called with --no-test, runs every test assembly under Mono inside a virtual X display.
set -e
cd "$(dirname "$0")"
for m in stubs/*/Makefile; do
  [ -f "$m" ] && make -s -C "$(dirname "$m")"
done
mkdir -p obj
rm -f obj/All.sln obj/All.slnx
dotnet new sln -n All -o obj --format sln >/dev/null
dotnet sln obj/All.sln add $(ls stubs/*/*.csproj 0*/*.csproj examples/*/*.csproj tests/*/*.csproj 2>/dev/null) >/dev/null
dotnet build obj/All.sln -nologo -v:q -clp:ErrorsOnly
[ "$1" = "--no-test" ] && exit 0

xunit=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
passed=0; failed=0
for dll in tests/*/bin/Debug/*.Tests.dll; do
  scratch=$(mktemp -d)
  set +e
  (cd "$scratch" && MONO_REGISTRY_PATH="$scratch/registry" xvfb-run -a -s "-screen 0 1280x1024x24" \
     mono "$xunit" "$OLDPWD/$dll" -parallel none -noshadow -noappdomain) | tee "$scratch/out.txt"
  set -e
  summary=$(grep -E "^=== TEST EXECUTION SUMMARY|Total: " "$scratch/out.txt" | tail -1)
  t=$(echo "$summary" | sed -n 's/.*Total: \([0-9]*\).*/\1/p'); e=$(echo "$summary" | sed -n 's/.*Errors: \([0-9]*\).*/\1/p')
  f=$(echo "$summary" | sed -n 's/.*Failed: \([0-9]*\).*/\1/p'); s=$(echo "$summary" | sed -n 's/.*Skipped: \([0-9]*\).*/\1/p')
  if [ -z "$t" ]; then failed=$((failed + 1)); else passed=$((passed + t - ${f:-0} - ${s:-0})); failed=$((failed + ${f:-0} + ${e:-0})); fi
  rm -rf "$scratch"
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
