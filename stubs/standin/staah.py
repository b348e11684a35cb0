# Stand-in for the STAAH channel manager. Every message is an OTA message inside a THS_ wrapper
# whose Authentication block carries Username and Password: THS_HotelAvailNotifRQ (availability),
# THS_ReadRQ (undelivered bookings, at most MAX_PER_REPLY per reply, MoreIndicator="true" while
# more remain), THS_NotifReportRQ (the bookings it confirms are delivered) and, at /staah/Rate.pl,
# THS_RateAmountNotifRQ (rates). Replies are the matching THS_...RS with <Success/>, or with
# <Error>message</Error> for a wrong login, another hotel or a message it does not know.
import datetime
import re
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape

CHANNEL = "staah"
MAX_PER_REPLY = 2


def handle(ctx, method, path, headers, body):
    try:
        root = ET.fromstring(body.encode("utf-8", "surrogateescape"))
    except ET.ParseError as e:
        ctx.keep(CHANNEL, "unreadable", body)
        return reply("THS_ErrorRS", error("message is not XML: %s" % e))
    op = root.tag
    ctx.keep(CHANNEL, op, body)
    rs = op[:-2] + "RS" if op.endswith("RQ") else "THS_ErrorRS"

    account = ctx.account(CHANNEL)
    if (root.findtext("Authentication/Username"), root.findtext("Authentication/Password")) != (account.get("user"), account.get("password")):
        return reply(rs, error("Authentication failed: invalid username or password"))
    hotels = [e.get("HotelCode") for e in root.iter() if e.get("HotelCode") is not None]
    if any(h != account.get("hotel") for h in hotels):
        return reply(rs, error("Invalid hotel code"))
    hotel = account.get("hotel")

    try:
        if op == "THS_HotelAvailNotifRQ" and not path.endswith("Rate.pl"):
            for message in root.iter(ota("AvailStatusMessage")):
                control = message.find(ota("StatusApplicationControl"))
                for day in days(control.get("Start"), control.get("End")):
                    ctx.record(CHANNEL, "availability", "%s|%s|%s" % (hotel, control.get("InvTypeCode"), day), int(message.get("BookingLimit")))
        elif op == "THS_RateAmountNotifRQ" and path.endswith("Rate.pl"):
            for message in root.iter(ota("RateAmountMessage")):
                room = message.find(ota("StatusApplicationControl")).get("InvTypeCode")
                for rate in message.iter(ota("Rate")):
                    amount = float(rate.find(ota("BaseByGuestAmt")).get("AmountAfterTax"))
                    for day in days(rate.get("Start"), rate.get("End")):
                        ctx.record(CHANNEL, "rates", "%s|%s|%s" % (hotel, room, day), amount)
        elif op == "THS_ReadRQ" and not path.endswith("Rate.pl"):
            waiting = ctx.bookings(CHANNEL)
            found = ""
            for booking_id, file in waiting[:MAX_PER_REPLY]:
                with open(file, encoding="utf-8") as f:
                    found += re.sub(r"<!--.*?-->|<\?xml[^>]*\?>", "", f.read(), flags=re.S).strip()
                ctx.log("%s: serving booking %s" % (CHANNEL, booking_id))
            more = "true" if len(waiting) > MAX_PER_REPLY else "false"
            return reply(rs, '<Reservations HotelCode="%s" MoreIndicator="%s">%s</Reservations>' % (escape(hotel), more, found))
        elif op == "THS_NotifReportRQ" and not path.endswith("Rate.pl"):
            for unique in root.iter(ota("UniqueID")):
                ctx.deliver(CHANNEL, unique.get("ID"))
                ctx.log("%s: booking %s reported, delivered" % (CHANNEL, unique.get("ID")))
        else:
            return reply(rs, error("unsupported message %s at %s" % (op, path)))
    except (AttributeError, TypeError, ValueError) as e:
        return reply(rs, error("%s not understood: %s" % (op, e)))
    return reply(rs, "<Success/>")


def ota(name):
    """Element name in the OTA namespace the programs write (https, as STAAH_rate sends it)."""
    return "{https://www.opentravel.org/OTA/2003/05}" + name


def days(start, end):
    day, last = datetime.date.fromisoformat(start[:10]), datetime.date.fromisoformat(end[:10])
    while day <= last:
        yield day.isoformat()
        day += datetime.timedelta(days=1)


def error(text):
    return "<Error>%s</Error>" % escape(text)


def reply(name, content):
    return 200, "text/xml", '<?xml version="1.0" encoding="UTF-8"?><%s TimeStamp="%s">%s</%s>' % (
        name, datetime.datetime.now().strftime("%Y-%m-%dT%H:%M:%S"), content, name)
