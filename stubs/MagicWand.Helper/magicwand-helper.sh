#!/bin/sh
# Stand-in for the MagicWand native helper (linux-x64), which is not in the source tree: a POSIX sh
# script that HelperLauncher unpacks and runs with the path of its HelperConfig JSON. It waits for
# the parent process to exit, copies the staging folder over the install, restores the backup zip
# (through unzip; where unzip is missing, as on a new Debian system, from a tar of the install made
# before the copy) when the copy fails, and restarts the app when asked.
cfg="$1"

# One value from the indented JSON HelperLauncher writes (one property a line); null reads as empty.
val() {
    sed -n "s/^ *\"$1\": *//p" "$cfg" | sed 's/,$//; s/^null$//; s/^"//; s/"$//; s/\\\\/\\/g'
}

pid=$(val parentPid)
staging=$(val stagingDir)
install=$(val installDir)
timeout=$(val waitTimeoutSeconds)
backup=$(val backupPath)
log=$(val logFilePath)
[ -n "$log" ] && exec >>"$log" 2>&1

waited=0
while kill -0 "$pid" 2>/dev/null; do
    if [ "$waited" -ge "$timeout" ]; then
        echo "Process $pid still running after ${timeout}s; update not applied"
        exit 1
    fi
    sleep 1
    waited=$((waited + 1))
done

command -v unzip >/dev/null || tar -cf "$cfg.tar" -C "$install" .

if cp -Rf "$staging/." "$install/"; then
    echo "Update applied from $staging to $install"
else
    echo "Copy failed; restoring backup"
    if command -v unzip >/dev/null; then
        [ -n "$backup" ] && unzip -oq "$backup" -d "$install"
    else
        tar -xf "$cfg.tar" -C "$install"
    fi
    exit 1
fi

exe=$(val executablePath)
args=$(val restartArgs)
if [ "$(val restartAfterUpdate)" = true ] && [ -n "$exe" ]; then
    # restartArgs is split on spaces on purpose.
    nohup "$exe" $args >/dev/null 2>&1 &
fi
rm -f "$cfg" "$cfg.tar"
