#!/bin/sh
# Stand-in for the Claude Code CLI, a sign-in service that this machine can't reach. A shell script
# under the name that Requisitos.RutaClaude looks for; put this folder on PATH, or copy it into
# <perfil>/.local/bin. It answers the three calls the installer makes: --version, auth status (a
# session only after a login) and auth login (prints a sign-in address with oauth in it, reads the
# code on standard input, and a non-empty code starts the session). The session is a file under
# .claude in the profile that Entorno uses: <LANROTOR_PRUEBA_RAIZ>/perfil in test mode, else HOME.
sesion="${LANROTOR_PRUEBA_RAIZ:+$LANROTOR_PRUEBA_RAIZ/perfil}"
sesion="${sesion:-$HOME}/.claude/sesion-sustituto"
case "$1 $2" in
  "--version "*) echo "2.1.0 (Claude Code, sustituto)" ;;
  "auth status")
    if [ -s "$sesion" ]; then echo '{ "loggedIn": true, "authMethod": "sustituto" }'
    else echo '{ "loggedIn": false }'; fi ;;
  "auth login")
    echo "Abre esta dirección para iniciar sesión: https://localhost/oauth/authorize?estado=$$"
    echo "Pega el código aquí:"
    read -r codigo
    [ -n "$codigo" ] || { echo "No se ha recibido ningún código." >&2; exit 1; }
    mkdir -p "$(dirname "$sesion")" && echo "$codigo" > "$sesion" && echo "Sesión iniciada." ;;
  *) echo "sustituto de claude: orden no conocida: $*" >&2; exit 1 ;;
esac
