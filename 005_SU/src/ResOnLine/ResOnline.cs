// SKELETON - to be written
namespace ResOnLine
{
    public class ResOnline
    {
        public int send(string availabilityfile) { return 0; }
        public void downloadBookings() { }
    }
}
