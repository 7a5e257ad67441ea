namespace DalroRa
{
    /// <summary> A trajectory packet being built: moves are added, then the packet is sent </summary>
    public interface ITrajectory
    {
        void AddMovement(int aNumber, int dx, int dy, int dz, int da, int db, int dc);
        byte[] Packet();
    }
}
