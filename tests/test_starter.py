"""Die gebaute .exe unter Mono (und X): Installieren, Starten, Update, --firewall."""
import json
import os
import signal
import subprocess

from conftest import WURZEL, freier_port, seite, warte

EXE = os.path.join(WURZEL, "src", "Bauen", "bin", "Debug", "net48", "Hydra Race Manager.exe")


def umgebung(**werte):
    env = dict(os.environ, PATH=os.path.join(WURZEL, "stubs") + os.pathsep + os.environ["PATH"])
    env.update(werte)
    return env


def lesen(*pfad):
    with open(os.path.join(*pfad), encoding="utf-8") as f:
        return f.read()


def test_installieren_starten_und_update(tmp_path):
    home, port = str(tmp_path), freier_port()
    config = '{"port": %d, "eigen": true}' % port
    (tmp_path / "config.json").write_text(config)
    (tmp_path / "daten").mkdir()
    (tmp_path / "daten" / "protokoll.txt").write_text("altes Protokoll")

    def starten():
        p = subprocess.Popen(["mono", EXE], env=umgebung(HYDRA_HOME=home), start_new_session=True)
        try:
            assert warte(lambda: seite(port)), "der Server antwortet nicht"
        finally:
            os.killpg(p.pid, signal.SIGKILL)
            p.wait()

    starten()
    for name in ("lmu_lokal.py", "oberflaeche", "python/python.exe", "version.txt", "Hydra Race Manager.exe"):
        assert os.path.exists(os.path.join(home, name)), name
    assert lesen(home, "config.json") == config
    assert lesen(home, "daten", "protokoll-vorher.txt") == "altes Protokoll"
    assert warte(lambda: "localhost:%d" % port in lesen(home, "daten", "protokoll.txt"), 10)

    (tmp_path / "version.txt").write_text("alt")
    (tmp_path / "oberflaeche" / "fremd.txt").write_text("x")
    starten()
    assert not os.path.exists(os.path.join(home, "oberflaeche", "fremd.txt"))
    assert lesen(home, "config.json") == config


def test_firewall_zweimal_eine_regel(tmp_path):
    regeln = str(tmp_path / "regeln.json")
    home = str(tmp_path / "home")
    for _ in range(2):
        r = subprocess.run(["mono", EXE, "--firewall", home], env=umgebung(NETSH_REGELN=regeln), timeout=60)
        assert r.returncode == 0
    liste = json.loads(lesen(regeln))
    assert [(r["name"], r["program"], r["dir"], r["remoteip"]) for r in liste] == [
        ("Hydra Race Manager Tablet", os.path.join(home, "python", "python.exe"), "in", "localsubnet")]
