#!/usr/bin/env bash
# STAND-IN for the installer and the dashboard app, which write the product's registry key:
# seeds Mono's file registry (MONO_REGISTRY_PATH) with that key.
# Usage: seed_registry.sh REGISTRY_DIR INSTALL_PATH [CurrentEmail] [user_id]
# CURRENT_VERSION, PROJECT_ID and ALERTS (the value of every ea_* switch) may be set in the environment.
set -euo pipefail
registry=$1 install_path=$2 email=${3:-} user_id=${4:-0}
key="$registry/LocalMachine/software/dalmevia/ssd dashboard"
mkdir -p "$key"
{
  echo "<values>"
  printf '<value name="%s"\ntype="string">%s</value>\n' \
    InstallPath "$install_path" CurrentVersion "${CURRENT_VERSION:-2.0.0}" \
    PROJECTID "${PROJECT_ID:-DBREL}" CurrentEmail "$email"
  printf '<value name="%s"\ntype="int">%s</value>\n' user_id "$user_id"
  for alert in ea_app_update ea_fw_update ea_drive_full ea_temperature ea_smart ea_life; do
    printf '<value name="%s"\ntype="int">%s</value>\n' "$alert" "${ALERTS:-1}"
  done
  echo "</values>"
} > "$key/values.xml"
