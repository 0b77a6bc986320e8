import os
import socket
import time
import urllib.request

WURZEL = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def freier_port():
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        return s.getsockname()[1]


def warte(bedingung, sekunden=60):
    ende = time.time() + sekunden
    while time.time() < ende:
        try:
            if bedingung():
                return True
        except OSError:
            pass
        time.sleep(0.2)
    return False


def seite(port):
    return urllib.request.urlopen("http://127.0.0.1:%d/" % port, timeout=5).read().decode()
