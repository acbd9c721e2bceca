#!/usr/bin/env bash
# Builds the launcher and the client stand-in, then runs the built Lanzador.exe with mono in fresh
# client folders against the stand-in server on 127.0.0.1. Needs a display (xvfb-run -a).
set -u
raiz=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$raiz/src" -c Release -nologo -v q || exit 1
dotnet build "$raiz/stubs/client" -c Release -nologo -v q || exit 1
exe=$raiz/src/bin/Release/net48/Lanzador.exe
cliente_exe=$raiz/stubs/client/bin/Release/net48/client.exe
tmp=$(mktemp -d); pasadas=0; fallidas=0; servidores=()
trap 'kill "${servidores[@]}" 2>/dev/null; rm -rf "$tmp"' EXIT
puerto=$((20000 + RANDOM % 30000))

ok() { if eval "$2"; then pasadas=$((pasadas + 1)); else fallidas=$((fallidas + 1)); echo "FAIL: $1"; fi; }

# servir CARPETA PUERTO: the stand-in server, once it answers
servir() {
  python3 "$raiz/stubs/servidor.py" "$1" "$2" 2>>"$tmp/servidor.log" & servidores+=($!)
  for _ in $(seq 50); do (: </dev/tcp/127.0.0.1/"$2") 2>/dev/null && return; sleep 0.1; done
}

# publicar CARPETA: the client stand-in at bin/client.exe and a file in a folder with spaces
publicar() { mkdir -p "$1/bin" "$1/mis datos"; cp "$cliente_exe" "$1/bin/"; echo "mapa uno" > "$1/mis datos/mapa 1.dat"; }

# cliente CARPETA PUERTO: a fresh client folder with Lanzador.exe and lanzador_url.txt
cliente() { mkdir -p "$1"; cp "$exe" "$1/"; echo "http://127.0.0.1:$2" > "$1/lanzador_url.txt"; }

# lanzar CARPETA: r=0 when the launcher closed by itself; r=1 when lanzador.log shows an error,
# and the launcher, left in its dialog, is ended by its PID
lanzar() {
  rm -f "$1/lanzador.log"
  (cd "$1" && exec mono Lanzador.exe) & local pid=$!
  for _ in $(seq 300); do
    kill -0 $pid 2>/dev/null || { r=0; return; }
    grep -q "ERROR:" "$1/lanzador.log" 2>/dev/null && { kill $pid; wait $pid; r=1; return; }
    sleep 0.1
  done
  kill $pid; r=2
}

pub=$tmp/pub; c=$tmp/cliente; m="$c/mis datos/mapa 1.dat"
publicar "$pub"; servir "$pub" $puerto; cliente "$c" $puerto

lanzar "$c"
ok "update from scratch: closes by itself" '[ $r = 0 ]'
ok "update from scratch: files in place" 'cmp -s "$pub/bin/client.exe" "$c/bin/client.exe" && cmp -s "$pub/mis datos/mapa 1.dat" "$m" && [ -z "$(find "$c" -name "*.descarga")" ]'
ok "update from scratch: cache line for each" '[ $(wc -l < "$c/lanzador.cache") = 2 ] && grep -q "^mis datos/mapa 1.dat|9|" "$c/lanzador.cache"'
ok "update from scratch: client ran in bin/" '[ "$(cat "$c/bin/cliente_inicios.txt")" = "$(cd "$c/bin" && pwd -P)" ]'

lanzar "$c"
ok "cache: nothing changed, nothing downloaded" 'grep -q "a descargar: 0" "$c/lanzador.log"'
echo "mapa dos" > "$m"
lanzar "$c"
ok "cache: other bytes, same size, downloaded again" 'grep -q "a descargar: 1" "$c/lanzador.log" && cmp -s "$pub/mis datos/mapa 1.dat" "$m"'
touch -r "$m" "$tmp/fecha"; echo "mapa dos" > "$m"; touch -r "$tmp/fecha" "$m"
lanzar "$c"
ok "cache: same size and write time trusted" 'grep -q "a descargar: 0" "$c/lanzador.log" && grep -q "mapa dos" "$m"'

cliente "$tmp/sin" $((puerto + 1))
lanzar "$tmp/sin"
ok "failure: no server" '[ $r = 1 ]'
echo "mapa dos" > "$m"; echo "mapa mal" > "$pub/mis datos/mapa 1.dat"
lanzar "$c"
ok "failure: damaged download" '[ $r = 1 ] && grep -q "llegó dañado" "$c/lanzador.log" && grep -q "mapa dos" "$m" && [ -z "$(find "$c" -name "*.descarga")" ]'
echo fuera > "$pub/fuera.txt"; echo "$(sha256sum < "$pub/fuera.txt" | cut -d" " -f1) 6 ../fuera.txt" >> "$pub/manifest.txt"
lanzar "$c"
ok "failure: path outside the client folder" '[ $r = 1 ] && grep -q "Ruta fuera de la carpeta del cliente" "$c/lanzador.log" && [ ! -e "$tmp/fuera.txt" ]'

# Self-update: the server publishes a Lanzador.exe that differs from the running one
a=$tmp/auto
publicar "$tmp/pub2"; cp "$exe" "$tmp/pub2/Lanzador.exe"; echo extra >> "$tmp/pub2/Lanzador.exe"
servir "$tmp/pub2" $((puerto + 2)); cliente "$a" $((puerto + 2))
lanzar "$a"
for _ in $(seq 100); do [ -e "$a/bin/cliente_inicios.txt" ] && [ ! -e "$a/Lanzador.exe.old" ] && break; sleep 0.1; done
sleep 1
ok "self-update: relaunched with the served exe" 'cmp -s "$tmp/pub2/Lanzador.exe" "$a/Lanzador.exe" && [ ! -e "$a/Lanzador.exe.old" ] && [ $(grep -c "manifest:" "$a/lanzador.log") = 2 ] && [ $(wc -l < "$a/bin/cliente_inicios.txt") = 1 ]'

echo "$pasadas passed, $fallidas failed"
[ $fallidas = 0 ]
