#!/usr/bin/env bash
# Construye y arranca el servicio en 127.0.0.1: MariaDB, el sustituto de SQL Server (stubs/SqlServer) y
# Service1.svc en mono-fastcgi-server4 detrás de nginx. Instala con apt-get lo que falte.
#   ./run.sh start   sirve http://127.0.0.1:$PUERTO/Service1.svc hasta Ctrl-C
#   ./run.sh test    lo arranca, corre las pruebas y lo para
# Ajustes: PUERTO (8090), PUERTO_FASTCGI (9000); el sustituto de SQL Server escucha donde dice Web.config (1433).
set -e
cd "$(dirname "$0")"
RAIZ=$PWD
APP=$RAIZ/src/wcfCalvidorAutoFactura
RUN=$RAIZ/.run
PUERTO=${PUERTO:-8090}
PUERTO_FASTCGI=${PUERTO_FASTCGI:-9000}
export SERVICIO_URL=http://127.0.0.1:$PUERTO/Service1.svc

faltan=$(for p in mono-complete mono-fastcgi-server4 nginx-light mariadb-server openssl; do dpkg -s $p >/dev/null 2>&1 || echo $p; done)
if [ -n "$faltan" ]; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $faltan
fi

# MariaDB, las dos bases de ejemplo (de nuevo en cada arranque) y el usuario de Web.config con su contraseña decodificada
pgrep -x mariadbd >/dev/null || service mariadb start
USUARIO=$(sed -n 's/.*User ID=\([^;]*\);.*/\1/p' $APP/Web.config | head -1)
CLAVE=$(sed -n 's/.*Password=\([^;]*\);.*/\1/p' $APP/Web.config | head -1 | base64 -d)
for base in AutoFactura50 consolidadora; do
    mysql < $APP/App_Data/$base.sql
done
mysql -e "CREATE USER IF NOT EXISTS '$USUARIO'@'localhost' IDENTIFIED BY '$CLAVE';
  GRANT ALL ON AutoFactura50.* TO '$USUARIO'@'localhost'; GRANT ALL ON consolidadora.* TO '$USUARIO'@'localhost';"

mkdir -p $RUN
dotnet build $APP
dotnet build stubs/SqlServer -o $RUN/SqlServer

parar() {
    [ -f $RUN/nginx.pid ] && kill $(cat $RUN/nginx.pid) 2>/dev/null
    kill $(jobs -p) 2>/dev/null
    wait 2>/dev/null
}
trap parar EXIT
dotnet $RUN/SqlServer/SqlServer.dll > $RUN/SqlServer.log 2>&1 &
fastcgi-mono-server4 /applications=/:$APP /socket=tcp:127.0.0.1:$PUERTO_FASTCGI > $RUN/fastcgi.log 2>&1 &
cat > $RUN/nginx.conf <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:$PUERTO;
        root $APP;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$PUERTO_FASTCGI;
        }
    }
}
CONF
nginx -p $RUN -c $RUN/nginx.conf
for i in $(seq 60); do
    curl -sf "$SERVICIO_URL?wsdl" >/dev/null && break
    sleep 1
done
echo "Servicio en $SERVICIO_URL"

if [ "$1" = test ]; then
    dotnet test tests/wcfCalvidorAutoFactura.Tests
else
    wait
fi
