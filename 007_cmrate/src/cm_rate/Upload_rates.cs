// SKELETON - to be written
namespace cm_rate
{
    class Upload_rates
    {
        public static string token = "000000";
        public static void Upload() { }
    }
}
