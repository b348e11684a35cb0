// SKELETON - to be written
public class STAAH
{
    public int GetReservations(bool fromfile, string folder) { return 0; }
    public class STAAHInterface
    {
        public int send(string availabilityfile) { return 0; }
    }
}
