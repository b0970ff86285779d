#!/usr/bin/env bash
# Creates the database, its user and the schema on this machine's MariaDB (run as root).
# Drops what was there before. The database name is acs_parking unless given as $1.
set -euo pipefail
cd "$(dirname "$0")"
DB=${1:-acs_parking}
mariadb <<SQL
DROP DATABASE IF EXISTS $DB;
CREATE DATABASE $DB DEFAULT CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'parking'@'localhost' IDENTIFIED BY 'parking';
GRANT ALL PRIVILEGES ON $DB.* TO 'parking'@'localhost';
FLUSH PRIVILEGES;
SQL
mariadb "$DB" < schema.sql
