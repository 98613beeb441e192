#!/usr/bin/env bash
# Printer stand-in: a CUPS queue named PDF that writes each job as a PDF (cups-pdf, by default into
# ~/PDF of the user who printed). Starts cupsd unless it is running and adds the queue unless it exists.
set -eu
running() { LC_ALL=C lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; }
if ! running; then
  cupsd
  for i in $(seq 50); do running && break; sleep 0.2; done
fi
lpstat -p PDF >/dev/null 2>&1 || lpadmin -p PDF -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -E
