# Stand-in for the USEROSS document SOAP service of src/UseROSS/UseROSS.cs. The operation
# is the last path segment (GetHotelReservationList, GetHotelReservationDetails, getChannelList,
# GetRoomList, setAllotmentsReturn); every reply carries <OperationRS xmlns=NS> in a SOAP envelope.
# Checks Basic auth, login/password and PropertyID; records setAllotments availability per day;
# lists new (New="1") or modified/cancelled (New="0") seeded bookings and delivers a booking once
# its details were fetched. Errors: <error><code/><description/></error> (not namespaced), for
# setAllotments a bare non-zero <code> with <description> as UseROSS.send reads it.
import base64
import datetime
import re
from urllib.parse import urlsplit

NS = "https://apidev.useross.com.au/"
ROOMS = [("101", "Double Room", "False"), ("102", "Twin Room", "False"), ("103", "Double Room Flexible", "True")]
CHANNELS = [("1", "Booking Site"), ("2", "Travel Agent"), ("3", "Direct Web")]


def handle(ctx, method, path, headers, body):
    op = urlsplit(path).path.rstrip("/").split("/")[-1]
    ctx.keep("useross", op, body)
    account = ctx.account("useross")
    given = []
    auth = headers.get("Authorization") or ""
    if auth.startswith("Basic "):
        given.append(tuple(base64.b64decode(auth[6:]).decode("utf-8").split(":", 1)))
    if value(body, "login") is not None:
        given.append((value(body, "login"), value(body, "password")))
    hotel, text = account.get("hotel"), None
    if not given or any(g != (account.get("user"), account.get("password")) for g in given):
        text = "Invalid login or password"
    elif attr(body, "PropertyID") not in (None, hotel):
        text = "Invalid property " + attr(body, "PropertyID")
    if text:
        if op == "setAllotmentsReturn":
            return reply(op, '<code xmlns="">401</code><description xmlns="">%s</description>' % text)
        return reply(op, '<error xmlns=""><code>401</code><description>%s</description></error>' % text)

    if op == "setAllotmentsReturn":
        room, start, end = value(body, "room_id"), value(body, "start_date"), value(body, "end_date")
        counts = re.findall(r"<item\b[^>]*>\s*(-?\d+)\s*</item>", body)
        if not (room and start and end and counts):
            return reply(op, '<code xmlns="">400</code><description xmlns="">room_id, start_date, end_date and values needed</description>')
        day, last = datetime.date.fromisoformat(start), datetime.date.fromisoformat(end)
        i = 0
        while day <= last:
            ctx.record("useross", "availability", "%s|%s|%s" % (hotel, room, day.isoformat()), int(counts[min(i, len(counts) - 1)]))
            day, i = day + datetime.timedelta(days=1), i + 1
        return reply(op, '<code xmlns="">0</code><description xmlns="">Allotments saved</description>')
    if op == "GetHotelReservationList":
        new = attr(body, "New") == "1"
        ids = ""
        for booking_id, file in ctx.bookings("useross"):
            if (status(file) not in ("Modify", "Cancel")) == new:
                ids += "<ReservationID>%s</ReservationID>" % booking_id
        if not ids:
            return reply(op, "<ResponseCode><Status>Failure</Status><Code>2008</Code><Description>No reservation changes found</Description></ResponseCode>")
        return reply(op, "<ResponseCode><Status>Success</Status></ResponseCode><Reservations>%s</Reservations>" % ids)
    if op == "GetHotelReservationDetails":
        booking_id = attr(body, "BookingID")
        for bid, file in ctx.bookings("useross"):
            if bid == booking_id:
                with open(file, encoding="utf-8") as f:
                    fragment = f.read()
                ctx.deliver("useross", bid)
                ctx.log("useross: booking %s fetched, delivered" % bid)
                return reply(op, "<ResponseCode><Status>Success</Status></ResponseCode>" + fragment)
        return reply(op, "<ResponseCode><Status>Failure</Status><Code>2001</Code><Description>Reservation not found</Description></ResponseCode>")
    if op == "GetRoomList":
        rooms = "".join('<RoomName RoomID="%s" RoomName="%s" IsDerivedRoom="%s"/>' % r for r in ROOMS)
        return reply(op, "<PropertyId>%s</PropertyId><Rooms>%s</Rooms>" % (hotel, rooms))
    if op == "getChannelList":
        return reply(op, "<Channels>%s</Channels>" % "".join('<ChannelName ChannelID="%s" ChannelName="%s"/>' % c for c in CHANNELS))
    return reply(op, '<error xmlns=""><code>404</code><description>unknown operation %s</description></error>' % op)


def value(body, name):
    m = re.search(r"<(?:[\w-]+:)?%s\b[^>]*>([^<]*)<" % name, body)
    return m.group(1).strip() if m else None


def attr(body, name):
    m = re.search(r'\b%s="([^"]*)"' % name, body)
    return m.group(1) if m else None


def status(file):
    with open(file, encoding="utf-8") as f:
        return value(f.read(), "Status")


def reply(op, content):
    return 200, "text/xml", ('<?xml version="1.0" encoding="UTF-8"?><soap-env:Envelope xmlns:soap-env="http://schemas.xmlsoap.org/soap/envelope/">'
                             '<soap-env:Body><%sRS xmlns="%s">%s</%sRS></soap-env:Body></soap-env:Envelope>' % (op, NS, content, op))
