/*
 * Reads the chunk layout of a WAV or AIFF file and writes an ID3v2 tag back into it as an "ID3 "
 * chunk. Open must run first. It fills chunkList, finds any existing ID3 chunk (index, exists,
 * last), keeps a WAV file's header in wav, parses the old tag into id3v2 and sets open, which
 * Write requires. Write then takes one of three paths. Append adds the tag after the final chunk,
 * Replace overwrites a tag that is already the final chunk, and otherwise the whole file is copied
 * into a temporary file with the new tag last, and that file is moved over the original. The three
 * is*Writeable flags decide whether bext, iXML and aXML chunks survive a copy, and Append or
 * Replace is chosen only when no such chunk is present with its flag off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Windows;
using System.IO;
using AHD.ID3;
using AHD.ID3.Types;

namespace ElveZo.Chunks.Writers
{
    /// <summary>
    /// Holds no open streams between calls, because each method opens and closes its own. The
    /// fields only carry what Open read, and Write does not refresh them after writing.
    /// </summary>
    public class ID3RiffWriter : IDisposable
    {
        /// <summary>
        /// Copy buffer size for sample data, 196608 bytes; the WAV data copy and the AIFF SSND copy
        /// read at most this much per call.
        /// </summary>
        private const int READ_SIZE = 65536*3;

        /// <summary>
        /// Position in chunkList of the ID3 chunk, or -1 when Open found none; Open's AIFF parse
        /// counts only the chunks it adds, so this stays a valid list index.
        /// </summary>
        private int index;
        /// <summary>
        /// Set by Open when a chunk whose signature lower-cases to "id3 " was found.
        /// </summary>
        private bool exists;
        /// <summary>
        /// True when the ID3 chunk is the final entry of chunkList; Write then uses Replace, which
        /// cuts the file at that chunk's start.
        /// </summary>
        private bool last;

        /// <summary>
        /// When false, the full rewrite in Write leaves the bext chunk out, and Append or Replace
        /// is not used while the file has one, since those keep every chunk in place. All three
        /// flags start true, and Clear does not reset them.
        /// </summary>
        public bool isBextWriteable { get; set; }
        public bool isIxmlWriteable { get; set; }
        public bool isAxmlWriteable { get; set; }

        /// <summary>
        /// Case-insensitive lookups over the chunks Open loaded, so they describe the file as it
        /// was when opened, not after a write.
        /// </summary>
        public bool isBextExists { get { return chunkList.Exists(x => x.signature.ToLower() == "bext"); } }
        public bool isIxmlExists { get { return chunkList.Exists(x => x.signature.ToLower() == "ixml"); } }
        public bool isAxmlExists { get { return chunkList.Exists(x => x.signature.ToLower() == "axml"); } }


        /// <summary>
        /// Path given to the last Open; Append, Replace and Write all reopen the file by this name.
        /// </summary>
        private string fName;
        /// <summary>
        /// Set only at the end of a successful Open; Write refuses to run while it is false.
        /// </summary>
        private bool open;

        /// <summary>
        /// Header read by Open's WAV branch; Append and Replace take wBlockAlign from it only for
        /// WAV files, as the AIFF branch never sets it.
        /// </summary>
        private WAVHDR wav;

        private CommChunk comm;

        /// <summary>
        /// Prefix for log and error messages.
        /// </summary>
        private const string className = "ID3RiffWriter";

        /// <summary>
        /// Chunks in file order as Open read them. ChunkList returns this same list, not a copy, so
        /// a caller's changes affect isBextExists and the others and the last entry that Append and
        /// Replace rely on.
        /// </summary>
        private List<Chunk> chunkList;

        /// <summary>
        /// Tag parsed from the existing ID3 chunk; null when there is none or when the parse did
        /// not return Result.Success.
        /// </summary>
        private ID3v2 id3v2;
        public ID3v2 ID3v2
        {
            get
            {
                return id3v2;
            }
        }

        public List<Chunk> ChunkList
        {
            get
            {
                return this.chunkList;
            }
        }

        public string FileName
        {
            get { return fName; }
        }

        /// <summary>
        /// chunkList is created before Clear because Clear empties it.
        /// </summary>
        public ID3RiffWriter()
        {
            chunkList = new List<Chunk>();
            Clear();

            isIxmlWriteable
                = isAxmlWriteable
                = isBextWriteable
                = true;
        }

        /// <summary>
        /// Resets the per-file state only; wav, comm and the three writeable flags keep their
        /// values.
        /// </summary>
        public void Clear()
        {
            fName = "";
            open = false;

            index = -1;
            last = false;
            exists = false;

            id3v2 = null;

            chunkList.Clear();
        }

        /// <summary>
        /// Shows a message box and also logs the text; only Open's AIFF header checks call it, and
        /// other failures are only logged.
        /// </summary>
        private void ShowError(string title, string message)
        {
            System.Windows.MessageBox.Show(message, title);

            Utils.LogWrite(LogEventType.Error, title + ": " + message);
        }

        // Returns false if file type is not supported or id3 tag not found
        public bool Open(string fileName)
        {
            // Open returns true once at least two chunks are read, whether or not an ID3 chunk is
            // among them. On false, open stays false, but fName and any chunks read so far stay in
            // place.
            Clear();

            fName = fileName;

            // Files that neither Utils check accepts are rejected before any I/O.
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
            {
                return false;
            }

            int i = 0;
            int count;

            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader reader = null;
                try
                {
                    // The WaveStreamReader supplies the chunk list; each chunk is copied into
                    // chunkList, and i tracks its index there.
                    using (reader = new WaveStreamReader(fName))
                    {
                        count = reader.chunkList.Count;
                        wav = Utils.WaveHeaderFill(reader);

                        foreach (Chunk c in reader.chunkList)
                        {
                            // Signatures are compared lower-cased, so "ID3 " and "id3 " both
                            // match; if several chunks match, index ends on the last of them.
                            if (c.signature.ToLower().CompareTo("id3 ") == 0)
                            {
                                index = i; exists = true;
                            }
                            else if (c.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The data chunk's len is replaced by reader.Length; when data is
                                // the final chunk, Append uses this len to decide where the file
                                // ends.
                                c.len = (int)reader.Length;
                            }

                            chunkList.Add(c);

                            i++;
                        }

                        // Zero or one chunk is treated as an unusable file.
                        if (count <= 1)
                        {
                            return false;
                        }

                        // With no ID3 chunk, index is -1 and count is at least 2 here, so last
                        // stays false.
                        if ((index + 1) == count) { last = true; }
                    }
                }
                catch (Exception e)
                {
                    // Read failures are logged, not shown, and reported as false.
                    Utils.LogWrite(LogEventType.Error, className + ": Couldn't read file " + Path.GetFileName(fName) + "\r\n" + e.ToString());

                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            else if (Utils.isAiffFile(fName))
            {
                BinaryReader reader = null;
                long fileSize = 0;
                try
                {
                    // AIFF is parsed by hand: a 12-byte FORM header, then chunks each made of a
                    // 4-byte ID, a big-endian 4-byte size and the body.
                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        fileSize = reader.BaseStream.Length;

                        // Bytes become characters one at a time, stopping at the first zero byte,
                        // so an ID containing a zero byte is cut short.
                        byte[] bArr = reader.ReadBytes(4);
                        StringBuilder sb = new StringBuilder();
                        for (int j = 0; j < bArr.Length; j++)
                        {
                            if (bArr[j] == 0)
                            {
                                break;
                            }
                            sb.Append(Convert.ToChar(bArr[j]).ToString());
                        }
                        string sign = sb.ToString();
                        // Case is ignored, so "form" also passes.
                        if (sign.ToUpper().CompareTo("FORM") != 0)
                        {
                            ShowError(className + ": File have wrong structure or corrupted", Path.GetFileName(fName));
                            return false;
                        }

                        // BinaryReader reads little-endian, so the size is byte-swapped to get
                        // AIFF's big-endian value.
                        uint l = reader.ReadUInt32();
                        uint lLen = Endian.SwapUInt32(l);

                        bArr = reader.ReadBytes(4);
                        sb = new StringBuilder();
                        for (int j = 0; j < bArr.Length; j++)
                        {
                            if (bArr[j] == 0)
                            {
                                break;
                            }
                            sb.Append(Convert.ToChar(bArr[j]).ToString());
                        }
                        sign = sb.ToString();
                        // Both form types, AIFF and AIFC, are accepted.
                        if (sign.ToUpper().CompareTo("AIFF") != 0 && sign.ToUpper().CompareTo("AIFC") != 0)
                        {
                            ShowError(className + ": Not found AIFx chunk", Path.GetFileName(fName));
                            return false;
                        }

                        long position;
                        uint len = 0;
                        byte[] data;
                        bool m = true;
                        Chunk chk;
                        do
                        {
                            // pos keeps the chunk's start with its header; Chunk stores it, so
                            // later code can find the size field at pos + 4 and the chunk end at
                            // pos + 8 + len.
                            position = reader.BaseStream.Seek(0, SeekOrigin.Current);
                            long pos = position; // chunk start
                            // Each nested check stops a chunk whose header or body would run past
                            // the end of the file from being read or added.
                            if (position < fileSize)
                            {
                                bArr = reader.ReadBytes(4);
                                position += bArr.Length;
                                if (position < fileSize)
                                {
                                    sb = new StringBuilder();
                                    for (int j = 0; j < bArr.Length; j++)
                                    {
                                        if (bArr[j] == 0)
                                        {
                                            break;
                                        }
                                        sb.Append(Convert.ToChar(bArr[j]).ToString());
                                    }
                                    sign = sb.ToString();

                                    l = reader.ReadUInt32();
                                    // Chunk sizes are big-endian like the FORM size and are
                                    // swapped the same way.
                                    len = Endian.SwapUInt32(l);

                                    position += 4;
                                    if (position < fileSize)
                                    {
                                        if ((position + len) <= fileSize)
                                        {
                                            data = reader.ReadBytes((int)len);
                                            // Zero-length chunks are left out of chunkList and do
                                            // not advance i, so index and count match the list.
                                            if (len > 0)
                                            {
                                                chk = new Chunk(pos, sign, data);
                                                if (chk.signature.ToLower().CompareTo("id3 ") == 0)
                                                {
                                                    index = i; exists = true;
                                                }
                                                else if (chk.signature.ToLower().CompareTo("comm") == 0)
                                                {
                                                    comm = new CommChunk(chk);
                                                }

                                                chunkList.Add(chk);

                                                i++;
                                            }
                                        }
                                    }
                                }
                            }

                            // The position advances by len and the pad byte after an odd len,
                            // even when the chunk was skipped, so a truncated final chunk ends the
                            // loop.
                            position += len + len % 2;
                            reader.BaseStream.Seek(position, SeekOrigin.Begin);
                            if (position >= fileSize)
                            {
                                m = false;
                            }

                        } while (m);

                        // The same two-chunk minimum applies as for WAV.
                        count = chunkList.Count;
                        if (count <= 1)
                        {
                            return false;
                        }

                        if ((index + 1) == count) { last = true; }
                    }
                }
                catch (Exception e)
                {
                    Utils.LogWrite(LogEventType.Error, className + ": Couldn't read file " + Path.GetFileName(fName) + "\r\n" + e.ToString());

                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                }
            }
            else
            {
                throw new Exception(className + string.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
            }

            if (exists)
            {
                // The tag is parsed from the chunk body in memory; a failed parse leaves id3v2
                // null, but Open still succeeds.
                MemoryStream ms = new MemoryStream(chunkList[index].data);
                id3v2 = new ID3v2();
                if (id3v2.LoadFromMemoryStream(fName, ms) != Result.Success)
                {
                    id3v2 = null;
                }
            }

            open = true;

            return true;
        }

        /// <summary>
        /// Appends a new "ID3 " chunk after the final chunk in chunkList. The tag bytes come from
        /// the GetVersion buffer that matches the tag's major version; any other major version
        /// gives an empty buffer. The file is cut back to the end of the final chunk, that chunk is
        /// padded to the alignment with its size field updated, the new chunk is written, and the
        /// size at offset 4 is set. Returns false if any step throws, and writes done before that
        /// stay in the file.
        /// </summary>
        private bool Append(ID3v2 id3V2)
        {
            int cCount = chunkList.Count;
            // This local last is the final chunk in the list and hides the field of the same name.
            Chunk last = chunkList[cCount - 1];

            byte[] buff = new byte[0];
            byte verMaj = id3V2.TagVersion.Major;
            switch (verMaj)
            {
                case 2:
                    buff = id3V2.GetVersion2Buffer();
                    break;
                case 3:
                    buff = id3V2.GetVersion3Buffer();
                    break;
                case 4:
                    buff = id3V2.GetVersion4Buffer();
                    break;
            }

            Chunk chunk = new Chunk(0, "ID3 ", buff);
            /// Append id3 chunk to end of file
            int align = 2;

            // For WAV the alignment is the block alignment rounded up to even: wBlockAlign 3 gives
            // 4, 4 stays 4 and 1 gives 2; AIFF keeps 2.
            if (Utils.isWaveFile(fName))
            {
                align = wav.wBlockAlign % 2 != 0 ? (int)wav.wBlockAlign + 1 : (int)wav.wBlockAlign;
            }

            // isAifc is true for any file Utils.isAiffFile accepts, AIFF or AIFC, and selects
            // big-endian size fields.
            bool isAifc = Utils.isAiffFile(fName);

            FileStream fs = null;
            BinaryWriter io = null;

            try
            {
                long len = 0;

                // l1 is where the final chunk ends: its start, 8 header bytes and its len.
                long l1 = last.position + 8 + last.len;

                using (fs = new FileStream(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    len = fs.Seek(0, SeekOrigin.End);
                    // Anything past that point, such as an old pad byte after an odd-sized final
                    // chunk, is cut off before writing.
                    if (l1 < len)
                    {
                        fs.SetLength(l1);
                    }

                    fs.Seek(0, SeekOrigin.End);
                    using (io = new BinaryWriter(fs))
                    {
                        // The last chunk is padded out to the alignment, and its size field is
                        // rewritten to include the padding (big-endian in AIFF). Example: len 101
                        // with align 4 gives d = 3 and a new size of 104.
                        if ((last.len % align) > 0)
                        {
                            int d = align - (last.len % align);
                            byte[] pad = new byte[d];
                            for (int j = 0; j < d; j++)
                            {
                                pad[j] = 0;
                            }

                            int l = last.len + d;
                            // The chunk's size field sits 4 bytes after its start.
                            io.Seek((int)(last.position) + 4, SeekOrigin.Begin);
                            io.Write(isAifc ? (int)Endian.SwapUInt32((uint)l) : l);

                            io.Seek(0, SeekOrigin.End);
                            io.Write(pad);
                        }

                        chunk.aligment = align;
                        chunk.Align(0);

                        // For AIFF the header is written by hand with a big-endian size; WAV uses
                        // Chunk.Save.
                        if (isAifc)
                        {
                            byte[] arr = new byte[] {Convert.ToByte((char)'I'),
                                                     Convert.ToByte((char)'D'),
                                                     Convert.ToByte((char)'3'),
                                                     Convert.ToByte((char)' ')};
                            uint len2 = Endian.SwapUInt32((uint)chunk.len);

                            io.Write(arr);
                            io.Write(len2);
                            io.Write(chunk.data);
                        }
                        else
                        {
                            chunk.Save(io);
                        }

                        // The outer size leaves out the 4-byte ID and the 4-byte size field
                        // itself, so a 5000-byte file gets 4992.
                        len = io.Seek(0, SeekOrigin.End);
                        io.Seek(4, SeekOrigin.Begin);
                        if (isAifc)
                        {
                            io.Write(Endian.SwapUInt32((uint)(len - 8)));
                        }
                        else
                        {
                            io.Write((int)(len - 8));
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
                if (io != null)
                {
                    io.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the id3 chunk at the end of the file
        /// </summary>
        private bool Replace(ID3v2 id3V2)
        {
            // Write calls this only when the ID3 chunk is the final chunk, so the last entry here
            // is the old tag.
            int cCount = chunkList.Count;
            Chunk last = chunkList[cCount - 1];

            byte[] buff = new byte[0];
            byte verMaj = id3V2.TagVersion.Major;
            switch (verMaj)
            {
                case 2:
                    buff = id3V2.GetVersion2Buffer();
                    break;
                case 3:
                    buff = id3V2.GetVersion3Buffer();
                    break;
                case 4:
                    buff = id3V2.GetVersion4Buffer();
                    break;
            }

            Chunk chunk = new Chunk(0, "ID3 ", buff);
            //id3 chunk                       
            int align = 2;

            if (Utils.isWaveFile(fName))
            {
                align = wav.wBlockAlign % 2 != 0 ? (int)wav.wBlockAlign + 1 : (int)wav.wBlockAlign;
            }

            bool isAifc = Utils.isAiffFile(fName);

            FileStream fs = null;
            BinaryWriter io = null;

            try
            {
                long len = 0;

                // Cutting the file at the old tag's start removes the tag and any pad byte after
                // it. The chunk before it already ended at that offset, so unlike Append no
                // padding is added.
                using (fs = new FileStream(fName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    /// Rewrite id3 chunk
                    fs.SetLength(last.position);
                    using (io = new BinaryWriter(fs))
                    {
                        chunk.aligment = align;
                        chunk.Align(0);

                        io.Seek(0, SeekOrigin.End);

                        if (isAifc)
                        {
                            byte[] arr = new byte[] {Convert.ToByte((char)'I'),
                                                     Convert.ToByte((char)'D'),
                                                     Convert.ToByte((char)'3'),
                                                     Convert.ToByte((char)' ')};
                            uint len2 = Endian.SwapUInt32((uint)chunk.len);

                            io.Write(arr);
                            io.Write(len2);
                            io.Write(chunk.data);
                        }
                        else
                        {
                            chunk.Save(io);
                        }

                        // As in Append, offset 4 receives the new total length minus 8.
                        len = io.Seek(0, SeekOrigin.End);
                        io.Seek(4, SeekOrigin.Begin);
                        if (isAifc)
                        {
                            io.Write(Endian.SwapUInt32((uint)(len - 8)));
                        }
                        else
                        {
                            io.Write((int)(len - 8));
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
                if (io != null)
                {
                    io.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a new version 2.3.0 tag that holds a chosen subset of the given tag's frames;
        /// every other frame is dropped, and the given tag is only read. Each frame's ID must be a
        /// key of FramesManager.FramesV4, because the dictionary indexer throws
        /// KeyNotFoundException otherwise.
        /// </summary>
        public ID3v2 DowngradeTo23(ID3v2 id3V2)
        {
            ID3v2 mID3v2 = new ID3v2();

            ID3Version to = new ID3Version(3, 0);
            mID3v2.TagVersion = to;

            Dictionary<string, ID3TagFrame> framesV3 = FramesManager.FramesV3;
            Dictionary<string, ID3TagFrame> framesV4 = FramesManager.FramesV4;

            foreach (ID3TagFrame frame in id3V2.Frames)
            {
                string ID = frame.ID;

                // The frame kind is decided by the FramesV4 entry for the ID, not by the frame
                // object; the casts below then assume the frame really has that type.
                if (framesV4[ID] is AHD.ID3.Frames.TextFrame)
                {
                    // Text frames with IDs TIT2, TPE1, TALB, TCON, TRCK, POPM, TIT3, TPUB and TCOM
                    // keep their ID and text in the branches below; any other text ID is dropped.
                    if ((ID.CompareTo("TIT2") == 0)
                        || (ID.CompareTo("TPE1") == 0)
                        || (ID.CompareTo("TALB") == 0)
                        || (ID.CompareTo("TCON") == 0))
                    {
                        AHD.ID3.Frames.TextFrame tFrame = new AHD.ID3.Frames.TextFrame(ID, framesV4[ID].Name);
                        tFrame.Text = ((AHD.ID3.Frames.TextFrame)frame).Text;
                        mID3v2.Frames.Add(tFrame);
                    }
                    else if (ID.CompareTo("TDRC") == 0)
                    {
                        // TDRC's text is stored under TYER, with the frame name taken from
                        // FramesV3 instead of FramesV4.
                        string id = "TYER";
                        AHD.ID3.Frames.TextFrame tFrame = new AHD.ID3.Frames.TextFrame(id, framesV3[id].Name);
                        tFrame.Text = ((AHD.ID3.Frames.TextFrame)frame).Text;
                        mID3v2.Frames.Add(tFrame);
                    }
                    else if (ID.CompareTo("TRCK") == 0)
                    {
                        AHD.ID3.Frames.TextFrame tFrame = new AHD.ID3.Frames.TextFrame(ID, framesV4[ID].Name);
                        tFrame.Text = ((AHD.ID3.Frames.TextFrame)frame).Text;
                        mID3v2.Frames.Add(tFrame);
                    }
                    else if (ID.CompareTo("POPM") == 0)
                    {
                        AHD.ID3.Frames.TextFrame tFrame = new AHD.ID3.Frames.TextFrame(ID, framesV4[ID].Name);
                        tFrame.Text = ((AHD.ID3.Frames.TextFrame)frame).Text;
                        mID3v2.Frames.Add(tFrame);
                    }
                    else if (ID.CompareTo("TIT3") == 0)
                    {
                        AHD.ID3.Frames.TextFrame tFrame = new AHD.ID3.Frames.TextFrame(ID, framesV4[ID].Name);
                        tFrame.Text = ((AHD.ID3.Frames.TextFrame)frame).Text;
                        mID3v2.Frames.Add(tFrame);
                    }
                    else if (ID.CompareTo("TPUB") == 0)
                    {
                        AHD.ID3.Frames.TextFrame tFrame = new AHD.ID3.Frames.TextFrame(ID, framesV4[ID].Name);
                        tFrame.Text = ((AHD.ID3.Frames.TextFrame)frame).Text;
                        mID3v2.Frames.Add(tFrame);
                    }
                    else if (ID.CompareTo("TCOM") == 0)
                    {
                        AHD.ID3.Frames.TextFrame tFrame = new AHD.ID3.Frames.TextFrame(ID, framesV4[ID].Name);
                        tFrame.Text = ((AHD.ID3.Frames.TextFrame)frame).Text;
                        mID3v2.Frames.Add(tFrame);
                    }

                    /*
                     * http://id3.org/d3v2.3.0
                     *   TALB [#TALB Album/Movie/Show title]
                     *   TCON [#TCON Content type]
                     *   TIT2 [#TIT2 Title/songname/content description]
                     *   TPE1 [#TPE1 Lead peromers(Soloists)/Performing group]
                     *   TRCK [#TRCK Track number/Position in set]
                     *   POPM [#POPM Popularimeter]
                     *   TIT3 [#TIT3 Subtitle/Description refinement]
                     *   TPUB [#TPUB Publisher]
                     *   TCOM [#TCOM Composer]
                     *   TDRC is stored as TYER
                     */
                }
                else if (framesV4[ID] is AHD.ID3.Frames.AttachedPictureFrame)
                {
                    AHD.ID3.Frames.AttachedPictureFrame pFrame = (AHD.ID3.Frames.AttachedPictureFrame)frame;
                    // Only pictures whose PictureType equals entry 3 of
                    // ID3FrameConsts.PictureTypes are kept; their MIME, data and type are carried
                    // over.
                    if (pFrame.PictureType == AHD.ID3.Types.ID3FrameConsts.PictureTypes[3])
                    {
                        AHD.ID3.Frames.AttachedPictureFrame aFrame = new AHD.ID3.Frames.AttachedPictureFrame(ID, framesV4[ID].Name);

                        aFrame.MIME = pFrame.MIME;
                        aFrame.PictureData = pFrame.PictureData;
                        aFrame.PictureType = pFrame.PictureType;
                        mID3v2.Frames.Add(aFrame);
                    }

                    /*
                     * 4.15.   Attached picture
                     *   APIC [#APIC Attached picture]
                     */
                }
                else if (framesV4[ID] is AHD.ID3.Frames.CommentsFrame)
                {
                    // http://id3.org/id3v2.4.0-frames (4.11.   Comments)

                    AHD.ID3.Frames.CommentsFrame cFrame = new AHD.ID3.Frames.CommentsFrame(ID, framesV4[ID].Name);

                    // Only the comment text is carried over to the new frame.
                    cFrame.Text = ((AHD.ID3.Frames.CommentsFrame)frame).Text;

                    mID3v2.Frames.Add(cFrame);
                }
            }

            return mID3v2;
        }

        /// <summary>
        /// Writes the given tag into the opened file and returns false on any failure. Major
        /// versions 2 and 3 are used as given, 4 and higher go through DowngradeTo23, and lower
        /// versions are refused. Because chunkList, index, exists and last are not refreshed,
        /// another call on the same instance still picks its path from what Open read.
        /// </summary>
        public bool Write(ID3v2 id3V2tag)
        {
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
            {
                return false;
            }

            // Open must have succeeded first.
            if (!open)
            {
                return false;
            }

            // Set File Writeable
            try
            {
                // A read-only file has that attribute cleared so the writers below can open it for
                // writing.
                FileInfo fi = new FileInfo(fName);
                if (fi.IsReadOnly)
                {
                    fi.IsReadOnly = false;
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, className + string.Format(": Couldn't set writable attribute for file {0}\r\n{1}", Path.GetFileName(fName), e.ToString()));

                return false;
            }

            ID3v2 iid3V2tag = id3V2tag;

            switch (id3V2tag.TagVersion.Major)
            {
                case 2:
                case 3:
                    break;
                default:
                    // Reached for majors other than 2 and 3: 4 and higher are downgraded, while 0
                    // and 1 are logged and refused.
                    if (id3V2tag.TagVersion.Major >= 4)
                    {
                        iid3V2tag = this.DowngradeTo23(id3V2tag);
                    }
                    else
                    {
                        Utils.LogWrite(LogEventType.Error, className + string.Format(": Unsupported id3v2 version {1} for file {0}", Path.GetFileName(fName), iid3V2tag.TagVersion.Major.ToString()));
                        return false;
                    }
                    break;
            }

            // Append and Replace keep existing chunks where they are, so they are taken only if no
            // bext, iXML or aXML chunk is present with its writeable flag off. For example, a file
            // with a bext chunk and isBextWriteable false fails this test and goes to the full
            // rewrite below.
            if (!exists)
            {
                if (isBextWriteable || !isBextExists)
                {
                    if (isIxmlWriteable || !isIxmlExists)
                    {
                        if (isAxmlWriteable || !isAxmlExists)
                        {
                            return Append(iid3V2tag);
                        }
                    }
                }
            }
            // last is never true when no ID3 chunk exists, so a file that failed the Append test
            // also falls through to the rewrite.
            if (last)
            {
                if (isBextWriteable || !isBextExists)
                {
                    if (isIxmlWriteable || !isIxmlExists)
                    {
                        if (isAxmlWriteable || !isAxmlExists)
                        {
                            return Replace(iid3V2tag);
                        }
                    }
                }
            }

            // Full rewrite: the content is rebuilt in a temporary file with the new ID3 chunk at
            // the end, then the original is deleted and the temporary file is moved into its
            // place.
            bool isAifc = Utils.isAiffFile(fName);

            byte[] buff = new byte[0];
            byte verMaj = iid3V2tag.TagVersion.Major;
            switch (verMaj)
            {
                case 2:
                    buff = iid3V2tag.GetVersion2Buffer();
                    break;
                case 3:
                    buff = iid3V2tag.GetVersion3Buffer();
                    break;
                case 4:
                    buff = iid3V2tag.GetVersion4Buffer();
                    break;
            }

            // The tag chunk is built once here, and both branches write it last.
            Chunk chunk = new Chunk(0, "ID3 ", buff);

            BinaryWriter io = null;

            string tmpName = isAifc ? Path.ChangeExtension(Utils.GetTempFileName(), ".aif") : Path.ChangeExtension(Utils.GetTempFileName(), ".wav");
            // Tells the finally blocks whether the temporary file has become the only copy of the
            // content.
            bool originalDeleted = false;

            if (!isAifc)
            {
                DateTime begin = DateTime.Now;
                int dataSize = 0;
                // t1 adds up the header-plus-body sizes of the chunks that count toward the RIFF
                // size, apart from fmt and data.
                int t1 = 0;
                WaveStreamReader rW = null;
                try
                {
                    using (io = new BinaryWriter(System.IO.File.Open(tmpName, FileMode.Create)))
                    {
                        using (rW = new WaveStreamReader(fName))
                        {
                            AxmlChunk axmlChunk = null;
                            BextChunk bextChunk = null;
                            // This first pass only picks up bext and aXML so they can be written
                            // right after the header; it stops once both are found.
                            foreach (Chunk ch in rW.chunkList)
                            {
                                if (ch.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    bextChunk = new BextChunk(ch);
                                }
                                else if (ch.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    axmlChunk = new AxmlChunk(ch);
                                }

                                if ((axmlChunk != null) && (bextChunk != null)) { break; }
                            }

                            // Without a source bext, a new BextChunk is made and used as
                            // constructed. An existing one gets the injection marker added once to
                            // its trimmed coding history, or the marker becomes the whole history
                            // when that is empty.
                            if (bextChunk == null)
                            {
                                bextChunk = new BextChunk();
                            }
                            else
                            {
                                bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
                                if (bextChunk.CodingHistory.Length > 0)
                                {
                                    if (!bextChunk.CodingHistory.Contains("ElveZo Injected"))
                                    {
                                        bextChunk.CodingHistory += "\r\nElveZo Injected";
                                    }
                                }
                                else
                                {
                                    bextChunk.CodingHistory = "ElveZo Injected";
                                }
                            }

                            WAVHDR wavHDR = Utils.WaveHeaderFill(rW);

                            // Same alignment rule as in Append, taken from this reader's header.
                            int align = wavHDR.wBlockAlign % 2 != 0 ? (int)wavHDR.wBlockAlign + 1 : (int)wavHDR.wBlockAlign;

                            bextChunk.aligment = align;
                            bextChunk.Align(0);

                            if (axmlChunk != null)
                            {
                                axmlChunk.aligment = align;
                                axmlChunk.Align(0);
                            }

                            // Output order is the header, bext, aXML, then the remaining source
                            // chunks in their order, then the new tag.
                            Utils.WaveHeaderdWrite(io, wavHDR);

                            // With isBextWriteable true, a bext chunk is always written, including
                            // the new one made when the source had none.
                            if (isBextWriteable)
                            {
                                bextChunk.Save(io);
                                t1 += bextChunk.len + 8;
                            }

                            // aXML is written here, so the loop below only counts its size toward
                            // t1.
                            if ((axmlChunk != null) && isAxmlWriteable)
                            {
                                axmlChunk.Save(io);
                            }

                            uint total = 0;
                            foreach (Chunk ch in rW.chunkList)
                            {
                                if (ch.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    // t1 sums header-plus-body sizes of every non-data chunk that
                                    // counts toward the RIFF size; the bext written above is
                                    // already counted.
                                    continue;
                                }
                                else if (ch.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    // Counted only when it was written above; with the flag off
                                    // the chunk is left out of the output.
                                    if (isAxmlWriteable)
                                    {
                                        t1 += ch.len + 8;
                                    }
                                }
                                else if (ch.signature.ToLower().CompareTo("fmt ") == 0)
                                {
                                    // fmt is not copied from the source; the size formula below
                                    // accounts for it through the fixed 36 and fmtSize instead of
                                    // t1.
                                    continue;
                                }
                                else if (ch.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // The returned value is passed on to
                                    // WaveDataHeaderLengthdWrite at the end.
                                    dataSize = Utils.DataHeaderdWrite(io, wavHDR);

                                    byte[] read = new byte[READ_SIZE];

                                    int nRead;
                                    // Samples are streamed from rW in READ_SIZE pieces until Read
                                    // returns 0, and total counts the bytes copied.
                                    while ((nRead = rW.Read(read, 0, READ_SIZE)) > 0)
                                    {
                                        io.Write(read, 0, nRead);

                                        total += Convert.ToUInt32(nRead);
                                    }

                                    // An odd byte count gets one zero pad byte, and total includes
                                    // it, so 1001 bytes become 1002.
                                    if ((total % 2) != 0)
                                    {
                                        byte nByte = 0;
                                        io.Write(nByte);
                                        total += 1;
                                    }
                                }
                                else if (ch.signature.ToLower().CompareTo("id3 ") == 0)
                                {
                                    // The old tag is dropped; the new one is written after the
                                    // loop.
                                    continue;
                                }
                                else if (ch.signature.ToLower().CompareTo("ixml") == 0)
                                {
                                    // iXML with its flag off is left out; otherwise it is aligned
                                    // and copied like any other chunk.
                                    if (!isIxmlWriteable)
                                    {
                                        continue;
                                    }

                                    ch.Align(align);
                                    ch.Save(io);
                                    t1 += ch.len + 8;
                                }
                                else
                                {
                                    ch.Align(align);
                                    ch.Save(io);
                                    t1 += ch.len + 8;
                                }
                            }

                            // Setting rW to null keeps the finally block from closing it again;
                            // the using block still disposes the reader it opened.
                            rW.Close(); rW = null;

                            // The new tag is written after every other chunk, so the file ends
                            // with it, which is the layout Replace works on.
                            chunk.Align(align);
                            chunk.Save(io);
                            t1 += chunk.len + 8;

                            int fmtSize = wavHDR.cbSize;

                            if (fmtSize > 0) { fmtSize += 2; } // for 2 bytes free word (empty)

                            // RIFF size = data bytes + 36 (the 44-byte header minus the 8-byte
                            // RIFF ID and size) + t1 + fmtSize. For example, total 1002, t1 600
                            // and cbSize 0 give 1638, while cbSize 22 gives fmtSize 24 and 1662.
                            Utils.WaveDataHeaderLengthdWrite(io, (uint)(total + (44 - 8) + t1 + fmtSize), total, dataSize);
                        }

                        // Both files are closed before the delete and move below, so neither
                        // operation meets an open handle.
                        io.Close(); io = null;                        
                    }

                    if (rW != null) { rW.Close(); }

                    // The original is deleted before the move, so a failed move leaves the new
                    // content only in the temporary file.
                    System.IO.File.Delete(fName);
                    originalDeleted = true;
                    System.IO.File.Move(tmpName, fName);
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    if (rW != null) { rW.Close(); }
                    if (io != null) { io.Close(); }

                    // A temporary file still present after the original was deleted means the move
                    // failed, so it is kept and its path logged; if the original was never
                    // deleted, the temporary file is removed.
                    if (File.Exists(tmpName) && originalDeleted)
                    {
                        Utils.LogWrite(LogEventType.Warning, className + ": Updated file kept as " + tmpName);
                    }
                    else if (File.Exists(tmpName))
                    {
                        try
                        {
                            File.Delete(tmpName);
                        }
                        catch (Exception e)
                        {
                            Utils.LogWrite(LogEventType.Warning, className + ": Couldn't delete temporary file " + tmpName + "\n" + e.ToString());
                        }
                    }
                }

                return true;
            }
            else
            {
                // The AIFF rewrite parses the source the same way as Open and copies chunks one at
                // a time into the temporary file.
                BinaryReader reader = null;
                long fileSize = 0;

                try
                {
                    // io is opened outside a using, so the early returns below rely on the finally
                    // block to close it and delete the temporary file.
                    io = new BinaryWriter(File.Open(tmpName, FileMode.Create));
                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        fileSize = reader.BaseStream.Length;

                        byte[] bArr = reader.ReadBytes(4);
                        StringBuilder sb = new StringBuilder();
                        for (int j = 0; j < bArr.Length; j++)
                        {
                            if (bArr[j] == 0)
                            {
                                break;
                            }
                            sb.Append(Convert.ToChar(bArr[j]).ToString());
                        }
                        string sign = sb.ToString();
                        if (sign.ToUpper().CompareTo("FORM") != 0)
                        {
                            return false;
                        }

                        uint l = reader.ReadUInt32();
                        uint lLen = Endian.SwapUInt32(l);

                        io.Write(bArr);
                        // The original FORM size is copied for now and overwritten once the final
                        // length is known.
                        io.Write(l);

                        bArr = reader.ReadBytes(4);
                        sb = new StringBuilder();
                        for (int j = 0; j < bArr.Length; j++)
                        {
                            if (bArr[j] == 0)
                            {
                                break;
                            }
                            sb.Append(Convert.ToChar(bArr[j]).ToString());
                        }
                        sign = sb.ToString();
                        if (sign.ToUpper().CompareTo("AIFF") != 0 && sign.ToUpper().CompareTo("AIFC") != 0)
                        {
                            return false;
                        }

                        io.Write(bArr);

                        long position;
                        uint len = 0;
                        byte[] data;
                        bool m = true;

                        string thisSign;
                        do
                        {
                            position = reader.BaseStream.Seek(0, SeekOrigin.Current);

                            // As in Open, a chunk whose header or body would pass the end of the
                            // file is not written.
                            if (position < fileSize)
                            {
                                bArr = reader.ReadBytes(4);

                                position += bArr.Length;
                                if (position < fileSize)
                                {
                                    sb = new StringBuilder();
                                    for (int j = 0; j < bArr.Length; j++)
                                    {
                                        if (bArr[j] == 0)
                                        {
                                            break;
                                        }
                                        sb.Append(Convert.ToChar(bArr[j]).ToString());
                                    }
                                    thisSign = sb.ToString();

                                    l = reader.ReadUInt32();
                                    len = Endian.SwapUInt32(l);

                                    position += 4;
                                    if (position < fileSize)
                                    {
                                        if ((position + len) <= fileSize)
                                        {
                                            // Chunks other than SSND are read whole and copied
                                            // with their original size bytes, except the old tag
                                            // and any bext, iXML or aXML chunk whose flag is off.
                                            if (thisSign.ToUpper().CompareTo("SSND") != 0)
                                            {
                                                // A chunk other than SSND that is larger than
                                                // 4194304 bytes is skipped and not copied.
                                                if (len > (4 * 1024 * 1024))
                                                {
                                                    reader.BaseStream.Seek(len, SeekOrigin.Current);
                                                }
                                                else
                                                {
                                                    data = reader.ReadBytes((int)len);
                                                    if (thisSign.ToUpper().CompareTo("ID3 ") != 0)
                                                    {
                                                        if (thisSign.ToUpper().CompareTo("bext".ToUpper()) != 0 || isBextWriteable)
                                                        {
                                                            if (thisSign.ToUpper().CompareTo("ixml".ToUpper()) != 0 || isIxmlWriteable)
                                                            {
                                                                if (thisSign.ToUpper().CompareTo("axml".ToUpper()) != 0 || isAxmlWriteable)
                                                                {
                                                                    io.Write(bArr);
                                                                    io.Write(l);
                                                                    io.Write(data);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Copy song data
                                            else
                                            {
                                                // SSND is streamed in pieces of at most READ_SIZE,
                                                // stopping once len bytes are copied or the source
                                                // ends. For example, len 500000 is read as 196608,
                                                // 196608, then 106784.
                                                io.Write(bArr);
                                                io.Write(l);

                                                int nRead, bufLen = READ_SIZE;
                                                uint nRem = 0;

                                                byte[] bufr = new byte[READ_SIZE];
                                                // bufLen starts as the smaller of READ_SIZE and len,
                                                // and a len of 0 copies nothing.
                                                bufLen = (int)((Convert.ToInt64(len) - bufLen) > 0 ? (uint)bufLen : len);

                                                while ((nRead = reader.Read(bufr, 0, bufLen)) > 0)
                                                {
                                                    io.Write(bufr, 0, nRead);

                                                    nRem += Convert.ToUInt32(nRead);

                                                    if (nRem >= len)
                                                    {
                                                        break;
                                                    }

                                                    bufLen = ((len - nRem) >= bufLen) ? bufLen : ((int)(len - nRem));
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // A copied chunk of odd size keeps its pad byte, and the read steps
                            // over the source's.
                            if (io.BaseStream.Position % 2 != 0) { io.Write((byte)0); }
                            position += len + len % 2;
                            reader.BaseStream.Seek(position, SeekOrigin.Begin);
                            if (position >= fileSize)
                            {
                                m = false;
                            }

                        } while (m);

                        reader.Close();
                    }

                    // The new tag's size field holds its length rounded up to even, and a zero
                    // byte follows an odd body; len 101 writes size 102, the 101 bytes, then one
                    // pad byte.
                    int size = chunk.len;

                    int rest = (size % 2);

                    if (rest != 0) { size += 1; }

                    // The chunk's 4-character signature is written one byte per character.
                    StringBuilder sb2 = new StringBuilder(chunk.signature);

                    // Store text            
                    for (int i = 0; i < 4; i++)
                    {
                        // ID3
                        io.Write(Convert.ToByte(sb2[i]));
                    }
                    io.Write(Endian.SwapUInt32((uint)size));  // data(size)                                  
                    io.Write(chunk.data);
                    if (rest != 0)
                    {
                        byte pad = 0;
                        io.Write(pad);
                    }

                    // The FORM size is the final length minus 8, written big-endian at offset 4.
                    uint flen = (uint)io.Seek(0, SeekOrigin.End);
                    flen -= 8;

                    io.Seek(4, SeekOrigin.Begin);
                    io.Write(Endian.SwapUInt32(flen));

                    io.Close(); io = null;

                    if (reader != null)
                    {
                        reader.Close();
                    }
                    // As in the WAV branch, a failed move after this delete leaves the content in
                    // the temporary file, which the finally block keeps and logs.
                    File.Delete(fName);
                    originalDeleted = true;
                    File.Move(tmpName, fName);
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (io != null) { io.Close(); }

                    // Same cleanup rule as the WAV branch.
                    if (File.Exists(tmpName) && originalDeleted)
                    {
                        Utils.LogWrite(LogEventType.Warning, className + ": Updated file kept as " + tmpName);
                    }
                    else if (File.Exists(tmpName))
                    {
                        try
                        {
                            File.Delete(tmpName);
                        }
                        catch (Exception e)
                        {
                            Utils.LogWrite(LogEventType.Warning, className + ": Couldn't delete temporary file " + tmpName + "\n" + e.Message);
                        }
                    }
                }

                return true;
            }
        }
                
        /// <summary>
        /// No stream is held between calls, so disposing only resets the per-file state through
        /// Clear.
        /// </summary>
        void IDisposable.Dispose()
        {
            Clear();
        }
    }
}
