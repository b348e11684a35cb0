# Stand-in for the SU server (fixed http://localhost:3000/upload/data/...) of
# src/SU/SU.cs (Rate_Send, Put_Send) and src/Get/valrovan-cm-get-new.cs
# (SU.downloadBookings): text/plain JSON bodies with a hotelid. rates and availability are
# recorded per day and answered {"Status":"Success"}; reservation answers {"reservations":[...]}
# (no Status key: the program takes any Status as failure) with the seeded reservations, which are
# delivered once served. An unknown hotel gets {"Status":"Fail","Errors":{"Code":"401",...}}.
import datetime
import json
from urllib.parse import urlsplit


def handle(ctx, method, path, headers, body):
    call = urlsplit(path).path.rstrip("/").split("/")[-1]
    ctx.keep("su", call, body)
    try:
        request = json.loads(body)
        hotel = request["hotelid"]
    except (ValueError, KeyError, TypeError):
        return fail("400", "body is not JSON with a hotelid")
    if hotel != ctx.account("su").get("hotel"):
        return fail("401", "Unknown hotel %s" % hotel)

    if call in ("rates", "availability"):
        try:
            for room in request["room"]:
                for dates in room["date"]:
                    for day in days(dates["from"], dates["to"]):
                        key = "%s|%s|%s" % (hotel, room["roomid"], day)
                        if call == "availability":
                            ctx.record("su", "availability", key, int(dates["roomstosell"]))
                            continue
                        price = dates["price"]
                        ctx.record("su", "rates", key, float(price) if isinstance(price, str) else {p["NumberOfGuests"]: float(p["value"]) for p in price})
                        ctx.record("su", "minstay", key, int(dates.get("minimumstay", 1)))
        except (KeyError, TypeError, ValueError) as e:
            return fail("400", "bad %s data: %s" % (call, e))
        return answer({"Status": "Success"})
    if call == "reservation":
        reservations = []
        for booking_id, file in ctx.bookings("su"):
            with open(file, encoding="utf-8") as f:
                reservations.append(json.load(f))
            ctx.deliver("su", booking_id)
            ctx.log("su: booking %s served, delivered" % booking_id)
        return answer({"reservations": reservations})
    return fail("404", "unknown call " + call)


def days(start, end):
    day, last = datetime.date.fromisoformat(start[:10]), datetime.date.fromisoformat(end[:10])
    while day <= last:
        yield day.isoformat()
        day += datetime.timedelta(days=1)


def answer(reply):
    return 200, "application/json", json.dumps(reply)


def fail(code, text):
    return answer({"Status": "Fail", "Errors": {"Code": code, "ShortText": text}})
