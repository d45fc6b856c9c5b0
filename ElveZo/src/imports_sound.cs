/*
 * Declares abstract links between one import id and one sound id.
 */
namespace ElveZo
{
    public abstract class imports_sound
    {
        public abstract int id { get; set; }
        public abstract int idImport { get; set; }
        public abstract int idSound { get; set; }
    }
}
