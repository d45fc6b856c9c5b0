/*
 * Edits the cue metadata of WAV and AIFF files on disk. Open scans the file once and keeps its
 * chunks in chunkList in file order. It also notes where a cue chunk sits, whether that chunk is
 * the final one, and whether a LIST chunk exists; no stream stays open afterwards. Write uses
 * those flags to pick a path: Append adds the cue after the last chunk, Replace cuts off a
 * trailing cue chunk and writes the new one in its place, and otherwise the whole file is rebuilt
 * into a temporary file that replaces the original. Write works only after a successful Open, and
 * Close or Dispose return the object to its empty state.
 */
using System;
using System.Text;
using System.IO;
using System.Media;
using System.Collections.Generic;

using ElveZo;
using ElveZo.Chunks;
using ElveZo.Chunks.Writers;

namespace ElveZo.Chunks.Writers
{
    /// <summary>
    /// Dispose is implemented explicitly, so it is reached through a using statement or an
    /// IDisposable cast; it only resets fields, because no file handle outlives a single method
    /// call.
    /// </summary>
    public class CueTransferWriter : IDisposable
	{
        /// <summary>
        /// Path of the opened file, set only when Open succeeds; Write tests its extension again to
        /// choose between the WAV and AIFF handling.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Set only at the very end of a successful Open; Write refuses to run while it is false.
        /// </summary>
        private bool open;

        /// <summary>
        /// Prefix used in exception and log messages.
        /// </summary>
        private const string className = "CueTransferWriter";
        /// <summary>
        /// Block size in bytes for copying audio data, 196608 bytes (192 KiB), used both for the
        /// WAV data chunk and the AIFF SSND chunk during a rebuild.
        /// </summary>
        private const int READ_SIZE = 196608; // read $READ_SIZE data B from each stream

        /// <summary>
        /// Returns an empty string before Open succeeds and after Clear or Close.
        /// </summary>
        public string FileName
        {
            get { return this.fileName; }
        }
        

		public CueTransferWriter()
		{
			// The list must exist before Clear runs, because Clear empties it.
			chunkList = new List<Chunk>();
			Clear();
		}


		/// <summary>
		/// Clear all field
		/// </summary>
		public void Clear()
		{
            fileName = "";
			this.sourceType = CueTransferWriterSource.UNKNOWN;

			this.cue = null;
			// An index of -1 means no cue chunk was found; Open sets last only when index + 1
			// equals the chunk count, which -1 cannot satisfy once Open has required more than one
			// chunk.
			this.index = -1;
			this.last = false;
			this.exists = false;
			this.open = false;

            this.lst = null;
            this.isListExist = false;
			chunkList.Clear();
		}
        

		/// <summary>
		/// Close current session
		/// </summary>
		public void Close()
		{
			// Nothing on disk is touched; only the remembered chunk layout and flags are dropped,
			// so a new Open is needed before the next Write.
			this.Clear();
		}
        

