#!/bin/sh
# Stand-in printer (not a real device): starts the CUPS scheduler and sets a virtual PDF queue
# (cups-pdf) as the default destination, so System.Drawing.Printing under Mono has a default
# printer. Needs Debian's cups and printer-driver-cups-pdf. Safe to run twice.
# The printed labels land as PDF files in ~/PDF.
set -e
export LC_ALL=C
QUEUE=PDF
running() { lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
if ! running; then
    mkdir -p /run/cups
    cupsd
    for i in 1 2 3 4 5 6 7 8 9 10; do running && break; sleep 1; done
fi
if ! lpstat -p "$QUEUE" >/dev/null 2>&1; then
    lpadmin -p "$QUEUE" -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
fi
lpadmin -d "$QUEUE"
echo "Stand-in printer: queue $QUEUE is the default; PDFs land in ~/PDF"
