# Prepares the stand-ins from stubs/ on this machine; sourced by test.sh and start.sh.
#  - Debian packages the build, the stand-ins and the tests need;
#  - the Windows spooler (winspool.drv): stubs/winspool.c built into $PRINTAGENT_RUN, printers
#    XP-80C (receipts) and XP-365B (labels) as folders of $WINSPOOL_DIR;
#  - printing through a driver: CUPS with cups-pdf queues Office and Office-PDF, PDFs in $CUPS_PDF_DIR;
#  - a LAN printer: stubs/sink.py on port 9100 at $PRINT_SINK_IP inside the network namespace
#    printagent-lan, appending what it receives to $PRINT_SINK_FILE;
#  - PowerShell and the Windows firewall: stubs/powershell.exe on PATH, state in $POWERSHELL_STATE;
#  - the shop's server: stubs/shop_server.py at $SHOP_SERVER, and at $SHOP_SERVER_NO_BLOCKS with
#    block printing turned off.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
export PRINTAGENT_RUN=${PRINTAGENT_RUN:-/tmp/printagent}
export PRINT_SINK_IP=${PRINT_SINK_IP:-10.91.0.2} PRINT_HOST_IP=${PRINT_HOST_IP:-10.91.0.1}
export WINSPOOL_DIR=$PRINTAGENT_RUN/spool POWERSHELL_STATE=$PRINTAGENT_RUN/powershell
export CUPS_PDF_DIR=$PRINTAGENT_RUN/cups-pdf PRINT_SINK_FILE=$PRINTAGENT_RUN/sink.bin
export SHOP_SERVER=http://127.0.0.1:${SHOP_PORT:-8090} SHOP_SERVER_NO_BLOCKS=http://127.0.0.1:${SHOP_PORT_NO_BLOCKS:-8091}
export LD_LIBRARY_PATH=$PRINTAGENT_RUN${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export PATH=$root/stubs:$PATH

packages="libgdiplus cups cups-client printer-driver-cups-pdf gcc libc6-dev iproute2 python3 curl"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

rm -rf "$PRINTAGENT_RUN"
mkdir -p "$WINSPOOL_DIR/XP-80C" "$WINSPOOL_DIR/XP-365B" "$POWERSHELL_STATE" "$CUPS_PDF_DIR"
gcc -shared -fPIC -o "$PRINTAGENT_RUN/libwinspool.drv.so" "$root/stubs/winspool.c"

sed -i "s|^Out .*|Out $CUPS_PDF_DIR|" /etc/cups/cups-pdf.conf
cups_up() { LC_ALL=C lpstat -r 2>/dev/null | grep -qx "scheduler is running"; }
cups_up || cupsd
for _ in $(seq 50); do cups_up && break; sleep 0.2; done
for queue in Office Office-PDF; do
    lpadmin -p "$queue" -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
done

ip netns del printagent-lan 2>/dev/null || true
ip link del pa-host 2>/dev/null || true
ip netns add printagent-lan
ip link add pa-host type veth peer name pa-lan
ip link set pa-lan netns printagent-lan
ip addr add "$PRINT_HOST_IP/24" dev pa-host
ip link set pa-host up
ip netns exec printagent-lan ip addr add "$PRINT_SINK_IP/24" dev pa-lan
ip netns exec printagent-lan ip link set pa-lan up
ip netns exec printagent-lan ip link set lo up
ip netns exec printagent-lan python3 "$root/stubs/sink.py" 9100 "$PRINT_SINK_FILE" &
standin_pids=$!
python3 "$root/stubs/shop_server.py" "${SHOP_PORT:-8090}" &
standin_pids="$standin_pids $!"
python3 "$root/stubs/shop_server.py" "${SHOP_PORT_NO_BLOCKS:-8091}" --no-blocks &
standin_pids="$standin_pids $!"
trap 'kill $standin_pids 2>/dev/null; ip netns del printagent-lan 2>/dev/null' EXIT
