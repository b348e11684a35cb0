// SKELETON - to be written
namespace Put
{
    class Siteminder
    {
        public int put(string availabilityfile, string cm) { return 0; }
        public int send(string availabilityfile) { return 0; }
    }
}
