# Stand-in for the OTA channel managers: SITEMINDER (messages in a SOAP envelope with a
# wsse:UsernameToken, replies in a SOAP envelope, errors as soap:Fault) and LEVART (bare OTA
# messages, errors as OTA_ErrorRS). Both check Basic auth / UsernameToken (a PasswordText password)
# and the hotel code, record availability (InvCount, BookingLimit) and rates (AmountAfterTax) per
# day, serve the seeded HotelReservation fragments to OTA_ReadRQ and deliver those an
# OTA_NotifReportRQ reports; a report naming a reservation that is not pending is refused.
import base64
import datetime
import re
import xml.etree.ElementTree as ET
from xml.sax.saxutils import quoteattr

OTA = "http://www.opentravel.org/OTA/2003/05"
WSSE = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
PASSWORD_TEXT = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordText"


def handle(ctx, method, path, headers, body):
    channel = path.strip("/").split("/")[0]
    try:
        root = ET.fromstring(body.encode("utf-8", "surrogateescape"))
    except ET.ParseError as e:
        ctx.keep(channel, "unreadable", body)
        return error(channel, "message is not XML: %s" % e)
    msg = root
    if root.tag == "{%s}Envelope" % SOAP:
        content = root.find("{%s}Body" % SOAP)
        msg = content[0] if content is not None and len(content) else None
        if msg is None:
            return error(channel, "empty soap:Body")
    op = msg.tag.split("}")[-1]
    ctx.keep(channel, op, body)

    account = ctx.account(channel)
    given = []
    auth = headers.get("Authorization") or ""
    if auth.startswith("Basic "):
        given.append(tuple(base64.b64decode(auth[6:]).decode("utf-8").split(":", 1)))
    token = root.find(".//{%s}UsernameToken" % WSSE)
    if token is not None:
        given.append((token.findtext("{%s}Username" % WSSE, ""), token.findtext("{%s}Password" % WSSE, "")))
        # only a plain-text password of the standard type is understood
        password = token.find("{%s}Password" % WSSE)
        if password is None or password.get("Type") != PASSWORD_TEXT:
            return error(channel, "Authentication failed: unsupported password type")
    if not given or any(g != (account.get("user"), account.get("password")) for g in given):
        return error(channel, "Authentication failed")
    hotels = [e.get("HotelCode") for e in msg.iter() if e.get("HotelCode") is not None]
    if any(h != account.get("hotel") for h in hotels):
        return error(channel, "Invalid hotel code")
    try:
        return answer(ctx, channel, op, msg, account.get("hotel"))
    except (AttributeError, TypeError, ValueError) as e:
        return error(channel, "%s not understood: %s" % (op, e))


def answer(ctx, channel, op, msg, hotel):
    if op == "OTA_HotelInvCountNotifRQ":
        for inv in msg.iter("{%s}Inventory" % OTA):
            control = inv.find("{%s}StatusApplicationControl" % OTA)
            count = inv.find(".//{%s}InvCount" % OTA)
            for day in days(control.get("Start"), control.get("End")):
                ctx.record(channel, "availability", "%s|%s|%s" % (hotel, control.get("InvTypeCode"), day), int(count.get("Count")))
    elif op == "OTA_HotelAvailNotifRQ":
        for message in msg.iter("{%s}AvailStatusMessage" % OTA):
            control = message.find("{%s}StatusApplicationControl" % OTA)
            for day in days(control.get("Start"), control.get("End")):
                ctx.record(channel, "availability", "%s|%s|%s" % (hotel, control.get("InvTypeCode"), day), int(message.get("BookingLimit")))
    elif op == "OTA_HotelRateAmountNotifRQ":
        for message in msg.iter("{%s}RateAmountMessage" % OTA):
            room = message.find("{%s}StatusApplicationControl" % OTA).get("InvTypeCode")
            for rate in message.iter("{%s}Rate" % OTA):
                amount = float(rate.find(".//{%s}BaseByGuestAmt" % OTA).get("AmountAfterTax"))
                for day in days(rate.get("Start"), rate.get("End")):
                    ctx.record(channel, "rates", "%s|%s|%s" % (hotel, room, day), amount)
    elif op == "OTA_ReadRQ":
        found = ""
        for booking_id, file in ctx.bookings(channel):
            with open(file, encoding="utf-8") as f:
                found += re.sub(r"^<\?xml[^>]*\?>", "", f.read().strip())
            ctx.log("%s: serving booking %s" % (channel, booking_id))
        return reply(channel, "OTA_ResRetrieveRS", "<Success/><ReservationsList>" + found + "</ReservationsList>")
    elif op == "OTA_NotifReportRQ":
        pending = [booking_id for booking_id, file in ctx.bookings(channel)]
        for unique in msg.iter("{%s}UniqueID" % OTA):
            if unique.get("ID") not in pending:
                return error(channel, "Unknown reservation " + unique.get("ID"))
        for unique in msg.iter("{%s}UniqueID" % OTA):
            ctx.deliver(channel, unique.get("ID"))
            ctx.log("%s: booking %s reported, delivered" % (channel, unique.get("ID")))
    else:
        return error(channel, "unsupported message " + op)
    return reply(channel, op[:-2] + "RS", "<Success/>")


def days(start, end):
    day, last = datetime.date.fromisoformat(start[:10]), datetime.date.fromisoformat(end[:10])
    while day <= last:
        yield day.isoformat()
        day += datetime.timedelta(days=1)


def envelope(channel, inner):
    if channel != "siteminder":
        return '<?xml version="1.0" encoding="UTF-8"?>' + inner
    return ('<?xml version="1.0" encoding="UTF-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s'
            '</soap:Body></soap:Envelope>' % (SOAP, inner))


def reply(channel, name, content):
    stamp = datetime.datetime.now().strftime("%Y-%m-%dT%H:%M:%S")
    return 200, "text/xml", envelope(channel, '<%s xmlns="%s" Version="1.0" TimeStamp="%s">%s</%s>' % (name, OTA, stamp, content, name))


def error(channel, text):
    if channel == "siteminder":
        fault = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>%s</faultstring></soap:Fault>" % text.replace("&", "&amp;").replace("<", "&lt;")
        return 200, "text/xml", envelope(channel, fault)
    return 200, "text/xml", envelope(channel, '<OTA_ErrorRS xmlns="%s" Status="NotProcessed" ErrorCode="400" ErrorMessage=%s/>' % (OTA, quoteattr(text)))
