using ElveZo.Chunks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ElveZo
{
    /// <summary>
    /// Read wav file, process RIFF/BWF headers and normal wav header chunks
    /// </summary>
    public class WaveStreamReader : Stream, IDisposable
    {
        /// <summary>Maximum chunk size (for looking shortly ahead in file).</summary>
        public const int MAX_SUPPORTED_CHUNK_SIZE = 4194304;
        private string chunks = string.Empty;

        #region Constructor
        public WaveStreamReader()
        {
            chunkList = new List<Chunk>();
        }

        public WaveStreamReader(string file) : this()
        {
            Filename = file;
        }

        public WaveStreamReader(string file, string chunklist) : this()
        {
            chunks = chunklist;
            Filename = file;
        }

        ~WaveStreamReader()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Properties
        public string Filename
        {
            get => waveFile;

            set
            {
                waveFile = value;
                // Setting the name closes any open file and parses the new one at once. It throws
                // FileNotFoundException if the file is absent.
                OpenWaveFile();
            }
        }

        /// <summary>
        /// Returns the WAVE format
        /// </summary>
        public short FormatTag => format.wFormatTag;

        /// <summary>
        /// Returns the number of channels
        /// </summary>
        public short Channels => format.nChannels;

        /// <summary>
        /// Returns the sampling frequency
        /// </summary>
        public int SamplingFrequency => format.nSamplesPerSec;

        /// <summary>
        /// Returns the number of bytes used by one sample for all channels
        /// </summary>
        public int BlockAlign => format.nBlockAlign;

        /// <summary>
        /// Returns the number of bits or zero for MPEG compression
        /// </summary>
        public short BitsPerSample => format.wBitsPerSample;

        /// <summary>
        /// Returns whether the file has extended format data
        /// </summary>
        public bool ExtendedFormat => format.cbSize > 0 && formatExtraBytes != null;

        public byte[] Extrabytes { get => formatExtraBytes; }

        /// <summary>
        /// Walks the RIFF chunks in file order and returns fmt, data and every other nonempty chunk
        /// up to 4194304 bytes (4 MiB). Parse failures are logged and give an empty list. Chunk
        /// bodies over that size are skipped and not listed.
        /// </summary>
        private List<Chunk> GetChunkListFromWaveFile(Stream stream)
        {
            long size = 0;
            List<Chunk> cl = new List<Chunk>();
            string path = waveFile;
            reader = null;
            try
            {
                reader = new BinaryReader(stream);
                size = reader.BaseStream.Length;
                byte[] signature = reader.ReadBytes(4);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < signature.Length; i++)
                {
                    // A signature stops at its first zero byte, and the compare is
                    // case-insensitive. This lets "fmt " with its trailing space match "FMT ".
                    if (signature[i] == 0x0) break;
                    sb.Append(Convert.ToChar(signature[i]).ToString());
                }
                string sig_str = sb.ToString();

                if (sig_str.ToUpper().CompareTo("RIFF") != 0)
                {
                    Utils.LogWrite(LogEventType.Error, $"WaveStreamReader.GetChunkListFromWaveFile: File have wrong structure or corrupted - {Path.GetFileName(path)}");
                    return new List<Chunk>();
                }
                uint file_length = reader.ReadUInt32();
                byte[] wavesignature = reader.ReadBytes(4);
                sb = new StringBuilder();
                for (int i = 0; i < wavesignature.Length; i++)
                {
                    if (wavesignature[i] == 0x0) break;
                    sb.Append(Convert.ToChar(wavesignature[i]).ToString());
                }
                sig_str = sb.ToString();
                if (sig_str.ToUpper().CompareTo("WAVE") != 0)
                {
                    Utils.LogWrite(LogEventType.Error, $"WaveStreamReader.GetChunkListFromWaveFile: Not found WAVE chunk - {Path.GetFileName(path)}");
                    return new List<Chunk>();
                }

                // Search trough other chunks
                bool find_end = true;
                UInt32 curr_size = 0;
                do
                {
                    // The position is re-read from the stream on each pass, so pad bytes skipped
                    // below are counted without tracking them in curr_position.
                    long curr_position = reader.BaseStream.Seek(0, SeekOrigin.Current);
                    long start_position = curr_position;
                    if (curr_position >= size) break;

                    byte[] chsignature = reader.ReadBytes(4);

                    curr_position += chsignature.Length;
                    if (curr_position >= size) break;

                    StringBuilder sb2 = new StringBuilder();
                    for (int i = 0; i < chsignature.Length; i++)
                    {
                        if (chsignature[i] == 0x0) break;
                        sb2.Append(Convert.ToChar(chsignature[i]).ToString());
                    }
                    sig_str = sb2.ToString();

                    // Read length of chunk
                    curr_size = reader.ReadUInt32();
                    curr_position += 4;
                    // These checks end the scan without an error. If a chunk's declared size runs
                    // past the end of the file, that chunk is dropped and the chunks already found
                    // are kept.
                    if (curr_position >= size) break;

                    // Compute aligned length
                    UInt32 aligned_size = curr_size;
                    // Align on 2 bytes
                    if (curr_size % 2 == 1) aligned_size++;

                    // Check for out of range
                    if (curr_position + curr_size > size) break;

                    // The fmt body is read field by field and its pad byte is not skipped. With a
                    // size of 16 the stream ends exactly at the next header.
                    if (sig_str.ToUpper().CompareTo("FMT ") == 0)
                    {
                        fmtChunkPosition = start_position;

                        format = default(WinMMInterop.WAVEFORMATEX);
                        format.wFormatTag = reader.ReadInt16();
                        format.nChannels = reader.ReadInt16();
                        format.nSamplesPerSec = reader.ReadInt32();
                        format.nAvgBytesPerSec = reader.ReadInt32();
                        format.nBlockAlign = reader.ReadInt16();
                        format.wBitsPerSample = reader.ReadInt16();

                        if (curr_size > 16)
                        {
                            format.cbSize = reader.ReadInt16();

                            // cbSize is recomputed from the chunk size. For example, a 40-byte fmt
                            // chunk gives cbSize 22 and reads 22 extra bytes. An 18-byte chunk
                            // keeps the cbSize stored in the file but reads no extra bytes, so
                            // ExtendedFormat stays false.
                            if (curr_size > 18)
                            {
                                // Read WAVEFORMATEXTENSIBLE information
                                format.cbSize = (short)(curr_size - 18);
                                formatExtraBytes = reader.ReadBytes(format.cbSize);
                            }
                        }
                        Chunk c = new Chunk(start_position, sig_str, new byte[0]);
                        cl.Add(c);
                    }
                    else if (sig_str.ToUpper().CompareTo("DATA") == 0)
                    {
                        // The length includes the pad byte of an odd-sized chunk. For example,
                        // 1001 bytes of samples give an audioLength of 1002.
                        dataChunkLength = aligned_size;
                        // This points past the 8-byte chunk header, at the first sample. In a
                        // plain file with a 16-byte fmt chunk this is 12 + 24 + 8 = 44.
                        dataChunkPosition = curr_position;
                        // Skip to the next header
                        reader.BaseStream.Seek(aligned_size, SeekOrigin.Current);
                        Chunk c = new Chunk(start_position, sig_str, new byte[0]);
                        cl.Add(c);
                    }
                    else
                    {
                        if (aligned_size > MAX_SUPPORTED_CHUNK_SIZE)
                        {
                            reader.BaseStream.Seek(aligned_size, SeekOrigin.Current);
                        }
                        else
                        {
                            // Read all other chunks
                            byte[] chunk_data = reader.ReadBytes((int)curr_size);
                            // Add the extended header
                            if (curr_size != 0)
                            {
                                // Only odd sizes carry a pad byte. It is skipped so the next read
                                // lands on a chunk header.
                                if (curr_size % 2 == 1)
                                    reader.BaseStream.Seek(1, SeekOrigin.Current);

                                Chunk c = new Chunk(start_position, sig_str, chunk_data);
                                cl.Add(c);
                            }
                        }
                    }

                    // This uses the unpadded size, so a file whose last pad byte is missing still
                    // ends the loop here instead of making another pass.
                    curr_position += curr_size;
                    if (curr_position >= size)
                    {
                        find_end = false;
                    }

                } while (find_end);

                // The list must hold at least 2 chunks
                if (cl.Count <= 1)
                {
                    // Without at least fmt and data there is nothing playable, so any partial list
                    // is thrown away.
                    Utils.LogWrite(LogEventType.Error, $"WaveStreamReader.GetChunkListFromWaveFile: WAVE file is corrupted - {Path.GetFileName(path)}");
                    return new List<Chunk>();
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"WaveStreamReader.GetChunkListFromWaveFile-{ex.ToString() + Path.GetFileName(path)}");

                int fmt_signature = -1;
                int data_signature = -1;
                for (int i = 0; i < cl.Count; i++)
                {
                    Chunk c = cl[i];
                    if (c.signature.ToUpper().CompareTo("FMT ") == 0) fmt_signature = i;
                    if (c.signature.ToUpper().CompareTo("DATA") == 0) data_signature = i;
                }

                // The list is kept when a data chunk comes after fmt, or when no fmt was found at
                // all (index -1). In that case the reader stays open so Read still works.
                // Otherwise it is closed, and Read then throws.
                if (data_signature > fmt_signature)
                {
                    // fmt chunk - exists
                    // DATA chunk - exists
                    // After DATA chunk must be something else => but we are in exception
                    // For this case - return list
                    string msg = $"WaveStreamReader.GetChunkListFromWaveFile-{Path.GetFileName(path)} is corrupted but maybe playable (wrong {cl[cl.Count - 1].signature} chunk)";
                    Utils.LogWrite(LogEventType.Error, msg);
                }
                else
                {
                    if (reader != null) reader.Close();
                    reader = null;
                    return new List<Chunk>();
                }
            }
            return cl;
        }
        #endregion

        #region Implemented from Stream

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                CloseWaveFile();
                disposed = true;
                // call base class to do his stuff
                Dispose();
            }
        }

        public long dataOffset => dataChunkPosition;

        public long audioLength => dataChunkLength;

        private void CloseWaveFile()
        {
            // BinaryReader.Close also closes the FileStream it wraps. Closing readStream
            // afterwards just covers the case where no reader was created.
            if (reader != null) reader.Close();
            reader = null;
            if (readStream != null) readStream.Close();
            readStream = null;
        }

        /// <summary>
        /// open wave file
        /// </summary>
        private void OpenWaveFile()
        {
            CloseWaveFile();

            // WaveStreamReader can't create the file, if it's not present
            // that's the responsibility of the derived classes
            if (!File.Exists(waveFile))
            {
                throw new FileNotFoundException(
                    string.Format("The file {0} does not exist", waveFile));
            }
            readStream = new FileStream(waveFile, FileMode.Open, FileAccess.Read);

            // Parsing leaves the stream wherever the scan stopped, so the next step moves it back
            // to the first audio byte.
            chunkList = GetChunkListFromWaveFile(readStream);

            // Seek to our first audio data and save this position for when we subsequently seek from the audio stream
            readStream.Position = dataOffset;
        }

        /// <summary>
        /// Read wave with specified offset (for all classes, that inherit this class).
        /// 
        /// Read data and move  pointer to the data chunk || SEEK!
        /// </summary>
        public virtual int Read(byte[] buffer, int count) => Read(buffer, 0, count);

        /// <summary>
        /// Read wave with specified offset. (for all classes, that inherit this class)
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (reader == null)
            {
                throw new FileNotFoundException(
                    string.Format("The file {0} does not open", waveFile));
            }

            // The offset is the position in the buffer where the data is written.

            // Reads are limited to the end of the data chunk. For example, with dataOffset 44,
            // audioLength 1000 and the stream at 1000, only 44 bytes remain, so a 4096-byte
            // request returns 44. At or past the end it returns 0.
            long count_left = dataOffset + audioLength - (int)readStream.Position;
            int data = 0;
            if (count < count_left)
            {
                // Data is written starting at buffer[offset].
                data = reader.Read(buffer, offset, count);
            }
            else if (count_left > 0)
            {
                data = reader.Read(buffer, offset, (int)count_left);
            }
            return data;
        }

        /// <summary>
        /// MAIN SEEK function!
        /// 
        /// Seek in audio stream from begin/from end/from current position with specified offset
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            if (readStream == null)
            {
                throw new FileNotFoundException(
                    string.Format("The file {0} does not exist", waveFile));
            }

            switch (origin)
            {
                case SeekOrigin.Begin:
                    // Begin is measured from the first audio byte, not from the start of the file.
                    readStream.Position = dataOffset + offset;
                    break;
                case SeekOrigin.Current:
                    // Current moves relative to the raw file position and is not clamped to the
                    // data chunk.
                    readStream.Position = readStream.Position + offset;
                    break;
                case SeekOrigin.End:
                    // End counts the offset backwards from the last audio byte.
                    readStream.Position = dataOffset + audioLength - offset;
                    break;
            }
            return readStream.Position;
        }

        // Here: Can't Write with this class

        /// <summary>
        /// Is file open ?
        /// </summary>
        public override bool CanRead => readStream != null;

        public override bool CanSeek => readStream != null;

        // no writing with this class
        public override bool CanWrite => false;

        public override void Flush()
        {
            throw new InvalidOperationException("This class can only read files.  Use the WaveStreamWriter class to write files.");
        }

        /// <summary>
        /// Length is the data chunk size including any pad byte, not the file size.
        /// </summary>
        public override long Length => audioLength;

        public override void SetLength(long length)
        {
            throw new InvalidOperationException("This class can only read files.  Use the WaveStreamWriter class to write files.");
        }

        // Set - Get position
        public override long Position
        {
            get => 0;
            set => Seek(value, SeekOrigin.Begin);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new InvalidOperationException("This class can only read files.  Use the WaveStreamWriter class to write wave files.");
        }
        #endregion

        #region Variables

        private WinMMInterop.WAVEFORMATEX format;
        private long dataChunkPosition;
        private long dataChunkLength;
        private long fmtChunkPosition;
        private bool disposed;
        private string waveFile;
        private byte[] formatExtraBytes;
        private Stream readStream;
        /// <summary>
        /// Filled by the parse. It is empty when the file was rejected.
        /// </summary>
        public List<Chunk> chunkList;
        public bool isAiff;

        private System.IO.BinaryReader reader;
        #endregion
    }
}
