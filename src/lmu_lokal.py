"""Der lokale Server von Hydra Race Manager: zeigt die Anzeige aus oberflaeche/ und nimmt
die Befehle des Tray-Programms an (Diagnose speichern, Beenden)."""
import functools
import http.server
import json
import os
import threading
import time
import zipfile

HOME = os.path.dirname(os.path.abspath(__file__))


def port():
    try:
        with open(os.path.join(HOME, "config.json"), encoding="utf-8") as f:
            return int(json.load(f).get("port", 8095))
    except (OSError, ValueError):
        return 8095


def diagnose_speichern():
    """Legt config.json, version.txt und die Protokolle in diagnose/diagnose-<Datum>-<Zeit>.zip."""
    ordner = os.path.join(HOME, "diagnose")
    os.makedirs(ordner, exist_ok=True)
    ziel = os.path.join(ordner, time.strftime("diagnose-%Y%m%d-%H%M%S.zip"))
    with zipfile.ZipFile(ziel, "w", zipfile.ZIP_DEFLATED) as z:
        for name in ("config.json", "version.txt", "daten/protokoll.txt", "daten/protokoll-vorher.txt"):
            if os.path.isfile(os.path.join(HOME, name)):
                z.write(os.path.join(HOME, name), name)
    print("Diagnose gespeichert: " + ziel)


class Anfrage(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        if self.path not in ("/api/diagnose", "/api/beenden"):
            self.send_error(404)
            return
        # Nur das Tray-Programm schickt diesen Kopf.
        if self.headers.get("X-LMU-Lokal") != "1":
            self.send_error(403)
            return
        if self.path == "/api/diagnose":
            diagnose_speichern()
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()
        if self.path == "/api/beenden":
            threading.Thread(target=self.server.shutdown).start()


def main():
    anfrage = functools.partial(Anfrage, directory=os.path.join(HOME, "oberflaeche"))
    # Auf allen Adressen: das Tablet kommt aus dem lokalen Netz.
    server = http.server.ThreadingHTTPServer(("", port()), anfrage)
    print("Hydra Race Manager: http://localhost:%d/" % server.server_port)
    server.serve_forever()
    server.server_close()


if __name__ == "__main__":
    main()
