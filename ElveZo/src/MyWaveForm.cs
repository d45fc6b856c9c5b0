/*
 * Holds a waveform summary of one audio file and saves it to a cache file or loads it back. The
 * summary has per-channel short arrays, display colors, a cue list and timing totals. One static
 * instance is shared and created on first use. The load methods replace that shared instance with
 * the object they read and leave the calling object unchanged. Saving writes either a binary form,
 * through the custom GetObjectData, or JSON, and the JSON loaders fall back to the binary readers
 * when parsing fails. The conversion helpers map between pixels, frames, seconds and samples; they
 * take Wave[0].Length / 2 as the frame count and treat -1 as the whole range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElveZo
{
    /// <summary>
    /// Binary serialization goes through ISerializable: GetObjectData writes named entries and the
    /// (info, ctxt) constructor reads them, so a key renamed in one must be renamed in the other.
    /// </summary>
    [Serializable]
    class MyWaveForm : System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Backing field for Instance; the load methods assign the deserialized object here
        /// directly.
        /// </summary>
        private static MyWaveForm instance = null;
        /// <summary>
        /// Cue entries, which the binary form stores as two parallel arrays, cueTexts and cueInfo.
        /// </summary>
        public System.Collections.Generic.List<CueChunkWF.CueStruct> ListCue;
        /// <summary>
        /// Static, so every instance shares one path; the default constructor and both save methods
        /// overwrite it from WindowMain.self.sCachePath, and the load methods take a parameter of
        /// the same name that hides it.
        /// </summary>
        public static string sCachePath;

        public System.Windows.Media.Color ColorCenter
        {
            get;
            set;
        }

        public System.Windows.Media.Color ColorMargin
        {
            get;
            set;
        }

        public System.Windows.Media.Color ColorEnvelopPos
        {
            get;
            set;
        }

        public System.Windows.Media.Color ColorEnvelopNeg
        {
            get;
            set;
        }

        public string FileName
        {
            get;
            set;
        }

        public double FrameResolution
        {
            get;
            set;
        }

        public double ChannelLength
        {
            get;
            set;
        }

        public int FramesToRender
        {
            get;
            set;
        }

        /// <summary>
        /// One array per channel with two shorts per frame, so the frame count is Length / 2; for
        /// example, 12000 entries give 6000 frames.
        /// </summary>
        public short[][] Wave
        {
            get;
            set;
        }

        /// <summary>
        /// Secondary wave data read only by GetSubWaveArrayTemp, which maps frame indices from
        /// Wave's range into this array by the ratio of their lengths.
        /// </summary>
        public short[][] WaveTemp
        {
            get;
            set;
        }

        public int ChannelNumber
        {
            get;
            set;
        }

        public int CompressedPointCount
        {
            get;
            set;
        }


        public double HeightScale
        {
            get;
            set;
        }

        public long TotalSampleCount
        {
            get;
            set;
        }

        public double[] Scales
        {
            get;
            set;
        }

        public bool bHighRes
        {
            get;
            set;
        }

        public int[] ColorEnvelop {
            get;
            set;
        }

        public string CueInfo
        {
            get;
            set;
        }

        public string CueTexts
        {
            get;
            set;
        }

        /// <summary>
        /// Fills in display and timing defaults; it reads WindowMain.self, so the main window must
        /// exist before the first instance is built.
        /// </summary>
        public MyWaveForm()
        {
            ColorEnvelopPos = System.Windows.Media.Colors.White;
            ColorEnvelopNeg = System.Windows.Media.Colors.White;
            ColorMargin = System.Windows.Media.Colors.LightBlue;
            ColorCenter = System.Windows.Media.Colors.Green;
            FrameResolution = 0.0001;
            CompressedPointCount = 6000;
            ListCue = new System.Collections.Generic.List<CueChunkWF.CueStruct>();
            HeightScale = 1.0;
            TotalSampleCount = 0L;
            ChannelLength = 0.0;
            sCachePath = WindowMain.self.sCachePath;
            bHighRes = false;
        }

        /// <summary>
        /// The getter builds a default object on first use; setting null clears it, so the next get
        /// builds a fresh default object.
        /// </summary>
        public static MyWaveForm Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MyWaveForm();
                }
                return instance;
            }
            set
            {
                if (value != null)
                {
                    instance = value;
                }
                else
                {
                    instance = null;
                }
            }
        }

        /// <summary>
        /// Reads the entries written by GetObjectData. GetValue throws for a missing key, so every
        /// key except the cue arrays must be present or deserialization fails.
        /// </summary>
        public MyWaveForm(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
        {

            ChannelNumber = (int)info.GetValue("ChannelNumber", typeof(int));
            FramesToRender = (int)info.GetValue("FramesToRender", typeof(int));
            var ColorEnv = (short[])info.GetValue("ColorEnvelop", typeof(short[]));
            var ColorCen = (short[])info.GetValue("ColorCenter", typeof(short[]));
            var ColorMarg = (short[])info.GetValue("ColorMargin", typeof(short[]));
            // With four entries the alpha at ColorEnv[3] is applied to all four colors; otherwise
            // only RGB is read and the colors are opaque. Both envelope colors come from the
            // single ColorEnvelop array.
            if (ColorEnv.Length == 4)
            {
                ColorEnvelopPos = System.Windows.Media.Color.FromArgb((byte)ColorEnv[3], (byte)ColorEnv[0], (byte)ColorEnv[1], (byte)ColorEnv[2]);
                ColorEnvelopNeg = System.Windows.Media.Color.FromArgb((byte)ColorEnv[3], (byte)ColorEnv[0], (byte)ColorEnv[1], (byte)ColorEnv[2]);
                ColorCenter = System.Windows.Media.Color.FromArgb((byte)ColorEnv[3], (byte)ColorCen[0], (byte)ColorCen[1], (byte)ColorCen[2]);
                ColorMargin = System.Windows.Media.Color.FromArgb((byte)ColorEnv[3], (byte)ColorMarg[0], (byte)ColorMarg[1], (byte)ColorMarg[2]);
            }
            else
            {
                ColorEnvelopPos = System.Windows.Media.Color.FromRgb((byte)ColorEnv[0], (byte)ColorEnv[1], (byte)ColorEnv[2]);
                ColorEnvelopNeg = System.Windows.Media.Color.FromRgb((byte)ColorEnv[0], (byte)ColorEnv[1], (byte)ColorEnv[2]);
                ColorCenter = System.Windows.Media.Color.FromRgb((byte)ColorCen[0], (byte)ColorCen[1], (byte)ColorCen[2]);
                ColorMargin = System.Windows.Media.Color.FromRgb((byte)ColorMarg[0], (byte)ColorMarg[1], (byte)ColorMarg[2]);
            }
            FrameResolution = (double)info.GetValue("FrameResolution", typeof(double));
            CompressedPointCount = (int)info.GetValue("CompressedPointCount", typeof(int));
            FileName = (string)info.GetValue("FileName", typeof(string));
            Wave = (short[][])info.GetValue("Wave", typeof(short[][]));
            string[] cueTexts;
            int[][] cueInfo;

            // The lower-case key is tried first, then the capitalized one; if neither is present
            // the cue texts are null and no cues are built.
            try {
                cueTexts = (string[])info.GetValue("cueTexts", typeof(string[]));
            }
            catch {
                try {
                    cueTexts = (string[])info.GetValue("CueTexts", typeof(string[]));
                }
                catch {
                    cueTexts = null;
                }
            }

            // Cue info is looked up the same way, lower-case key first, then capitalized, then
            // null.
            try
            {
                cueInfo = (int[][])info.GetValue("cueInfo", typeof(int[][]));
            }
            catch {
                try
                {
                    cueInfo = (int[][])info.GetValue("CueInfo", typeof(int[][]));
                }
                catch {
                    cueInfo = null;
                }
            }
            HeightScale = (double)info.GetValue("HeightScale", typeof(double));
            TotalSampleCount = (long)info.GetValue("TotalSampleCount", typeof(long));
            ChannelLength = (double)info.GetValue("ChannelLength", typeof(double));
            Scales = (double[])info.GetValue("Scales", typeof(double[]));
            ListCue = new System.Collections.Generic.List<CueChunkWF.CueStruct>();
            // Cue i is built from cueTexts[i] and row cueInfo[i], whose six ints are count,
            // offset, position, loop length, loop type and play count in that order. An exception,
            // such as a null cueInfo or a short row, ends the loop silently: cues already added
            // are kept and the rest are dropped.
            try {
                if (cueTexts != null && cueTexts.Length >= 1) {
                    for (int i = 0; i < cueTexts.Length; i++) {
                        CueChunkWF.CueStruct cs = new CueChunkWF.CueStruct();
                        cs.SampleCount = cueInfo[i][0];
                        cs.SampleOffset = cueInfo[i][1];
                        cs.SamplePosition = cueInfo[i][2];
                        cs.Text = cueTexts[i];
                        cs.LoopLength = cueInfo[i][3];
                        cs.LoopType = cueInfo[i][4];
                        cs.PlayCount = cueInfo[i][5];
                        ListCue.Add(cs);
                    }
                }
            }
            catch {
                ;
            }
        }

        /// <summary>
        /// Colors are written as R, G, B, A shorts, so on reading they take the four-entry branch
        /// that restores alpha.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
        {
            short[] currColEnv = new short[] { ColorEnvelopPos.R, ColorEnvelopPos.G, ColorEnvelopPos.B, ColorEnvelopPos.A };
            short[] currColEnvNeg = new short[] { ColorEnvelopNeg.R, ColorEnvelopNeg.G, ColorEnvelopNeg.B, ColorEnvelopNeg.A };
            short[] currColCen = new short[] { ColorCenter.R, ColorCenter.G, ColorCenter.B, ColorCenter.A };
            short[] currColMarg = new short[] { ColorMargin.R, ColorMargin.G, ColorMargin.B, ColorMargin.A };

            // A null ListCue counts as zero cues, and empty cue arrays are still written.
            int cueCount = 0;

            if (this.ListCue != null)
            {
                cueCount = this.ListCue.Count;
            }

            string[] cueTexts = new string[cueCount];
            int[][] cueInfo = new int[cueCount][];

            for (int i = 0; i < cueCount; i++)
            {
                cueTexts[i] = this.ListCue[i].Text;
                cueInfo[i] = new int[6];
                // Each cue field is cast to int before storage, the same width the constructor
                // reads back.
                cueInfo[i][0] = (int)this.ListCue[i].SampleCount;
                cueInfo[i][1] = (int)this.ListCue[i].SampleOffset;
                cueInfo[i][2] = (int)this.ListCue[i].SamplePosition;
                cueInfo[i][3] = (int)this.ListCue[i].LoopLength;
                cueInfo[i][4] = (int)this.ListCue[i].LoopType;
                cueInfo[i][5] = (int)this.ListCue[i].PlayCount;
            }

            info.AddValue("ChannelNumber", this.ChannelNumber);
            info.AddValue("FramesToRender", this.FramesToRender);
            // Only the positive envelope color is stored, and loading sets both envelope colors
            // from this one entry.
            info.AddValue("ColorEnvelop", currColEnv);
            info.AddValue("ColorCenter", currColCen);
            info.AddValue("ColorMargin", currColMarg);
            info.AddValue("FrameResolution", this.FrameResolution);
            info.AddValue("CompressedPointCount", this.CompressedPointCount);
            info.AddValue("FileName", this.FileName);
            info.AddValue("Wave", this.Wave);
            info.AddValue("cueInfo", cueInfo);
            info.AddValue("cueTexts", cueTexts);
            info.AddValue("HeightScale", this.HeightScale);
            info.AddValue("TotalSampleCount", this.TotalSampleCount);
            info.AddValue("ChannelLength", this.ChannelLength);
            info.AddValue("Scales", this.Scales);
        }


        /// <summary>
        /// Save this instance of MyWaveForm to a file.
        /// </summary>
        public void WaveFormSaveToFile()
        {
            // The path is read again from the main window; a null path or one containing
            // "blankAudio" writes nothing.
            sCachePath = WindowMain.self.sCachePath;
            if (sCachePath == null) {
                return;
            }

            if (sCachePath.Contains("blankAudio")) {
                return;
            }

            string sDir = System.IO.Path.GetDirectoryName(sCachePath);
            if (!System.IO.Directory.Exists(sDir)) {
                System.IO.Directory.CreateDirectory(sDir);
            }

            // FileMode.Create truncates an existing cache. A SerializationException is logged and
            // rethrown, and the finally block closes the stream in every case.
            System.IO.FileStream fstream = new System.IO.FileStream(sCachePath, System.IO.FileMode.Create);
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFmt =
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            try
            {
                binaryFmt.Serialize(fstream, this);
            }
            catch (System.Runtime.Serialization.SerializationException e)
            {
                System.Console.WriteLine("Failed to Serialize. Reason: " + e.Message);
                throw;
            }
            finally
            {
                fstream.Close();
            }
        }

        /// <summary>
        /// Save this instance of MyWaveForm to a file in JSON format.
        /// </summary>
        public void WaveFormSaveToJSONFile()
        {
            // Unlike the binary save there is no "blankAudio" check here. Failures are reported to
            // the window and logged instead of thrown.
            sCachePath = WindowMain.self.sCachePath;
            if (sCachePath == null) {
                return;
            }

            string sDir = System.IO.Path.GetDirectoryName(sCachePath);
            try {
                if (!System.IO.Directory.Exists(sDir)) {
                    System.IO.Directory.CreateDirectory(sDir);
                }
            }
            catch(Exception e) {
                // The message is queued on the application dispatcher at Send priority, so SetMark
                // runs on the UI thread; the method then returns without writing.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    (Action)(() =>
                    {
                        WindowMain.self.SetMark("Can't write WF Cache File.");
                    }));
                System.Console.WriteLine("Failed to Json Serialize. Reason: " + e.Message);
                return;
            }

            try {
                // The whole object is turned into one JSON string and written in one call, which
                // replaces any existing file.
                string jsonText = Newtonsoft.Json.JsonConvert.SerializeObject(this);
                System.IO.File.WriteAllText(sCachePath, jsonText);
            }
            catch (Exception e) {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    (Action)(() =>
                    {
                        WindowMain.self.SetMark("Can't write WF Cache File.");
                    }));
                System.Console.WriteLine("Failed to Json Serialize. Reason: " + e.Message);
            }
        }

        /// <summary>
        /// Load the instance from a file.
        /// </summary>
        /// <param name="sCachePath"></param>
        /// <returns></returns>
        public bool WaveFormLoadFromFile(String sCachePath)
        {
            // If the cache file is missing, the rendering settings are reset and false is
            // returned. The point count becomes 5000 in high-res mode or 2500 otherwise, both
            // lower than the constructor default of 6000.
            bool bRendered = false;
            string sTemp = this.FileName;
            string sDisplayName = System.IO.Path.GetFileNameWithoutExtension(sTemp);

            if (!System.IO.File.Exists(sCachePath))
            {
                bRendered = false;
                if(bHighRes)
                {
                    this.CompressedPointCount = 5000;
                }
                else
                {
                    this.CompressedPointCount = 2500;
                }
                this.FrameResolution = 0.0001;
                this.HeightScale = 1.0;
                this.TotalSampleCount = 0L;

                return bRendered;
            }

            // Opening the stream is outside the try, so an open failure propagates to the caller.
            // A deserialization failure shows an error through the dispatcher and returns false.
            // On success the result replaces the static instance, so callers read it through
            // Instance.
            System.IO.FileStream fstream = new System.IO.FileStream(sCachePath, System.IO.FileMode.Open);
            try
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFmt =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                instance = (MyWaveForm)binaryFmt.Deserialize(fstream);
                bRendered = true;
            }
            catch (Exception e)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    (Action)(() =>
                    {
                        WindowMain.ShowMessage(LogEventType.Error, "Failed to Load WaveForm", e.Message);
                    }));
                System.Console.WriteLine("Failed to deserialize. Reason: " + e.Message);
            }
            finally
            {
                fstream.Close();
            }

            return bRendered;

        }

        /// <summary>
        /// Load the instance from a file.
        /// </summary>
        /// <param name="sCachePath"></param>
        /// <returns></returns>
        public bool WaveFormLoadFromJSONFile(String sCachePath)
        {
            // Follows the same missing-file reset as the binary loader. When JSON reading fails it
            // tries the binary reader on the same path and returns its success.
            bool bRendered = false;
            String sTemp = this.FileName;
            string sDisplayName = System.IO.Path.GetFileNameWithoutExtension(sTemp);

            if (!System.IO.File.Exists(sCachePath))
            {
                bRendered = false;
                if(bHighRes)
                {
                    this.CompressedPointCount = 5000;
                }
                else
                {
                    this.CompressedPointCount = 2500;
                }
                this.FrameResolution = 0.0001;
                this.HeightScale = 1.0;
                this.TotalSampleCount = 0L;

                return bRendered;
            }

            try
            {
                using (StreamReader fstream = new StreamReader(sCachePath))
                {
                    string jsonText = fstream.ReadToEnd();
                    instance = Newtonsoft.Json.JsonConvert.DeserializeObject<MyWaveForm>(jsonText);
                }
                bRendered = true;
            }
            catch (Exception e)
            {
                // The binary loader shows its own error message if it fails too; both failure
                // reasons are then logged and false is returned.
                try {
                    if (WaveFormLoadFromFile(sCachePath)) {
                        bRendered = true;
                        return bRendered;
                    }
                }
                catch(Exception e2) {
                    System.Console.WriteLine("Failed to WF Deserialize. Reason: " + e2.Message);
                }
                System.Console.WriteLine("Failed to Json Deserialize. Reason: " + e.Message);
            }
            return bRendered;
        }



        /// <summary>
        /// Load the instance from a file of binary format.
        /// </summary>
        /// <param name="sCachePath"></param>
        /// <returns></returns>
        public bool WaveFormLocalCloud(String sCachePath)
        {
            // Same binary load as WaveFormLoadFromFile, except that a missing file returns false
            // without resetting any settings.
            bool bRendered = false;
            
            if (!System.IO.File.Exists(sCachePath))
                return false;

            System.IO.FileStream fstream = new System.IO.FileStream(sCachePath, System.IO.FileMode.Open);
            try
            {
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFmt =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                instance = (MyWaveForm)binaryFmt.Deserialize(fstream);
                bRendered = true;

            }
            catch (Exception e)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Send,
                    (Action)(() =>
                    {
                        WindowMain.ShowMessage(LogEventType.Error, "Failed to Load Local Cloud WaveForm", e.Message);
                    }));
                System.Console.WriteLine("Failed to Deserialize. Reason: " + e.Message);
            }
            finally
            {
                fstream.Close();
            }

            return bRendered;
        }

        /// <summary>
        /// Load the instance from a file of JSON format.
        /// </summary>
        /// <param name="sCachePath"></param>
        /// <returns></returns>
        public bool WaveFormLocalCloudJSON(String sCachePath)
        {
            // Reads JSON first. On failure the result comes from the binary reader on the same
            // file, which may show its own error message.
            bool bRendered = false;

            if (!System.IO.File.Exists(sCachePath))
                return false;

            try
            {
                using (StreamReader fstream = new StreamReader(sCachePath))
                {
                    string jsonText = fstream.ReadToEnd();
                    instance = Newtonsoft.Json.JsonConvert.DeserializeObject<MyWaveForm>(jsonText);
                }
                bRendered = true;
            }
            catch (Exception e)
            {
                bRendered = WaveFormLocalCloud(sCachePath);
                System.Console.WriteLine("Failed to Json deserialize. Reason: " + e.Message);
            }

            return bRendered;
            
        }




        /// <summary>
        /// Returns the n-frame number for x
        /// </summary>
        /// <returns></returns>
        public int GetFramePositionFromX(int X, int width, int first, int end)
        {
            // Maps pixel X in a view of the given width onto a frame between first and end. For
            // example, X=250, width=1000, first=0 and end=6000 give relation 0.25 and frame 1500.
            // X is capped at width but not clamped below zero, and a zero width returns 0.
            int iFrame = 0;

            if (this.Wave == null || this.Wave.Length < 1 || this.Wave[0].Length < 1)
                return iFrame;

            if (first == -1) first = 0;
            // The default end is the frame count (Length / 2), not the last frame index.
            if (end == -1) end = Wave[0].Length / 2;

            if (X > width)
            {
                X = width;
            }

            // The span uses Abs, so an end before first still yields first plus a positive offset.
            int newRange = System.Math.Abs(end - first);
            if (width != 0)
            {
                double relation = (double)X / (double)width;
                int newX = (int)System.Math.Round((double)(relation * newRange));
                iFrame = (int)(first + newX);
            }

            return iFrame;
        }

        /// <summary>
        /// Returns the sec number for frame number
        /// </summary>
        /// <returns></returns>
        public double FrameToSec(int frame, bool startFlag)
        {
            // Converts a frame to seconds as frame / frameCount × ChannelLength. For example,
            // frame 1500 of 6000 with ChannelLength 120 gives 30 seconds. A frame of -1 returns 0
            // for a start or ChannelLength for an end, before the wave is checked.
            double retVal=0.0;

            // this condition is means that this instance is editor.
            if (frame == -1)
            {
                if(startFlag==true)
                {
                    return retVal;
                }
                else
                {
                    return this.ChannelLength;
                }

            }

            if (this.Wave == null || this.Wave.Length < 1 || this.Wave[0].Length < 1)
                return retVal;

            // The frame count comes from the wave array, not from FramesToRender.
            int framesToRender = this.Wave[0].Length / 2;

            retVal = (double)(frame / (double)framesToRender * ChannelLength);

            return retVal;
        }

        public long GetSamplePosition(int frame, long total, bool startFlag)
        {
            // Applies the same frame ratio to a caller-supplied total and truncates toward zero;
            // for example, 1500 / 6000 × 441000 gives 110250. A frame of -1 returns 0 for a start
            // or total for an end.
            long retVal = 0;

            // this condition is means that this instance is editor.
            if (frame == -1)
            {
                if(startFlag==true)
                {
                    return 0;
                }
                else
                {
                    return total;
                }

            }

            if (this.Wave == null || this.Wave.Length < 1 || this.Wave[0].Length < 1)
                return 0;

            int framesToRender = this.Wave[0].Length / 2;

            retVal = (long)(frame / (double)framesToRender * total);

            return retVal;
        }

        /// <summary>
        /// Get a subarray of the wave array
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public short[][] GetSubWaveArray(int start, int end)
        {
            // Copies the inclusive frame range start..end of each channel, 2 × (end − start + 1)
            // shorts starting at start × 2. For example, start 10 and end 19 copy 20 shorts from
            // index 20. A value of -1 selects the first or last frame, and both ends are clamped
            // to the valid frames.
            if (this.Wave == null || this.Wave.Length < 1 || this.Wave[0].Length < 1)
                return null;

            if (start == -1)
                start = 0;
            if (end == -1)
                end = Wave[0].Length / 2 - 1;

            start = System.Math.Max(start, 0);
            end = System.Math.Min(end, Wave[0].Length / 2 - 1);

            // The result has ChannelNumber arrays, so ChannelNumber must not exceed Wave.Length,
            // or indexing Wave[i] throws.
            short[][] waveFormArray = new short[this.ChannelNumber][];

            for (int i = 0; i < this.ChannelNumber; i++)
            {
                // A range of one frame or an inverted range gives a channel of two zeros instead
                // of copied data.
                if (end - start > 0)
                {
                    int length = System.Math.Min((end - start + 1) * 2, this.Wave[0].Length);
                    waveFormArray[i] = new short[length];
                    // ConstrainedCopy either copies all of length or throws, so a shorter channel
                    // array fails the call rather than yielding partial data.
                    Array.ConstrainedCopy(this.Wave[i], start * 2, waveFormArray[i], 0, length);
                }
                else
                {
                    waveFormArray[i] = new short[2];
                    waveFormArray[i][0] = 0;
                    waveFormArray[i][1] = 0;
                }
            }

            return waveFormArray;
        }

        /// <summary>
        /// Scales seconds to a proportional byte count, rounded; for example, 30 of 120 seconds
        /// over 1,000,000 bytes gives 250000. A zero totalSecond returns 0.
        /// </summary>
        public long SecToBytes(double sec, long totalByte, double totalSecond) {
            long retVal = 0;
            if (totalSecond != 0) {
                retVal = (long)System.Math.Round(totalByte * (sec / totalSecond));
            }
            return retVal;

        }

        /// <summary>
        /// Start and end are given in Wave frames and scaled into WaveTemp by the ratio of their
        /// lengths. For example, with 12000 and 48000 entries the ratio is 4, so frame 100 maps to
        /// 400. The -1 defaults refer to Wave, so Wave must also be set.
        /// </summary>
        public short[][] GetSubWaveArrayTemp(int start, int end)
        {
            if (this.WaveTemp == null || this.WaveTemp.Length < 1 || this.WaveTemp[0].Length < 1)
                return null;

            if (start == -1)
                start = 0;
            if (end == -1)
                end = Wave[0].Length / 2 - 1;

            double relation = (double)(WaveTemp[0].Length) / (double)(Wave[0].Length);
            start = (int)System.Math.Max(Math.Round(start * relation), 0);
            // Clamping happens after scaling, so a default end of 5999 becomes 23996, inside the
            // 23999 limit.
            end = (int)System.Math.Min(Math.Round(end * relation), WaveTemp[0].Length / 2 - 1);

            short[][] waveFormArray = new short[this.ChannelNumber][];

            for (int i = 0; i < this.ChannelNumber; i++)
            {
                // As in GetSubWaveArray, a range of one frame or an inverted range gives two zeros
                // per channel.
                if (end - start > 0)
                {
                    int length = System.Math.Min((end - start + 1) * 2, this.WaveTemp[0].Length);
                    waveFormArray[i] = new short[length];
                    Array.ConstrainedCopy(this.WaveTemp[i], start * 2, waveFormArray[i], 0, length);
                }
                else
                {
                    waveFormArray[i] = new short[2];
                    waveFormArray[i][0] = 0;
                    waveFormArray[i][1] = 0;
                }
            }

            return waveFormArray;
        }

    }
}
