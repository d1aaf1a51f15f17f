#!/usr/bin/env bash
# Puts the command-line stand-ins where the host agent and the build agent call them: prlctl and
# vmrun at the fixed paths the worker libraries use, docker.exe and vmtoolsd on PATH; for the
# build agent's stacks and services, systemctl first on sudo's path and the version managers in
# the login profile; msdeploy for its Web Deploy provider.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
chmod +x "$here"/docker/docker.exe "$here"/parallels/prlctl "$here"/vmware/vmrun "$here"/vmware/vmtoolsd "$here"/linux/systemctl "$here"/linux/msdeploy
ln -sf "$here/docker/docker.exe" /usr/local/bin/docker.exe
ln -sf "$here/parallels/prlctl" /usr/local/bin/prlctl
ln -sf "$here/vmware/vmrun" /usr/sbin/vmrun
ln -sf "$here/vmware/vmtoolsd" /usr/local/bin/vmtoolsd
ln -sf "$here/linux/systemctl" /usr/local/sbin/systemctl
ln -sf "$here/linux/version-managers.sh" /etc/profile.d/landedex-version-managers.sh
ln -sf "$here/linux/msdeploy" /usr/local/bin/msdeploy
