"""lmu_lokal.py als eigener Prozess in einem leeren Ordner mit eigenem Port."""
import os
import shutil
import subprocess
import sys
import urllib.error
import urllib.request
import zipfile

import pytest

from conftest import WURZEL, freier_port, seite, warte


@pytest.fixture
def server(tmp_path):
    shutil.copy(os.path.join(WURZEL, "src", "lmu_lokal.py"), tmp_path)
    shutil.copytree(os.path.join(WURZEL, "src", "oberflaeche"), tmp_path / "oberflaeche")
    port = freier_port()
    (tmp_path / "config.json").write_text('{"port": %d}' % port)
    (tmp_path / "daten").mkdir()
    (tmp_path / "daten" / "protokoll.txt").write_text("Zeile im Protokoll")
    p = subprocess.Popen([sys.executable, "-B", "-u", "lmu_lokal.py"], cwd=tmp_path)
    assert warte(lambda: seite(port), 20)
    yield tmp_path, port, p
    p.kill()
    p.wait()


def senden(port, pfad, kopf=True):
    anfrage = urllib.request.Request("http://127.0.0.1:%d%s" % (port, pfad), data=b"", method="POST")
    if kopf:
        anfrage.add_header("X-LMU-Lokal", "1")
    try:
        return urllib.request.urlopen(anfrage, timeout=5).status
    except urllib.error.HTTPError as e:
        return e.code


def test_anzeige(server):
    _, port, _ = server
    assert "<title>Hydra Race Manager</title>" in seite(port)


def test_diagnose(server):
    home, port, _ = server
    assert senden(port, "/api/diagnose", kopf=False) == 403
    assert senden(port, "/api/unbekannt") == 404
    assert not (home / "diagnose").exists()
    assert senden(port, "/api/diagnose") == 200
    [datei] = (home / "diagnose").iterdir()
    with zipfile.ZipFile(datei) as z:
        assert sorted(z.namelist()) == ["config.json", "daten/protokoll.txt"]
        assert z.read("daten/protokoll.txt") == b"Zeile im Protokoll"


def test_beenden(server):
    _, port, p = server
    assert senden(port, "/api/beenden", kopf=False) == 403
    assert senden(port, "/api/beenden") == 200
    assert p.wait(timeout=10) == 0
