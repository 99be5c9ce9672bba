"""Runs the built DownloadFiles.exe under Mono against servers started here on 127.0.0.1."""
import http.server, os, ssl, subprocess, threading, time
import pytest

EXE = os.path.join(os.path.dirname(__file__), "..", "bin", "Debug", "net48", "DownloadFiles.exe")


class Trickle(http.server.BaseHTTPRequestHandler):
    def do_GET(self):  # one byte a second, for at most 90 s
        self.send_response(200)
        self.send_header("Content-Length", "90")
        self.end_headers()
        for _ in range(90):
            try:
                self.wfile.write(b"x")
                self.wfile.flush()
            except OSError:
                return
            time.sleep(1)


def serve(folder, handler=None, cert=None):
    handler = handler or (lambda *a: http.server.SimpleHTTPRequestHandler(*a, directory=str(folder)))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), handler)
    if cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(*cert)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server, "%s://127.0.0.1:%d/" % ("https" if cert else "http", server.server_address[1])


def make_cert(folder, name, ca=None):
    stem = str(folder / name) + ("-signed" if ca else "")
    key, crt = stem + ".key", stem + ".crt"
    signer = ["-CA", ca[1], "-CAkey", ca[0]] if ca else []
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", crt,
                    "-days", "2", "-subj", "/CN=" + name, "-addext", "subjectAltName=IP:127.0.0.1", *signer],
                   check=True, capture_output=True)
    return crt, key


@pytest.fixture
def site(tmp_path):
    (tmp_path / "www").mkdir()
    (tmp_path / "www" / "file.bin").write_bytes(os.urandom(45_000_000))
    server, url = serve(tmp_path / "www")
    yield tmp_path, url
    server.shutdown()


def run(tmp_path, *args, timeout=60):
    env = dict(os.environ, TMPDIR=str(tmp_path), MONO_EVENTLOG_TYPE="local:%s" % (tmp_path / "events"))
    return subprocess.run(["mono", EXE, *args], env=env, capture_output=True, text=True, timeout=timeout)


def log_text(tmp_path):
    return (tmp_path / "\\Fabrikam\\DownloadFilesFromWeb.txt").read_text()


def test_help_without_arguments_and_with_question_mark(tmp_path):
    for args in ([], ["/?"]):
        result = run(tmp_path, *args)
        assert result.returncode == 0
        assert "/d - destination path;" in result.stdout and "/t - time out (min)" in result.stdout


def download(site, *switches):
    tmp_path, url = site
    result = run(tmp_path, *switches, "/s" + url + "file.bin", "/d%s" % (tmp_path / "out.bin"))
    assert result.returncode == 0
    assert (tmp_path / "out.bin").read_bytes() == (tmp_path / "www" / "file.bin").read_bytes()
    return result.stdout, log_text(tmp_path)


def test_normal_mode_downloads_with_progress_and_log(site):
    console, log = download(site)
    assert "DownloadLargeFile() Read (kB)" in console
    assert "Download file process is completely finished" in console
    assert "-- DownloadFiles Normal mode --" in log


def test_silent_mode_keeps_log_off_the_console(site):
    console, log = download(site, "/q")
    assert "DownloadFiles" not in console and "Download file" not in console
    assert "-- DownloadFiles Silent mode --" in log
    assert "Download file process is completely finished" in log


def test_https_accepts_self_signed_and_refuses_unknown_ca(site):
    tmp_path, _ = site
    for cert, code in ((make_cert(tmp_path, "127.0.0.1"), 0),
                       (make_cert(tmp_path, "127.0.0.1", ca=make_cert(tmp_path, "Test CA")[::-1]), 5)):
        server, url = serve(tmp_path / "www", cert=cert)
        target = tmp_path / ("out%d.bin" % code)
        result = run(tmp_path, "/q", "/s" + url + "file.bin", "/d%s" % target)
        server.shutdown()
        assert result.returncode == code
        assert target.exists() == (code == 0)
    assert "Self-signed certificates with an untrusted root. Return: true" in log_text(tmp_path)
    assert "Self-signed certificates has other issues. Return: false" in log_text(tmp_path)


def test_error_exit_codes_and_event_log(site):
    tmp_path, url = site
    assert run(tmp_path, "/q", "/s" + url + "missing.bin", "/d%s" % (tmp_path / "x")).returncode == 1
    assert run(tmp_path, "/q", "/s" + url + "file.bin", "/d%s" % tmp_path).returncode == 3
    entries = "".join(p.read_text() for p in (tmp_path / "events").rglob("*.log"))
    assert "Source: Fabrikam PS360 DownloadFile" in entries and "Access to the path" in entries
    assert run(tmp_path, "/q", "/s" + url.replace("http:", "https:") + "file.bin", "/d%s" % (tmp_path / "x")).returncode == 2
    assert run(tmp_path, "/q", "/s", "/d%s" % (tmp_path / "x")).returncode == 5


def test_time_out_after_one_minute(tmp_path):
    server, url = serve(tmp_path, handler=Trickle)
    result = run(tmp_path, "/s" + url, "/d%s" % (tmp_path / "slow.bin"), "/t1", timeout=120)
    server.shutdown()
    assert result.returncode == 4
    assert "Download timed out" in result.stdout
