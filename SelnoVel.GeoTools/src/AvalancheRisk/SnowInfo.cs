namespace SelnoVel.AvalancheRisk
{
    /// <summary>
    /// The snow situation of a bulletin's edition, with which the tours are rated. The latest
    /// one created is current.
    /// </summary>
    public class SnowInfo
    {
        public static SnowInfo current { get; private set; }

        public string edition { get; private set; }

        public static SnowInfo create(string workingDir, string edition, object[] settings)
        {
            current = new SnowInfo { edition = edition };
            return current;
        }
    }
}
