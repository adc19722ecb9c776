#!/usr/bin/env bash
# Builds AX2Uninstall.exe, then runs it under Mono on scratch registries and working folders that
# each case seeds, and checks what it removed and logged. Ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q > /dev/null || { echo "0 passed, 1 failed"; exit 1; }
base=$(mktemp -d); chmod 755 "$base"; trap 'rm -rf "$base"' EXIT
exe=$base/AX2Uninstall.exe; cp bin/Release/net48/AX2Uninstall.exe "$exe"   # where any user may run it
passed=0; failed=0

check() {   # check WHAT COMMAND...: counts one check
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $case: $1"; fi
}
fresh() {   # fresh CASE: a new scratch folder T with reg/, home/ and work/
    case=$1; T=$base/$1; mkdir -p "$T/reg" "$T/home/.mono/registry" "$T/work"
}
key() {     # key FOLDER...: seeds keys, each a folder below T, named in lower case
    for k in "$@"; do mkdir -p "$T/$k"; done
}
file() {    # file NAME...: seeds files in work/, Windows paths being plain names there
    for f in "$@"; do touch "$T/work/$f"; done
}
run() {     # run [PREFIX...]: starts the exe from work/, its log in T/log and its exit code in rc
    (cd "$T/work" && MONO_REGISTRY_PATH="$T/reg" HOME="$T/home" "$@" mono "$exe" < /dev/null > "$T/log" 2>&1)
    rc=$?
}
gone() { [ ! -e "$T/$1" ]; }
kept() { [ -e "$T/$1" ]; }

CR=reg/ClassesRoot; LM=reg/LocalMachine/software; CU=home/.mono/registry/CurrentUser/software
AX2={a37d61cf-622a-4775-955e-492a0616d75f}; LIB={3b2994a4-8079-42cb-a472-ba99e1a9cf37}

# Registry and files jobs, on 32-bit Windows with both C:\Windows and C:\WINNT.
fresh registry-and-files-32bit
ax2_keys=("$CR/ax2.ax2.31" "$CR/clsid/$AX2" "$LM/classes/wow6432node/clsid/$AX2"
    "$CU/microsoft/windows/currentversion/ext/stats/$AX2" "$CR/typelib/$LIB" "$CR/wow6432node/appid/ax2.dll"
    "$LM/microsoft/windows/currentversion/moduleusage/c:/program files/telvovio/ax2.dll"
    "$CR/installer/products/52a3338aff844114a8230d8177f97cc2"
    "$LM/microsoft/windows/currentversion/uninstall/{a8333a25-48ff-4114-8a32-d018779fc72c}")
key "${ax2_keys[@]}" "$CR/ax2.ax2.31/clsid" "$CR/clsid/{00020424-0000-0000-c000-000000000046}"
mkdir "$T/work/C:\\Windows\\" "$T/work/C:\\WINNT\\"
file 'C:\Program Files\Telvovio\AX2.dll' 'C:\Windows\Downloaded Program Files\AX2.dll' \
    'C:\Windows\Downloaded Program Files\ax2.inf' 'C:\WINNT\Downloaded Program Files\AX2.dll'
run
for k in "${ax2_keys[@]}"; do check "key $k removed" gone "$k"; done
check "unrelated key kept" kept "$CR/clsid/{00020424-0000-0000-c000-000000000046}"
check "install folder's AX2.dll removed" gone 'work/C:\Program Files\Telvovio\AX2.dll'
check "C:\\Windows AX2.dll removed" gone 'work/C:\Windows\Downloaded Program Files\AX2.dll'
check "C:\\Windows ax2.inf removed" gone 'work/C:\Windows\Downloaded Program Files\ax2.inf'
check "C:\\WINNT left alone" kept 'work/C:\WINNT\Downloaded Program Files\AX2.dll'

# Files job on 64-bit Windows, with C:\WINNT alone.
fresh files-64bit-winnt
mkdir "$T/work/C:\\Program Files (x86)\\" "$T/work/C:\\WINNT\\"
file 'C:\Program Files (x86)\Telvovio\AX2.dll' 'C:\Program Files\Telvovio\AX2.dll' \
    'C:\WINNT\Downloaded Program Files\AX2.dll' 'C:\WINNT\Downloaded Program Files\ax2.inf'
run
check "x86 install folder's AX2.dll removed" gone 'work/C:\Program Files (x86)\Telvovio\AX2.dll'
check "32-bit install folder left alone" kept 'work/C:\Program Files\Telvovio\AX2.dll'
check "C:\\WINNT AX2.dll removed" gone 'work/C:\WINNT\Downloaded Program Files\AX2.dll'
check "C:\\WINNT ax2.inf removed" gone 'work/C:\WINNT\Downloaded Program Files\ax2.inf'

# Failed deletions, run by an unprivileged user who may not remove the AX2 file, nor one AX2 key
# whose parent key stays root's: both are logged, and the run goes on.
fresh unprivileged
key "$CR/clsid/$AX2" "$CR/ax2.ax2"
mkdir "$T/work/C:\\Windows\\"; file 'C:\Windows\Downloaded Program Files\AX2.dll'
chown -R 65534:65534 "$T"; chown 0:0 "$T/work" "$T/$CR/clsid"
run setpriv --reuid=65534 --regid=65534 --clear-groups
check "key deletion failure logged" grep -q '^AX2Uninstall.DeleteRegistryKey exc: ' "$T/log"
check "file deletion failure logged" grep -q '^AX2Uninstall.DeleteFile exc: ' "$T/log"
check "removable key removed" gone "$CR/ax2.ax2"
check "last line" [ "$(tail -n 1 "$T/log")" = "AX2 Uninstall Done." ]

# Log job, with nothing installed.
fresh nothing-installed
run
check "exit code 0" [ "$rc" = 0 ]
check "first line" [ "$(head -n 1 "$T/log")" = "AX2 Uninstall Started." ]
check "last line" [ "$(tail -n 1 "$T/log")" = "AX2 Uninstall Done." ]
check "46 registry paths tried" [ "$(grep -c '^AX2Uninstall.DeleteRegistryKey reg: ' "$T/log")" = 46 ]
check "no exception logged" [ "$(grep -c 'exc:' "$T/log")" = 0 ]

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
