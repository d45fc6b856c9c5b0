/*
 * Appends an axml chunk to the end of an existing WAV or AIFF file in place. Open reads the file's
 * chunk list, through WaveStreamReader for WAV or by walking the big-endian FORM chunks itself for
 * AIFF. It refuses files that already hold an axml chunk and records the file name. Write then
 * wraps the given chunk and calls Append, which pads the last chunk, writes the new chunk after it
 * and rewrites the master RIFF or FORM length. Open must succeed before Write, because Write
 * checks the open flag and Append relies on the chunk list and WAV header that Open filled; Clear,
 * Close and Dispose all reset that state.
 */
using System;
using System.IO;
using System.Media;
using System.Text;
using System.Collections.Generic;


namespace ElveZo.Chunks.Writers
{
    public class AxmlTailWriter : IDisposable
    {
        private string fileName;
        private const int READ_SIZE = 1 * 1024 * 192;
        private AxmlTailWriterSource sourceType = AxmlTailWriterSource.UNKNOWN;
        private const string className = "AxmlTailWriter";

        private AxmlChunk axml;
        /// <summary>
        /// Position in chunkList of an axml chunk found by Open, or -1 after Clear.
        /// </summary>
        private int index;
        private bool exists;
        /// <summary>
        /// True when the axml chunk Open found is the final entry in chunkList.
        /// </summary>
        private bool last;
        
        /// <summary>
        /// Set only at the end of a successful Open and reset by Clear; Write refuses to proceed
        /// while it is false.
        /// </summary>
        private bool open;

        /// <summary>
        /// WAV header filled by Open; Append reads its block alignment to size the padding for WAV
        /// files. Clear does not reset it.
        /// </summary>
        private WAVHDR wav;

        private CommChunk comm;

        /// <summary>
        /// Chunks in file order as Open found them; Append treats the last entry as the chunk the
        /// new one is written after.
        /// </summary>
        List<Chunk> chunkList;
        
        public string FileName { get { return fileName; } }

        public AxmlTailWriter()
        {
            chunkList = new List<Chunk>();
            Clear();
        }
        
        /// <summary>
        /// Resets everything Open sets except wav and comm, so a later Write fails until Open runs
        /// again.
        /// </summary>
        public void Clear()
        {
            fileName = "";
            sourceType = AxmlTailWriterSource.UNKNOWN;
            axml = null;
            index = -1;
            last = false;
            exists = false;
            open = false;
            chunkList.Clear();
        }

        /// <summary>
        /// No file handle stays open between calls, so closing only resets state.
        /// </summary>
        public void Close()
        {
            Clear();
        }

