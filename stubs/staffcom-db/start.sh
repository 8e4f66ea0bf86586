# Stand-in for the StaffCom database server: sourced by stubs/run.sh. Starts a throwaway PostgreSQL
# cluster on 127.0.0.1:54329 with trust logins, loads schema.sql as staffcom_app_user, starts
# proxy.py on 127.0.0.1:54330 and exports ODBCINI, an odbc.ini whose DSN StaffCom points at the
# proxy. stop_staffcom_db stops both and removes the cluster.
dbdir=$(mktemp -d /tmp/staffcom-db.XXXXXX)
pgbin=$(ls -d /usr/lib/postgresql/*/bin | tail -n 1)
as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
[ "$(id -u)" = 0 ] && chown postgres "$dbdir"
as_postgres "$pgbin/initdb" -D "$dbdir/data" -A trust -U postgres > /dev/null
as_postgres "$pgbin/pg_ctl" -D "$dbdir/data" -l "$dbdir/postgres.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p 54329 -k $dbdir" start > /dev/null
psql -h 127.0.0.1 -p 54329 -U postgres -q -c 'create role staffcom_app_user login' \
    -c 'create database staffcom owner staffcom_app_user'
psql -h 127.0.0.1 -p 54329 -U staffcom_app_user -d staffcom -q -v ON_ERROR_STOP=1 \
    -v host="$(hostname)" -f "$(dirname "${BASH_SOURCE[0]}")/schema.sql"
python3 "$(dirname "${BASH_SOURCE[0]}")/proxy.py" 54330 54329 &
proxypid=$!
export ODBCINI=$dbdir/odbc.ini
printf '[StaffCom]\nDriver = PostgreSQL Unicode\nServername = 127.0.0.1\nPort = 54330\nDatabase = staffcom\nSSLmode = disable\n' > "$ODBCINI"

stop_staffcom_db() {
    kill "$proxypid"
    as_postgres "$pgbin/pg_ctl" -D "$dbdir/data" -m fast stop > /dev/null
    rm -rf "$dbdir"
}
