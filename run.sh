#!/usr/bin/env bash
# DQR_API on this machine: ./run.sh build | start [idfc|icici|sbi] | test | stop
# start installs what is missing, makes this machine's key material, creates the MariaDB database
# from src/Data/Schema.sql, starts the banks' stand-in (stubs/BankStub) on 127.0.0.1:8090 and the
# site (Mono's FastCGI server behind nginx) on 127.0.0.1:8080, deployed from src/ to .run/sites/main.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/.run
KEYS=$RUN/keys
STUB_URL=http://127.0.0.1:8090

install() {
    local missing=()
    for pkg in mono-complete mono-fastcgi-server4 nginx-light mariadb-server openssl curl; do
        dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg")
    done
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
    fi
}

build() {
    install
    dotnet build src/DQR_API.csproj
    dotnet build stubs/BankStub/BankStub.csproj
}

setting() {
    sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/Web.config
}

# Key material for this machine only: the bank's RSA key pair (its certificate is ICICIPublicKeyPath),
# the client's PFX (ClientID, with the ClientSecret password) and the IDFC AES key in hex.
keys() {
    mkdir -p "$KEYS"
    [ -f "$KEYS/bank.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Bank stand-in" \
        -keyout "$KEYS/bank.key" -out "$KEYS/bank.crt" 2>/dev/null
    if [ ! -f "$KEYS/client.pfx" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=DQR_API client" \
            -keyout "$KEYS/client.key" -out "$KEYS/client.crt" 2>/dev/null
        openssl pkcs12 -export -inkey "$KEYS/client.key" -in "$KEYS/client.crt" -out "$KEYS/client.pfx" \
            -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout "pass:$(setting ClientSecret)"
    fi
    [ -f "$KEYS/aes.hex" ] || openssl rand -hex 32 > "$KEYS/aes.hex"
}

database() {
    if ! mysqladmin ping >/dev/null 2>&1; then
        service mariadb start >/dev/null
    fi
    mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS dqr_api;
CREATE USER IF NOT EXISTS 'dqr_api'@'127.0.0.1' IDENTIFIED BY 'dqr_api';
CREATE USER IF NOT EXISTS 'dqr_api'@'localhost' IDENTIFIED BY 'dqr_api';
GRANT ALL ON dqr_api.* TO 'dqr_api'@'127.0.0.1';
GRANT ALL ON dqr_api.* TO 'dqr_api'@'localhost';
SQL
    mysql -uroot dqr_api < src/Data/Schema.sql
}

# Stops the processes whose command line holds $1, and waits until they are gone.
stop() {
    pkill -f -- "$1" || return 0
    for _ in $(seq 1 20); do
        pgrep -f -- "$1" >/dev/null || return 0
        sleep 0.5
    done
    pkill -9 -f -- "$1" || true
}

bank_stub() {
    mkdir -p "$RUN"
    stop "BankStub.dll --urls"
    nohup dotnet stubs/BankStub/bin/Debug/net10.0/BankStub.dll --urls "$STUB_URL" --keys "$KEYS" \
        > "$RUN/bankstub.log" 2>&1 &
    wait_for "$STUB_URL/health"
}

wait_for() {
    for _ in $(seq 1 180); do
        curl -fs -o /dev/null "$1" && return 0
        sleep 1
    done
    echo "no answer from $1" >&2
    return 1
}

# site NAME PORT BANK [IDFC_IsEncryptedCallbackResponse]: one site, one bank, deployed to .run/sites/NAME
# with this machine's keys; the host runs there, so the logs land there too.
site() {
    local name=$1 port=$2 bank=$3 encrypted=${4:-true}
    local dir=$RUN/sites/$1 fcgi=$((port + 1000)) central="http://127.0.0.1:$port"
    [ "$bank" = sbi ] && central=$STUB_URL
    stop "nginx -c $RUN/$name.nginx.conf"
    stop "/applications=/:$dir "
    rm -rf "$dir"; mkdir -p "$dir"
    cp -r src/Web.config src/Global.asax src/Views src/bin src/App_Data "$dir/"
    cp -r "$KEYS" "$dir/App_Data/keys"
    cat > "$dir/App_Data/Local.config" <<XML
<appSettings>
  <add key="BankName" value="$bank" />
  <add key="CentralDqrApiUrl" value="$central" />
  <add key="CentralDqrBaseUrl" value="$central" />
  <add key="IDFC_AESKey" value="$(cat "$KEYS/aes.hex")" />
  <add key="IDFC_IsEncryptedCallbackResponse" value="$encrypted" />
</appSettings>
XML
    cat > "$RUN/$name.nginx.conf" <<CONF
pid $RUN/$name.nginx.pid;
error_log $RUN/$name.nginx.log;
events {}
http {
    client_body_temp_path $RUN/$name.body;
    access_log off;
    server {
        listen 127.0.0.1:$port;
        root $dir;
        location / {
            fastcgi_pass 127.0.0.1:$fcgi;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
    (cd "$dir" && nohup fastcgi-mono-server4 "/applications=/:$dir" "/socket=tcp:127.0.0.1:$fcgi" \
        > "$RUN/$name.fcgi.log" 2>&1 &)
    nginx -c "$RUN/$name.nginx.conf"
    wait_for "http://127.0.0.1:$port/api/dqr/test"
}

# What every site needs: the build, the keys, the database and the banks' stand-in.
services() {
    build
    keys
    database
    bank_stub
}

start() {
    services
    site main 8080 "${1:-idfc}"
    echo "DQR_API (${1:-idfc}) on http://127.0.0.1:8080"
}

# One running site serves one bank: the tests get one copy of the site for each setting they need.
test_sites() {
    local n=8081 pids=()
    for cfg in "idfc true" "idfc-plain false" "icici true" "sbi true"; do
        set -- $cfg
        site "$1" $n "${1%-plain}" "$2" &
        pids+=($!)
        n=$((n + 1))
    done
    for pid in "${pids[@]}"; do wait "$pid"; done
}

case "${1:-}" in
    build) build ;;
    start) start "${2:-idfc}" ;;
    test)
        services; test_sites
        dotnet build tests/DQR_API.Tests/DQR_API.Tests.csproj
        dotnet test tests/DQR_API.Tests/DQR_API.Tests.csproj --no-build
        ;;
    stop) stop "nginx -c $RUN/"; stop "/applications=/:$RUN/sites/"; stop "BankStub.dll --urls" ;;
    *) echo "usage: $0 build | start [idfc|icici|sbi] | test | stop" >&2; exit 2 ;;
esac
