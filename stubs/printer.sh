# Stand-in printer: installs CUPS with cups-pdf, starts cupsd and makes the queue PDF the default.
# Each job lands as a PDF file in ~/PDF.
set -e
apt-get install -y cups printer-driver-cups-pdf poppler-utils
pgrep -x cupsd >/dev/null || cupsd
lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd
lpadmin -d PDF
