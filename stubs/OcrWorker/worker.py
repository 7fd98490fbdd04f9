# Stand-in for the PP-OCRv6 recognition worker (outside code that can't be had here).
# Speaks the add-in's JSON-lines contract on stdin/stdout and recognises text with Debian's
# tesseract (tesseract-ocr + tesseract-ocr-chi-sim; netpbm scales large glyphs down). Packed by OcrWorker.csproj as
# Ocr/V6/worker.py beside runtime.payload (python.exe, which starts this file with python3).
import base64, json, os, shutil, subprocess, sys, tempfile

TIER = os.environ.get("TEXT_OCR_TIER", "small")
MODEL = "PP-OCRv6 " + TIER
LARGE, LINE = 150, 40
# The strong tier (medium) reads its models from the medium package the add-in installs (TEXT_OCR_MODELS); the small
# tier reads Debian's.
MODELS = ["--tessdata-dir", os.environ.get("TEXT_OCR_MODELS", "")] if TIER == "medium" else []


def send(message):
    sys.stdout.write(json.dumps(message, ensure_ascii=False) + "\n")
    sys.stdout.flush()


def cjk(text):
    return any("\u3400" <= c <= "\u9fff" or "\uff00" <= c <= "\uffef" or "\u3000" <= c <= "\u303f" for c in text)


def read(path, modes=("3", "6")):
    """tesseract's TSV rows of the image file, from the first layout mode that finds words."""
    # Automatic layout (psm 3) finds no lines in captures of a few very large glyphs (outlined text
    # exported at up to 4500 px); those are read again as one block (psm 6).
    # One thread: tesseract's OpenMP threads spin and slow to a crawl when two recognitions run at once.
    env = dict(os.environ, OMP_THREAD_LIMIT="1")
    for psm in modes:
        out = subprocess.run(["tesseract", path, "stdout", "-l", "chi_sim+eng", "--psm", psm, "-c", "tessedit_create_tsv=1"] + MODELS,
                             capture_output=True, check=True, env=env).stdout.decode("utf-8")
        rows = [r.split("\t") for r in out.splitlines()[1:]]
        if any(len(r) >= 12 and r[0] == "5" and r[11].strip() for r in rows):
            break
    return rows


def recognise(image):
    """Runs tesseract and turns its TSV lines (level 4) and words (level 5) into regions."""
    with tempfile.TemporaryDirectory() as folder:
        path = os.path.join(folder, "image")
        with open(path, "wb") as f:
            f.write(image)
        rows = read(path)
        width, height = next(((int(r[8]), int(r[9])) for r in rows if len(r) >= 12 and r[0] == "1"), (0, 0))
        # tesseract misreads very large glyphs: when every line with words is taller than LARGE px, the image is
        # scaled down (netpbm) to lines of LINE px and read again as one block of like lines, and the boxes scaled back.
        found = {tuple(r[1:5]) for r in rows if len(r) >= 12 and r[0] == "5" and r[11].strip()}
        heights = [int(r[9]) for r in rows if len(r) >= 12 and r[0] == "4" and tuple(r[1:5]) in found]
        scale = min(heights) / LINE if heights and min(heights) > LARGE else 1
        if scale > 1:
            pnm = subprocess.run(["pngtopnm", "-mix", path], capture_output=True, check=True).stdout
            with open(path + ".pnm", "wb") as f:
                f.write(subprocess.run(["pamscale", str(1 / scale)], input=pnm, capture_output=True, check=True).stdout)
            rows = read(path + ".pnm", ("6",))
    lines, order = {}, []
    for r in rows:
        if len(r) < 12:
            continue
        level, conf, text = int(r[0]), float(r[10]), r[11]
        left, top, w, h = (round(int(v) * scale) for v in r[6:10])
        if level != 5 or not text.strip():
            continue
        key = (r[2], r[3], r[4])
        if key not in lines:
            lines[key] = []
            order.append(key)
        lines[key].append((text, left, top, left + w, top + h, conf))
    data = []
    for number, key in enumerate(order, 1):
        words = lines[key]
        # tesseract splits Chinese into single characters; spaces stay only between Latin words.
        text = words[0][0]
        for previous, word in zip(words, words[1:]):
            text += ("" if cjk(previous[0][-1]) or cjk(word[0][0]) else " ") + word[0]
        l, t = min(w[1] for w in words), min(w[2] for w in words)
        r, b = max(w[3] for w in words), max(w[4] for w in words)
        data.append({"id": "l%d" % number, "text": text, "score": round(sum(w[5] for w in words) / len(words) / 100, 4),
                     "box": [[l, t], [r, t], [r, b], [l, b]], "words": [w[0] for w in words],
                     "word_boxes": [[w[1], w[2], w[3], w[4]] for w in words], "direction": ""})
    return width, height, data


def main():
    if shutil.which("tesseract") is None:
        send({"ready": False, "error": "tesseract 未安装"})
        return
    send({"ready": True, "model": MODEL})
    for line in sys.stdin:
        if not line.strip():
            continue
        request = json.loads(line)
        rid = request.get("id")
        try:
            if request.get("command") == "warmup":
                send({"id": rid, "code": 100, "model": MODEL})
            elif request.get("command") == "ocr":
                send({"progress": "正在识别图片文字…"})
                width, height, data = recognise(base64.b64decode(request["image_base64"]))
                send({"id": rid, "code": 100, "model": MODEL, "width": width, "height": height, "data": data})
            else:
                send({"id": rid, "code": 400, "error": "未知命令：%s" % request.get("command")})
        except Exception as error:
            send({"id": rid, "code": 500, "error": str(error)})


main()
