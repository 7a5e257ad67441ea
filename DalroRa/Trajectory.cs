/*
 * Keeps one buffer that the given parser creates in the constructor and that each added movement
 * is written into by that same parser.
 */
using DalroRa.Parsers;

namespace DalroRa
{
    public class Trajectory : ITrajectory
    {
        private byte[] m_Data;
        private IParser m_Parser;

        public Trajectory(IParser aParser, int aCount, uint aIndex)
        {
            m_Parser = aParser;
            m_Data = m_Parser.CreateTrajectory(aCount, aIndex);
        }

        public void AddMovement(int aNumber, int dx, int dy, int dz, int da, int db, int dc)
        {
            m_Parser.AddTrajectory(m_Data, aNumber, dx, dy, dz, da, db, dc);
        }

        public byte[] Packet()
        {
            // Returns the constructor's buffer itself, not a copy, so later movements also change
            // a packet already returned.
            return m_Data;
        }
    }
}
