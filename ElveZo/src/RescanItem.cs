/*
 * Tracks a database id, a used flag and a group name.
 */
namespace ElveZo
{
    public class RescanItem
    {
        public int dbid { get; set; }
        public bool used { get; set; }
        public string group { get; set; }

        /// <summary>
        /// Starts every instance at 0, false and an empty string.
        /// </summary>
        public RescanItem()
        {
            dbid = 0;
            used = false;
            group = "";
        }

    }
}
