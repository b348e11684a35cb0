// SKELETON - to be written
namespace BTR
{
    public class BTR
    {
        public BTR(int recordLength) { }
        public bool OpenBTRFile(string filename) { return false; }
        public bool GetBTRFirstRec(ref string record) { return false; }
        public int GetBTRNextRec(ref string record) { return 1; }
    }
}
