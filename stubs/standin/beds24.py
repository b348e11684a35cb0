# Stand-in for the Beds24-style REST API (base /api/v2/) of src/valrovan24/Valrovan24.cs:
# GET authentication/setup (header code = invite code) hands out the refresh token,
# GET authentication/token (header refreshToken) an access token, GET bookings?...&modifiedFrom=
# serves the seeded bookings modified after that time, PAGE_SIZE a page (page=N, nextPageExists
# while more remain), POST inventory/calendar records the
# availability per day. The access token is derived from the refresh token (the program keeps it
# for 20 hours in valrovan24-tokens.json, so it must stay valid when the stand-in restarts).
# Errors: {"success":false,"code":401,"error":"..."}.
import datetime
import hashlib
import json
from urllib.parse import parse_qs, urlsplit

PAGE_SIZE = 2


def handle(ctx, method, path, headers, body):
    url = urlsplit(path)
    call = url.path.split("/api/v2/", 1)[-1].strip("/")
    account = ctx.account("beds24")
    token = "at-" + hashlib.sha256(("beds24|" + account.get("refresh", "")).encode()).hexdigest()[:32]

    if call == "authentication/setup":
        if headers.get("code") != account.get("invite"):
            return error(401, "Invalid invite code")
        ctx.log("beds24: setup, refresh token handed out")
        return answer(200, {"token": token, "expiresIn": 86400, "refreshToken": account.get("refresh")})
    if call == "authentication/token":
        if headers.get("refreshToken") != account.get("refresh"):
            return error(401, "Invalid refresh token")
        return answer(200, {"token": token, "expiresIn": 86400})
    if headers.get("token") != token:
        return error(401, "Token is missing, invalid or expired")

    if call == "bookings" and method == "GET":
        query = parse_qs(url.query)
        since, page = query.get("modifiedFrom", [""])[0], int(query.get("page", ["1"])[0])
        data = []
        for booking_id, file in ctx.bookings("beds24"):
            with open(file, encoding="utf-8") as f:
                booking = json.load(f)
            if booking["modifiedTime"] > since:
                data.append(booking)
        more = len(data) > page * PAGE_SIZE
        data = data[(page - 1) * PAGE_SIZE:page * PAGE_SIZE]
        for booking in data:
            ctx.log("beds24: serving booking %s (modified %s, after %s, page %d)" % (booking["id"], booking["modifiedTime"], since, page))
        link = path.split("&page=")[0] + "&page=%d" % (page + 1) if more else None
        return answer(200, {"success": True, "type": "booking", "count": len(data),
                            "pages": {"nextPageExists": more, "nextPageLink": link}, "data": data})
    if call == "inventory/calendar" and method == "POST":
        ctx.keep("beds24", "calendar", body)
        results = []
        try:
            for room in json.loads(body):
                for entry in room["calendar"]:
                    day, last = datetime.date.fromisoformat(entry["from"][:10]), datetime.date.fromisoformat(entry["to"][:10])
                    while day <= last:
                        ctx.record("beds24", "availability", "%s|%s|%s" % (account.get("hotel"), room["roomId"], day.isoformat()), int(entry["numAvail"]))
                        day += datetime.timedelta(days=1)
                results.append({"success": True, "type": "calendar", "new": None, "modified": {"field": "calendar", "subField": []},
                                "errors": [], "warnings": [], "info": []})
        except (KeyError, TypeError, ValueError) as e:
            return answer(400, [{"success": False, "type": "calendar", "code": 400, "error": "bad calendar: %s" % e}])
        return answer(200, results)
    return error(404, "No such call " + call)


def answer(status, reply):
    return status, "application/json", json.dumps(reply)


def error(code, text):
    return answer(code, {"success": False, "code": code, "error": text})
