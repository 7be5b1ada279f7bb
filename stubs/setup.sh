#!/usr/bin/env bash
# Stand-in for the ERP's database server: installs Debian's Firebird 3 when missing, starts it on
# localhost:3050, makes the user APOLLO (password apollo) that MDF-e.ini names and, when it is
# missing, creates the database that MDF-e.ini names from erp.sql, owned by APOLLO.
set -euo pipefail
cd "$(dirname "$0")"
bash ../deps.sh firebird3.0-server
service firebird3.0 start
for i in $(seq 30); do (echo >/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 1; done
db=/var/lib/firebird/3.0/data/apollo.fdb
. /etc/firebird/3.0/SYSDBA.password
isql-fb -q -bail -user SYSDBA -password "$ISC_PASSWORD" <<SQL
create database 'localhost:/var/lib/firebird/3.0/data/apollo_usuario.fdb';
create or alter user APOLLO password 'apollo';
grant create database to user APOLLO;
commit;
drop database;
SQL
if [ ! -f $db ]; then
  isql-fb -q -bail -user APOLLO -password apollo <<SQL
create database 'localhost:$db';
input erp.sql;
commit;
SQL
fi
