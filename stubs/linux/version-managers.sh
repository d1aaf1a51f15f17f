# STAND-IN for the version managers nvm, rvm and gvm of a Linux build image, as shell functions a
# login shell loads (stubs/install.sh puts this file in /etc/profile.d). Only switching is stood
# in for: `nvm install <v>` and `nvm use <v>`, `rvm use <v>`, `gvm use go<v>` put an installed
# node, ruby or go of that version first on PATH, one from
# $LANDEDEX_STUBS_STATE/versions/<tool>/<version>/bin or one on PATH, unless the one found first
# is already of that version. Nothing is downloaded.

# Prints the bin folder of an installed tool whose version starts with the asked one, trying
# the one found first on PATH before the others.
__landedex_find_version() {
    local tool="$1" wanted="$2" version_argument="$3" dir version
    for dir in $(type -P "$tool" | xargs -r dirname) "${LANDEDEX_STUBS_STATE:-/tmp/landedex-stubs}/versions/$tool"/*/bin $(type -ap "$tool" | xargs -r -n1 dirname); do
        [ -x "$dir/$tool" ] || continue
        version="$("$dir/$tool" "$version_argument" 2>/dev/null | grep -oE '[0-9]+(\.[0-9]+)+' | head -n1)"
        case "$version." in
        "$wanted".*) echo "$dir"; return 0 ;;
        esac
    done
    return 1
}

# manager tool version version_argument
__landedex_use_version() {
    local dir
    if [ -z "$3" ] || ! dir="$(__landedex_find_version "$2" "$3" "$4")"; then
        echo "$1: $2 version '$3' is not installed" >&2
        return 1
    fi
    # A folder goes first only when it is not already the one found first.
    if [ "$(type -P "$2" | xargs -r dirname)" != "$dir" ]; then
        export PATH="$dir:$PATH"
    fi
    echo "Now using $2 from $dir"
}

nvm() {
    case "$1" in
    install | use) __landedex_use_version nvm node "$2" --version ;;
    *) echo "nvm stand-in: only 'install' and 'use' are supported" >&2; return 1 ;;
    esac
}

rvm() {
    case "$1" in
    use) __landedex_use_version rvm ruby "$2" --version ;;
    *) echo "rvm stand-in: only 'use' is supported" >&2; return 1 ;;
    esac
}

gvm() {
    case "$1" in
    use) __landedex_use_version gvm go "${2#go}" version ;;
    *) echo "gvm stand-in: only 'use' is supported" >&2; return 1 ;;
    esac
}
