#!/usr/bin/env bash
# Builds everything and runs all tests. Installs and starts MariaDB on 127.0.0.1 when it is
# missing, with a test database and user for the MariaDB tests.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mariadbd >/dev/null 2>&1 && ! command -v mysqld >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq >/dev/null
  apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld 2>/dev/null || true
  (mariadbd-safe --bind-address=127.0.0.1 >/dev/null 2>&1 &) || (mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for _ in $(seq 1 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS etl_test; CREATE USER IF NOT EXISTS 'etl'@'127.0.0.1' IDENTIFIED BY 'etl'; GRANT ALL ON etl_test.* TO 'etl'@'127.0.0.1'; FLUSH PRIVILEGES;"
dotnet test Calsafen.ETL.Lib.slnx --nologo -v q -clp:ErrorsOnly
