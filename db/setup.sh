#!/usr/bin/env bash
# Creates the role app_user and the database dbwork where they are missing, then loads schema.sql.
# Run as root or as postgres, with PostgreSQL running on this machine.
set -euo pipefail
cd "$(dirname "$0")"
su_psql() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tA "$@"; else psql -v ON_ERROR_STOP=1 -tA "$@"; fi; }
[ "$(su_psql -c "SELECT 1 FROM pg_roles WHERE rolname = 'app_user'")" = 1 ] ||
    su_psql -c "CREATE ROLE app_user LOGIN PASSWORD 'app_pass'"
[ "$(su_psql -c "SELECT 1 FROM pg_database WHERE datname = 'dbwork'")" = 1 ] ||
    su_psql -c "CREATE DATABASE dbwork OWNER app_user"
PGPASSWORD=app_pass PGOPTIONS=--client-min-messages=warning psql -v ON_ERROR_STOP=1 -q -h localhost -U app_user -d dbwork -f schema.sql
