#!/bin/bash
# Installs and starts Debian's Firebird 3 server if needed and creates the small databases that the
# tests and the start command use: H_CFG (AZIENDE with two companies), one database per company
# (aliases by FirebirdProvider's rule) and SHOPAUTO. Source it: it exports FB_PASSWORD (SYSDBA's)
# and FB_BIN (a folder where nbackup.exe runs /usr/bin/nbackup).
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
if [ ! -x /usr/sbin/firebird ]; then
    apt-get update >/dev/null && DEBIAN_FRONTEND=noninteractive apt-get install -y firebird3.0-server >/dev/null
fi
# SuperClassic: MON$ATTACHMENTS then lists only the users' attachments, with none of SuperServer's
# system ones (Cache Writer, Garbage Collector), which the free-connection check would count.
if ! grep -q "^ServerMode = SuperClassic" /etc/firebird/3.0/firebird.conf; then
    echo "ServerMode = SuperClassic" >>/etc/firebird/3.0/firebird.conf
    /etc/init.d/firebird3.0 stop >/dev/null
fi
(echo >/dev/tcp/127.0.0.1/3050) 2>/dev/null || /etc/init.d/firebird3.0 start
export FB_PASSWORD="$(sed -n 's/^ISC_PASSWORD="\?\([^"]*\)"\?/\1/p' /etc/firebird/3.0/SYSDBA.password)"
export FB_BIN="$ROOT/.run/fbbin"
# The service passes Windows paths (backslashes) as nbackup's arguments, which MONO_IOMAP does not
# map: nbackup.exe turns them into slashes, as Windows would read them, and runs the real nbackup.
mkdir -p "$FB_BIN" && printf '#!/bin/bash\nexec /usr/bin/nbackup "${@//\\\\//}"\n' >"$FB_BIN/nbackup.exe"
chmod +x "$FB_BIN/nbackup.exe"
DB=/var/lib/firebird/3.0/data/cdrs
install -d -o firebird -g firebird "$DB"

for alias in H_CFG "H_CITTA~BELLA" H_ROMA SHOPAUTO; do
    grep -q "^$alias =" /etc/firebird/3.0/databases.conf || echo "$alias = $DB/$alias.FDB" >>/etc/firebird/3.0/databases.conf
done

# create_database ALIAS SQL: creates the alias's database with SQL, once.
create_database() {
    [ -f "$DB/$1.FDB" ] || isql-fb -q -ch UTF8 <<SQL
CREATE DATABASE '127.0.0.1:$DB/$1.FDB' USER 'SYSDBA' PASSWORD '$FB_PASSWORD' DEFAULT CHARACTER SET UTF8;
$2
COMMIT;
SQL
}
create_database H_CFG "CREATE TABLE AZIENDE (NOME VARCHAR(100)); COMMIT; INSERT INTO AZIENDE VALUES ('Città Bella'); INSERT INTO AZIENDE VALUES ('Roma');"
for company in "H_CITTA~BELLA" H_ROMA; do
    create_database "$company" "CREATE TABLE CAMERE (ID INTEGER, NOTE VARCHAR(50)); COMMIT; INSERT INTO CAMERE VALUES (1, 'libera');"
done
create_database SHOPAUTO "CREATE TABLE ARTICOLI (ID INTEGER, NOME VARCHAR(50)); COMMIT; INSERT INTO ARTICOLI VALUES (1, 'pane');"
