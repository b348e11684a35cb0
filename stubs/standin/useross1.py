# Stand-in for the USEROSS1 rpc SOAP service of src/UseROSS1/UseROSS1.cs: one URL, the
# operation is the first element of the SOAP body (getMotelId, getRooms, getBookings,
# getCancellations, getBookingDetails, getChannels, setAllotments). The reply holds an unqualified
# <operation>Return element whose text is an escaped XML document <result><error><code/>
# <description/></error><data>...</data></result>. Checks login/password (and Basic auth when
# sent), records setAllotments availability per day, lists the seeded bookings (cancelled ones
# through getCancellations) and delivers a booking once its details were fetched.
import base64
import datetime
import re
from xml.sax.saxutils import escape

ROOMS = [("201", "Queen Room", None), ("202", "Twin Room", None), ("203", "Queen Room Saver", "201")]
CHANNELS = [("1", "Booking Site"), ("2", "Travel Agent"), ("3", "Direct Web")]


def handle(ctx, method, path, headers, body):
    m = re.search(r"Body>\s*<(?:[\w-]+:)?(\w+)", body)
    op = m.group(1) if m else "unknown"
    ctx.keep("useross1", op, body)
    account = ctx.account("useross1")
    given = [(value(body, "login"), value(body, "password") if value(body, "password") is not None else account.get("password"))]
    auth = headers.get("Authorization") or ""
    if auth.startswith("Basic "):
        given.append(tuple(base64.b64decode(auth[6:]).decode("utf-8").split(":", 1)))
    if any(g != (account.get("user"), account.get("password")) for g in given):
        return reply(op, result(401, "Invalid login or password"))
    hotel = account.get("hotel")

    if op == "getMotelId":
        return reply(op, result(0, "", "<data>%s</data>" % hotel))
    if op == "getRooms":
        items = ""
        for room, name, base in ROOMS:
            derived = "<derived_rooms><item><room_id>%s</room_id></item></derived_rooms>" % base if base else ""
            items += "<item><room_id>%s</room_id><name>%s</name><is_derived>%d</is_derived>%s</item>" % (room, name, base is not None, derived)
        return reply(op, result(0, "", "<data>%s</data>" % items))
    if op == "getChannels":
        items = "".join("<item><channel_id>%s</channel_id><name>%s</name></item>" % c for c in CHANNELS)
        return reply(op, result(0, "", "<data>%s</data>" % items))
    if op in ("getBookings", "getCancellations"):
        ids = ""
        for booking_id, file in ctx.bookings("useross1"):
            with open(file, encoding="utf-8") as f:
                if (value(f.read(), "status") == "cancelled") == (op == "getCancellations"):
                    ids += "<item>%s</item>" % booking_id
        return reply(op, result(0, "", "<data>%s</data>" % ids))
    if op == "getBookingDetails":
        booking_id = value(body, "booking_id")
        for bid, file in ctx.bookings("useross1"):
            if bid == booking_id:
                with open(file, encoding="utf-8") as f:
                    data = f.read()
                ctx.deliver("useross1", bid)
                ctx.log("useross1: booking %s fetched, delivered" % bid)
                return reply(op, result(0, "", data))
        return reply(op, result(404, "booking %s not found" % booking_id))
    if op == "setAllotments":
        room, start, end = value(body, "room_id"), value(body, "start_date"), value(body, "end_date")
        counts = re.findall(r"<item\b[^>]*>\s*(-?\d+)\s*</item>", body)
        if not (room and start and end and counts):
            return reply(op, result(400, "room_id, start_date, end_date and values needed"))
        day, last, i = datetime.date.fromisoformat(start), datetime.date.fromisoformat(end), 0
        while day <= last:
            ctx.record("useross1", "availability", "%s|%s|%s" % (hotel, room, day.isoformat()), int(counts[min(i, len(counts) - 1)]))
            day, i = day + datetime.timedelta(days=1), i + 1
        return reply(op, result(0, "Allotments saved"))
    return reply(op, result(404, "unknown operation " + op))


def value(body, name):
    m = re.search(r"<(?:[\w-]+:)?%s\b[^>]*>([^<]*)<" % name, body)
    return m.group(1).strip() if m else None


def result(code, description, data=""):
    return "<result><error><code>%d</code><description>%s</description></error>%s</result>" % (code, description, data)


def reply(op, document):
    return 200, "text/xml", ('<?xml version="1.0" encoding="UTF-8"?><SOAP-ENV:Envelope xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope/" '
                             'xmlns:xsd="http://www.w3.org/2001/XMLSchema" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">'
                             '<SOAP-ENV:Body><ns1:%sResponse xmlns:ns1="urn:useross"><%sReturn xsi:type="xsd:string">%s</%sReturn>'
                             '</ns1:%sResponse></SOAP-ENV:Body></SOAP-ENV:Envelope>' % (op, op, escape(document), op, op))
