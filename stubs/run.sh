#!/usr/bin/env bash
# Runs a command with the stand-ins in place of what Windows and the StaffCom install give the
# service: the registry key HKLM\Software\Labor Finders\StaffCom in Mono's registry store
# (MONO_REGISTRY_PATH), with InstallDir at stubs/install, which holds the stand-in sync program,
# and the StaffCom database with its ODBC DSN (staffcom-db/start.sh). SIGINT and SIGTERM are handed
# on to the command; on its end the database is stopped.
# Usage: stubs/run.sh COMMAND [ARGS...]
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-/tmp/welmelin-registry}
key="$MONO_REGISTRY_PATH/LocalMachine/software/labor finders/staffcom"
mkdir -p "$key"
printf '<values>\n<value name="InstallDir" type="string">%s</value>\n<value name="UserRootDir" type="string">%s</value>\n</values>\n' \
    "$stubs/install" "$stubs" > "$key/values.xml"
. "$stubs/staffcom-db/start.sh"
trap stop_staffcom_db EXIT
"$@" &
pid=$!
trap 'kill -TERM $pid; wait $pid' INT TERM
wait $pid
