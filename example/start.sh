#!/bin/bash
# Starts the example site, which does SharePoint's part: builds, lays the site out in example/out/<port>,
# serves it on 127.0.0.1:<port> (PORT, 8080 unless set) with mono-fastcgi-server4 behind nginx, stops on Ctrl-C.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${PORT:-8080}
out=$root/example/out/$port
site=$out/site

build=$(dotnet build "$root/src/UploadFiles.csproj" -nologo 2>&1) || { echo "$build"; exit 1; }
rm -rf "$out"
mkdir -p "$site/bin" "$site/_controltemplates" "$site/ClientBin" "$site/App_Data" "$out/uploads" "$out/temp"
cp "$root"/src/bin/Debug/net48/*.dll "$site/bin/"
cp "$root"/src/TEMPLATE/CONTROLTEMPLATES/*.ascx "$site/_controltemplates/"
cp "$root"/src/TEMPLATE/XML/fldtypes_UploadFiles.xml "$site/App_Data/"
cp "$root"/src/ClientBin/UploadHandler.aspx "$site/ClientBin/"
cp "$root"/example/*.aspx "$root"/example/web.config "$site/"
# the converters, at the paths the code names (C:\name.exe is /name.exe under MONO_IOMAP)
cp "$root"/stubs/converters/*.exe /

cat > "$out/nginx.conf" <<CONF
user root;
pid $out/nginx.pid;
error_log $out/nginx-error.log;
events {}
http {
    include /etc/nginx/mime.types;
    access_log off;
    client_max_body_size 100m;
    client_body_temp_path $out/temp/body;
    fastcgi_temp_path $out/temp/fastcgi;
    proxy_temp_path $out/temp/proxy;
    uwsgi_temp_path $out/temp/uwsgi;
    scgi_temp_path $out/temp/scgi;
    server {
        listen 127.0.0.1:$port;
        root $site;
        location /uploads/ {
            alias $out/uploads/;
        }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass unix:$out/fastcgi.sock;
        }
    }
}
CONF

cd "$out"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=unix:"$out/fastcgi.sock" > "$out/fastcgi.log" 2>&1 &
fastcgi=$!
nginx -p "$out" -c "$out/nginx.conf" -e "$out/nginx-error.log" -g "daemon off;" &
nginx=$!
trap 'kill $fastcgi $nginx 2> /dev/null; wait' INT TERM EXIT

echo "Site: http://127.0.0.1:$port/Settings.aspx"
echo "Upload folder: $out/uploads"
echo "Upload base URL: http://127.0.0.1:$port/uploads/"
wait
