#!/usr/bin/env bash
# Собирает и запускает сервис на 127.0.0.1:PORT до остановки: ASP.NET под Mono (fastcgi-mono-server4) за nginx.
# Использование: ./start.sh [PORT] [UseWcf]. Сайт копируется из site/ в run/PORT/; UseWcf, если задан, заменяет значение из Web.config.
set -e
cd "$(dirname "$0")"
PORT=${1:-8080}
RUN="$PWD/run/$PORT"
dotnet build src/NorveVia.csproj -nologo -v q
mkdir -p "$RUN/nginx/logs"
cp -r site/. "$RUN/"
[ -z "$2" ] || sed -i "s|key=\"UseWcf\" value=\"[^\"]*\"|key=\"UseWcf\" value=\"$2\"|" "$RUN/Web.config"
cat > "$RUN/nginx/nginx.conf" <<CONF
daemon off;
master_process off;
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/logs/error.log;
events {}
http {
  access_log off;
  client_max_body_size 100m;
  client_body_temp_path $RUN/nginx/body;
  fastcgi_temp_path $RUN/nginx/fastcgi;
  proxy_temp_path $RUN/nginx/proxy;
  uwsgi_temp_path $RUN/nginx/uwsgi;
  scgi_temp_path $RUN/nginx/scgi;
  server {
    listen 127.0.0.1:$PORT;
    root $RUN;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass unix:$RUN/nginx/fastcgi.sock;
    }
  }
}
CONF
rm -f "$RUN/nginx/fastcgi.sock"
MONO_IOMAP=all fastcgi-mono-server4 --applications=/:"$RUN" --socket=unix:"$RUN/nginx/fastcgi.sock" & fcgi=$!
nginx -p "$RUN/nginx" -c nginx.conf & web=$!
trap 'kill $fcgi $web 2>/dev/null' EXIT
trap 'exit 0' INT TERM
echo "Сервис: http://127.0.0.1:$PORT/UploadService.asmx"
# Если один из процессов завершился, останавливаем и другой
wait -n
