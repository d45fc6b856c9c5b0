/*
 * Describes a sound record as a set of abstract properties that a concrete subclass must
 * implement, matching the names and types in SoundItem, and adds a string indexer that reaches any
 * of them by name at run time. The indexer lowercases the given name, asks the object's runtime
 * type for a public property with that name, and reads or writes it through reflection. Because
 * GetType returns the subclass, the lookup finds its overriding implementations rather than the
 * abstract declarations.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ElveZo
{
    public abstract class sound
    {
        public abstract int id { get; set; }
        public abstract string path { get; set; }
        public abstract string filename { get; set; }
        public abstract string description { get; set; }
        public abstract string start { get; set; }
        public abstract string length { get; set; }
        public abstract int hide_me { get; set; }
        public abstract int bit_depth { get; set; }
        public abstract int channels { get; set; }
        public abstract string date_added { get; set; }
        public abstract int sample_rate { get; set; }
        public abstract string type { get; set; }
        public abstract string cd_title { get; set; }
        public abstract string artist { get; set; }
        public abstract string coding_history { get; set; }
        public abstract string original_date { get; set; }
        public abstract string originator_ref { get; set; }
        public abstract string originator { get; set; }
        public abstract int timecode { get; set; }
        public abstract string subcategory { get; set; }
        public abstract string category { get; set; }
        public abstract int index { get; set; }
        public abstract string comments { get; set; }
        public abstract string episode { get; set; }
        public abstract string frame_rate { get; set; }
        public abstract string group { get; set; }
        public abstract string library { get; set; }
        public abstract string location { get; set; }
        public abstract string project_name { get; set; }
        public abstract double rating { get; set; }
        public abstract string tape { get; set; }
        public abstract string scene { get; set; }
        public abstract int sync_point { get; set; }
        public abstract string take { get; set; }
        public abstract string track_title { get; set; }
        public abstract string composer { get; set; }
        public abstract string designer { get; set; }
        public abstract string publisher { get; set; }
        public abstract string folder { get; set; }
        public abstract string genre { get; set; }
        public abstract string keywords { get; set; }
        public abstract string copyright { get; set; }
        public abstract string recordist { get; set; }
        public abstract string manufacturer { get; set; }
        public abstract string notes { get; set; }
        public abstract string microphone { get; set; }
        public abstract int has_region { get; set; }
        public abstract string directory { get; set; }
        public abstract string origination_time { get; set; }
        public abstract string unique_id { get; set; }
        public abstract string bpm { get; set; }
        public abstract string mood { get; set; }
        public abstract string short_id { get; set; }
        public abstract string cue_number { get; set; }
        public abstract string style { get; set; }
        public abstract int is_edited { get; set; }
        /// <summary>
        /// Every declared property name is already lowercase, so lookups ignore case in practice:
        /// s["Filename"] and s["FILENAME"] both reach filename. ToLower uses the current culture,
        /// so under Turkish rules "ID" lowers to a dotless i and does not match id.
        /// </summary>
        public object this[string propertyName]
        {
            // A null name throws at ToLower, and an unknown name makes GetProperty return null, so
            // the GetValue call throws NullReferenceException. Values come back boxed, so an int
            // such as channels is returned as object.
            get
            { return this.GetType().GetProperty(propertyName.ToLower()).GetValue
              (this, null); }
            // The value must suit the property's type or SetValue throws; rating, for example,
            // needs a double.
            set
            {
                this.GetType().GetProperty(propertyName.ToLower()).SetValue
              (this, value, null);
            }
        }
    }
}
