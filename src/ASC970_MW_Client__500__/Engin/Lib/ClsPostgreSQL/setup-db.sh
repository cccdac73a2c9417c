#!/bin/bash
# Installs and starts PostgreSQL 15 (cluster 15/main) and creates the alarm log database that ClsAlarmlog reads.
# Run as root; running it again does no harm.
set -e
cd "$(dirname "$0")"

command -v pg_ctlcluster >/dev/null || { apt-get update && apt-get install -y postgresql; }
# The cluster may still be starting or stopping: wait until it answers, starting it when it is down.
for try in $(seq 30); do
    pg_isready -q && break
    pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start || true
    sleep 1
done

as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -tA "$@"; }
[ "$(as_postgres -c "SELECT 1 FROM pg_roles WHERE rolname = 'TLProcess'")" = 1 ] ||
    as_postgres -c "CREATE ROLE \"TLProcess\" LOGIN PASSWORD '<password>'"
[ "$(as_postgres -c "SELECT 1 FROM pg_database WHERE datname = 'ASC970DB'")" = 1 ] ||
    as_postgres -c "CREATE DATABASE \"ASC970DB\" OWNER \"TLProcess\""
PGPASSWORD='<password>' psql -h 127.0.0.1 -U TLProcess -d ASC970DB -v ON_ERROR_STOP=1 -q -f schema.sql
