// Stand-in for VorbisCommentValues of the FLAC metadata library (FlacLibSharp): the values a Vorbis
// comment holds under one field name.
using System.Collections.Generic;

namespace FlacLibSharp
{
    public class VorbisCommentValues
    {
        internal readonly List<string> Values = new List<string>();

        /// <summary>The first value ("" when there is none); setting it replaces all values.</summary>
        public string Value
        {
            get { return Values.Count > 0 ? Values[0] : ""; }
            set
            {
                Values.Clear();
                Values.Add(value);
            }
        }

        /// <summary>All values, separated by ", ".</summary>
        public override string ToString()
        {
            return string.Join(", ", Values);
        }
    }
}
