# Packs the OCR worker stand-in: <ocr>/runtime.payload (a zip holding python.exe) and <ocr>/worker.py, the runtime
# download <runtime>/ocr-runtime-<version>.zip holding both, and <runtime>/ocr-runtime.json, the manifest the add-in
# embeds (OcrRuntime.Manifest: version, url, size, sha256, files, medium, quick). Zip entries carry a fixed date so
# an unchanged input packs to the same bytes.
import hashlib, json, os, sys, zipfile

python, worker, ocr, runtime, version, url = sys.argv[1:7]


def pack(path, files):
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        for name, data in files:
            archive.writestr(zipfile.ZipInfo(name, (2024, 1, 1, 0, 0, 0)), data, zipfile.ZIP_DEFLATED)


def describe(path, name):
    data = open(path, "rb").read()
    return {"path": name, "size": len(data), "sha256": hashlib.sha256(data).hexdigest().upper()}


os.makedirs(ocr, exist_ok=True)
os.makedirs(runtime, exist_ok=True)
pack(os.path.join(ocr, "runtime.payload"), [("python.exe", open(python, "rb").read())])
open(os.path.join(ocr, "worker.py"), "wb").write(open(worker, "rb").read())
files = [describe(os.path.join(ocr, name), name) for name in ("runtime.payload", "worker.py")]
package = os.path.join(runtime, "ocr-runtime-%s.zip" % version)
pack(package, [(name, open(os.path.join(ocr, name), "rb").read()) for name in ("runtime.payload", "worker.py")])
whole = describe(package, "")
# tesseract has no separate medium models and no quick panel engine: those packages hold no files.
manifest = {"version": version, "url": url, "size": whole["size"], "sha256": whole["sha256"], "files": files,
            "medium": {"version": version + "-medium", "files": []}, "quick": {"version": version + "-quick", "files": []}}
open(os.path.join(runtime, "ocr-runtime.json"), "w").write(json.dumps(manifest, indent=1))
