/*
 * Reads the chunk list of a WAV or AIFF file, keeps its broadcast-extension (bext) chunk for
 * editing, and rewrites the file so that a new bext chunk follows the file header directly. Open
 * has to succeed first. It scans the chunks, records where bext sits, and for a WAV without one it
 * builds a bext from the file name and any iXML BWF fields. FillFromRecord or the Bext property
 * then change the held chunk. Write copies the file chunk by chunk into a temp file, with the new
 * bext, a regenerated iXML and optional axml and id3 chunks, then deletes the original and moves
 * the temp into its place. Close and Dispose only reset the per-file state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ElveZo.Chunks.Writers
{
    //The class use only for transfer bext from one asset file to another
    public class BextTransferWriter : IDisposable
    {
        /// <summary>
        /// Holds the path only after a successful Open. Write uses it to pick the WAV or AIFF
        /// branch and to reopen the file.
        /// </summary>
        private string fileName;
        /// <summary>
        /// Buffer size for streaming audio, 196,608 bytes per read, so the data or SSND chunk is
        /// never loaded into memory whole.
        /// </summary>
        private const int READ_SIZE = 192 * 1024;
        /// <summary>
        /// Write sets this from the file extension, and Clear resets it to UNKNOWN.
        /// </summary>
        private BextWriterSource sourceType;
        private const string className = "BextTransferWriter";

        /// <summary>
        /// Open replaces this with a fresh BextChunk before it scans, so it is non-null after any
        /// Open that passes the file-type checks. Write replaces it with a BextChunk built from its
        /// argument.
        /// </summary>
        private BextChunk bext;         //new or from current file
        /// <summary>
        /// Position of the bext chunk in chunkList, or -1 when the file has none.
        /// </summary>
        private int index;
        /// <summary>
        /// True when the file had a bext chunk, or when Open built one from iXML BWF fields and
        /// appended it.
        /// </summary>
        private bool exists;
        /// <summary>
        /// Set when the found bext is the final chunk, or when a bext built from iXML is appended
        /// at the end of chunkList.
        /// </summary>
        private bool last;              //is last chunk in chunkList?
        /// <summary>
        /// Write refuses to run unless this is true. Only the end of a successful Open sets it.
        /// </summary>
        private bool open;
        public string FileName 
        {
            get { return fileName; }
        }

        /// <summary>
        /// Open fills wav for WAV files and comm for AIFF files. Clear resets neither, so after
        /// reopening another file they can still hold values from the earlier one.
        /// </summary>
        private WAVHDR wav;
        private CommChunk comm;
        /// <summary>
        /// Chunks in the order Open read them. For a WAV file the data entry's len is overwritten
        /// with the reader's Length.
        /// </summary>
        private List<Chunk> chunkList;

        /// <summary>
        /// Decide whether Write emits a regenerated iXML chunk and keeps existing id3 and axml
        /// chunks. The constructor sets all three to true.
        /// </summary>
        public bool isIxmlWriteable { get; set; }
        public bool isId3Writeable { get; set; }
        public bool isAxmlWriteable { get; set; }

        public BextTransferWriter()
        {
            // The list must exist before Clear runs, because Clear calls chunkList.Clear.
            chunkList = new List<Chunk>();
            isIxmlWriteable = isId3Writeable = isAxmlWriteable = true;
            
            Clear();
        }

        /// <summary>
        /// Resets every per-file field so that a later Open starts from an empty chunk list, with
        /// no bext, index -1 and not open.
        /// </summary>
        public void Clear()
        {
            fileName = "";
            sourceType = BextWriterSource.UNKNOWN;
            bext = null;
            index = -1;
            last = false;
            exists = false;
            open = false;
            chunkList.Clear();
        }

        public void Close()
        {
            Clear();
        }

        /// <summary>
        /// Loads a WAV or AIFF file's chunk list and bext. It returns false for names starting with
        /// "http", for other file types, on any read exception, and when the file has at most one
        /// chunk. Only a true result leaves the object open for Write.
        /// </summary>
        public bool Open(string fName)
        {
            // The prefix test is case-sensitive and runs before Clear, so a rejected name leaves
            // the previously opened file's state in place.
            if (fName.StartsWith("http"))
                return false;

            Clear();         //for several times open

            // Set exactly when an iXML chunk is seen, together with ixmlChunk, so the BWF copy
            // below can rely on ixmlChunk being non-null.
            bool trans_bext = false;    //flag of finding txt_bext in the wav file
            iXmlChunk ixmlChunk = null;

            if (!Utils.isWaveFile(fName) && !Utils.isAiffFile(fName))
                return false;

            int i = 0;
            // A fresh chunk is needed because, when no bext chunk is found, it is filled from the
            // file name or iXML and can be appended as a new chunk.
            this.bext = new BextChunk();
            int numChunk;

            if (Utils.isWaveFile(fName))
            {
                WaveStreamReader reader = null;
                try
                {
                    using (reader = new WaveStreamReader(fName))
                    {
                        numChunk = reader.chunkList.Count;
                        wav = Utils.WaveHeaderFill(reader);
                       
                        foreach (Chunk ch in reader.chunkList)
                        {
                            // Signatures are compared case-insensitively. If a file holds several
                            // bext chunks, the last one wins for both bext and index.
                            if (ch.signature.ToLower().CompareTo("bext") == 0)
                            {
                                bext = new BextChunk(ch);
                                index = i;
                                exists = true;
                            }
                            else if (ch.signature.ToLower().CompareTo("ixml") == 0)
                            {
                                ixmlChunk = new iXmlChunk(ch);
                                trans_bext = true;
                            }
                            else if (ch.signature.ToLower().CompareTo("data") == 0)
                            {
                                // The data entry is resized to the reader's Length instead of
                                // keeping the size parsed from the chunk header.
                                ch.len = (int)reader.Length;
                            }
                            chunkList.Add(ch);
                            i++;
                        }

                        // A file with zero or one chunk is rejected. Returning inside the using
                        // block still disposes the reader and runs the finally block.
                        if (numChunk <= 1)
                            return false;

                        // With no bext, index is -1, so index + 1 is 0. That can only equal
                        // numChunk when it is 0, which the check above already rejected.
                        if (index + 1 == numChunk)
                            last = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during the WAV scan is reported through SetMark and ends Open
                    // with false, leaving the state cleared.
                    WindowMain.self.SetMark("BextTransferWriter: Read Error 3!");
                    return false;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }
            }
            else if (Utils.isAiffFile(fName))
            {
                // AIFF is parsed by hand. Its identifiers are four ASCII bytes and its sizes are
                // big-endian.
                BinaryReader reader = null;
                long AIFSize = 0;

                try
                {
                    using (reader = new BinaryReader(new FileStream(fName, FileMode.Open, FileAccess.Read)))
                    {
                        AIFSize = reader.BaseStream.Length;

                        // The identifier is built byte by byte and stops at the first zero byte.
                        // It must read FORM in any letter case.
                        byte[] array3 = reader.ReadBytes(4);
                        StringBuilder sb = new StringBuilder();
                        string signature = "";

                        for (int j = 0; j < array3.Length; j++)
                        {
                            if (array3[j] == 0)
                                break;
                            sb.Append(Convert.ToChar(array3[j]).ToString());
                        }
                        signature = sb.ToString();

                        if (signature.ToUpper().CompareTo("FORM") != 0)
                        {
                            WindowMain.self.SetMark("BextTransferWriter: File have wrong structure or corrupted! " + Path.GetFileName(fName));
                            return false;
                        }

                        // BinaryReader reads little-endian, so the value is byte-swapped. For
                        // example, bytes 00 00 10 00 read as 0x00100000 and swap to 4096.
                        uint wavSize = reader.ReadUInt32();
                        uint SizeOfAIF = Endian.SwapUInt32(wavSize);
                        // The form type must be AIFF or AIFC, again compared without regard to
                        // case.
                        byte[] array4 = reader.ReadBytes(4);

                        sb = new StringBuilder();
                        for (int j = 0; j < array4.Length; j++)
                        {
                            if (array4[j] == 0)
                                break;
                            sb.Append(Convert.ToChar(array4[j]).ToString());
                        }
                        signature = sb.ToString();

                        if ((signature.ToUpper().CompareTo("AIFF") != 0) && (signature.ToUpper().CompareTo("AIFC") != 0))
                        {
                            WindowMain.self.SetMark("BextTransferWriter:  Not found AIFx chunk " + Path.GetFileName(fName));
                            return false;
                        }

                        // Walks chunks from offset 12 until the computed position reaches the file
                        // length.
                        bool isTrue = true;
                        uint AIFchunkSize = 0;
                        do
                        {
                            // fChunkPosition keeps the offset of the chunk's own header, which is
                            // handed to the Chunk constructor.
                            long index1 = reader.BaseStream.Seek(0L, SeekOrigin.Current);
                            long fChunkPosition = index1;

                            if (index1 < AIFSize)
                            {
                                byte[] array5 = reader.ReadBytes(4);
                                index1 += array5.Length;

                                // A size field is read only when at least one byte remains after
                                // the identifier.
                                if (index1 < AIFSize)
                                {
                                    StringBuilder sb2 = new StringBuilder();
                                    for (int j = 0; j < array5.Length; j++)
                                    {
                                        if (array5[j] == 0)
                                            break;
                                        sb2.Append(Convert.ToChar(array5[j]).ToString());
                                    }
                                    signature = sb2.ToString();

                                    uint chunkSize = reader.ReadUInt32();
                                    AIFchunkSize = Endian.SwapUInt32(chunkSize);

                                    index1 += 4;
                                    // The body is read only when it fits inside the file. For
                                    // example, a header ending at offset 100 with size 50 needs a
                                    // file of at least 150 bytes.
                                    if ((index1 < AIFSize) && (index1 + AIFchunkSize <= AIFSize))
                                    {
                                        byte[] chunkData = reader.ReadBytes((int)AIFchunkSize);

                                        // A zero-size chunk is consumed but not added, so it does
                                        // not count toward numChunk or index.
                                        if (AIFchunkSize != 0)
                                        {
                                            Chunk newChunk = new Chunk(fChunkPosition, signature, chunkData);

                                            // bext and iXML are detected as in the WAV branch, and
                                            // COMM is kept for AIFF only.
                                            if (newChunk.signature.ToLower().CompareTo("bext") == 0)
                                            {
                                                bext = new BextChunk(newChunk);
                                                index = i;
                                                exists = true;
                                            }
                                            else if (newChunk.signature.ToLower().CompareTo("ixml") == 0)
                                            {
                                                ixmlChunk = new iXmlChunk(newChunk);
                                                trans_bext = true;
                                            }
                                            else if (newChunk.signature.ToLower().CompareTo("comm") == 0)
                                            {
                                                comm = new CommChunk(newChunk);
                                            }
                                            // i counts only chunks that were added, so index
                                            // always matches the chunk's position in chunkList.
                                            chunkList.Add(newChunk);
                                            i++;
                                        }
                                    }
                                }
                            }

                            // The position advances by the declared size and the pad byte after
                            // an odd size, not by what was actually read. After a chunk that did
                            // not fit, the loop still ends because index1 reaches AIFSize.
                            index1 += AIFchunkSize + AIFchunkSize % 2;
                            reader.BaseStream.Seek(index1, SeekOrigin.Begin);
                            if (index1 >= AIFSize)
                                isTrue = false;

                        } while (isTrue);

                        // Here the count comes from the added chunks, while the WAV branch takes
                        // it from the reader's own list.
                        numChunk = chunkList.Count;
                        if (numChunk <= 1)
                            return false;

                        if (index + 1 == numChunk)
                            last = true;
                    }
                }
                catch (Exception ex)
                {
                    WindowMain.self.SetMark("BextTransferWriter: Read Error 1!");
                    return false;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();
                }

            }
            else
            {
                throw new Exception(className +
                   String.Format(".Open() implemented for WAV/AIFF files only!\r\n{0}", fName));
            }

            // Without a bext chunk the description defaults to the file name without its
            // extension, so "take01.wav" gives "take01".
            if (!exists) 
            {
                bext.Description = Path.GetFileNameWithoutExtension(fName);

                // Only WAV files copy iXML BWF fields. For AIFF the default bext keeps just the
                // description and is not added to chunkList.
                if(trans_bext && Utils.isWaveFile(fName))
                {
                    bool flag = false;
                    uint utmp;
                    bool btmp = false;

                    // Each non-empty text field is copied and sets flag. The two time reference
                    // halves are parsed as UInt32, ignored when parsing fails, and never set flag,
                    // so a time reference alone does not make the chunk count as existing.
                    if (ixmlChunk.BWF_Description.Length > 0)
                    {
                        bext.Description = ixmlChunk.BWF_Description;
                        flag = true;
                    }

                    if (ixmlChunk.BWF_Orig_Date.Length > 0)
                    {
                        bext.OriginationDate = ixmlChunk.BWF_Orig_Date;
                        flag = true;
                    }

                    if (ixmlChunk.BWF_Orig_Time.Length > 0)
                    {
                        bext.OriginationTime = ixmlChunk.BWF_Orig_Time;
                        flag = true;
                    }

                    if (ixmlChunk.BWF_TimeReferenceHigh.Length > 0)
                    {
                        btmp = UInt32.TryParse(ixmlChunk.BWF_TimeReferenceHigh, out utmp);
                        if (btmp)
                            bext.TimeReferenceHigh = utmp;
                    }

                    if (ixmlChunk.BWF_TimeReferenceLow.Length > 0)
                    {
                        btmp = UInt32.TryParse(ixmlChunk.BWF_TimeReferenceLow, out utmp);
                        if (btmp)
                            bext.TimeReferenceLow = utmp;
                    }

                    if (ixmlChunk.BWF_Originator_Ref.Length > 0)
                    {
                        bext.OriginatorReference = ixmlChunk.BWF_Originator_Ref;
                        flag = true;
                    }

                    if (ixmlChunk.BWF_Originator.Length > 0)
                    {
                        bext.Originator = ixmlChunk.BWF_Originator;
                        flag = true;
                    }

                    if (ixmlChunk.BWF_Coding_History.Length > 0)
                    {
                        bext.CodingHistory = ixmlChunk.BWF_Coding_History;
                        flag = true;
                    }

                    // When at least one text field was copied, the new bext is appended as the
                    // final chunk and treated as present.
                    if (flag)
                    {
                        exists = true;
                        chunkList.Add(bext);
                        last = true;
                    }
                }
            }

            // Only here do open and fileName get set, so every earlier return leaves the object
            // closed and cleared.
            open = true;
            fileName = fName;

            return true;
        }

        /// <summary>
        /// Returns the held chunk itself, so changes made through it are what the parameterless
        /// Write saves.
        /// </summary>
        public BextChunk Bext
        {
            get { return bext; }
        }

        //for ADBEditor fields list
        public static bool CheckFieldInList(string fieldName) 
        {
            bool b = false;

            // The name is lowercased and its spaces become underscores, so "Originator Ref"
            // matches "originator_ref". The five accepted names are the keys FillFromRecord reads.
            switch (fieldName.ToLower().Replace(" ", "_"))
            {
                case "description":
                    b = true;
                    break;
                case "original_date":
                    b = true;
                    break;
                case "originator":
                    b = true;
                    break;
                case "originator_ref":
                    b = true;
                    break;
                case "timecode":
                    b = true;
                    break;
            }
            return b;
        }

        /// <summary>
        /// Rewrites the opened file with a bext built from bextChunk, going through a temp file.
        /// Failures are logged and return false, except a null argument, which throws.
        /// </summary>
        public bool Write(Chunk bextChunk)
        {
            if (bextChunk == null)
                throw new ArgumentNullException("bextChunk");

            // Write needs a prior successful Open, because fileName and the scanned state come
            // from it.
            if (!open) 
            {
                Utils.LogWrite(LogEventType.Error, "BextTransferWriter: try to write chunk in not opened file " + Path.GetFileName(fileName));
                return false;
            }

            // The format is decided again from the file name. Any other type is logged and
            // rejected before anything on disk changes.
            if (Utils.isWaveFile(fileName))
            {
                sourceType = BextWriterSource.WAVE;
            }
            else if (Utils.isAiffFile(fileName))
            {
                sourceType = BextWriterSource.AIFF;
            }
            else
            {
                sourceType = BextWriterSource.ENCODED;
                Utils.LogWrite(LogEventType.Error, "BextTransferWriter: unsupported file type: " + Path.GetExtension(fileName));
                return false;
            }
            bext = new BextChunk(bextChunk); //make a deep copy of our BextChunk                   

            //set file to writable if it's readonly
            try
            {
                // The read-only flag is cleared because the original is deleted and replaced
                // later. If that fails, Write stops before any temp file exists.
                FileInfo fi = new FileInfo(fileName);
                if (fi.IsReadOnly)
                    fi.IsReadOnly = false;
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, className +
                    string.Format(": Couldn't set writable attribute for file {0}\n{1}", Path.GetFileName(fileName), ex.ToString()));
                return false;
            }

            #region WAVE
            string path = fileName;
            // True for AIFF. It picks both the temp file's extension and which of the two branches
            // below runs.
            bool useBHTemp = Utils.isAiffFile(path); // use extended ElveZo temp.file.name
            BinaryWriter bwriter = null;

            string tempFile = useBHTemp ? Path.ChangeExtension(Utils.GetTempFileName(), ".aif") : Path.ChangeExtension(Utils.GetTempFileName(), ".wav");
            // Tells the finally block whether the temp file is now the only copy and must be kept.
            bool originalDeleted = false;

            if (!useBHTemp)
            {
                DateTime dtStart = DateTime.Now;
                UInt32 uDataSize = 0;
                int dataHeaderLen = 0;
                int WAVDataLen = 0;
                WaveStreamReader reader = null;

                try
                {
                    using (bwriter = new BinaryWriter(File.Open(tempFile, FileMode.Create)))
                    {
                        Chunk iXMLChunk = null;
                        using (reader = new WaveStreamReader(path))
                        {
                            //write WAVE header to file
                            bext.CodingHistory = bext.CodingHistory.Trim();
                            // A marker line chosen by isLocalCloud is appended to CodingHistory at
                            // most once, since Contains prevents repeats. An empty history becomes
                            // just the marker.
                            if (WindowMain.self.isLocalCloud) 
                            {
                                if (bext.CodingHistory.Length > 0)
                                {
                                    if (!bext.CodingHistory.Contains("ElveZo CloudPack"))
                                        bext.CodingHistory += "\r\nElveZo CloudPack";
                                }
                                else
                                    bext.CodingHistory = "ElveZo CloudPack";
                            } else
                            {
                                if (bext.CodingHistory.Length > 0)
                                {
                                    if (!bext.CodingHistory.Contains("ElveZo Injected"))
                                        bext.CodingHistory += "\r\nElveZo Injected";
                                }
                                else
                                    bext.CodingHistory = "ElveZo Injected";
                            }
                            // When isUniqueFilename is set, the UMID is emptied before the chunk
                            // is written.
                            if (WindowMain.self.isUniqueFilename)
                            {
                                bext.UMID = "";
                            }

                            WAVHDR wavHeader = Utils.WaveHeaderFill(reader);
                            // Chunks are aligned to the block align rounded up to even.
                            // wBlockAlign 3 gives 4, and 4 stays 4.
                            int chunkAlign = (int)(wavHeader.wBlockAlign % 2 == 0 ?
                                wavHeader.wBlockAlign : wavHeader.wBlockAlign + 1);

                            bext.aligment = chunkAlign;
                            bext.Align(0); //align BEXT chunk to 0                            
                            // The header goes first and the new bext right after it, so the
                            // rewritten file always has bext ahead of every copied chunk.
                            Utils.WaveHeaderdWrite(bwriter, wavHeader); //align of wav.data==0 as well

                            bext.Save(bwriter);
                            // WAVDataLen collects len plus 8 for every non-data chunk written,
                            // which feeds the RIFF size computed after the loop.
                            WAVDataLen += bext.len + 8;
                            //for each chunk in source file
                            foreach (Chunk ch in reader.chunkList)
                            {
                                if (ch.signature.ToLower().CompareTo("bext") == 0)
                                {
                                    // The source bext is skipped because the new one has already
                                    // been written and counted.
                                    continue;
                                }
                                else if (ch.signature.ToLower().CompareTo("fmt ") == 0)
                                    continue;
                                else if (ch.signature.ToLower().CompareTo("data") == 0)
                                {
                                    // The length this returns is passed later to
                                    // WaveDataHeaderLengthdWrite, together with the final data
                                    // size.
                                    dataHeaderLen = Utils.DataHeaderdWrite(bwriter, wavHeader); //WAVE Data chunk header
                                    byte[] data = new byte[READ_SIZE];
                                
                                    int readThisTime;

                                    // Audio is streamed from the reader in READ_SIZE pieces until
                                    // a read returns 0, and uDataSize counts every byte written.
                                    while ((readThisTime = reader.Read(data, 0, READ_SIZE)) > 0)
                                    {
                                        bwriter.Write(data, 0, readThisTime);
                                        uDataSize += Convert.ToUInt32(readThisTime);
                                    }
                                    // An odd data length gets one zero pad byte, which also counts
                                    // in uDataSize. For example, 1001 bytes become 1002.
                                    if (uDataSize % 2 !=0)
                                    {
                                        byte b = 0; // to even block
                                        bwriter.Write(b);
                                        uDataSize += 1;
                                    }
                                    continue;
                                }
                                else if (ch.signature.ToLower().CompareTo("ixml") == 0)
                                    continue;
                                else if (ch.signature.ToLower().CompareTo("axml") == 0)
                                {
                                    // axml and id3 chunks are dropped when their flag is false.
                                    // Otherwise they fall through to the generic copy below, like
                                    // every unmatched chunk.
                                    if (!isAxmlWriteable)
                                        continue;
                                }
                                else if (ch.signature.ToLower().CompareTo("id3 ") == 0)
                                {
                                    if (!isId3Writeable)
                                        continue;
                                }
                                // Each kept chunk is aligned to chunkAlign before saving, and its
                                // len plus 8 is added to the RIFF total.
                                ch.Align(chunkAlign);
                                ch.Save(bwriter);
                                WAVDataLen += ch.len + 8;
                            }

                            // The loop skipped every iXML chunk, so this is the only iXML written.
                            // The lookup matches "iXML" exactly, so a differently cased source
                            // chunk is replaced by a new empty iXmlChunk carrying only the bext
                            // fields.
                            if (isIxmlWriteable)
                            {
                                iXMLChunk = reader.chunkList.Find((x) => x.signature == "iXML");
                                iXmlChunk ixmlChunk = iXMLChunk != null ? new iXmlChunk(iXMLChunk) : new iXmlChunk();
                                ixmlChunk.BWF_Add(bext);

                                ixmlChunk.Align(chunkAlign);
                                ixmlChunk.Save(bwriter);
                                WAVDataLen += ixmlChunk.len + 8;
                            }

                            // The reader must be closed before the original can be deleted.
                            // Setting it to null stops the later checks from closing it again.
                            reader.Close();
                            reader = null;
                            // A nonzero extension size adds 2 for the cbSize field itself. For
                            // example, 22 becomes 24 in the RIFF size sum.
                            int cbSize = wavHeader.cbSize;
                            if (cbSize > 0)
                                cbSize = cbSize + 2;

                            // The RIFF size is derived from pieces instead of being read back from
                            // the stream. Here 44 is the canonical header (RIFF, fmt and data
                            // headers), minus 8 for "RIFF" and the size field. Every other chunk
                            // written, the bext included, adds its length plus 8. cbSize adds 2
                            // for its own field when the format has an extension. With 1000 data
                            // bytes, WAVDataLen 700 and cbSize 0, the value is 1736.
                            Utils.WaveDataHeaderLengthdWrite(bwriter,
                                (uint)(uDataSize + 44 - 8 + WAVDataLen + cbSize),
                                uDataSize,
                                 dataHeaderLen); 

                            // Closing here flushes the temp file before delete and move. The null
                            // stops finally from closing it twice.
                            bwriter.Close();
                            bwriter = null;
                        }

                        if (reader != null)
                        {
                            reader.Close();
                        }

                        // The original is replaced only after the complete temp file has been
                        // written and closed. A failure before this point leaves the original
                        // untouched. If Delete succeeds but Move fails, the file survives only as
                        // the temp, which the finally block then keeps.
                        File.Delete(path); //delete the original file
                        originalDeleted = true;
                        File.Move(tempFile, path); //rename the new file to the original name
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, "BextTransferWriter: Couldn't add chunk to file" +
                        Path.GetFileName(path) + "\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (reader != null)
                        reader.Close();

                    if (bwriter != null)
                        bwriter.Close();

                    // If the original is already gone, the temp is the only copy and is kept with
                    // a warning. Otherwise a leftover temp is deleted, and a failure to delete is
                    // only logged.
                    if (File.Exists(tempFile) && originalDeleted)
                    {
                        Utils.LogWrite(LogEventType.Warning, "BextTransferWriter: Updated file kept as " + tempFile);
                    }
                    else if (File.Exists(tempFile))
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Warning, "BextTransferWriter: Couldn't delete temp. file " + tempFile + "\n" + ex.ToString());
                        }
                    }
                }
            }
            #endregion
            #region AIFF
            else
            {
                // The AIFF branch copies the file itself with a BinaryReader and writes big-endian
                // sizes directly.
                BinaryReader breader = null;
                long AIFSize = 0;

                try
                {
                    // The writer is not in a using block. It is closed explicitly after the copy,
                    // or by finally on an early return or an exception.
                    bwriter = new BinaryWriter(File.Open(tempFile, FileMode.Create));
                    iXmlChunk ixmlChunk = null;

                    using (breader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read)))
                    {
                        AIFSize = breader.BaseStream.Length;

                        byte[] identifier = breader.ReadBytes(4);

                        StringBuilder sb = new StringBuilder();
                        string signature = "";

                        for (int i = 0; i < identifier.Length; i++)
                        {
                            if (identifier[i] == 0)
                                break;
                            sb.Append(Convert.ToChar(identifier[i]).ToString());
                        }
                        signature = sb.ToString();

                        if (signature.ToUpper().CompareTo("FORM") != 0)
                        {
                            Utils.LogWrite(LogEventType.Warning, "BextTransferWriter: File has wrong structure or corrupted " + Path.GetFileName(path));
                            return false;
                        }

                        uint wavSize = breader.ReadUInt32();
                        uint SizeOfAIF = Endian.SwapUInt32(wavSize);
                        // FORM and its original size are copied as they are. The size is
                        // overwritten at offset 4 once the final length is known.
                        bwriter.Write(identifier);
                        bwriter.Write(wavSize);
                        byte[] wavHeader = breader.ReadBytes(4); 

                        sb = new StringBuilder();
                        for (int i = 0; i < wavHeader.Length; i++)
                        {
                            if (wavHeader[i] == 0)
                                break;
                            sb.Append(Convert.ToChar(wavHeader[i]).ToString());
                        }
                        signature = sb.ToString();

                        if ((signature.ToUpper().CompareTo("AIFF") != 0) && (signature.ToUpper().CompareTo("AIFC") != 0))
                        {
                            Utils.LogWrite(LogEventType.Warning, "BextTransferWriter: Not found AIFx chunk " + Path.GetFileName(path));
                            return false;
                        }
                        
                        bwriter.Write(wavHeader);

                        // The bext size is rounded up to even, and the size field holds that
                        // padded value. A len of 603 is written as 604, followed by one zero byte
                        // after the data.
                        int bextClkSize = bext.len;
                        int bextTmpSize = bextClkSize % 2;
                        if (bextTmpSize != 0)
                            bextClkSize = bextClkSize + 1;

                        // The first four characters of the signature are written as single bytes,
                        // so the signature must have at least four characters.
                        StringBuilder builder = new StringBuilder(bext.signature);
                        for (int j = 0; j < 4; j++)
                        {
                            bwriter.Write(Convert.ToByte(builder[j])); ;
                        }
                        // The size is swapped to big-endian as AIFF requires.
                        bwriter.Write(Endian.SwapUInt32((uint)bextClkSize));

                        bwriter.Write(bext.data);
                        if (bextTmpSize != 0)
                        {
                            byte bb = 0;
                            bwriter.Write(bb);
                        }

                        bool isTrue = true;
                        uint aifChunkSize = 0;
                        do
                        {
                            // The walk uses the same bounds checks and advance rule as Open's AIFF
                            // scan.
                            long index1 = breader.BaseStream.Seek(0L, SeekOrigin.Current);
                            if (index1 < AIFSize)
                            {
                                byte[] chunkName = breader.ReadBytes(4);
                                index1 += chunkName.Length;
                                if (index1 < AIFSize)
                                {
                                    StringBuilder sb2 = new StringBuilder();
                                    for (int i = 0; i < chunkName.Length; i++)
                                    {
                                        if (chunkName[i] == 0)
                                            break;
                                        sb2.Append(Convert.ToChar(chunkName[i]).ToString());
                                    }
                                    signature = sb2.ToString();

                                    uint chunkSize = breader.ReadUInt32();
                                    aifChunkSize = Endian.SwapUInt32(chunkSize);

                                    index1 += 4;
                                    if ((index1 < AIFSize) && (index1 + aifChunkSize <= AIFSize))
                                    {
                                        // SSND is the only chunk streamed instead of read whole,
                                        // with its identifier and raw size bytes written first.
                                        if (signature.ToUpper().CompareTo("SSND") == 0)
                                        {
                                            bwriter.Write(chunkName);
                                            // The size is written back in its original big-endian
                                            // byte order.
                                            bwriter.Write(chunkSize);

                                            int num = READ_SIZE;

                                            uint sum = 0;
                                            byte[] buffer = new byte[READ_SIZE];

                                            // The first read asks for the smaller of READ_SIZE and
                                            // the chunk size. A 500,000-byte chunk is read as
                                            // 196,608, then 196,608, then 106,784 bytes.
                                            num = (int)(((long)aifChunkSize - num) > 0L ? num : (int)aifChunkSize);
                                            int length;
                                            while ((length = breader.Read(buffer, 0, num)) > 0)
                                            {
                                                bwriter.Write(buffer, 0, length);
                                                sum += (uint)length;
                                                if (sum >= aifChunkSize)
                                                    break;
                                                // After each read the request shrinks to what
                                                // remains, and the loop leaves once sum reaches the
                                                // chunk size, so bytes past SSND are never copied
                                                // here.
                                                num = ((long)(aifChunkSize - sum) >= (long)num ? num : ((int)(aifChunkSize - sum)));
                                            }
                                        }
                                        else if (aifChunkSize > 4 * 1024 * 1024)    //don't copy current iXML, ID3 chunks bigger than 4M to preven memory leaks
                                        {
                                            // Any non-SSND chunk over 4 MiB is skipped and left
                                            // out of the output.
                                            breader.BaseStream.Seek(aifChunkSize, SeekOrigin.Current);
                                        }
                                        else
                                        {
                                            // Smaller chunks are read whole. An IXML chunk is kept
                                            // only in memory so that it can be rewritten at the
                                            // end.
                                            byte[] data = breader.ReadBytes((int) aifChunkSize);

                                            if (signature.ToUpper().CompareTo("IXML") == 0)
                                            {
                                                Chunk ixmlCh = new Chunk(0, signature, data);
                                                ixmlChunk = new iXmlChunk(ixmlCh);
                                            }
                                            else if (signature.ToUpper().CompareTo("AXML") == 0)
                                            {
                                                if (isAxmlWriteable)
                                                {
                                                    bwriter.Write(chunkName);
                                                    bwriter.Write(chunkSize);
                                                    bwriter.Write(data);
                                                }
                                            }
                                            else if (signature.ToUpper().CompareTo("ID3 ") == 0)
                                            {
                                                if (isId3Writeable)
                                                {
                                                    bwriter.Write(chunkName);
                                                    bwriter.Write(chunkSize);
                                                    bwriter.Write(data);
                                                }
                                            }
                                            else
                                            {
                                                // Every other chunk up to 4 MiB that is not IXML,
                                                // AXML or ID3 is copied unchanged, with its original
                                                // big-endian size bytes.
                                                bwriter.Write(chunkName);
                                                bwriter.Write(chunkSize);
                                                bwriter.Write(data);
                                            }
                                        }
                                    }
                                }
                            }

                            // A copied chunk of odd size keeps its pad byte, and the read steps
                            // over the source's.
                            if (bwriter.BaseStream.Position % 2 != 0)
                                bwriter.Write((byte)0);
                            // The source position advances by the declared size plus its pad byte,
                            // so the next chunk header is read from the correct offset.
                            index1 += aifChunkSize + aifChunkSize % 2;
                            breader.BaseStream.Seek(index1, SeekOrigin.Begin);
                            if (index1 >= AIFSize)
                                isTrue = false;

                        } while (isTrue);

                        breader.Close();
                    }

                    // The iXML chunk goes last, made from the source IXML when one was read, or
                    // created new, and updated with the bext fields.
                    if (isIxmlWriteable)
                    {
                        if (ixmlChunk == null)
                            ixmlChunk = new iXmlChunk();
                        ixmlChunk.BWF_Add(bext);

                        // As with bext, an odd iXML length is padded to even, and the padded size
                        // is what the header holds.
                        int totalSize = ixmlChunk.len;
                        int TmpSize = totalSize % 2;
                        if (TmpSize != 0)
                            totalSize = totalSize + 1;

                        StringBuilder builder = new StringBuilder(ixmlChunk.signature);
                        for (int j = 0; j < 4; j++)
                        {
                            bwriter.Write(Convert.ToByte(builder[j])); ;
                        }

                        bwriter.Write(Endian.SwapUInt32((uint)totalSize));
                        bwriter.Write(ixmlChunk.data);

                        if (TmpSize != 0)
                        {
                            byte bb = 0;
                            bwriter.Write(bb);
                        }
                    }
                    // The FORM size is the final file length minus 8. A 10,000-byte temp file
                    // stores 9,992, big-endian, at offset 4.
                    uint eSize = (uint)bwriter.Seek(0, SeekOrigin.End);
                    eSize = eSize - 8; // 32bit int - whole file size in bytes - 8 is subtracted

                    bwriter.Seek(4, SeekOrigin.Begin);
                    bwriter.Write(Endian.SwapUInt32(eSize));

                    bwriter.Close();
                    bwriter = null;

                    if (breader != null)
                    {
                        breader.Close();
                    }

                    // The original is deleted and the temp moved to its name only after the whole
                    // temp file is written and closed.
                    File.Delete(path); //delete the original file
                    originalDeleted = true;
                    File.Move(tempFile, path); //rename the new file to the original name
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Warning, "BextTransferWriter: Couldn't add chunk to file " +
                        Path.GetFileName(path) + "\n" + ex.ToString());
                    return false;
                }
                finally
                {
                    if (breader != null)
                        breader.Close();

                    if (bwriter != null)
                        bwriter.Close();

                    // The cleanup rules match the WAV branch: keep the temp when the original is
                    // gone, otherwise try to delete it.
                    if (File.Exists(tempFile) && originalDeleted)
                    {
                        Utils.LogWrite(LogEventType.Warning, "BextTransferWriter: Updated file kept as " + tempFile);
                    }
                    else if (File.Exists(tempFile))
                    {
                        try
                        {
                            File.Delete(tempFile);
                        }
                        catch (Exception ex)
                        {
                            Utils.LogWrite(LogEventType.Warning, "BextTransferWriter: Couldn't delete temporary file " + tempFile + "\n" + ex.ToString());
                        }
                    }
                }
            }
            #endregion
            return true;
        }

        /// <summary>
        /// Writes the held bext, for example after FillFromRecord. It needs a successful Open,
        /// because bext is null after Clear.
        /// </summary>
        public bool Write()
        {
            Chunk ch = new Chunk((Chunk)bext);

            return Write(ch);
        }

        /// <summary>
        /// Copies five fields from record into the held bext and returns true when any of them
        /// differed. A missing key throws KeyNotFoundException, and a null bext, before Open,
        /// throws as well.
        /// </summary>
        public bool FillFromRecord(Dictionary<string, string> record)
        {
            bool isChanged = false;

            // The CodingHistory marker is added here too, but it does not count toward isChanged.
            if (WindowMain.self.isLocalCloud)
            {
                if (bext.CodingHistory.Length > 0)
                {
                    if (!bext.CodingHistory.Contains("ElveZo CloudPack"))
                        bext.CodingHistory += "\r\nElveZo CloudPack";
                }
                else
                    bext.CodingHistory = "ElveZo CloudPack";
            }
            else
            {
                if (bext.CodingHistory.Length > 0)
                {
                    if (!bext.CodingHistory.Contains("ElveZo Injected"))
                        bext.CodingHistory += "\r\nElveZo Injected";
                }
                else
                    bext.CodingHistory = "ElveZo Injected";
            }

            // Each field is compared first so that isChanged is set only when the value really
            // changes.
            if (bext.Description != record["description"])
            {
                isChanged = true;
                bext.Description = record["description"];
            }


            if (bext.Originator != record["originator"])
            {
                isChanged = true;
                bext.Originator = record["originator"];
            }

            if (bext.OriginationDate != record["original_date"])
            {
                isChanged = true;
                bext.OriginationDate = record["original_date"];
            }
            
            if (bext.OriginatorReference != record["originator_ref"])
            {
                isChanged = true;
                bext.OriginatorReference = record["originator_ref"];
            }

            // The "timecode" key fills OriginationTime, not the time reference values.
            if (bext.OriginationTime != record["timecode"])
            {
                isChanged = true;
                bext.OriginationTime = record["timecode"];
            }
            return isChanged;
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose only clears state through Close, because Open and Write close their file streams
        /// before they return.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }

        #endregion
    }
}
