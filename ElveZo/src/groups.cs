/*
 * Declares abstract group properties: id, name, integer color and integer dimmed value.
 */
namespace ElveZo
{
    public abstract class groups
    {
        public abstract int idGroup { get; set; }
        public abstract string GroupName { get; set; }
        public abstract int Color { get; set; }
        public abstract int isDimmed { get; set; }
    }
}
