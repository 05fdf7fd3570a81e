#!/bin/bash
# Starts the web terminal on 127.0.0.1: builds the site if needed, creates the database from
# src/App_Data/schema.sql if there is none, then runs fastcgi-mono-server4 behind nginx and the
# SMS gateway stand-in (stubs/sms_gateway.py).
# Ctrl-C stops what it started.
set -e
cd "$(dirname "$0")"
ROOT=$PWD
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
RUN=$ROOT/.run
DLL=src/bin/Dorrabex.QMagic.WebTerminal.dll

if [ ! -f $DLL ] || [ -n "$(find src stubs -name '*.cs' -newer $DLL)" ]; then
    dotnet build src -nologo -v q
fi
[ -f src/App_Data/QMagic.db ] || sqlite3 src/App_Data/QMagic.db < src/App_Data/schema.sql

mkdir -p $RUN/tmp
cat > $RUN/nginx.conf <<CONF
daemon off;
user root;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $RUN/tmp;
    fastcgi_temp_path $RUN/tmp;
    proxy_temp_path $RUN/tmp;
    uwsgi_temp_path $RUN/tmp;
    scgi_temp_path $RUN/tmp;
    server {
        listen 127.0.0.1:$PORT;
        root $ROOT/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF

PIDS=""
trap 'kill $PIDS 2>/dev/null; wait' INT TERM EXIT
python3 stubs/sms_gateway.py 9443 $RUN/sms-gateway.log 2> $RUN/sms-gateway.err &
PIDS="$PIDS $!"
MONO_IOMAP=all fastcgi-mono-server4 --applications=/:$ROOT/src --socket=tcp:127.0.0.1:$FCGI_PORT > $RUN/fastcgi.log 2>&1 &
PIDS="$PIDS $!"
nginx -c $RUN/nginx.conf -p $RUN > /dev/null 2>&1 &
PIDS="$PIDS $!"
echo "Web terminal: http://127.0.0.1:$PORT/"
wait
