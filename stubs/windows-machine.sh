#!/usr/bin/env bash
# Stand-in for a Windows machine's identity: writes the Windows edition, and optionally a virtual
# machine's BIOS maker, into Mono's file-backed registry, where the setup program reads them.
# Usage: MONO_REGISTRY_PATH=DIR stubs/windows-machine.sh workstation|server|multisession [BIOS-MAKER]
set -eu
machine="${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH}/LocalMachine"
value() { printf '<value name="%s"\ntype="string">%s</value>\n' "$1" "$2"; }
case "$1" in
  workstation) type=Client edition=Enterprise ;;
  server) type=Server edition=ServerDatacenter ;;
  multisession) type=Client edition=ServerRdsh ;;
  *) echo "unknown edition: $1" >&2; exit 2 ;;
esac
mkdir -p "$machine/software/microsoft/windows nt/currentversion" "$machine/hardware/description/system/bios"
{ echo '<values>'; value InstallationType "$type"; value EditionID "$edition"; echo '</values>'; } \
  > "$machine/software/microsoft/windows nt/currentversion/values.xml"
{ echo '<values>'; value SystemManufacturer "${2:-Obrotro Hardware}"; value SystemProductName "${2:-Desktop}"; echo '</values>'; } \
  > "$machine/hardware/description/system/bios/values.xml"
