# Stand-in for the UPDATE247 XML service of src/Update247/Update247.cs (and set_rate.php of
# src/cm_rate/Update247_rate.cs): get_bookings.php, acknowledge_booking.php,
# set_allotment.php, set_rate.php, get_roomtypes.php, get_sites.php. Checks the usertoken (pmsid,
# pmspassword, hotelid) against accounts.ini; errors are <response><status>failed</status>
# <description><error>...</error></description></response>. Serves the seeded <booking> elements
# until acknowledged, records availability and rates per day; replies deserialize with the
# XmlSerializer classes of Update247.cs.
import datetime
import re
from urllib.parse import urlsplit

ROOMS = [("301", "Deluxe King"), ("302", "Family Room")]
SITES = [("1", "Booking Site"), ("2", "Travel Agent"), ("3", "Direct Web")]


def handle(ctx, method, path, headers, body):
    page = urlsplit(path).path.rstrip("/").split("/")[-1]
    ctx.keep("update247", page.replace(".php", ""), body)
    a = ctx.account("update247")
    token = (value(body, "pmsid"), value(body, "pmspassword"))
    if token not in ((a.get("pmsid"), a.get("pmspassword")), (a.get("rate_pmsid"), a.get("rate_pmspassword"))):
        return failed("Invalid PMS id or password")
    hotel = value(body, "hotelid")
    if hotel != a.get("hotel"):
        return failed("Invalid hotel id %s" % hotel)

    if page == "get_bookings.php":
        found = ""
        for booking_id, file in ctx.bookings("update247"):
            with open(file, encoding="utf-8") as f:
                found += f.read()
            ctx.log("update247: serving booking %s" % booking_id)
        return ok("<bookings>%s</bookings>" % found)
    if page == "acknowledge_booking.php":
        booking_id = value(body, "bookingid")
        if booking_id not in [b for b, _ in ctx.bookings("update247")]:
            return failed("Unknown booking id %s" % booking_id)
        ctx.deliver("update247", booking_id)
        ctx.log("update247: booking %s acknowledged, delivered" % booking_id)
        return ok("<response><status>successful</status></response>")
    if page in ("set_allotment.php", "set_rate.php"):
        kind, tag = ("availability", "allotment") if page == "set_allotment.php" else ("rates", "rate")
        for item in re.findall(r"<%s>(.*?)</%s>" % (tag, tag), body, re.S):
            room, start = value(item, "roomtypeid"), value(item, tag + "date")
            end = value(item, tag + "enddate") or start
            amount = value(item, "availableallotment" if tag == "allotment" else "roomrate")
            try:
                for day in days(start, end):
                    ctx.record("update247", kind, "%s|%s|%s" % (hotel, room, day), float(amount) if tag == "rate" else int(amount))
                    if tag == "rate":
                        ctx.record("update247", "minstay", "%s|%s|%s" % (hotel, room, day), int(value(item, "minimumnightstay") or 1))
            except (TypeError, ValueError):
                return failed("Bad %s for room %s" % (tag, room))
        return ok("<response><status>successful</status></response>")
    if page == "get_roomtypes.php":
        rooms = "".join("<roomtype><id>%s</id><description>%s</description><groupid>1</groupid><groupname>Main</groupname></roomtype>" % r for r in ROOMS)
        return ok("<roomtypes>%s</roomtypes>" % rooms)
    if page == "get_sites.php":
        return ok("<sites>%s</sites>" % "".join("<site><siteid>%s</siteid><sitename>%s</sitename></site>" % s for s in SITES))
    return failed("Unknown call " + page)


def value(body, name):
    m = re.search(r"<%s>([^<]*)</%s>" % (name, name), body)
    return m.group(1).strip() if m else None


def days(start, end):
    day, last = datetime.date.fromisoformat(start[:10]), datetime.date.fromisoformat(end[:10])
    while day <= last:
        yield day.isoformat()
        day += datetime.timedelta(days=1)


def ok(document):
    return 200, "text/xml", '<?xml version="1.0" encoding="utf-8"?>' + document


def failed(text):
    return ok("<response><status>failed</status><description><error>%s</error></description></response>" % text)