        /// <summary>
        /// Writes axml after the last listed chunk: it truncates the file to the end of that chunk,
        /// pads that chunk to the alignment, writes the new chunk and fixes the master length.
        /// Returns false on any I/O error.
        /// </summary>
        private bool Append()
        {
            int cc = chunkList.Count;
            Chunk ch = chunkList[cc - 1];

            string filename = fileName;

            int align = 2;
            // WAV alignment is the block align rounded up to an even number: a block align of 3
            // gives 4, while 6 stays 6. AIFF always uses 2.
            if (Utils.isWaveFile(filename)) align = wav.wBlockAlign % 2 != 0 ? (int)wav.wBlockAlign + 1 : (int)wav.wBlockAlign;
            
            bool aiffile = Utils.isAiffFile(filename) ? true : false;

            FileStream fs = null;
            BinaryWriter bw = null;

            try
            {
                // pos is the byte just past the last chunk's data, because the 4-byte signature
                // and 4-byte size precede the data at ch.position. For example, a chunk at 36 with
                // len 100 ends at 144.
                long len = 0, pos = ch.position + 4 + 4 + ch.len;
                
                using (fs = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    len = fs.Seek(0, SeekOrigin.End);
                    // Bytes past that point are cut off, so the new chunk directly follows the
                    // last listed chunk.
                    if (pos < len) fs.SetLength(pos);
                    fs.Seek(0, SeekOrigin.End);

                    using (bw = new BinaryWriter(fs))
                    {
                        // Get padding from the end of the last chunk
                        if ((ch.len % align) > 0)
                        {
                            // Example: len 101 with align 4 gives 101 % 4 = 1, so 3 padding bytes
                            // and newLen 104.
                            int paddingLen = align - (ch.len % align);
                            byte[] padding = new byte[paddingLen];
                            for (int j = 0; j < paddingLen; ++j) padding[j] = 0;

                            int newLen = ch.len + paddingLen;

                            // real chunk data len including alignment padding
                            bw.Seek((int)ch.position + 4, SeekOrigin.Begin);
                            // AIFF sizes are big-endian, so the value is byte-swapped; for WAV,
                            // BinaryWriter writes it little-endian.
                            if (aiffile)
                                bw.Write(Endian.SwapUInt32((UInt32)newLen));
                            else
                                bw.Write(newLen);

                            // The size rewrite moved the position back into the file, so it
                            // returns to the end before the padding is appended.
                            bw.Seek(0, SeekOrigin.End);
                            bw.Write(padding);
                        }

                        // The new chunk takes the same alignment that was used for the preceding
                        // padding.
                        axml.aligment = align;
                        axml.Align(0);

                        if (aiffile)
                        {
                            // For AIFF the header is written here by hand, so the length field is
                            // big-endian.
                            byte[] sig = Encoding.ASCII.GetBytes("axml");
                            uint sigLen = Endian.SwapUInt32((UInt32)axml.len);

                            bw.Write(sig);
                            bw.Write(sigLen);
                            bw.Write(axml.data);
                        }
                        else axml.Save(bw);

                        // Seeking to the end returns the final file length.
                        len = bw.Seek(0, SeekOrigin.End);

                        // Rebuild the Master 'RIFF' or 'FORM' header chunk length
                        bw.Seek(4, SeekOrigin.Begin);
                        // The master size excludes its own 8-byte header: a 2000-byte file stores
                        // 1992.
                        if (aiffile)
                            bw.Write(Endian.SwapUInt32((UInt32)(len - 8)));
                        else
                            bw.Write((int)(len - 8));
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported with a beep and a status mark instead of being thrown; any
                // truncation or writes made before the failure are not undone.
                SystemSounds.Beep.Play();
                WindowMain.self.SetMark("AxmlTailWriter: Couldn't append!");
                return false;
            }
            finally
            {
                if (fs != null) fs.Close();
                if (bw != null) bw.Close();
            }

            return true;
        }

	    /// <summary>
        /// Open an existing file for AXML assignment later.
        /// If it already contains an AXML chunk, an exception will be raised.
        /// </summary>
        /// <param name="fName">The file name to open.</param>
        /// <returns>True to indicate success, otherwise error.</returns>
        public bool Open(string fName)
        {
            Clear();

            // The file type is decided by the Utils name checks; any other type returns false with
            // the state just cleared.
            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
                return false;

            // Local counter of chunks added to chunkList. It shadows the index field, which takes
            // its value when an axml chunk is found.
            int index = 0;
            int cc;

            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader sr = null;

                try
                {
                    using (sr = new WaveStreamReader(fName))
                    {
                        cc = sr.chunkList.Count;
                        // The header is kept for Append's WAV alignment.
                        wav = Utils.WaveHeaderFill(sr);

                        foreach (Chunk chunk in sr.chunkList)
                        {
                            if (chunk.signature.ToLower().CompareTo("axml") == 0)
                            {
                                axml = new AxmlChunk(chunk);
                                this.index = index;
                                this.exists = true;
                            }
                            else if (chunk.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The data chunk's length is replaced with the reader's Length,
                                // which Append uses as that chunk's size when data is the last
                                // chunk.
                                chunk.len = (int)sr.Length;
                            }

                            chunkList.Add(chunk);
                            index++;
                        }

                        // A file with fewer than two chunks is rejected, and open stays false.
                        if (cc <= 1) return false;

                        if ((this.index + 1) == cc) last = true;
                    }
                }
                catch (Exception ex)
                {
                    WindowMain.self.SetMark("AxmlTailWriter: Read Error 5!");
                    return false;
                }
                finally
                {
                    if (sr != null) sr.Close();
                }
            }
            else if (Utils.isAiffFile(fName))
            {
                BinaryReader br = null;
                long fLen = 0;

                try
                {
                    using (br = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        fLen = br.BaseStream.Length;
                        // The first 4 bytes must read FORM. Reading stops at a zero byte, so a
                        // signature containing NUL is shortened and fails the compare.
                        byte[] sigtest = br.ReadBytes(4);
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < sigtest.Length; i++)
                        {
                            if (sigtest[i] == 0) break;
                            sb.Append(Convert.ToChar(sigtest[i]));
                        }

                        string sigstrtest = sb.ToString();
                        if (sigstrtest.ToUpper().CompareTo("FORM") != 0)
                        {
                            WindowMain.ShowError(className + ": File have wrong structure or corrupted", Path.GetFileName(fName));
                            return false;
                        }
                        uint fSize = br.ReadUInt32();
                        uint swapSize = Endian.SwapUInt32(fSize);

                        byte[] aiffsigtest = br.ReadBytes(4);
                        sb = new StringBuilder();
                        for (int i = 0; i < aiffsigtest.Length; i++)
                        {
                            if (aiffsigtest[i] == 0) break;
                            sb.Append(Convert.ToChar(aiffsigtest[i]));
                        }

                        sigstrtest = sb.ToString();
                        // The form type must be AIFF or AIFC, compared without regard to case.
                        if (sigstrtest.ToUpper().CompareTo("AIFF") != 0 && sigstrtest.ToUpper().CompareTo("AIFC") != 0)
                        {
                            WindowMain.ShowError(className + ": Not found AIFx chunk", Path.GetFileName(fName));
                            return false;
                        }

                        bool bCanRead = true;
                        uint nChunkLength = 0;

                        do
                        {
                            // fatPos keeps the chunk's header start. Chunk stores it as its
                            // position, and Append uses it to find the size field at position + 4.
                            long posRead = br.BaseStream.Seek(0, SeekOrigin.Current), fatPos = posRead;

                            if (posRead < fLen)
                            {
                                byte[] sig = br.ReadBytes(4);
                                posRead = posRead + sig.Length;

                                if (posRead < fLen)
                                {
                                    sb = new StringBuilder();
                                    for (int i = 0; i < sig.Length; i++)
                                    {
                                        if (sig[i] == 0) break;
                                        sb.Append(Convert.ToChar(sig[i]));
                                    }

                                    sigstrtest = sb.ToString();
									uint len = br.ReadUInt32();
                                    // AIFF chunk sizes are big-endian and are swapped to native
                                    // order.
                                    nChunkLength = Endian.SwapUInt32(len);
                                    posRead = posRead + 4;

                                    // The body is read only when it fits inside the file;
                                    // otherwise the chunk is not listed.
                                    if (posRead < fLen   &&   posRead + nChunkLength <= fLen)
                                    {
                                        byte[] bv = br.ReadBytes((int)nChunkLength);

                                        // The pad byte after an odd length is stepped over.
                                        br.BaseStream.Seek(nChunkLength % 2, SeekOrigin.Current);

                                        // Zero-length chunks are stepped over without being added,
                                        // so they do not advance index.
                                        if (nChunkLength != 0)
                                        {
                                            Chunk chunk = new Chunk(fatPos, sigstrtest, bv);

                                            if (chunk.signature.ToLower().CompareTo("axml") == 0)
                                            {
                                                axml = new AxmlChunk(chunk);
                                                this.index = index;
                                                this.exists = true;
                                            }
                                            else if (chunk.signature.ToLower().CompareTo("comm") == 0)
                                            {
                                                comm = new CommChunk(chunk);
                                            }

                                            chunkList.Add(chunk);
                                            index++;
                                        }
                                    }
                                }

                                posRead = posRead + nChunkLength;

                                // The walk ends once posRead reaches the file length or too few
                                // bytes remain for a header.
                                if (posRead >= fLen) bCanRead = false;
                            }
                            else bCanRead = false;
                        }
                        while (bCanRead);

                        cc = chunkList.Count;

                        // As for WAV, fewer than two chunks fails.
                        if (cc <= 1) return false;

                        if ((this.index + 1) == cc) last = true;
                    }
                }
                catch (Exception ex)
                {
                    WindowMain.self.SetMark("AxmlTailWriter: Read Error 4!");
                    return false;
                }
                finally
                {
                    if (br != null) br.Close();
                }
            }
            else
            {
                throw new Exception(className + string.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
            }

            // An existing axml chunk is thrown as an error after parsing, so chunkList, index and
            // exists stay set while open stays false.
            if (exists)
            {
                throw new Exception(className + string.Format(".Open() AXML chunk already exists!\r\n{0}", fName));
            }
            
            // open and fileName are set only after all checks pass, and Write requires both.
            open = true;

            fileName = fName;
            return true;
        }

        /// <summary>
        /// Append AXML tail chunk to the opened file.
        /// Chunk should be filled with valid data before calling this method.
        /// </summary>
        /// <param name="axmlChunk">The AXML chunk to write.</param>
        /// <returns>True to indicate success, otherwise error.</returns>
        public bool Write(Chunk axmlChunk)
        {
            if (axmlChunk == null)
                throw new ArgumentNullException("axmlChunk");

            // Without a prior successful Open, Write logs the problem and returns false.
            if (!open)
            {
                Utils.LogWrite(LogEventType.Error, "AxmlTailWriter: try to write chunk in not opened file " + Path.GetFileName(fileName));
                return false;
            }

            try
            {
                FileInfo fi = new FileInfo(fileName);
                // A read-only file is made writable, and stays so, because Append opens it for
                // ReadWrite.
                if (fi.IsReadOnly) fi.IsReadOnly = false;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, className + string.Format(": Couldn't set writable attribute for file {0}\r\n{1}", Path.GetFileName(fileName), ex.ToString()));
                return false;
            }

            // Replaces any axml chunk kept from Open; this is the chunk Append writes.
            axml = new AxmlChunk(axmlChunk);

            if (Utils.isWaveFile(fileName))
            {
                sourceType = AxmlTailWriterSource.WAVE;
            }
            else if (Utils.isAiffFile(fileName))
            {
                sourceType = AxmlTailWriterSource.AIFF;
            }
            else
            {
                sourceType = AxmlTailWriterSource.ENCODED;

                Utils.LogWrite(LogEventType.Error, "AxmlTailWriter: unsupported file type: " + Path.GetExtension(fileName));
                return false;
            }

            switch (sourceType)
            {
                case AxmlTailWriterSource.WAVE:
                case AxmlTailWriterSource.AIFF:
                    // Append's false result is returned unchanged.
                    if (!Append()) return false;
                    break;
                default:
                    break;
            }

            return true;
        }

        #region IDisposable methods
        /// <summary>
        /// Explicit implementation, so it is reached through IDisposable, for example by a using
        /// block; it resets state via Close.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }
        #endregion
    }
}