		/// <summary>
		/// Open file for writing
		/// </summary>
		/// <param name="fName">Full path to file for writing cue</param>
		/// <returns>true on success</returns>
		public bool Open(string fName)
		{
            // Names beginning with "http" are refused before Clear runs, so the previous session's
            // state is left as it was in this case; the comparison is case-sensitive.
            if (fName.StartsWith("http")==true)
            {
                return false;
            }

            // Clear runs before the type check, so from here on any failure returns false with
            // open still false and FileName empty.
            this.Clear();

            // Check state for internal structure integrity
            if (Utils.isWaveFile(fName) == false && Utils.isAiffFile(fName) == false)
            {
                return false;
            }

            // cnt counts the chunks added to chunkList, so index records the cue chunk's position
            // in that list; when a file holds several cue chunks, the last one seen wins.
            int cnt = 0;
            this.cue = null;

            int n;
            if (Utils.isWaveFile(fName) == true)
            {
                WaveStreamReader wav = null;

                try
                {
					// The reader supplies the chunk list; its header fields are copied into wav so
					// that Append and Replace can later compute alignment from wBlockAlign.
					using (wav = new WaveStreamReader(fName))
					{
						// Files with format tag 3 (IEEE float) are refused, with a logged message,
						// only when bits per sample is below 32.
						if (wav.FormatTag == 3) // WAVE_FORMAT_IEEE_FLOAT
						{
							if (wav.BitsPerSample < 32)
							{
								Utils.LogWrite(LogEventType.Error, $"ProcessingPerFileFinished: {fName}\twrong bits per sample={wav.BitsPerSample} for FormatTag=3 (IEEE floating-point)");
								return false;
							}
						}
						// n is taken from the reader's list before the loop, so it counts every
						// chunk the reader found.
						n = wav.chunkList.Count;
						this.wav = Utils.WaveHeaderFill(wav);
						foreach (Chunk chunk in wav.chunkList)
						{
							// Signatures are lowered before comparing, so "CUE " and "cue " both
							// match, and likewise for list, smpl and data.
							if (chunk.signature.ToLower().CompareTo("cue ") == 0)
							{
								this.cue = new CueChunk(chunk);
								this.index = cnt;
								this.exists = true;
							}
							else if (chunk.signature.ToLower().CompareTo("list") == 0)
							{
								this.lst = new LISTChunk(chunk);
								this.isListExist = true;
							}
							else if (chunk.signature.ToLower().CompareTo("smpl") == 0)
							{
								this.smpl = new SMPLChunk(chunk);
								this.smpl.Parse();
								this.isSmplExist = true;
							}
							else if (chunk.signature.ToLower().CompareTo("data") == 0)
							{
								// The data chunk's recorded length is replaced by the reader's
								// Length; Append uses position + 8 + len of the final chunk to
								// find where the file should end, so this value matters when data
								// is last.
								chunk.len = (int)wav.Length;
							}
							this.chunkList.Add(chunk);
							cnt++;
						}
						// A file with one chunk or none is refused; because this test follows the
						// loop, chunkList and the cue fields may already be filled, but open stays
						// false.
						if (n <= 1)
						{
							return false;
						}
						// Example: chunks fmt, data, cue give n = 3 and index = 2, so last becomes
						// true and Write may use Replace; with fmt, cue, data the cue is at index
						// 1 and last stays false.
						if (this.index + 1 == n)
						{
							this.last = true;
						}
						wav.Close();
					}
                }
                catch(Exception ex)
                {
                    // Any read exception yields false with a status mark; the exception itself is
                    // not logged.
                    WindowMain.self.SetMark("CueTransferWriter: Read Error 3!");

                    return false;
                }
                finally
                {
                    if (wav != null)
                        wav.Close();
                 }
            }
            else if (Utils.isAiffFile(fName) == true)
            {
                // AIFF is parsed by hand: its size fields are big-endian, so each ReadUInt32
                // result is passed through Endian.SwapUInt32 before use.
                BinaryReader aifReader = null;
                long fLength = 0;
                try
                {
                    aifReader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read));
                    fLength = aifReader.BaseStream.Length;

                    // The four header bytes become a string up to the first zero byte, so a name
                    // padded with zero bytes gives a shorter string and fails the comparison.
                    byte[] signature = aifReader.ReadBytes(4);
                    StringBuilder sb = new StringBuilder();

                    for (int i = 0; i < signature.Length; i++)
                    {
                        if (signature[i] == 0)
                        {
                            break;
                        }
                        sb.Append(Convert.ToChar(signature[i]).ToString());
                    }

                    string sig = sb.ToString();
                    // Case is ignored: the signature is upper-cased before comparing with FORM.
                    if (sig.ToUpper().CompareTo("FORM") != 0)
                    {
                        WindowMain.self.SetMark("CueTransferWriter: File have wrong structure or corrupted! " + Path.GetFileName(fName));
                        return false;
                    }
                
                    // The FORM size is read to move the stream past it; chunk bounds below are
                    // checked against the real file length fLength.
                    UInt32 flen = aifReader.ReadUInt32();
                    UInt32 length = Endian.SwapUInt32(flen);

                    byte[] id = aifReader.ReadBytes(4);
                    StringBuilder sbid = new StringBuilder();

                    for (int i = 0; i < id.Length; i++)
                    {
                        if (id[i] == 0)
                        {
                            break;
                        }
                        sbid.Append(Convert.ToChar(id[i]).ToString());
                    }

                    sig = sbid.ToString();

                    // Both the AIFF and AIFC form types are accepted.
                    if (sig.ToUpper().CompareTo("AIFF") != 0 && sig.ToUpper().CompareTo("AIFC") != 0)
                    {
                        WindowMain.self.SetMark("CueTransferWriter:  Not found AIFx chunk " + Path.GetFileName(fName));
                        return false;
                    }

                    // The loop ends only through the break statements, each taken when a chunk
                    // header or body would reach or run past the end of the file.
                    bool go = true;
                    uint clen = 0;
                    do
                    {
                        long curPos = aifReader.BaseStream.Seek(0, SeekOrigin.Current);
                        // startPos is the offset of the chunk header and becomes the Chunk's
                        // position; Append and Replace rely on it to locate the last chunk.
                        long startPos = curPos;

                        if (curPos >= fLength)
                        {
                            break;
                        }

                        // Get Chunk Name;
                        byte[] ind = aifReader.ReadBytes(4);
                        curPos += ind.Length;

                        // A chunk name read flush against the end of the file ends the scan
                        // without adding a chunk.
                        if (curPos >= fLength)
                        {
                            break;
                        }

                        // Get Chunk Name
                        sb.Clear();
                        for (int i = 0; i < ind.Length; i++)
                        {
                            if (ind[i] == 0)
                            {
                                break;
                            }
                            sb.Append(Convert.ToChar(ind[i]).ToString());
                        }

                        sig = sb.ToString();

                        // Get Chunk Length 
                        UInt32 alen = aifReader.ReadUInt32();
                        clen = Endian.SwapUInt32(alen);

                        curPos += 4;

                        if (curPos >= fLength)
                        {
                            break;
                        }

                        // A chunk whose declared length exceeds the remaining bytes stops the scan
                        // and is not added: at curPos 100 with clen 50 in a 120-byte file, 150 >
                        // 120 and the loop breaks.
                        if (curPos + clen > fLength)
                        {
                            break;
                        }

                        byte[] data = aifReader.ReadBytes((int)clen);
                        // The pad byte after an odd length is stepped over.
                        aifReader.BaseStream.Seek(clen % 2, SeekOrigin.Current);
                        // Empty chunks are not added and do not advance cnt; continue jumps to the
                        // while test, which is always true, so scanning goes on with the next
                        // header.
                        if (clen == 0)
                        {
                            continue;
                        }

                        // The chunk keeps its header offset, name and body bytes; its len comes
                        // from that body.
                        Chunk chunk = new Chunk(startPos, sig, data);

                        if (chunk.signature.ToLower().CompareTo("cue ") == 0)
                        {
                            this.cue = new CueChunk(chunk);
                            this.index = cnt;
                            this.exists = true;
                        }
                        else if (chunk.signature.ToLower().CompareTo("list") == 0)
                        {
                            this.lst = new LISTChunk(chunk);
                            this.isListExist = true;
                        }
                        else if (chunk.signature.ToLower().CompareTo("comm") == 0)
                        {
                            // The COMM chunk is only recorded in comm; it has no effect on the
                            // choice of write path.
                            this.comm = new CommChunk(chunk);
                        }
                        this.chunkList.Add(chunk);
                        cnt++;
                    }
                    while (go);

                    // Here n counts only the chunks that were kept, whereas the WAV branch takes
                    // its count from the reader before the loop.
                    n = this.chunkList.Count;
                    if (n <= 1)
                    {
                        return false;
                    }
                    // Same rule as for WAV: last is true only when the most recent cue chunk is
                    // the final kept chunk.
                    if (this.index + 1 == n)
                    {
                        this.last = true;
                    }
                    aifReader.Close();

                }
                catch (Exception ex)
                {
                    // Any exception while scanning returns false with a status mark; the finally
                    // block then closes the reader.
                    WindowMain.self.SetMark("CueTransferWriter: Read Error 1!");

                    return false;
                }
                finally
                {
                    if (aifReader != null)
                        aifReader.Close();
                }
            }
            else
            {
                throw new Exception(CueTransferWriter.className + string.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
            }
            // Reached only on success, after the reader has been closed; open and fileName are set
            // last so that Write can rely on both.
            this.open = true;
            this.fileName = fName;
            return true;
        }





