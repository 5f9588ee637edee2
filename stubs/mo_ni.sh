#!/usr/bin/env bash
# 雕刻机替身的外壳脚本（stand-in wrapper）：编译 ioctl.c 和替身，用 socat 把替身接到一个新伪终端上，
# 在私有挂载命名空间里把这个伪终端挂到 /dev/ttyS0（真的控制台串口不动），带 LD_PRELOAD 和
# MONO_IOMAP=all 运行给定的命令，命令结束后停掉替身。替身的记录在 $MO_NI_MU_LU。要 root。
# 用法：bash stubs/mo_ni.sh 命令…
set -eu
d=$(cd "$(dirname "$0")" && pwd)
t=$(mktemp -d)
gcc -shared -fPIC -o "$t/ioctl.so" "$d/ioctl.c" -ldl
mcs -nologo -out:"$t/mo_ni.exe" "$d/Mo_ni_diao_ke_ji.cs"
export MO_NI_MU_LU=${MO_NI_MU_LU:-$t}
echo "替身的记录：$MO_NI_MU_LU" >&2
socat PTY,link="$t/tty",rawer EXEC:"mono $t/mo_ni.exe $MO_NI_MU_LU" &
trap "kill $! 2>/dev/null" EXIT
while [ ! -e "$t/tty" ]; do sleep 0.1; done
exec 3<>"$t/tty" # 一直开着从端，主机关串口时替身不会读到 EIO
LD_PRELOAD="$t/ioctl.so" MONO_IOMAP=all unshare -m sh -c 'mount --bind "$0" /dev/ttyS0 && exec "$@"' "$(readlink -f "$t/tty")" "$@"
