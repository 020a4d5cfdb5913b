namespace SelnoVel.Globals
{
    public class GlobalTypes
    {
        /// <summary>
        /// Work handed to a map to be called back later.
        /// </summary>
        public delegate void CallbackDelegate();
    }
}