		#region IDisposable Members

		/// <summary>
		/// Close and clear current session
		/// </summary>
			void IDisposable.Dispose()
		{
			this.Close();
		}

		#endregion

        /// <summary>
        /// Parsed copy of the file's cue chunk, or null when none was found.
        /// </summary>
        private CueChunk cue;
        private LISTChunk lst;
        private SMPLChunk smpl;
		/// <summary>
		/// Position of the cue chunk in chunkList, or -1 when there is none.
		/// </summary>
		private int index;
		/// <summary>
		/// True when the file had a cue chunk; when it is false and there is no LIST either, Write
		/// appends instead of rebuilding.
		/// </summary>
		private bool exists;
		/// <summary>
		/// True when the cue chunk is the final chunk; with no LIST present, Write then overwrites
		/// it through Replace.
		/// </summary>
		private bool last;
        /// <summary>
        /// True when the file had a LIST chunk or Write was given one; either case sends Write down
        /// the full rebuild path.
        /// </summary>
        private bool isListExist;
        private bool isSmplExist;
		/// <summary>
		/// WAV header captured by Open; Append and Replace read wBlockAlign from it for WAV files.
		/// </summary>
		private WAVHDR wav;
        /// <summary>
        /// AIFF COMM chunk, set only by the AIFF branch of Open.
        /// </summary>
        private CommChunk comm;

        public CueChunk Cue
		{
			get { return this.cue; }
		}

        public LISTChunk Lst
        {
            get { return this.lst; }
        }

        public SMPLChunk Smpl
        {
            get { return this.smpl; }
        }

        /// <summary>
        /// Chunks of the opened file in file order; Append and Replace use the position and length
        /// of its last entry.
        /// </summary>
        List<Chunk> chunkList;
        CueTransferWriterSource sourceType;

