/*
 * Stand-in for the Btrieve record manager BTR.BTR that UseROSS and UseROSS1 use to read
 * data\FOFIL080.dat. Plain: the file is read as ASCII records of the length given to the
 * constructor, in file order (no index, no Btrieve format).
 */
using System.IO;
using System.Text;

namespace BTR
{
    public class BTR
    {
        private int recordLength;
        private byte[] data;
        private int position;

        public BTR(int recordLength)
        {
            this.recordLength = recordLength;
        }

        public bool OpenBTRFile(string filename)
        {
            if (!File.Exists(filename))
                return false;
            data = File.ReadAllBytes(filename);
            position = 0;
            return true;
        }

        public bool GetBTRFirstRec(ref string record)
        {
            position = 0;
            return GetBTRNextRec(ref record) == 0;
        }

        /// <summary>
        /// 0 while a record was read, 9 (Btrieve's end of file) when no record is left.
        /// </summary>
        public int GetBTRNextRec(ref string record)
        {
            if (data == null || position + recordLength > data.Length)
                return 9;
            record = Encoding.ASCII.GetString(data, position, recordLength);
            position += recordLength;
            return 0;
        }
    }
}
