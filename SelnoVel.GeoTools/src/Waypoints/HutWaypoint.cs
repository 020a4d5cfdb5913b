namespace SelnoVel.Waypoints
{
    /// <summary>
    /// A mountain hut read from a web page; huts less than 100 m apart are the same hut.
    /// </summary>
    public abstract class HutWaypoint : Waypoint
    {
        protected HutWaypoint()
        {
            _proximity = 100;
        }
    }
}
