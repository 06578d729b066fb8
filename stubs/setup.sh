# Builds the program and lays out its folder and the update server's stand-in; sourced by ./start and tests/run.
# As root: the server listens on 443, and /etc/hosts points y-w-y.example at 127.0.0.1.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)

build() {
  local log
  log=$(dotnet build -c Release -nologo -v q "$root/branovia.csproj") || { echo "$log"; exit 1; }
}

# layout DIR: the program's folder, as y-w-y.exe 1.0 leaves it
layout() {
  rm -rf "$1" && mkdir -p "$1"
  cp "$root/bin/Release/net48/branovia.exe" "$root/stubs/7za.exe" "$root/stubs/y-w-y.exe" "$1"
}

# serve DIR VERSION: starts the server (pid in $server) offering VERSION, from DIR/www;
# its package holds the y-w-y.exe of DIR/pkg
serve() {
  rm -rf "$1" && mkdir -p "$1/www/update" "$1/www/download" "$1/pkg"
  printf %s "$2" > "$1/www/update/version.txt"
  sed "s/^version=.*/version=$2/" "$root/stubs/y-w-y.exe" > "$1/pkg/y-w-y.exe"
  chmod +x "$1/pkg/y-w-y.exe"
  (cd "$1/pkg" && 7za a -t7z ../www/download/y-w-y.exe y-w-y.exe >/dev/null)
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -keyout "$1/key.pem" -out "$1/cert.pem" \
    -subj /CN=y-w-y.example -addext subjectAltName=DNS:y-w-y.example 2>/dev/null
  grep -rlF y-w-y.example "$HOME/.config/.mono" 2>/dev/null | xargs -r rm  # an older stand-in's certificate
  cert-sync --quiet --user "$1/cert.pem"
  grep -q ' y-w-y\.example$' /etc/hosts || echo '127.0.0.1 y-w-y.example' >> /etc/hosts
  python3 "$root/stubs/server.py" "$1/www" "$1/cert.pem" "$1/key.pem" 2>/dev/null &
  server=$!
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && return; sleep 0.1; done
}
