/*
 * Defines a plain, settable record of one sound's file location and metadata, with the same
 * property names and types as the abstract sound class, plus a collection type for lists of such
 * records. Values arrive only through the public setters, and nothing in this file checks or
 * derives them. The collection inherits ObservableCollection, so adding, removing or replacing
 * items raises change notifications that bound views can follow.
 */
using System.Collections.ObjectModel;
using System.Security.Policy;
using System.Windows.Controls;

namespace ElveZo
{
    public class SoundItem
    {
        public int id { get; set; }
        public string path { get; set; }
        public string filename { get; set; }
        public string description { get; set; }
        /// <summary>
        /// Start and length are held as text, so no time parsing or range check happens in this
        /// class.
        /// </summary>
        public string start { get; set; }
        public string length { get; set; }
        /// <summary>
        /// Held as an int rather than a bool, and 0 until set.
        /// </summary>
        public int hide_me { get; set; }
        public int bit_depth { get; set; }
        public int channels { get; set; }
        public string date_added { get; set; }
        public int sample_rate { get; set; }
        public string type { get; set; }
        public string cd_title { get; set; }
        public string artist { get; set; }
        public string coding_history { get; set; }
        public string original_date { get; set; }
        public string originator_ref { get; set; }
        public string originator { get; set; }
        public int timecode { get; set; }
        public string subcategory { get; set; }
        public string category { get; set; }
        public int index { get; set; }
        public string comments { get; set; }
        public string episode { get; set; }
        public string frame_rate { get; set; }
        public string group { get; set; }
        public string library { get; set; }
        public string location { get; set; }
        public string project_name { get; set; }
        /// <summary>
        /// The only floating-point property, and 0.0 until set.
        /// </summary>
        public double rating { get; set; }
        public string tape { get; set; }
        public string scene { get; set; }
        public int sync_point { get; set; }
        public string take { get; set; }
        public string track_title { get; set; }
        public string composer { get; set; }
        public string designer { get; set; }
        public string publisher { get; set; }
        public string folder { get; set; }
        public string genre { get; set; }
        public string keywords { get; set; }
        public string copyright { get; set; }
        public string recordist { get; set; }
        public string manufacturer { get; set; }
        public string notes { get; set; }
        public string microphone { get; set; }
        public int has_region { get; set; }
        public string directory { get; set; }
        public string origination_time { get; set; }
        public string unique_id { get; set; }
        public string bpm { get; set; }
        public string mood { get; set; }
        public string short_id { get; set; }
        public string cue_number { get; set; }
        public string style { get; set; }
        public int is_edited { get; set; }

        /// <summary>
        /// Leaves every property at its default: strings null, numbers zero.
        /// </summary>
        public SoundItem()
        {

        }
    }

    public class SoundItemObservableCollection : ObservableCollection<SoundItem>
    {
        /// <summary>
        /// The internal constructor lets only code in this assembly create the collection, which
        /// starts empty.
        /// </summary>
        internal SoundItemObservableCollection()
        {
        }
    }

}
