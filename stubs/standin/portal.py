# Stand-in for the support portal of Library.valrovanPost: service.php takes a form-urlencoded
# record with Basic auth (the literal placeholders of valrovanPost.post) and keeps it as one JSON
# line under <state>/received/portal/; file_upload.php?site=... takes a multipart upload
# (WebClient.UploadFile) and saves the file under <state>/received/portal/files/<site>/. Both
# answer "0|saved", the portal's code|message form.
import base64
import json
import os
import re
from urllib.parse import parse_qs, urlsplit


def handle(ctx, method, path, headers, body):
    url = urlsplit(path)
    page = url.path.rstrip("/").split("/")[-1]
    if method != "POST":
        return 405, "text/plain", "1|POST only"
    if page == "service.php":
        account = ctx.account("portal")
        auth = headers.get("Authorization") or ""
        if auth != "Basic " + base64.b64encode((account.get("user", "") + ":" + account.get("password", "")).encode()).decode():
            return 401, "text/plain", "1|not authorised"
        fields = {k: v[0] if len(v) == 1 else v for k, v in parse_qs(body, keep_blank_values=True).items()}
        ctx.keep("portal", fields.get("action", "record"), json.dumps(fields, ensure_ascii=False) + "\n")
        return 200, "text/plain", "0|saved"
    if page == "file_upload.php":
        site = parse_qs(url.query).get("site", ["none"])[0]
        name, data = upload(headers.get("Content-Type") or "", body.encode("utf-8", "surrogateescape"))
        if name is None:
            return 400, "text/plain", "1|no file"
        name = re.split(r"[\\/]", name)[-1] or "file"
        kept = ctx.keep("portal", "file", json.dumps({"site": site, "file": name, "bytes": len(data)}) + "\n")
        folder = os.path.join(os.path.dirname(kept), "files", re.sub(r"[^\w .-]", "_", site).strip(". ") or "none")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, name), "wb") as f:
            f.write(data)
        return 200, "text/plain", "0|saved"
    return 404, "text/plain", "1|no such page"


def upload(content_type, raw):
    """The file name and content of the first file part of a multipart/form-data body."""
    m = re.search(r'boundary="?([^";]+)"?', content_type)
    if not m:
        return None, b""
    for part in raw.split(b"--" + m.group(1).encode())[1:]:
        head, _, data = part.partition(b"\r\n\r\n")
        name = re.search(rb'filename="([^"]*)"', head)
        if name:
            return name.group(1).decode("utf-8", "replace"), data[:-2] if data.endswith(b"\r\n") else data
    return None, b""
