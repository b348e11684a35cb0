# Stand-in for the RESONLINE channel manager (/resonline/services/InventoryService.svc): SOAP 1.1
# messages whose header Credential carries Username and Password. UpdateRatePackages records the
# availability of each RatePackage (room) DateRange; GetBookings answers every undelivered seeded
# Booking and counts it delivered at once (this protocol has no acknowledgement). A wrong login,
# another hotel or an unknown operation gets a soap:Fault with a faultstring.
import datetime
import re
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

CHANNEL = "resonline"
NS = "http://cm.schema.com/direct/2.0/"
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"


def handle(ctx, method, path, headers, body):
    try:
        root = ET.fromstring(body.encode("utf-8", "surrogateescape"))
        msg = next(iter(root.find("{%s}Body" % SOAP)))
    except (ET.ParseError, TypeError, StopIteration) as e:
        ctx.keep(CHANNEL, "unreadable", body)
        return fault("message is not a SOAP request: %s" % e)
    op = msg.tag.split("}")[-1]
    ctx.keep(CHANNEL, op, body)

    account = ctx.account(CHANNEL)
    credential = root.find("{%s}Header/{%s}Credential" % (SOAP, NS))
    given = (None, None) if credential is None else (credential.findtext("{%s}Username" % NS), credential.findtext("{%s}Password" % NS))
    if given != (account.get("user"), account.get("password")):
        return fault("Authentication failed: invalid username or password")
    hotel = account.get("hotel")
    if msg.findtext("{%s}HotelId" % NS) != hotel:
        return fault("Invalid hotel id")

    try:
        if op == "UpdateRatePackages" and path.endswith("/InventoryService.svc"):
            for package in msg.iter("{%s}RatePackage" % NS):
                for dates in package.iter("{%s}DateRange" % NS):
                    for day in days(dates.get("From"), dates.get("To")):
                        ctx.record(CHANNEL, "availability", "%s|%s|%s" % (hotel, package.get("RoomId"), day), int(dates.get("Available")))
            return reply(op, "<Success/>")
        if op == "GetBookings" and path.endswith("/InventoryService.svc"):
            found = ""
            for booking_id, file in ctx.bookings(CHANNEL):
                with open(file, encoding="utf-8") as f:
                    found += re.sub(r"<!--.*?-->|<\?xml[^>]*\?>", "", f.read(), flags=re.S).strip()
                ctx.deliver(CHANNEL, booking_id)
                ctx.log("%s: booking %s served, delivered" % (CHANNEL, booking_id))
            return reply(op, "<Bookings>%s</Bookings>" % found)
    except (AttributeError, TypeError, ValueError) as e:
        return fault("%s not understood: %s" % (op, e))
    return fault("unsupported operation %s at %s" % (op, path))


def days(start, end):
    day, last = datetime.date.fromisoformat(start[:10]), datetime.date.fromisoformat(end[:10])
    while day <= last:
        yield day.isoformat()
        day += datetime.timedelta(days=1)


def envelope(inner):
    return 200, "text/xml", '<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="%s"><s:Body>%s</s:Body></s:Envelope>' % (SOAP, inner)


def reply(op, content):
    return envelope('<%sResponse xmlns="%s">%s</%sResponse>' % (op, NS, content, op))


def fault(text):
    return envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>%s</faultstring></s:Fault>" % escape(text))
