# Packs the OCR worker stand-in: <ocr>/runtime.payload (a zip holding python.exe) and <ocr>/worker.py, the runtime
# download <runtime>/ocr-runtime-<version>.zip holding both, and <runtime>/ocr-runtime.json, the manifest the add-in
# embeds (OcrRuntime.Manifest: version, url, size, sha256, files, medium, quick). The medium package
# <runtime>/ocr-runtime-<version>-medium.zip holds the strong tier's models: Debian's tesseract chi_sim and eng data.
# The quick package has its own version and no files: the quick mode's panel engine is not rebuilt.
# Zip entries carry a fixed date so an unchanged input packs to the same bytes.
import hashlib, json, os, re, subprocess, sys, zipfile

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
tessdata = re.search(r'"(.*)"', subprocess.run(["tesseract", "--list-langs"], capture_output=True, text=True).stdout).group(1)
models = [describe(os.path.join(tessdata, name), "models/" + name) for name in ("chi_sim.traineddata", "eng.traineddata")]
medium = os.path.join(runtime, "ocr-runtime-%s-medium.zip" % version)
pack(medium, [(model["path"], open(os.path.join(tessdata, model["path"][7:]), "rb").read()) for model in models])
manifest = {"version": version, "url": url, "size": whole["size"], "sha256": whole["sha256"], "files": files,
            "medium": {"version": version + "-medium", "url": url[:-4] + "-medium.zip", "size": os.path.getsize(medium),
                       "sha256": describe(medium, "")["sha256"], "files": models},
            "quick": {"version": version + "-quick", "files": []}}
open(os.path.join(runtime, "ocr-runtime.json"), "w").write(json.dumps(manifest, indent=1))
