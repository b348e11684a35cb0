/*
 * Holds the identifiers of one reservation. The constructor defaults the unique and booking IDs to
 * "ERROR" and the PMS, modify and cancel IDs to empty strings, and stores each argument in its
 * matching field.
 */
using System;
using Newtonsoft.Json;
using webServices;
namespace Update247
{
    public class ResvData
    {
        // constructor
        public ResvData(String uniqueID = "ERROR", String bookingID = "ERROR", String PMSID = "", String modifyID = "", String cancelID = "")
        {
            this.PMSID = PMSID;
            this.uniqueID = uniqueID;
            this.bookingID = bookingID;
            this.modifyID = modifyID;
            this.cancelID = cancelID;
        }
    
        public String PMSID;
        public String uniqueID;
        public String bookingID;
        public String modifyID;
        public String cancelID;
    }
}
