#!/bin/bash
# Serves the web app on http://127.0.0.1:8080/: Debian's fastcgi-mono-server4 on 127.0.0.1:9000 behind nginx.
# Build it first (dotnet build ServiceCensus.slnx). Its settings come from the environment: MQ_LOGON_FILE, and
# GOOGLE_BASE_URI, GOOGLE_CLIENT_ID, GOOGLE_CLIENT_SECRET, GOOGLE_TOKEN_FOLDER (see src/GSuiteClient.cs).
# The web server's log goes to /tmp/census-fastcgi.log. Stop: kill the two processes this prints.
cd "$(dirname "$0")"
mkdir -p /tmp/census-nginx
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 > /tmp/census-fastcgi.log 2>&1 &
echo "fastcgi-mono-server4: $!"
nginx -p "$PWD/" -c nginx.conf
echo "nginx: $(cat /tmp/census-nginx.pid)"