        private bool Append(Chunk cueChunk)
        {
            // chunkList holds at least two chunks here, because Open refuses files with fewer, so
            // the last entry always exists.
            int count = chunkList.Count;
            Chunk prevChunk = chunkList[count - 1];

            // Chunks are aligned to 2 bytes for AIFF; for WAV the block alignment is rounded up to
            // even, so wBlockAlign 3 gives 4 and wBlockAlign 6 stays 6.
            int align = 2;
            if (Utils.isWaveFile(fileName) == true)
            {
                align = (int)(wav.wBlockAlign % 2 != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
            }

            bool isAif = Utils.isAiffFile(fileName);

            FileStream fs = null;
            BinaryWriter writer = null;

            try
            {
                // unuzed chunks such as COMM.iXML  must be removed from here, but it is too risky,
                // because chunk list will be saved as is including unknown chunks. 
                long origLength = 0;
                // End of the last known chunk is its header offset plus the 8-byte header plus the
                // body length; a chunk at offset 1000 with len 500 means the file should end at
                // 1508.
                long length = prevChunk.position + 8 + prevChunk.len;

                using (fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    origLength = fs.Seek(0, SeekOrigin.End);
                    // Bytes after that end, which no recorded chunk covers, are cut off so that
                    // the new cue directly follows the last chunk.
                    if (length < origLength)
                    {
                        fs.SetLength(length);
                    }

                    fs.Seek(0, SeekOrigin.End);

                    using (writer = new BinaryWriter(fs))
                    {
                        // If the last chunk's length is not a multiple of align, its size field is
                        // enlarged and zeros are appended: len 10 with align 4 gives delta 2,
                        // newLen 12 and two zero bytes.
                        if (prevChunk.len % align > 0)
                        {
                            int delta = align - prevChunk.len % align;
                            byte[] nulls = new byte[delta];
                            for (int i = 0; i < delta; i++)
                            {
                                nulls[i] = 0;
                            }
                            int newLen = prevChunk.len + delta;
                            // This size field is written big-endian when isAif is true, like
                            // the AIFF size fields written below.
                            writer.Seek((int)prevChunk.position + 4, SeekOrigin.Begin);
                            writer.Write(isAif ? (int)Endian.SwapUInt32((uint)newLen) : (int)newLen);
                            writer.Seek(0, SeekOrigin.End);
                            writer.Write(nulls);
                        }

                        // The cue chunk is aligned to the same boundary before it is written; the
                        // length written below is its len after that call.
                        cueChunk.aligment = align;
                        cueChunk.Align();
                        // Write cue from cueChunk

                        if (isAif)
                        {
                            // For AIFF the header is written field by field so that the length is
                            // big-endian; for WAV the chunk's own Save writes it.
                            uint len = Endian.SwapUInt32((UInt32)cueChunk.len);

                            StringBuilder sb = new StringBuilder(cueChunk.signature);
                            for (int i = 0; i < 4; i++)
                            {
                                // Convert.ToByte needs each of the first four signature characters
                                // to be below 256, and the signature must hold at least four
                                // characters.
                                writer.Write(Convert.ToByte(sb[i]));
                            }

                            writer.Write(len);
                            writer.Write(cueChunk.data);
                        }
                        else
                        {
                            cueChunk.Save(writer);
                        }

                        // The outer RIFF or FORM size at offset 4 is the file length minus its
                        // 8-byte header, so a 2048-byte file gets 2040; it is byte-swapped only
                        // for AIFF.
                        origLength = writer.Seek(0, SeekOrigin.End); // datasize
                        writer.Seek(4, SeekOrigin.Begin);

                        if (isAif)
                        {
                            writer.Write(Endian.SwapUInt32((uint)(origLength - 8)));
                        }
                        else
                        {
                            writer.Write((uint)(origLength - 8));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Changes are made directly in the original file, so any truncation or writes done
                // before an exception stay on disk; the caller only sees false.
                SystemSounds.Beep.Play();
                WindowMain.self.SetMark("cue: Couldn't Append!");
                return false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
                if (writer != null)
                    writer.Close();
            }

            return true;
        }


        private bool Replace(Chunk cueChunk)
        {
            int count = chunkList.Count;
            // Write calls this only when last is true, so the final entry is the cue chunk and its
            // offset is where the old cue begins.
            Chunk prevChunk = chunkList[count - 1];


            // Same alignment rule as in Append: 2 for AIFF, even-rounded block alignment for WAV.
            int align = 2;
            if (Utils.isWaveFile(fileName) == true)
            {
                align = (int)(wav.wBlockAlign % 2 != 0 ? wav.wBlockAlign + 1 : wav.wBlockAlign);
            }

            bool isAif = Utils.isAiffFile(fileName);

            FileStream fs = null;
            BinaryWriter writer = null;

            try
            {
                long origLength = 0;

                using (fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    // Truncating at the old cue's header offset removes that whole chunk; the new
                    // cue is then written from that point.
                    fs.SetLength(prevChunk.position);
                    using (writer = new BinaryWriter(fs))
                    {
                        // The cue is aligned before writing, so the size computed afterwards
                        // includes any padding it adds.
                        cueChunk.aligment = align;
                        cueChunk.Align();

                        // Write cue from cueChunk

                        writer.Seek(0, SeekOrigin.End);

                        if (isAif)
                        {
                            uint len = Endian.SwapUInt32((UInt32)cueChunk.len);

                            StringBuilder sb = new StringBuilder(cueChunk.signature);
                            for (int i = 0; i < 4; i++)
                            {
                                writer.Write(Convert.ToByte(sb[i]));
                            }

                            writer.Write(len);
                            writer.Write(cueChunk.data);
                        }
                        else
                        {
                            cueChunk.Save(writer);
                        }

                        // The outer size at offset 4 is recomputed as total length minus 8,
                        // byte-swapped only for AIFF, exactly as in Append.
                        origLength = writer.Seek(0, SeekOrigin.End); // datasize
                        writer.Seek(4, SeekOrigin.Begin);

                        if (isAif)
                        {
                            writer.Write(Endian.SwapUInt32((uint)(origLength - 8)));
                        }
                        else
                        {
                            writer.Write((uint)(origLength - 8));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures return false without a mark or log entry; as in Append, the edits
                // happen in place, so work done before the exception stays.
                return false;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
                if (writer != null)
                    writer.Close();
            }

            return true;
        }


		/// <summary>
		/// Serialize information to file (append or replace)
		/// </summary>
        /// <param name="cueChunk">Chunk to write cue metadata</param>
        /// <param name="listChunk">Chunk to write list metadata</param>
        /// <param name="smplChunk">Chunk to write sampler metadata</param>
		/// <returns>True on success</returns>
        public bool Write(Chunk cueChunk, Chunk listChunk = null, Chunk smplChunk = null)
		{
            // A name that is neither WAV nor AIFF, including the empty name left by Clear, returns
            // true with nothing written; this test comes before the open check.
            if (Utils.isWaveFile(fileName) == false && Utils.isAiffFile(fileName) == false)
            {
                return true;
            }

            // Writing needs a prior successful Open, because the path choice below depends on the
            // flags that Open sets.
            if (this.open == false)
            {
                WindowMain.ShowError("CueTransferWriter: tried to write chunk in not opened file", Path.GetFileName(this.fileName));
				return false;
			}

            try
            {
                FileInfo fInfo = new FileInfo(fileName);

                // A file locked by another process fails early; the status mark is shown only when
                // neither spotting nor transfer is running, but the log entry is always written.
                if (WindowMain.self.IsFileLocked(fileName))
                {
                    if (WindowMain.self.IsSpotting == false && WindowMain.self.IsXfering == false)
                    {
                        WindowMain.self.SetMark("Marker Writing Error: 1");
                    }
                    Utils.LogWrite(LogEventType.Error, "Marker Writing Error: 1  Sorry, This file is being used by another process and is probably locked.");
                    return false;
                }
                // A read-only attribute is cleared so that the file can be truncated, or deleted
                // and replaced.
                if (fInfo.IsReadOnly == true)
                {
                    fInfo.IsReadOnly = false;
                }

            }
            catch (Exception ex3)
            {
                Utils.LogWrite(LogEventType.Error, CueTransferWriter.className + string.Format(": Couldn't set attributes for file", Path.GetFileName(this.fileName), ex3.ToString()));
                return false;
            }


            // A given LIST chunk replaces the one found by Open and sets isListExist, which forces
            // the rebuild path below.
            if (listChunk != null)
            {
                lst = new LISTChunk(listChunk);
                isListExist = true;
            }

			// No cue and no LIST appends; a cue that is the last chunk with no LIST is replaced in
			// place; every other case rebuilds the file, including a null cueChunk or a file with
			// a cue that is not last. smplChunk is used only by the WAV rebuild.
			if (cueChunk != null)
			{
				if (!exists && !isListExist)
				{
					return this.Append(cueChunk);
				}
				if (last & !isListExist)
				{
					return this.Replace(cueChunk);
				}
			}

            
			bool isAif = Utils.isAiffFile(fileName);

			BinaryWriter writer = null;
			// The rebuilt file goes to a temporary path with the matching extension and is moved
			// over the original only once it is complete.
			string tempFile = isAif ? Path.ChangeExtension(Utils.GetTempFileName(), ".aif") : Path.ChangeExtension(Utils.GetTempFileName(), ".wav");
			// originalDeleted marks the point after which the original is gone; from then on the
			// finally blocks keep the temporary file instead of deleting it.
			bool originalDeleted = false;
			// Holds the file's iXML chunk, if one exists, so that it can be written after the new
			// metadata.
			Chunk smpl = null;

			if (!isAif)
            {
                int oFileLength = 0;
                int nFileLength = 0;

                WaveStreamReader wav = null;
                try
                {
                    // The original is read again through WaveStreamReader rather than from
                    // chunkList, while the new file is written from scratch.
                    using (writer = new BinaryWriter(File.Open(tempFile, FileMode.Create)))
                    {
                        using (wav = new WaveStreamReader(this.fileName))
                        {
                            WAVHDR hdr = Utils.WaveHeaderFill(wav);

                            // Same alignment rule as in Append, taken from the freshly read
                            // header.
                            int align = (int)(hdr.wBlockAlign % 2 != 0 ? hdr.wBlockAlign + 1 : hdr.wBlockAlign);

                            // The cue is aligned here so that its len is final before it is
                            // counted in nFileLength below.
                            if (cueChunk != null)
                            {
                                cueChunk.aligment = align;
                                cueChunk.Align();
                            }

                            // The header is written first; the sizes it contains are filled in at
                            // the end, once they are known.
                            Utils.WaveHeaderdWrite(writer, hdr);
                            uint dataSize = 0;

                            foreach (Chunk chunk in wav.chunkList)
                            {
                                // The fmt chunk is written by WaveHeaderdWrite, and the LIST and
                                // (when a new one is given) cue and smpl chunks are written again from
                                // the new values after the loop, so the old copies are dropped here.
                                if ((chunk.signature.ToLower().CompareTo("cue ") == 0 && cueChunk != null) || chunk.signature.ToLower().CompareTo("list") == 0 || (chunk.signature.ToLower().CompareTo("smpl") == 0 && smplChunk != null) || chunk.signature.ToLower().CompareTo("fmt ") == 0)
                                {
                                    continue;
                                }

                                if (chunk.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // oFileLength receives DataHeaderdWrite's return value and is
                                    // passed, together with the final sizes, to
                                    // WaveDataHeaderLengthdWrite at the end.
                                    oFileLength = Utils.DataHeaderdWrite(writer, hdr);
                                    byte[] data = new byte[READ_SIZE];
                                    int len;
                                    // Audio is copied in READ_SIZE blocks until the reader returns
                                    // 0, and dataSize totals the bytes copied.
                                    while ((len = wav.Read(data, 0, READ_SIZE)) > 0)
                                    {
                                        writer.Write(data, 0, len);
                                        dataSize += Convert.ToUInt32(len);
                                    }

                                    // An odd data length gets one zero pad byte that is counted in
                                    // dataSize, so 1001 bytes become 1002.
                                    if ((dataSize % 2) != 0)
                                    {
                                        byte nul = 0;
                                        writer.Write(nul);
                                        dataSize++;
                                    }
                                }
                                else if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                                {
                                    // The iXML chunk is held back here and written last, after the
                                    // new metadata chunks.
                                    smpl = chunk;
                                }
                                else if (chunk.signature.ToLower().CompareTo("r64m") == 0)
                                {
                                    // r64m chunks are dropped and not copied to the new file.
                                    continue;
                                }
                                else
                                {
                                    // Every other chunk is aligned and copied, and nFileLength
                                    // adds its 8-byte header plus its body.
                                    chunk.Align(align);
                                    chunk.Save(writer);
                                    nFileLength += chunk.len + 8;
                                }
                            }

                            wav.Close();
                            wav = null;
                            // A sampler chunk of 36 bytes or less is not written; when one is
                            // given, the old smpl chunk was already dropped in the loop above.
                            if (smplChunk != null && smplChunk.len > 36)
                            {
                                smplChunk.Align(align);
                                smplChunk.Save(writer);
                                nFileLength += smplChunk.len + 8;
                            }
                            // A cue of 4 bytes or less is not written, although the old cue was
                            // still dropped in the loop whenever cueChunk is not null.
                            if (cueChunk != null && cueChunk.len > 4)
                            {
                                cueChunk.Save(writer);
                                nFileLength += cueChunk.len + 8;
                            }

                            // lst is either the LIST given to Write or the file's own one from
                            // Open; the old LIST was always dropped in the loop, so this is the
                            // only copy written, and one of 4 bytes or less is left out.
                            if (this.isListExist && lst.len > 4) 
                            {
                                lst.Align(align);
                                lst.Save(writer);
                                nFileLength += lst.len + 8;
                            }

                            if (smpl != null)
                            {
                                smpl.Align(align);
                                smpl.Save(writer);
                                nFileLength += smpl.len + 8;
                            }

                            // cbSize from the fmt header counts extra format bytes; when it is
                            // non-zero, 2 more are added for the cbSize field itself, so cbSize 22
                            // adds 24.
                            int cbSize = (int)hdr.cbSize;
                            if (cbSize > 0)
                            {
                                cbSize += 2;
                            }

                            // RIFF size = dataSize + 44 − 8 + other chunks + extra fmt bytes,
                            // where 44 is the canonical header (RIFF, fmt and data headers) and 8
                            // the RIFF id and size. With dataSize 1000, nFileLength 120 and cbSize
                            // 0 it is 1156.
                            Utils.WaveDataHeaderLengthdWrite(writer, (uint)(dataSize + 44 - 8 + nFileLength + cbSize), dataSize, oFileLength);
                        }

                        // The writer is closed and nulled so the temporary file is complete before
                        // the move and the finally block does not close it again.
                        writer.Close();
                        writer = null;

                    }
                    // wav was already nulled inside the using block, so this close runs only if
                    // that point was not reached.
                    if(wav!=null)
                        wav.Close();
                        
                    // Check file
                    using (FileStream stream = File.Open(this.fileName, FileMode.Append, FileAccess.Write, FileShare.None))
                    {
                        stream.Close();
                    }

                    // Between this delete and the move, the updated content exists only in the
                    // temporary file; if the move fails, the finally block keeps that file and
                    // logs its path.
                    File.Delete(this.fileName);
                    originalDeleted = true;
                    File.Move(tempFile, this.fileName);

                }
                catch (Exception ex2)
                {
                    
                    // Any failure, including a locked original found by the exclusive open above,
                    // shows a mark, logs the exception and returns false.
                    WindowMain.self.SetMark("Marker Writing Error: 2");
                    Utils.LogWrite(LogEventType.Warning, "CueTransferWriter: Couldn't add cue to file" + Path.GetFileName(this.fileName) + "\n" + ex2.ToString());
                    return false;
                }
                finally
                {
                    if (wav != null)
                        wav.Close();

                    if (writer != null)
                        writer.Close();

                    // The finally block removes the temporary file whenever the move did not
                    // happen, including after any error, unless the original is already deleted:
                    // then the temporary file is the only copy and is kept.
                    if (File.Exists(tempFile) && originalDeleted)
                    {
                        Utils.LogWrite(LogEventType.Warning, "CueTransferWriter: Updated file kept as " + tempFile);
                    }
                    else if (File.Exists(tempFile))
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception ex3)
                        {
                            Utils.LogWrite(LogEventType.Warning, "CueTransferWriter: Couldn't delete temp. file " + tempFile + "\n" + ex3.ToString());
                        }
                    }
                }
            }
            else
            {
                // AIF
                BinaryReader reader = null;
                // length is the original's size and bounds every chunk read below.
                long length = 0;

                // The AIFF rebuild requires a cue chunk; without one, nothing is written and false
                // is returned.
                if (cueChunk == null)
                {
                    return false;
                }

                try
                {
                    // The writer is not in a using block; it is closed explicitly before the move,
                    // or by the finally block after an error.
                    writer = new BinaryWriter(File.Open(tempFile, FileMode.Create));

                    using (reader = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
                    {
                        length = reader.BaseStream.Length;

                        byte[] signature = reader.ReadBytes(4);
                        StringBuilder sb = new StringBuilder();

                        for (int i = 0; i < signature.Length; i++)
                        {
                            if (signature[i] == 0)
                            {
                                break;
                            }
                            sb.Append(Convert.ToChar(signature[i]).ToString());
                        }

                        string sig = sb.ToString();

                        if (sig.ToUpper().CompareTo("FORM") != 0)
                        {
                            WindowMain.ShowError("CueTransferWriter: File has wrong structure or corrupted!", fileName);
                            return false;
                        }

                        UInt32 flen = reader.ReadUInt32();
                        UInt32 len = Endian.SwapUInt32(flen);

                        // The original FORM size is copied unchanged for now and patched at offset
                        // 4 once the new length is known.
                        writer.Write(signature);
                        writer.Write(flen);

                        signature = reader.ReadBytes(4);
                        sb.Clear();

                        for (int i = 0; i < signature.Length; i++)
                        {
                            if (signature[i] == 0)
                            {
                                break;
                            }
                            sb.Append(Convert.ToChar(signature[i]).ToString());
                        }

                        sig = sb.ToString();

                        // Early returns inside the try still run the finally block, which deletes
                        // the partial temporary file because the original was not deleted.
                        if (sig.ToUpper().CompareTo("AIFF") != 0 && sig.ToUpper().CompareTo("AIFC") != 0)
                        {
                            WindowMain.ShowError("CueTransferWriter: Not found AIFx chunk", fileName);
                            return false;
                        }

                        writer.Write(signature);

                        bool go = true;
                        uint clen = 0;
                        do
                        {
                            long curPos = reader.BaseStream.Seek(0, SeekOrigin.Current);

                            if (curPos < length)
                            {
                                // Get Chunk Name;
                                byte[] ind = reader.ReadBytes(4);
                                curPos += ind.Length;

                                if (curPos < length)
                                {
                                    // Get Chunk Name
                                    StringBuilder sb2 = new StringBuilder();
                                    for (int i = 0; i < ind.Length; i++)
                                    {
                                        if (ind[i] == 0)
                                        {
                                            break;
                                        }
                                        sb2.Append(Convert.ToChar(ind[i]).ToString());
                                    }

                                    sig = sb2.ToString();

                                    // Get Chunk Length 
                                    UInt32 alen = reader.ReadUInt32();
                                    clen = Endian.SwapUInt32(alen);
                                    curPos += 4;

                                    if (curPos < length)
                                    {
                                        // A chunk that claims more bytes than remain is not
                                        // copied.
                                        if (curPos + clen <= length)
                                        {
                                            // SSND is streamed in blocks rather than loaded, with
                                            // its original big-endian header copied first.
                                            if (sig.ToUpper().CompareTo("SSND") == 0)
                                            {
                                                writer.Write(ind);
                                                writer.Write(alen);
                                                int size = READ_SIZE;
                                                uint bytes = 0;

                                                byte[] data = new byte[READ_SIZE];

                                                // The first read is READ_SIZE, or the whole chunk if
                                                // smaller; clen 500000 reads 196608, then 196608,
                                                // then the remaining 106784.
                                                size = (clen - size > 0 ? (int)size : (int)clen);

                                                int len2;
                                                while ((len2 = reader.Read(data, 0, size)) > 0)
                                                {
                                                    writer.Write(data, 0, len2);
                                                    bytes += (uint)len2;
                                                    if (bytes >= clen)
                                                    {
                                                        break;
                                                    }
                                                    size = ((clen - bytes) >= size ? (int)size : (int)(clen - bytes));
                                                }
                                            }
                                            else
                                            {
                                                // Chunks other than SSND that are larger than
                                                // 4194304 bytes (4 MiB) are skipped over and not
                                                // copied to the new file.
                                                if (clen > 4194304)
                                                {
                                                    reader.BaseStream.Seek(clen, SeekOrigin.Current);
                                                }
                                                else
                                                {
                                                    // load to memory
                                                    byte[] data = reader.ReadBytes((int)clen);

                                                    // Old CUE and LIST chunks are left out because new
                                                    // ones are written after the loop; every other chunk
                                                    // is copied with its original header.
                                                    if ((sig.ToUpper().CompareTo("CUE ") != 0 && sig.ToUpper().CompareTo("LIST") != 0))
                                                    {
                                                        writer.Write(ind);
                                                        writer.Write(alen);
                                                        writer.Write(data);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The loop advances by the declared chunk length only to decide when
                            // to stop; the stream itself has already moved past the chunk through
                            // the read, copy or seek above, and steps over the pad byte after an
                            // odd length here, which a copied chunk keeps.
                            reader.BaseStream.Seek(clen % 2, SeekOrigin.Current);
                            if (writer.BaseStream.Position % 2 != 0)
                                writer.Write((byte)0);
                            // curPos already points past the header, so adding the declared length
                            // gives the chunk's end, which is compared with the file length.
                            curPos += clen;
                            if (curPos >= length)
                            {
                                go = false;
                            }
                        }
                        while (go);

                        reader.Close();

                    }

                    // The LIST chunk written is the one given or, without one, the file's own;
                    // with neither, none is written.
                    if (this.isListExist)
                    {
                        // The length field counts the pad byte: an lst.len of 37 is written as 38,
                        // followed by one zero byte.
                        int len4 = lst.len;
                        int pad = len4 % 2;

                        if (pad != 0)
                        {
                            len4++;
                        }

                        /*
                         *  Info Chunks 
                         */

                        StringBuilder sb3 = new StringBuilder(lst.signature);
                        // The first four characters of the LIST signature form its header id, one
                        // byte each.
                        for (int i = 0; i < 4; i++)
                        {
                            writer.Write(Convert.ToByte(sb3[i]));
                        }

                        writer.Write(Endian.SwapUInt32((UInt32)len4));
                        writer.Write(lst.data);

                        if (pad != 0)
                        {
                            byte nul = 0;
                            writer.Write(nul);
                        }
                    }

                    /*
                    * Marker Chunks
                    */

                    int len3 = cueChunk.len;
                    // The cue chunk is written last in the same way, big-endian with an even
                    // length, so len 21 becomes 22 followed by a zero byte.
                    int pad3 = len3 % 2;

                    if (pad3 != 0)
                    {
                        len3++;
                    }

                    StringBuilder sb4 = new StringBuilder(cueChunk.signature);
                    for (int i = 0; i < 4; i++)
                    {
                        writer.Write(Convert.ToByte(sb4[i]));
                    }

                    writer.Write(Endian.SwapUInt32((UInt32)len3));
                    writer.Write(cueChunk.data);

                    if (pad3 != 0)
                    {
                        byte nul = 0;
                        writer.Write(nul);
                    }

                    // The FORM size is the temporary file's length minus its 8-byte header,
                    // written big-endian at offset 4.
                    UInt32 flen2 = (UInt32)writer.Seek(0, SeekOrigin.End);
                    flen2 -= 8;

                    writer.Seek(4, SeekOrigin.Begin);
                    writer.Write(Endian.SwapUInt32(flen2));

                    // The writer is closed and nulled before the move so that the temporary file
                    // is complete and released.
                    writer.Close();

                    writer = null;

                    if (reader != null)
                        reader.Close();

                    // As in the WAV branch, the original is deleted before the move; if the move
                    // then fails, the finally block keeps the temporary file and logs its path.
                    File.Delete(this.fileName);
                    originalDeleted = true;
                    File.Move(tempFile, this.fileName);
                
                }
                catch (Exception ex3)
                {
                    // Any failure shows an error with the exception text and returns false; the
                    // finally block then closes both streams and removes the temporary file unless
                    // the original is gone.
                    WindowMain.ShowError("CueTransferWriter: Couldn't add chunk to file", Path.GetFileName(this.fileName), ex3.ToString());
                    return false;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();

                    if (writer != null)
                        writer.Close();

                    if (File.Exists(tempFile) && originalDeleted)
                    {
                        Utils.LogWrite(LogEventType.Warning, "CueTransferWriter: Updated file kept as " + tempFile);
                    }
                    else if (File.Exists(tempFile))
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception ex4)
                        {
                            Utils.LogWrite(LogEventType.Warning, "CueTransferWriter: Couldn't delete temporary file " + tempFile + "\n" + ex4.Message);
                        }
                    }
                }

            }
            // Reached only after either rebuild has moved its temporary file over the original.
            return true;

		}
	}
}
