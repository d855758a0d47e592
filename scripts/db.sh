#!/usr/bin/env bash
# Starts the local PostgreSQL cluster and creates the program's role and database when missing.
set -e
pg_lsclusters -h | awk '$4 != "online" {print $1, $2}' | while read -r version cluster; do pg_ctlcluster "$version" "$cluster" start; done
as_postgres() { su postgres -c "$1" 2>/dev/null || sudo -u postgres sh -c "$1"; }
as_postgres "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='symero'\"" | grep -q 1 \
  || as_postgres "psql -c \"CREATE ROLE symero LOGIN SUPERUSER PASSWORD 'symero'\""
as_postgres "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='symeroapart'\"" | grep -q 1 \
  || as_postgres "createdb -O symero symeroapart"
