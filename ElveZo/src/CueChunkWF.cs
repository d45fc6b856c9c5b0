/*
 * Reads cue markers, labels, region lengths and sampler loops from WAV/BWF and AIFF files into one
 * static dictionary of CueStruct entries keyed by cue ID. LoadCues resets the shared state and
 * calls ParseNew, which picks ParseWave or ParseAIF by file type. ParseWave combines the cue,
 * smpl, adtl LIST and r64m chunks from WaveStreamReader with the axml region held by the main
 * window. ParseAIF walks the big-endian chunks by hand. Parse and the Read* methods form a
 * separate sequential RIFF reader that merges each sub-chunk into the same dictionary as it is
 * met, so their result depends on chunk order.
 */
using ElveZo.Chunks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ElveZo
{
    /// <summary>
    /// Holds no instance state: every member is static, and results land in lsCuePointIDs and
    /// lsSampler, which the next LoadCues call replaces.
    /// </summary>
    public class CueChunkWF
    {
        /// <summary>
        /// One marker as built by the parsers: Text is the label, SamplePosition and SampleOffset
        /// come from the cue record or a loop start, SampleCount is the region length, and
        /// LoopLength, LoopType and PlayCount are filled from smpl loops by ReadSamplerDataChunk.
        /// </summary>
        public struct CueStruct
        {
            public string Text;
            public long SamplePosition;
            public long SampleOffset;
            public long SampleCount;
            public long LoopLength;
            /// <summary>
            /// ParseWave stores 1 for entries tied to a sampler loop or a type=6 note and 0
            /// otherwise; ReadSamplerDataChunk stores the smpl loop type as read.
            /// </summary>
            public int LoopType;
            public int PlayCount;
            public CueStruct(string text, long samplePos, long sampleOffset, long sampleCount, long lpLength, int lpType, int playCount)
            {
                Text = text;
                SamplePosition = samplePos;
                SampleOffset = sampleOffset;
                SampleCount = sampleCount;
                LoopLength = lpLength;
                LoopType = lpType;
                PlayCount = playCount;
            }
        }

        /// <summary>
        /// Stream position where the data chunk's sample bytes begin, set by ReadDataChunk;
        /// LoadCues resets it to 0.
        /// </summary>
        static long DataOffset;
        /// <summary>
        /// Loop count from the last smpl header read by ReadSamplerDataChunk.
        /// </summary>
        static int loopNum;

        /// <summary>
        /// Every parser adds to or merges into this one dictionary, so it must be non-null before
        /// Parse or any Read* method runs; LoadCues ensures that by replacing it.
        /// </summary>
        public static Dictionary<int, CueStruct> lsCuePointIDs;
        /// <summary>
        /// Loops from the smpl chunk of the last ParseWave call; ParseWave pairs them with type=6
        /// cues in order and appends the ones left over.
        /// </summary>
        public static List<ElveZo.Chunks.LoopPoint> lsSampler;

        /// <summary>
        /// Returns null when the file was not parsed (a URL, an extension other than wav, bwf or
        /// aif/aiff/aifc, a rejected format or a read error). Otherwise it returns the entries in dictionary
        /// enumeration order, which may be empty.
        /// </summary>
        public static List<CueStruct> LoadCues(string filename)
        {
            // Fresh collections per call, because ParseWave and ParseAIF insert with
            // Dictionary.Add, and an ID left from a previous file would make that add throw.
            lsCuePointIDs = new Dictionary<int, CueStruct>();
            lsSampler = new List<ElveZo.Chunks.LoopPoint>();
            DataOffset = 0;

            int ret = 0;
            ret = ParseNew(filename);

            if (0 == ret)
            {
                return null;
            }

            // The values are structs, so the returned list does not change when the next load
            // replaces the static dictionary.
            List<CueStruct> ret2 = new List<CueChunkWF.CueStruct>();
            foreach (CueStruct cue in CueChunkWF.lsCuePointIDs.Values)
            {
                ret2.Add(cue);
            }
            return ret2;
        }

        public static int ParseNew(string filename)
        {
            if (filename.StartsWith("http"))
            {
                return 0;
            }
            //ファイルの拡張子からファイルの種類を判定
            int ret = 0;
            // The wave test is tried first; a name that passes neither test leaves ret at 0.
            if (Utils.isWaveFile(filename)) ret = ParseWave(filename);
            else if (Utils.isAiffFile(filename)) ret = ParseAIF(filename);
            return ret;
        }

        public static int ParseWave(string filename)
        {
            if (filename.StartsWith("http"))
            {
                return 0;
            }

            WaveStreamReader ws = null;

            List<ElveZo.Chunks.CuePoint> lsCuePoint = new List<ElveZo.Chunks.CuePoint>();
            List<string> lsTexts = new List<string>();
            // Region length per cue ID, taken from the adtl LIST chunk's loops map; stays empty
            // when the file has none.
            Dictionary<int, int> dicDataLength = new Dictionary<int, int>();
            // Starts as the sampler loop count and is later turned into a total that decides
            // whether leftover sampler loops are appended.
            int loopPointCnt = 0;
            bool isAxmlTime = true;
            ElveZo.Chunks.LISTChunk listChunk = new ElveZo.Chunks.LISTChunk();
            List<MarkerInfo> lsMarkerInfos = new List<MarkerInfo>();

            // The axml region comes from the main window, not from the file, in the same unit as
            // MyWaveForm.ChannelLength.
            double axmlStart = WindowMain.self.axmlStart;
            double axmlTime = WindowMain.self.axmlTime;
            string axmlDescription = WindowMain.self.axmlDescription;
            // The region is dropped when it has zero length or ends within 0.01 of the channel
            // length or past it; e.g. start 8.0 plus time 2.0 on a 10.0 channel gives 10.0 > 9.99,
            // so no axml entry is made.
            if (axmlStart + axmlTime > MyWaveForm.Instance.ChannelLength - 0.01 || axmlTime == 0)
            {
                isAxmlTime = false;
            }

            try
            {
                ws = new WaveStreamReader(filename);
                // Format tag 3 (IEEE float) with fewer than 32 bits per sample is rejected with 0
                // before any chunk is examined.
                if (3 == ws.FormatTag && ws.BitsPerSample < 32)
                {
                    ws.Close();
                    return 0;
                }

                ElveZo.Chunks.ChunkParser cp = new ElveZo.Chunks.ChunkParser();
                // Signatures are compared in lower case, so SMPL and smpl both match, and the cue
                // signature keeps its trailing space. If a chunk type appears twice, the later
                // chunk replaces what the earlier one set.
                foreach (ElveZo.Chunks.Chunk chunk in ws.chunkList)
                {
                    if (0 == chunk.signature.ToLower().CompareTo("smpl"))
                    { //サンプラーチャンク有

                        ElveZo.Chunks.SMPLChunk smpl = new ElveZo.Chunks.SMPLChunk(chunk);
                        smpl.Parse();
                        // lsSampler is replaced only when a smpl chunk exists; otherwise it stays
                        // the empty list LoadCues created.
                        lsSampler = smpl.LoopPoints;
                        loopPointCnt = lsSampler.Count;
                    }
                    else if(0 == chunk.signature.ToLower().CompareTo("list"))
                    { //LISTチャンク(ラベルチャンク)　BWFではLISTチャンクにラベル情報を含む
                        // Only associated-data lists (adtl) carry the labels, notes and lengths
                        // used below; other LIST types are passed over.
                        if (chunk.InnerText.StartsWith("adtl"))
                        {
                            listChunk = cp.ParseListChunk(filename, chunk);
                            if (listChunk != null)
                            {
                                foreach(string key in listChunk.tags.Keys)
                                {
                                    lsTexts.Add(listChunk.tags[key]);
                                }
                            }
                            if (listChunk.loops != null)
                            {
                                dicDataLength = listChunk.loops;
                            }
                        }
                    }
                    else if (0 == chunk.signature.ToLower().CompareTo("cue ")) //CUEポイント
                    {
                        lsCuePoint = cp.ParseCueChunk(filename, chunk);
                    }
                    else if (0 == chunk.signature.ToLower().CompareTo("r64m"))
                    { //メタチャンク
                        // r64m marker data is used only to confirm type=6 cues that have no
                        // sampler loop left; see the userData1 test below.
                        ElveZo.Chunks.r64mChunk r64m = new ElveZo.Chunks.r64mChunk(chunk);
                        r64m.Parse();
                        lsMarkerInfos = r64m.MarkerInfos;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any read error ends the parse with 0, so LoadCues returns null; the finally
                // block still closes the reader.
                Utils.LogWrite(LogEventType.Error, string.Format("Parse CUE chunk error ({0})", e.Message));

                return 0;
            }
            finally
            {
                if (ws != null)
                    ws.Close();
            }

            // Turns loopPointCnt into the test used after the cue loop. If the first sampler loop
            // has ID 0, loops are only taken by type=6 cues and nothing is appended; otherwise,
            // e.g. 3 cues and 2 loops give 5, which exceeds 3 and enables the append.
            if (loopPointCnt > 0)
            {
                if (lsSampler[0].dwIdentifier == 0)
                {
                    loopPointCnt = lsCuePoint.Count; //サンプラーチャンクは後ろにくっつけるだけで良い
                }
                else
                {
                    loopPointCnt += lsCuePoint.Count;
                }
            }
            else
            {
                loopPointCnt = lsCuePoint.Count;
            }

            // smplCnt walks lsSampler in order as type=6 cues claim loops; musicCuePointID records
            // the IDs of the cues that claimed one.
            int smplCnt = 0;
            List<int> musicCuePointID = new List<int>();
            try
            {
                for (int i = 0; i < lsCuePoint.Count; i++)
                {

                    int sLength = 0;
                    string label = "labl:";
                    string ltext;
                    string note = "note:";
                    string note2 = "";

                    // Labels and notes are looked up in the adtl tags by cue ID, with keys such as
                    // labl:12 and note:12.
                    label = "labl:" + lsCuePoint[i].dwIdentifier.ToString();
                    ltext = "";
                    note2 = "";
                    note = "note:" + lsCuePoint[i].dwIdentifier.ToString();
                    string ntext = "";
                    if (listChunk.tags != null)
                    {
                        if (listChunk.tags.ContainsKey(label))
                        {
                            ltext = listChunk.tags[label];
                        }
                        if (listChunk.tags.ContainsKey(note))
                        {
                            ntext = listChunk.tags[note];

                            // Pulls the name2 value out of the note, ending at the next |; e.g.
                            // "type=6|name2=Intro|x" gives Intro, and "name2=|" gives an empty
                            // value.
                            int position = ntext.IndexOf("name2=");
                            if (position >= 0)
                            {
                                // 6 is the length of "name2=", so position lands on the first
                                // character of the value.
                                position += 6;
                                string tmptxt = ntext.Substring(position);
                                if (tmptxt.StartsWith("|"))
                                {
                                    note2 = "";
                                }
                                else
                                {
                                    int position2 = tmptxt.IndexOf("|");
                                    if (position2 < 0)
                                    {
                                        note2 = tmptxt;
                                    }
                                    else
                                    {
                                        note2 = tmptxt.Substring(0, position2);
                                    }
                                }
                            }
                        }
                    }
                    // A non-empty name2 is appended after a || separator, e.g. label Verse with
                    // name2 Intro gives "Verse||Intro".
                    if (!note2.Equals(""))
                    {
                        ltext = ltext + "||" + note2;
                    }

                    // Contains matches type=6 anywhere in the note text. Such a cue takes the next
                    // unused sampler loop if one remains, and the loop, not the cue record,
                    // supplies its position, offset and length.
                    if (ntext.Contains("type=6"))
                    { //2021.5.17サンプラーチャンクが無くても強制リニューありに対応
                        if (smplCnt < lsSampler.Count)
                        {
                            musicCuePointID.Add(lsCuePoint[i].dwIdentifier);
                            // Both SamplePosition and SampleOffset are the loop start, and
                            // SampleCount is end minus start, e.g. a loop from 1000 to 5000 gives
                            // 4000; LoopType 1 marks it.
                            lsCuePointIDs.Add(lsCuePoint[i].dwIdentifier, new CueStruct(ltext, lsSampler[smplCnt].start, lsSampler[smplCnt].start, lsSampler[smplCnt].end - lsSampler[smplCnt].start, 0, 1, 0));
                            smplCnt++;
                        }
                        else
                        {
                            // With no sampler loop left, the cue is kept only if it has a length
                            // and the r64m markers include a userData1 6 marker at the cue
                            // position and a userData1 7 marker at position plus length. For
                            // example, position 2000 with length 500 needs markers at 2000 and
                            // 2500; a type=6 cue that fails any of these is left out.
                            if (dicDataLength.ContainsKey(lsCuePoint[i].dwIdentifier))
                            {
                                sLength = dicDataLength[lsCuePoint[i].dwIdentifier];
                                //もし次にrenewポイントあったらスキップする処理
                                bool flg = false;
                                bool plusFlg = false;
                                bool minusFlg = false;
                                foreach (MarkerInfo minfo in lsMarkerInfos)
                                {
                                    if ((minfo.userData1 == 6) || (minfo.userData1 == 7))
                                    {
                                        if (minfo.userData1 == 6)
                                        {
                                            if ((long)minfo.sampleOffsetLow == lsCuePoint[i].dwPosition)
                                            {
                                                plusFlg = true;
                                            }
                                        }
                                        if (minfo.userData1 == 7)
                                        {
                                            if ((long)minfo.sampleOffsetLow == lsCuePoint[i].dwPosition + sLength)
                                            {
                                                minusFlg = true;
                                            }
                                        }
                                    }
                                }
                                flg = plusFlg && minusFlg;

                                if (flg)
                                {
                                    lsCuePointIDs.Add(lsCuePoint[i].dwIdentifier, new CueStruct(ltext, lsCuePoint[i].dwPosition, lsCuePoint[i].dwSampleOffset, sLength, 0, 1, 0));
                                }
                            }
                        }
                    }
                    else
                    {
                        //2021.10.7強制リニューと通常リニューアルで文字のラベルが_lpsの共存が出来ない問題の対応
                        if (dicDataLength.ContainsKey(lsCuePoint[i].dwIdentifier))
                        {
                            sLength = dicDataLength[lsCuePoint[i].dwIdentifier];
                        }
                        // Cues without type=6 are always added, with LoopType 0 and length 0 when
                        // the adtl data has none for their ID.
                        lsCuePointIDs.Add(lsCuePoint[i].dwIdentifier, new CueStruct(ltext, lsCuePoint[i].dwPosition, lsCuePoint[i].dwSampleOffset, sLength, 0, 0, 0));
                    }
                }

                // True only when sampler loops exist and the first one's ID is non-zero.
                if (loopPointCnt > lsCuePoint.Count)
                {
                    //サンプラーチャンクが残ってた場合の処理
                    for (int i = 0; i < lsSampler.Count; i++)
                    {
                        ElveZo.Chunks.LoopPoint lp = lsSampler[i];
                        string label = "labl:" + lp.dwIdentifier.ToString();
                        string ltext = "";
                        string note = "note:" + lp.dwIdentifier.ToString();
                        if (listChunk.tags != null && listChunk.tags.ContainsKey(label))
                        {
                            ltext = listChunk.tags[label];
                        }
                        // Loops whose ID a type=6 cue already claimed are skipped; every other
                        // loop is added under its own ID.
                        if (!musicCuePointID.Contains(lp.dwIdentifier))
                        {
                            lsCuePointIDs.Add(lp.dwIdentifier, new CueStruct(ltext, lp.start, lp.start, lp.end - lp.start, 0, 1, 0));
                        }

                    }
                }

            }
            catch (System.Exception e)
            {
                // Errors here, such as a repeated cue ID reaching Dictionary.Add, are only logged:
                // entries added before the error stay, and the method still returns 1.
                Utils.LogWrite(LogEventType.Error, string.Format("Parse CUE chunk error ({0})", e.Message));
            }

            //AxmlTimeはAxmlStartが-の時にカウントしなかったので、
            //if条件をisAxmlTimeに変更
            // A region saved from it (SaveMarkerData) is in the cue chunk already: it appears once.
            if (isAxmlTime && !lsCuePointIDs.Values.Any(c => c.Text == axmlDescription && c.LoopType == 0 && c.SampleCount > 0))
            {
                // Converts the region to samples per channel by its share of the channel length;
                // e.g. a 10.0 channel with 960000 total samples over 2 channels has 480000 per
                // channel, so start 2.5 gives 120000 and time 1.0 gives 48000.
                long axmlStartPos = (long)(axmlStart / MyWaveForm.Instance.ChannelLength * (MyWaveForm.Instance.TotalSampleCount / MyWaveForm.Instance.ChannelNumber));
                long axmlTimePos = (long)(axmlTime / MyWaveForm.Instance.ChannelLength * (MyWaveForm.Instance.TotalSampleCount / MyWaveForm.Instance.ChannelNumber));
                // The key is one above cue count plus sampler count, so it does not collide with
                // index-style keys. If it matches a real cue ID, the next free key is used.
                int axmlKey = lsCuePoint.Count + lsSampler.Count + 1;
                while (lsCuePointIDs.ContainsKey(axmlKey)) axmlKey++;
                // SampleOffset is 0 and SampleCount holds the duration in samples; LoopType 0 with
                // SampleCount above 0 is the shape the duplicate test above looks for.
                lsCuePointIDs.Add(axmlKey, new CueStruct(axmlDescription, axmlStartPos, 0, axmlTimePos, 0, 0, 0));
            }

            return 1;
        }

        /// <summary>
        /// Walks the IFF chunks of an AIFF or AIFC file with its own reader, keeps only the CUE and
        /// adtl LIST data, then builds one entry per cue.
        /// </summary>
        public static int ParseAIF(string filename)
        {

            long filesize = 0;
            List<ElveZo.Chunks.Chunk> lsChunks = new List<ElveZo.Chunks.Chunk>();
            List<ElveZo.Chunks.CuePoint> lsCuePoint = new List<ElveZo.Chunks.CuePoint>();
            ElveZo.Chunks.LISTChunk listChunk = new ElveZo.Chunks.LISTChunk();
            ElveZo.Chunks.ChunkParser cp = new ElveZo.Chunks.ChunkParser();
            List<string> lsTexts = new List<string>();
            Dictionary<int, int> dicDataLength = new Dictionary<int, int>();

            try
            {
                // BinaryReader reads little-endian, so each size field goes through
                // Endian.SwapUInt32 to get the big-endian IFF value.
                using (BinaryReader reader = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read)))
                {

                    filesize = reader.BaseStream.Length;
                    byte[] ckIDb = reader.ReadBytes(4);
                    StringBuilder sb = new StringBuilder();
                    // IDs are built byte by byte and stop at the first zero byte, so an ID padded
                    // with zeros comes out shorter than four characters.
                    for (int i = 0; i < 4; i++)
                    {
                        if (ckIDb[i] == 0)
                            break;
                        sb.Append(System.Convert.ToChar(ckIDb[i]).ToString());
                    }
                    string ckID = sb.ToString();

                    // Anything other than a FORM container is rejected with 0.
                    if (ckID.ToUpper().CompareTo("FORM") != 0)
                    {
                        reader.Close();
                        return 0;
                    }

                    UInt32 formSize = Endian.SwapUInt32(reader.ReadUInt32());
                    byte[] formTypeb = reader.ReadBytes(4);

                    sb = new StringBuilder();
                    for (int i = 0; i < 4; i++)
                    {
                        if (formTypeb[i] == 0)
                            break;
                        sb.Append(System.Convert.ToChar(formTypeb[i]).ToString());
                    }
                    string formType = sb.ToString();

                    // The form type must be AIFF or AIFC, compared case-insensitively.
                    if (formType.ToUpper().CompareTo("AIFF") != 0 && formType.ToUpper().CompareTo("AIFC") != 0)
                    {
                        reader.Close();
                        return 0;
                    }

                    bool blnCont = true;

                    // pos tracks the stream position by hand (12 here, after the FORM header) and
                    // is checked against the file size before each read, so a truncated header
                    // ends the walk instead of throwing.
                    long pos = reader.BaseStream.Seek(0, SeekOrigin.Current);
                    UInt32 lsize = 0;
                    UInt32 chunksize = 0;
                    do
                    {
                        byte[] chunkID = reader.ReadBytes(4);
                        pos += 4;
                        if (pos >= filesize)
                            break;

                        sb = new StringBuilder();
                        for (int i = 0; i < 4; i++)
                        {
                            if (chunkID[i] == 0)
                                break;
                            sb.Append(System.Convert.ToChar(chunkID[i]).ToString());
                        }
                        ckID = sb.ToString();

                        pos += 4;
                        if (pos >= filesize)
                            break;
                        lsize = Endian.SwapUInt32(reader.ReadUInt32());
                        chunksize = lsize;

                        // IFF chunks are padded to an even length, so chunksize includes the pad
                        // byte while lsize is what gets read; e.g. lsize 13 gives chunksize 14.
                        if (lsize % 2 == 1)
                            chunksize++;

                        // A chunk whose declared data runs past the end of the file stops the
                        // walk; chunks read before it are kept.
                        if (pos + lsize > filesize)
                            break;

                        // Trimming turns IDs with a trailing space, such as "CUE ", into the
                        // three-letter names compared below.
                        ckID = ckID.Trim();

                        // Sound data, and any chunk over 4 MiB (4 * 1024 * 1024 bytes), is skipped
                        // with a seek instead of being read into memory.
                        if (ckID.ToUpper().CompareTo("SSND") == 0)
                            reader.BaseStream.Seek(chunksize, SeekOrigin.Current);
                        else if (chunksize > 4 * 1024 * 1024)
                            reader.BaseStream.Seek(chunksize, SeekOrigin.Current);
                        else if (ckID.ToUpper().CompareTo("FVER") == 0)
                        {
                            // This and the other known chunk types below are read and discarded;
                            // the one-byte seek after an odd size keeps the stream in step with
                            // pos, which advances by the padded chunksize.
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("COMM") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("NAME") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("AUTH") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("APPL") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("ANNO") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("SNDM") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);

                        }
                        else if (ckID.ToUpper().CompareTo("ID3") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("IXML") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("AXML") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("BEXT") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                        }
                        else if (ckID.ToUpper().CompareTo("CUE") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                            // pos is the offset of the chunk's data here, just after its 8-byte
                            // header; ParseCueChunk gets the same Chunk shape that ParseWave
                            // passes it.
                            ElveZo.Chunks.Chunk chunk = new ElveZo.Chunks.Chunk(pos, ckID, bin);
                            lsCuePoint = cp.ParseCueChunk(filename, chunk);
                        }
                        else if (ckID.ToUpper().CompareTo("LIST") == 0)
                        {
                            byte[] bin = reader.ReadBytes((int)lsize);
                            if (lsize % 2 == 1)
                                reader.BaseStream.Seek(1, SeekOrigin.Current);

                            ElveZo.Chunks.Chunk chunk = new ElveZo.Chunks.Chunk(pos, ckID, bin);

                            // As in ParseWave, only adtl lists supply tags and lengths.
                            if (chunk.InnerText.StartsWith("adtl"))
                            {
                                listChunk = cp.ParseListChunk(filename, chunk);
                                if (listChunk != null)
                                {
                                    foreach (string key in listChunk.tags.Keys)
                                    {
                                        lsTexts.Add(listChunk.tags[key]);
                                    }
                                }
                                if (listChunk.loops != null)
                                {
                                    dicDataLength = listChunk.loops;
                                }
                            }
                        }
                        else
                        {
                            // Unknown chunk types are skipped by their padded size.
                            reader.BaseStream.Seek(chunksize, SeekOrigin.Current);
                        }

                        // The pad byte was already consumed above, so adding chunksize keeps pos
                        // equal to the stream position; the walk ends once pos reaches the file
                        // size.
                        pos += chunksize;

                        if (pos >= filesize)
                        {
                            blnCont = false;
                        }

                    } while (blnCont);

                    reader.Close();
                }
            }
            catch (System.Exception)
            {
                // Any read error gives 0, so LoadCues returns null; nothing is logged here.
                return 0;
            }

            // Entries are built after the file is closed: each cue gets its adtl length or 0 and
            // LoopType 0, and no sampler or axml entries are added for AIFF.
            for (int i = 0; i < lsCuePoint.Count; i++)
            {
                int sLength = 0;
                if (dicDataLength.ContainsKey(lsCuePoint[i].dwIdentifier))
                {
                    sLength = dicDataLength[lsCuePoint[i].dwIdentifier];
                }
                // The label is paired with its cue by id ("labl:<id>"), as in ParseWave, so a note
                // in the list doesn't shift the names.
                string label = "labl:" + lsCuePoint[i].dwIdentifier.ToString();
                // This loop is outside the try, so an exception from Add on a repeated cue ID
                // reaches the caller.
                lsCuePointIDs.Add(lsCuePoint[i].dwIdentifier, new CueStruct(listChunk.tags.ContainsKey(label) ? listChunk.tags[label] : "", lsCuePoint[i].dwPosition, lsCuePoint[i].dwSampleOffset, sLength, 0, 0, 0));
            }

            return 1;
        }

        /// <summary>
        /// Reads a RIFF file sub-chunk by sub-chunk, merging cues, labels, lengths and loops into
        /// lsCuePointIDs; it does not reset that dictionary, so the caller must create it first.
        /// </summary>
        public static int Parse(string filename)
        {
            // Load file and read RIFF header
            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                {
                    // The first 12 bytes (RIFF, size, WAVE) are consumed so the loop starts at the
                    // first sub-chunk; the loop stops once fewer than two bytes remain, so a lone
                    // trailing pad byte ends it.
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        //RIFFの文字列ヘッダ読み込み、これを読んでおくと読み込み位置が4バイト
                        string riffHead = GetString(br.ReadBytes(4));

                        //読み込んだ位置（4バイト）から4バイトでサイズを読む（ここでは使わないけど）
                        Int32 AllSize = br.ReadInt32();

                        //WAVEの文字列ヘッダ読み込み、これを読んでおくと読み込み位置が12バイト
                        string waveHead = GetString(br.ReadBytes(4));

                        //バイナリリーダの終わりまで繰り返し、読み込める間
                        while (br.BaseStream.Position < br.BaseStream.Length-1)
                        {
                            //文字列ヘッダ判定関数
                            ReadSubChunk(br);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Errors here are shown through the main window's SetMark and give 0; errors
                // inside a sub-chunk are caught in ReadSubChunk and do not reach this point.
                WindowMain.self.SetMark(e.Message);
                return 0;
            }

            return 1;
        }

        //文字列ヘッダ判定関数、サブチャンクのヘッダを読んで種類ごとに処理する
        public static void ReadSubChunk(BinaryReader br)
        {
            //すべてのサブチャンクは4バイト数（マルチバイト文字2バイトでは読んでいない、0x00も読むので文字数は4文字より少ないかも）
            try
            {
                // The switch compares the whole four-byte ID in lower case, so "cue " with its
                // space matches, and IDs in other cases are treated alike.
                byte[] ckIDb = br.ReadBytes(4);
                string ckID = GetString(ckIDb);
                int ckSize = 0;

                switch (ckID.ToLower())
                {
                    case "cue":
                    case "cue ":
                        ckSize = br.ReadInt32();
                        ReadCueChunk(br);
                        break;
                    // labl chunks inside an adtl LIST arrive here as well, because
                    // ReadDataListChunk reads list bodies as a flat sequence.
                    case "labl":
                        ckSize = br.ReadInt32();
                        ReadTextLabelChunk(br, ckSize);
                        break;
                    case "ltxt":
                        ckSize = br.ReadInt32();
                        // ReadListTextChunk takes the first 8 bytes (cue ID and length); the
                        // remaining ckSize - 8 bytes are read and dropped so the stream lands on
                        // the next sub-chunk.
                        ReadListTextChunk(br);
                        //後処理は尺の取得のために使わない部分を処理
                        byte[] bin = br.ReadBytes(ckSize - 8);
                        break;
                    case "list":
                        ckSize = br.ReadInt32();
                        ReadDataListChunk(br);
                        break;
                    case "smpl":
                        ckSize = br.ReadInt32();
                        ReadSamplerDataChunk(br);
                        break;
                    case "data":
                        ckSize = br.ReadInt32();
                        // ReadDataChunk seeks past the samples instead of reading them.
                        ReadDataChunk(br, ckSize);
                        break;
                    default:
                        //読み飛ばし
                        ckSize = br.ReadInt32();
                        br.ReadBytes(ckSize);
                        break;
                }

                //ckSizeが奇数の場合はパディングの1バイトを読み飛ばす
                var fileSize = br.BaseStream.Length;
                // e.g. a labl chunk of size 9 is followed by one pad byte; the position check
                // stops a read past the end of the file when that byte is missing.
                if (ckSize % 2 == 1 && br.BaseStream.Position < fileSize)
                {
                    byte padding = br.ReadByte();
                }
            }
            catch(System.Exception e)
            {
                // Errors are logged and swallowed, so Parse keeps looping from wherever the stream
                // now stands.
                Utils.LogWrite(LogEventType.Error, "ReadSubChunk: " + e.ToString());
            }
        }

        /// <summary>
        /// Reads the cue count and its 24-byte records, then sets position and sample offset for
        /// each cue ID, keeping any label already stored but resetting length and loop fields to 0.
        /// </summary>
        public static void ReadCueChunk(BinaryReader br)
        {

            int numCues = br.ReadInt32(); //cuのチャンクサイズではなくキュー個数を取得
            // A negative count is rejected before it reaches the size arithmetic.
            if (numCues < 0)
            {
                throw new InvalidDataException("Invalid cue count: " + numCues.ToString());
            }
            // Computed as long so a large count cannot overflow int; e.g. 3 cues give 4 + 72 = 76,
            // of which 72 bytes are read.
            long ChunkSize = 4 + (long)numCues * 24; //cuの個数×キュー情報の24バイトのサイズ
            long remaining = br.BaseStream.Length - br.BaseStream.Position;
            // The read is capped by the bytes left in the stream and by int.MaxValue; if the file
            // is shorter than the count claims, br2 runs out inside the loop and the
            // EndOfStreamException reaches ReadSubChunk after the earlier cues are stored.
            long readSize = Math.Min(Math.Min(ChunkSize - 4, remaining), int.MaxValue);
            byte[] bin = br.ReadBytes((int)readSize); //キュー情報（24バイト×個数）をまとめて読み込む

            using (MemoryStream ms = new MemoryStream(bin))
            {
                using (BinaryReader br2 = new BinaryReader(ms))
                {
                    //分解して要素を取得
                    for (int i = 0; i < numCues; i++)
                    {
                        int id = br2.ReadInt32();
                        int position = br2.ReadInt32();
                        // fccChunk, chunkStart and blockStart are read only to step over their
                        // fields in the record.
                        int fccChunk = br2.ReadInt32();
                        int chunkStart = br2.ReadInt32();
                        int blockStart = br2.ReadInt32();
                        int sampleOffset = br2.ReadInt32();

                        if (!lsCuePointIDs.ContainsKey(id))
                        {
                            lsCuePointIDs.Add(id, new CueStruct("", position, sampleOffset, 0, 0, 0, 0));
                        }
                        else
                        {
                            // Order matters: a labl read earlier keeps its text, but an ltxt
                            // length read earlier is reset to 0 here.
                            lsCuePointIDs[id] = new CueStruct(lsCuePointIDs[id].Text, position, sampleOffset, 0, 0, 0, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a labl body: a cue ID followed by zero-terminated ASCII text, within the chunk's
        /// declared size.
        /// </summary>
        public static void ReadTextLabelChunk(BinaryReader br, int chunkSize)
        {
            // The whole body is read first, so the outer stream ends at the chunk end even when
            // the text stops earlier.
            byte[] bin = br.ReadBytes(chunkSize);

            using (MemoryStream ms = new MemoryStream(bin))
            {
                using (BinaryReader br2 = new BinaryReader(ms))
                {
                    int id = br2.ReadInt32();
                    // If the body has no zero byte, ReadAscii runs off the end of this buffer and
                    // throws EndOfStreamException.
                    string text = ReadAscii(br2);

                    if (!lsCuePointIDs.ContainsKey(id))
                    {
                        lsCuePointIDs.Add(id, new CueStruct(text, 0, 0, 0, 0, 0, 0));
                    }
                    else
                    {
                        // Keeps the cue's position and offset but sets length and loop fields to
                        // 0.
                        lsCuePointIDs[id] = new CueStruct(text, lsCuePointIDs[id].SamplePosition, lsCuePointIDs[id].SampleOffset, 0, 0, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the cue ID and length field of an ltxt body; ReadSubChunk consumes the rest.
        /// </summary>
        public static void ReadListTextChunk(BinaryReader br)
        {
            int id = br.ReadInt32();    //ラベルのCueポイントID
            int loopLength = br.ReadInt32();  //ラベルの尺（ランゲージ等の他の物も含まれてる可能性あり）
            // A length for an ID not yet in the dictionary is dropped, so ltxt only counts when
            // its cue or labl came earlier in the file.
            if (lsCuePointIDs.ContainsKey(id))
            {
                CueChunkWF.CueStruct cs = lsCuePointIDs[id];
                cs.SampleCount = loopLength;
                lsCuePointIDs[id] = cs;
            }
        }

        /// <summary>
        /// Reads the 36-byte smpl header, then one 24-byte record per loop, merging each loop into
        /// the cue with the same ID or adding a new entry named by its place in the loop list.
        /// </summary>
        public static void ReadSamplerDataChunk(BinaryReader br)
        {
            //順番に読み込む
            int manufacturer = br.ReadInt32();
            int product = br.ReadInt32();
            int samplePeriod = br.ReadInt32();
            int midiUnityNote = br.ReadInt32();
            int midiPitchFraction = br.ReadInt32();
            int smpteFormat = br.ReadInt32();
            int smpteOffset = br.ReadInt32();
            int numberOfLoops = br.ReadInt32();
            int samplerData = br.ReadInt32();
            loopNum = numberOfLoops;
            //ループ登録数分繰り返し
            for (int i = 0; i < loopNum; i++)
            {
                int cuePointID = br.ReadInt32();  //CUEチャンク識別子の値
                int type = br.ReadInt32();   //タイプは0がフォワード、1が交互、2が逆再生
                int start = br.ReadInt32();  //ループ開始位置
                int end = br.ReadInt32();   //ループ終了位置
                int fraction = br.ReadInt32();   //サンプルの端数
                int playCount = br.ReadInt32();
                // A matching cue keeps its text and position and gains the loop length (end minus
                // start), type and play count.
                if (lsCuePointIDs.ContainsKey(cuePointID))
                {
                    CueChunkWF.CueStruct cs = lsCuePointIDs[cuePointID];
                    cs.LoopLength = end - start;
                    cs.LoopType = type;
                    cs.PlayCount = playCount;
                    lsCuePointIDs[cuePointID] = cs;
                }
                else
                {
                    // Unmatched loops are named by 1-based index, e.g. the second record gives
                    // "loop 2"; position and offset are the loop start, SampleCount stays 0, and
                    // LoopLength holds end minus start.
                    string text = "loop " + (i + 1).ToString();
                    CueChunkWF.CueStruct cs = new CueStruct(text, start, start, 0, end-start, type, playCount);
                    lsCuePointIDs.Add(cuePointID, cs);
                }
            }
        }

        /// <summary>
        /// Records where the sample data begins and moves the stream past it without reading it.
        /// </summary>
        public static void ReadDataChunk(BinaryReader br, int ChunkSize)
        {
            //読み出した位置
            DataOffset = br.BaseStream.Position;
            long fileSize = br.BaseStream.Length;

            //使わないので、位置だけ次の読める位置に移動
            br.BaseStream.Position = DataOffset + ChunkSize;
        }

        /// <summary>
        /// Consumes the 4-byte list type and reads exactly one sub-chunk by recursion; the list's
        /// size is not used to skip, so Parse's loop reads the remaining children as if they were
        /// top-level chunks.
        /// </summary>
        public static void ReadDataListChunk(BinaryReader br)
        {
            //チャンク名の取得
            string riffHead = GetString(br.ReadBytes(4));
            //もう一回サブチャンク読みに行く
            ReadSubChunk(br);

        }

        //string型に変更する関数
        private static string GetString(byte[] bytes)
        {
            // Encoding.ASCII turns bytes above 127 into '?' and keeps zero bytes as '\0'
            // characters, so an ID padded with zeros does not equal its trimmed form.
            return Encoding.ASCII.GetString(bytes);
        }

        //終わりが0x00まで読み込む仕組みでアスキーのみで対応
        private static string ReadAscii(BinaryReader input)
        {
            // Reads up to a zero byte, which is consumed but not included; throws
            // EndOfStreamException when no zero byte comes before the end of the stream.
            List<byte> bytes = new List<byte>();
            byte b;

            while ((b = input.ReadByte()) != 0)
            {
                bytes.Add(b);
            }
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

    }
}
