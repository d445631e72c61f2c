#!/bin/bash
# Builds the solution and runs the built programs as a user would; prints "N passed, N failed".
cd "$(dirname "$0")/.." || exit 2
dotnet build PasswordReset.slnx -v q -nologo || exit 2
out=$(mktemp -d)
trap 'rm -rf "$out"' EXIT
gcc -shared -fPIC -o "$out/osversion.so" stubs/osversion/osversion.c -ldl || exit 2
bin=$PWD/src/PasswordReset.InstallUtil/bin/Debug/net48
passed=0 failed=0

# check NAME EXPECTED_EXIT TEXT... -- COMMAND...: the command's exit code and each text in its output
check() {
    local name=$1 want=$2 texts=() log rc; shift 2
    while [ "$1" != "--" ]; do texts+=("$1"); shift; done; shift
    log=$("$@" 2>&1); rc=$?
    for t in "${texts[@]}"; do [[ $log == *"$t"* ]] || rc="$rc, missing \"$t\""; done
    if [ "$rc" = "$want" ]; then passed=$((passed + 1)); echo "PASS $name"
    else failed=$((failed + 1)); echo "FAIL $name (exit $rc)"; echo "$log" | head -5; fi
}
win() { OSVERSION=$1 LD_PRELOAD=$out/osversion.so mono "$bin/PasswordReset.InstallUtil.exe" "${@:2}"; }

check "no argument" 1 "ERROR PasswordReset.InstallUtil - Missing argument. expected -install or -uninstall" \
    -- mono "$bin/PasswordReset.InstallUtil.exe"
check "another Windows" 1 "Service is not required for this version of Windows" -- win 10.0.19045 -install
check "unknown switch on Windows 7" 1 "Expected -install or -uninstall, received: -remove" -- win 6.1.7601 -remove
check "switch in another case runs Uninstall" 1 "Error: " "Program.Uninstall" -- win 6.1.7601 -UnInstall

mkdir "$out/alone" && cp "$bin/PasswordReset.InstallUtil.exe" "$bin/log4net.dll" "$out/alone/"
check "log4net.config from the current folder" 1 "Missing argument" \
    -- bash -c "cd src/PasswordReset.InstallUtil && mono '$out/alone/PasswordReset.InstallUtil.exe'"

# WPF does not run under Mono: check what App's StartupUri loads, MainWindow's compiled XAML in the exe.
browser=src/PasswordReset.Browser/bin/Debug/net48/PasswordReset.Browser.exe
check "Browser holds its main window" 0 "mainwindow.baml" -- csharp -e "foreach (System.Collections.DictionaryEntry e in
    new System.Resources.ResourceReader(System.Reflection.Assembly.LoadFrom(\"$browser\")
    .GetManifestResourceStream(\"PasswordReset.Browser.g.resources\"))) print(e.Key);"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
