/*
 * Holds a PosDevice's integer ID and name in public fields, filled by the constructor.
 */
namespace ValdaLor.Classes
{
    public class PosDevice
    {
        public int ID;
        public string Name;
        public PosDevice(int id, string name)
        {
            ID = id; Name = name;
        }
    }
}
