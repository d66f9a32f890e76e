"""BoxScan OCR worker: adds a text layer to the PDFs queued by OcrTrial.

Run by OcrTrial's pump as `python -I -B worker.py --queue <queue>`. Each *.job holds the JSON
{path, hash} of a downloaded PDF. A job whose file has changed since it was queued is dropped (a
newer download replaced it); otherwise the PDF is read with ocrmypdf (Korean and English, pages
that already have text are skipped) into a temporary file, which replaces the PDF under the
replace.lock that the download loop holds while it overwrites files. A failed job is renamed to
.failed with its message in .error, for OcrTrial.RetryFailed.
"""
import argparse
import contextlib
import hashlib
import json
import os
import time

import ocrmypdf


def sha256(path):
    digest = hashlib.sha256()
    with open(path, "rb") as stream:
        for block in iter(lambda: stream.read(1 << 20), b""):
            digest.update(block)
    return digest.hexdigest().upper()


@contextlib.contextmanager
def replace_lock(path, timeout=30.0):
    """Holds path exclusively, as .NET's FileShare.None does, retrying every 100 ms."""
    deadline = time.monotonic() + timeout
    while True:
        try:
            handle = _lock(path)
            break
        except OSError:
            if time.monotonic() > deadline:
                raise
            time.sleep(0.1)
    try:
        yield
    finally:
        _unlock(handle)


if os.name == "nt":
    import ctypes
    from ctypes import wintypes

    _kernel32 = ctypes.WinDLL("kernel32", use_last_error=True)
    _kernel32.CreateFileW.restype = wintypes.HANDLE

    def _lock(path):
        # Share mode 0 refuses every other open, which is what FileShare.None holds on Windows.
        handle = _kernel32.CreateFileW(path, 0xC0000000, 0, None, 4, 0x80, None)
        if handle == wintypes.HANDLE(-1).value:
            raise ctypes.WinError(ctypes.get_last_error())
        return handle

    def _unlock(handle):
        _kernel32.CloseHandle(handle)
else:
    import fcntl

    def _lock(path):
        # .NET takes FileShare.None on Unix as an exclusive flock on the file.
        descriptor = os.open(path, os.O_RDWR | os.O_CREAT, 0o644)
        try:
            fcntl.flock(descriptor, fcntl.LOCK_EX | fcntl.LOCK_NB)
        except OSError:
            os.close(descriptor)
            raise
        return descriptor

    def _unlock(descriptor):
        os.close(descriptor)


def process(job, lock_path):
    with open(job, encoding="utf-8") as stream:
        record = json.load(stream)
    path, expected = record["path"], record["hash"].upper()
    if not os.path.exists(path) or sha256(path) != expected:
        os.remove(job)
        return
    temp = os.path.join(os.path.dirname(path), "." + os.path.basename(path) + ".ocr.tmp")
    try:
        ocrmypdf.ocr(path, temp, language=["kor", "eng"], skip_text=True, progress_bar=False, use_threads=True)
        with replace_lock(lock_path):
            if os.path.exists(path) and sha256(path) == expected:
                os.replace(temp, path)
    finally:
        if os.path.exists(temp):
            os.remove(temp)
    os.remove(job)


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--queue", required=True)
    queue = parser.parse_args().queue
    lock_path = os.path.join(os.path.dirname(os.path.abspath(queue)), "replace.lock")
    for name in sorted(os.listdir(queue)):
        if not name.endswith(".job"):
            continue
        job = os.path.join(queue, name)
        try:
            process(job, lock_path)
        except Exception as error:  # every failure is kept beside its job for a retry
            stem = job[: -len(".job")]
            with open(stem + ".error", "w", encoding="utf-8") as stream:
                stream.write(f"{type(error).__name__}: {error}")
            os.replace(job, stem + ".failed")


if __name__ == "__main__":
    main()
