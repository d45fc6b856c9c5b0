/*
 * Builds new WAV files from a source audio file, either with a byte range cut out or with only
 * that range kept. Each variant has two forms. The BASS form decodes the input to PCM and writes a
 * fresh header and a bext chunk. The WAV form uses BASS only to turn the byte range into seconds,
 * then reopens the file with WaveStreamReader and copies its format, data and chunks.
 * CreateFileFromRegion picks the keep-region form by extension, and each writer records the data
 * header position so a final call can patch the RIFF and data sizes from the bytes actually
 * copied.
 */
using System;
using System.Data;
using System.IO;
using System.Transactions;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Shapes;
using Path = System.IO.Path;
using System.Windows.Threading;
using System.Web;


using ElveZo.Configuration;
using ElveZo.Chunks;

using Un4seen.Bass;

using System.Windows.Media.Animation;
using System.Diagnostics.Eventing.Reader;
namespace ElveZo
{
public partial class WindowMain : Window
{
/// <summary>
/// Writes destFile as a WAV holding the decoded audio of sourceFile minus the byte range from..to,
/// both taken as byte offsets in the BASS decoded stream. The new file gets a standard header and a
/// bext chunk only. It returns false after showing an error, and on an exception the partly written
/// destFile is deleted in the finally block.
/// </summary>
private bool WriteFileWithoutRegionBass(string sourceFile, string destFile, long from, long to)
        {
            System.IO.BinaryWriter w = null;
            DateTime now = System.DateTime.Now;
            int stream = 0;
            Int64 totalLen = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            int device = 0;
            // The error code is only checked when BASS_Init reports success; a false return
            // carries on to open the stream, whose own failure is reported below.
            if (Bass.BASS_Init(device, GetTransferSampleRate(), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                BASSError err = Bass.BASS_ErrorGetCode();
                if (err != BASSError.BASS_OK)
                {
                    ShowError("WriteFileWithoutRegionBass", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
            }
            try
            {
                // BASS_STREAM_DECODE makes a decode-only channel, so BASS_ChannelGetData below
                // pulls PCM bytes instead of playing them, and BASS_ChannelGetLength gives the
                // decoded length in bytes.
                stream = Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                if (stream == 0)
                {
                    ShowError("WriteFileWithoutRegionBass", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
                    // A return inside the try still runs the finally; w is still null here, so no
                    // file is deleted, and stream is 0, so nothing is freed.
                    return false;
                }
                if (!Bass.BASS_ChannelGetInfo(stream, info))
                {
                    ShowError("WriteFileWithoutRegionBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
                totalLen = Bass.BASS_ChannelGetLength(stream, BASSMode.BASS_POS_BYTE);

              
                // FileMode.Create truncates any existing destFile. From here on an exception
                // leaves w non-null, which the finally block takes as the signal to delete the
                // file.
                w = new System.IO.BinaryWriter(File.Open(destFile, FileMode.Create));

                // The bext description defaults to the output name without extension and is
                // replaced by the first details row whose Field is exactly "description", compared
                // case-sensitively.
                BextChunk bextChunk = new BextChunk();
                 bextChunk.Description = Path.GetFileNameWithoutExtension(destFile);
              

                // The rows are enumerated while holding a lock on the table itself, so other code
                // that locks detailsTable cannot change them mid-loop.
                lock (detailsTable)
                {
                    foreach (System.Data.DataRow row in detailsTable.Rows)
                    {
                        string field = row["Field"].ToString();
                        string value = row["Value"].ToString();
                        if (field.CompareTo("description") == 0)
                        {
                            bextChunk.Description = value;
                            break;
                        }
                    }
                }
                // The header's data size is the full decoded length minus the removed span:
                // totalLen 1,000,000, from 200,000 and to 300,000 give 900,000. The sizes are
                // rewritten at the end from the bytes really copied.
                WAVHDR header = Utils.WaveHeaderFill(info, totalLen - (to - from));
                // Block align is rounded up to an even number, so 3 (mono 24-bit) becomes 4 while
                // 4 stays 4; this value is handed to the chunk before it is saved.
                int aligment = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
                bextChunk.aligment = aligment;
                bextChunk.Align(0);

                // The order matters: header, then bext, then the data header. pos counts the bext
                // body plus its 8-byte ID and size fields for the final RIFF size.
                Utils.WaveHeaderdWrite(w, header);
                bextChunk.Save(w);
                int pos = bextChunk.len + 8;
                // header.len grows by the bext chunk's full size before DataHeaderdWrite uses the
                // header, and dataPos marks where the data header sits so its length can be
                // patched.
                header.len += (uint)(bextChunk.len + 8);
                int dataPos = Utils.DataHeaderdWrite(w, header);
                // Audio is moved in 20,000-byte reads; BASS_ChannelGetData returns -1 at the end
                // of the stream or on error, which ends each copy loop.
                byte[] buffer = new byte[20000];
                uint totalLenCopy = 0;
                // This is skipped when from is 0, since nothing precedes the removed range.
                if (from > 0)
                {
                    // from is rounded down to a multiple of the block align, so the copy does
                    // not stop partway through a sample frame. This counts bytes per frame.
                    from = ((from / header.wBlockAlign) * header.wBlockAlign);
                    // Copies the first from bytes: it starts at 0 and writes whole buffers until
                    // fewer than a buffer's worth remain, then writes only that remainder. For
                    // example, from 45,000 writes 20,000, 20,000, then 5,000. If tmpLen reaches
                    // exactly 0, the next read writes nothing and stops.
                    long tmpLen = from;
                    Bass.BASS_ChannelSetPosition(stream, (long)0, BASSMode.BASS_POS_BYTE);
                    int got;
                    while ((got = Bass.BASS_ChannelGetData(stream, buffer, 20000)) != -1)
                    {
                        if (tmpLen < got)
                        {
                            w.Write(buffer, 0, (int)tmpLen);
                            totalLenCopy += Convert.ToUInt32(tmpLen);
                            break;
                        }
                        else
                        {
                            w.Write(buffer, 0, got);
                            totalLenCopy += Convert.ToUInt32(got);
                            tmpLen -= got;
                        }
                    }
                }
                // The tail is copied only if to lies before the end, and to is rounded down to a
                // frame like from. For example, totalLen 1,000,000 and to 300,000 copy the last
                // 700,000 bytes, starting at position to.
                if (totalLen > to)
                {
                    to = ((to / header.wBlockAlign) * header.wBlockAlign);
                    long tmpLen = totalLen - to;
                    Bass.BASS_ChannelSetPosition(stream, to, BASSMode.BASS_POS_BYTE);
                    int got;
                    while ((got = Bass.BASS_ChannelGetData(stream, buffer, 20000)) != -1)
                    {
                        if (tmpLen < got)
                        {
                            w.Write(buffer, 0, (int)tmpLen);
                            totalLenCopy += Convert.ToUInt32(tmpLen);
                            break;
                        }
                        else
                        {
                            w.Write(buffer, 0, got);
                            totalLenCopy += Convert.ToUInt32(got);
                            tmpLen -= got;
                        }
                    }
                }
                // With extra format bytes, the fmt body grows by cbSize plus the 2-byte cbSize
                // field itself, as in WAVEFORMATEX; with cbSize 0 nothing is added.
                int extraLen = header.cbSize;
                if (extraLen > 0)
                {
                    extraLen += 2;
                }

                // The RIFF size is the data bytes plus the canonical 44-byte header minus the 8
                // bytes of the RIFF ID and size, plus the chunks counted in pos and the extended
                // fmt bytes. For example, 900,000 data bytes, pos 610 and cbSize 0 give 900,646.
                // Clearing w afterwards keeps the finally block from deleting the finished file.
                Utils.WaveDataHeaderLengthdWrite(w, (uint)(totalLenCopy + 44 - 8 + pos + extraLen), totalLenCopy, dataPos);
                w.Close();
                w = null;
                return true;
            }
            catch (Exception exp)
            {
                ShowError("WriteFileWithoutRegionBass: Couldn't create file without region", Path.GetFileName(destFile), exp.Message);
                // w stays non-null after this Close, so the finally block closes it again and
                // deletes the partial destFile; a failed delete is only logged.
                if (w != null)
                {
                    w.Close();
                }
                return false;
            }
            finally
            {
                if (w != null)
                {
                    w.Close();
                    try
                    {
                        File.Delete(destFile);
                    }
                    catch (Exception exp)
                    {
                        Utils.LogWrite(LogEventType.Error, string.Format("Couldn't delete after error file without region {0}\r\n\t{1}", Path.GetFileName(destFile), exp.Message));
                    }
                }
                // The decode stream is freed on every path that created it, including the early
                // returns inside the try.
                if (stream != 0)
                {
                    Bass.BASS_StreamFree(stream);
                }
            }
        }
/// <summary>
/// Cuts the same range as WriteFileWithoutRegionBass but for WAV or BWF input, keeping the source's
/// own format and chunks. BASS only converts the from and to offsets of its decoded stream into
/// seconds, and that stream is freed before any writing starts.
/// </summary>
private bool WriteFileWithoutRegionWave(string sourceFile, string destFile, long from, long to)
        {
            System.IO.BinaryWriter w = null;
            DateTime now = System.DateTime.Now;
            int info = 0;
            Int64 totalLen = 0;
            double fromSec = 0;
            double toSec = 0;
            BASS_CHANNELINFO BassNetInfo = new BASS_CHANNELINFO();
            int device = 0;
            if (Bass.BASS_Init(device, GetTransferSampleRate(), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                BASSError err = Bass.BASS_ErrorGetCode();
                if (err != BASSError.BASS_OK)
                {
                    ShowError("WriteFileWithoutRegionWave", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
            }
            try
            {
                info = Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                if (info == 0)
                {
                    ShowError("WriteFileWithoutRegionWave", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
                    return false;
                }
                if (!Bass.BASS_ChannelGetInfo(info, BassNetInfo))
                {
                    ShowError("WriteFileWithoutRegionWave", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
                totalLen = Bass.BASS_ChannelGetLength(info, BASSMode.BASS_POS_BYTE);
                // Seconds are the shared unit, so the positions can be recomputed below from the
                // reader's own channel count, rate and sample size rather than the BASS stream's.
                fromSec = Bass.BASS_ChannelBytes2Seconds(info, from);
                toSec = Bass.BASS_ChannelBytes2Seconds(info, to);

            }
            catch (Exception exp)
            {
                ShowError("WriteFileWithoutRegionWave: Couldn't read region size", Path.GetFileName(sourceFile), exp.Message);
                return false;
            }
            finally
            {
                if (info != 0)
                {
                    Bass.BASS_StreamFree(info);
                }
            }
            // pos sums every chunk written besides the header and data, each as body length plus
            // 8, for the RIFF size at the end.
            int pos = 0;
            int dataPos = 0;
            try
            {
                w = new System.IO.BinaryWriter(File.Open(destFile, FileMode.Create));
                // The reader supplies the source format, its chunk list, and Read and Seek over
                // the audio data.
                using (WaveStreamReader reader = new WaveStreamReader(sourceFile))
                {
                    AxmlChunk AxmlChunk = null;
                    BextChunk bextChunk = null;
                    CueChunk cueChunk = null;
                    LISTChunk listChunk = null;
                    SMPLChunk smplChunk = null;

                    // The region start in source bytes is seconds × channels × rate × bytes per
                    // sample, rounded up to the next whole frame and capped at the data length.
                    // For example, 1.5 s of stereo 16-bit audio at 44,100 Hz gives 264,600,
                    // already a multiple of 4, while 264,602 would become 264,604.
                    long newFrom = (long)(fromSec * reader.Channels * reader.SamplingFrequency * (reader.BitsPerSample / 8));
                    totalLen = reader.Length;
                    int align1 = (int)(newFrom % reader.BlockAlign);
                    if (align1 != 0)
                    {
                        newFrom += (reader.BlockAlign - align1);
                    }
                    newFrom = newFrom > totalLen ? totalLen : newFrom;

                    // The region end is derived the same way, so the cut spans newFrom to newTo in
                    // the source's data bytes.
                    long newTo = (long)(toSec * reader.Channels * reader.SamplingFrequency * (reader.BitsPerSample / 8));
                    align1 = (int)(newTo % reader.BlockAlign);
                    if (align1 != 0)
                    {
                        newTo += (reader.BlockAlign - align1);
                    }
                    newTo = newTo > totalLen ? totalLen : newTo;

                    // Signatures are matched case-insensitively; if a kind appears more than once,
                    // the last one found is kept.
                    foreach (Chunk chunk in reader.chunkList)
                    {
                        if (chunk.signature.ToLower().CompareTo("bext") == 0)
                        {
                            bextChunk = new BextChunk(chunk);
                        }
                        else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                        {
                            AxmlChunk = new AxmlChunk(chunk);
                        }
                        else if (chunk.signature.ToLower().CompareTo("cue ") == 0)
                        {
                            cueChunk = new CueChunk(chunk);
                        }
                        else if (chunk.signature.ToLower().CompareTo("list") == 0)
                        {
                            listChunk = new LISTChunk(chunk);
                        }
                        else if (chunk.signature.ToLower().CompareTo("smpl") == 0)
                        {
                            smplChunk = new SMPLChunk(chunk);
                        }
                    }
                    if (bextChunk == null)
                    {
                        // Without a source bext chunk a new empty one is used, and no coding
                        // history marker is added.
                        bextChunk = new BextChunk();
                    }
                    else
                    {
                        // "ElveZo Edited" is added to the coding history at most once, so
                        // repeated edits do not stack the marker. An empty history receives the
                        // marker alone.
                        bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
                        if (bextChunk.CodingHistory.Length > 0)
                        {
                            if (!bextChunk.CodingHistory.Contains("ElveZo Edited"))
                            {
                                bextChunk.CodingHistory += "\r\nElveZo Edited";
                            }
                        }
                        else
                        {
                            bextChunk.CodingHistory = "ElveZo Edited";
                        }

                    }
                    // A missing axml is replaced by an empty one, so the output always carries
                    // bext and axml; cue, LIST and smpl are written only when the source had them.
                    if (AxmlChunk == null)
                    {
                        AxmlChunk = new AxmlChunk();
                    }
                    // The header is built from the reader rather than from the BASS channel info,
                    // so it follows the source file's format.
                    WAVHDR header = Utils.WaveHeaderFill(reader);
                    int aligment = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
                    bextChunk.aligment = aligment;
                    bextChunk.Align(0);
                    AxmlChunk.aligment = aligment;
                    AxmlChunk.Align(0);
                    if (cueChunk != null)
                    {
                        cueChunk.aligment = aligment;
                        cueChunk.Align(0);
                    }
                    if (listChunk != null)
                    {
                        listChunk.aligment = aligment;
                        listChunk.Align(0);
                    }
                    if (smplChunk != null)
                    {
                        smplChunk.aligment = aligment;
                        smplChunk.Align(0);
                    }

                    // The write order is fixed: header, bext, axml, then cue, LIST and smpl when
                    // present, each adding its body length plus 8 to pos.
                    Utils.WaveHeaderdWrite(w, header);
                    bextChunk.Save(w);  // write bext chunk
                    pos += (bextChunk.len + 8);
                    AxmlChunk.Save(w);  // write axml chunk
                    pos += (AxmlChunk.len + 8);
                    if (cueChunk != null)
                    {
                        cueChunk.Save(w);
                        pos += cueChunk.len + 8;
                    }
                    if (listChunk != null)
                    {
                        listChunk.Save(w);
                        pos += listChunk.len + 8;
                    }
                    if (smplChunk != null)
                    {
                        smplChunk.Save(w);
                        pos += smplChunk.len + 8;
                    }

                    uint totalLenCopy = 0;
                    // This second pass runs in source order. Chunks already written are skipped,
                    // and so is fmt, which the 44-byte term in the final size already counts. The
                    // data chunk is rebuilt, and any other chunk is aligned and copied where it
                    // stands.
                    foreach (Chunk chunk in reader.chunkList)
                    {
                        if(chunk.signature.ToLower().CompareTo("bext")==0 ||
                            chunk.signature.ToLower().CompareTo("axml") == 0 ||
                            chunk.signature.ToLower().CompareTo("fmt ") == 0 ||
                            chunk.signature.ToLower().CompareTo("cue ") == 0 ||
                            chunk.signature.ToLower().CompareTo("list") == 0 ||
                            chunk.signature.ToLower().CompareTo("smpl")==0)
                        {
                            continue;
                        }

                        if (chunk.signature.ToLower().CompareTo("data") == 0)
                        {
                            // The data header goes out where the source's data chunk stood, and
                            // dataPos records its position for the length patch.
                            dataPos = Utils.DataHeaderdWrite(w, header);
                            int readed;
                            byte[] buffer = new byte[20000];
                            if (newFrom > 0)
                            {
                                // Copies the first newFrom data bytes, ending with a partial
                                // buffer once fewer than 20,000 remain, as the BASS version does.
                                long tmpPos = newFrom;
                                while ((readed = reader.Read(buffer, 0, 20000)) > 0)
                                {
                                    if (tmpPos < readed)
                                    {
                                        w.Write(buffer, 0, (int)tmpPos);
                                        totalLenCopy += Convert.ToUInt32(tmpPos);
                                        break;
                                    }
                                    else
                                    {
                                        w.Write(buffer, 0, readed);
                                        totalLenCopy += Convert.ToUInt32(readed);
                                        tmpPos -= readed;
                                    }
                                }
                            }
                            // Then everything from newTo to the end of the data is copied; when
                            // newTo was capped at totalLen, nothing follows the cut.
                            if (totalLen > newTo)
                            {
                                reader.Seek(newTo, System.IO.SeekOrigin.Begin);
                                while ((readed = reader.Read(buffer, 0, 20000)) > 0)
                                {
                                    w.Write(buffer, 0, readed);
                                    totalLenCopy += Convert.ToUInt32(readed);
                                }
                            }
                        }
                        else
                        {
                            // Chunks not handled above are copied unchanged apart from alignment
                            // and are counted in pos.
                            chunk.Align(aligment);
                            chunk.Save(w);
                            pos += (chunk.len + 8);
                        }
                    }
                    int extraLen = header.cbSize;
                    if (extraLen > 0)
                    {
                        extraLen += 2;
                    }

                    // Sizes are patched as in the BASS version, with pos now covering every
                    // metadata chunk written.
                    Utils.WaveDataHeaderLengthdWrite(w, (uint)(totalLenCopy + 44 - 8 + pos + extraLen), totalLenCopy, dataPos);
                    w.Close();
                    w = null;
                    reader.Close();
                }
            }
            catch (Exception exp)
            {
                ShowError("WriteFileWithoutRegionWave: Couldn't write sound file", Path.GetFileName(destFile), exp.ToString());
                // The writer is closed on failure, but here the partial destFile is not deleted as
                // it is on the BASS path.
                if (w != null)
                {
                    w.Close();
                }
                return false;
            }

            return true;
        }
/// <summary>
/// Writes the keep-region copy of ritem's file to a temporary file path and returns that path. It
/// returns "" when writing fails or when the extension, compared case-insensitively, is none of
/// wav, bwf, mp3, ogg, aif or aiff.
/// </summary>
private string CreateFileFromRegion(SelectedRow ritem, long from, long to)
        {
            string filename = ritem.sFullPath;
            string destFileName = "";
            string ext = Path.GetExtension(filename);
            bool ret = false;
            using (TemporaryFile temp = new TemporaryFile())
            {
                // canDeleted is cleared before the using block disposes temp, and destFileName is
                // still returned after the block ends.
                temp.canDeleted = false;
                destFileName = temp.FilePath;
                if (ext.ToLower().CompareTo(".wav") == 0 ||
                    ext.ToLower().CompareTo(".bwf") == 0)
                {
                    ret = WriteFileFromRegionWave(filename, destFileName, from, to);
                }
                else if (ext.ToLower().CompareTo(".mp3") == 0 ||
                    ext.ToLower().CompareTo(".ogg") == 0 ||
                    ext.ToLower().CompareTo(".aif") == 0 ||
                    ext.ToLower().CompareTo(".aiff") == 0
                    )
                {
                    ret = WriteFileFromRegionBass(filename, destFileName, from, to);

                }
            }
            if (!ret)
            {
                return "";
            }
            else
            {
                return destFileName;
            }
        }
/// <summary>
/// Writes destFile as a WAV holding only the decoded bytes from..to of sourceFile, with a new
/// header and a bext chunk. Error handling and cleanup follow WriteFileWithoutRegionBass: a partial
/// file is deleted on exception, and the stream is freed whenever it was created.
/// </summary>
public bool WriteFileFromRegionBass(string sourceFile, string destFile, long from, long to)
        {
            System.IO.BinaryWriter w = null;
            DateTime now = System.DateTime.Now;
            int stream = 0;
            Int64 totalLen = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            int device = 0;
            if (Bass.BASS_Init(device, GetTransferSampleRate(), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                BASSError err = Bass.BASS_ErrorGetCode();
                if (err != BASSError.BASS_OK)
                {
                    ShowError("WriteFileFromRegionBass", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
            }
            try
            {
                stream = Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                if (stream == 0)
                {
                    ShowError("WriteFileFromRegionBass", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
                    return false;
                }
                if (!Bass.BASS_ChannelGetInfo(stream, info))
                {
                    ShowError("WriteFileFromRegionBass", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
                totalLen = Bass.BASS_ChannelGetLength(stream, BASSMode.BASS_POS_BYTE);

              
                w = new System.IO.BinaryWriter(File.Open(destFile, FileMode.Create));

                BextChunk bextChunk = new BextChunk();
                 bextChunk.Description = Path.GetFileNameWithoutExtension(destFile);
              

                lock (detailsTable)
                {
                    foreach (System.Data.DataRow row in detailsTable.Rows)
                    {
                        string field = row["Field"].ToString();
                        string value = row["Value"].ToString();
                        if (field.CompareTo("description") == 0)
                        {
                            bextChunk.Description = value;
                            break;
                        }
                    }
                }
                // This is the length to keep, stopping at the stream end: totalLen 800,000, from
                // 700,000 and to 900,000 give 100,000. A from past the end gives a negative value,
                // which the header treats as 0 and the copy skips.
                long len = (totalLen < to) ? (totalLen - from) : to - from;
                WAVHDR header = Utils.WaveHeaderFill(info, len > 0 ? len : 0);
                int aligment = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
                bextChunk.aligment = aligment;
                bextChunk.Align(0);

                Utils.WaveHeaderdWrite(w, header);
                bextChunk.Save(w);
                int pos = bextChunk.len + 8;
                header.len += (uint)(bextChunk.len + 8);
                int dataPos = Utils.DataHeaderdWrite(w, header);
                byte[] buffer = new byte[20000];
                uint totalLenCopy = 0;
                if (len > 0)
                {
                    // Reading starts at from, which is not rounded to a frame here, and copies len
                    // bytes, ending with only the part of a buffer still needed.
                    Bass.BASS_ChannelSetPosition(stream, from, BASSMode.BASS_POS_BYTE);
                    int got;
                    while ((got = Bass.BASS_ChannelGetData(stream, buffer, 20000)) != -1)
                    {
                        if (len < got)
                        {
                            w.Write(buffer, 0, (int)len);
                            totalLenCopy += Convert.ToUInt32(len);
                            break;
                        }
                        else
                        {
                            w.Write(buffer, 0, got);
                            totalLenCopy += Convert.ToUInt32(got);
                            len -= got;
                        }
                    }
                }
                
                int extraLen = header.cbSize;
                if (extraLen > 0)
                {
                    extraLen += 2;
                }

                // The RIFF and data sizes come from totalLenCopy, worked out as in
                // WriteFileWithoutRegionBass.
                Utils.WaveDataHeaderLengthdWrite(w, (uint)(totalLenCopy + 44 - 8 + pos + extraLen), totalLenCopy, dataPos);
                w.Close();
                w = null;
                return true;
            }
            catch (Exception exp)
            {
                ShowError("WriteFileFromRegionBass: Couldn't create file from region", Path.GetFileName(destFile), exp.Message);
                if (w != null)
                {
                    w.Close();
                }
                return false;
            }
            finally
            {
                if (w != null)
                {
                    w.Close();
                    try
                    {
                        File.Delete(destFile);
                    }
                    catch (Exception exp)
                    {
                        Utils.LogWrite(LogEventType.Error, string.Format("Couldn't delete after error file from region {0}\r\n\t{1}", Path.GetFileName(destFile), exp.Message));
                    }
                }
                if (stream != 0)
                {
                    Bass.BASS_StreamFree(stream);
                }
            }
        }
/// <summary>
/// Keep-region copy for WAV or BWF input. Positions pass through seconds as in
/// WriteFileWithoutRegionWave, but only bext and axml are carried over; cue, LIST and smpl are
/// dropped, and other chunks are copied as found.
/// </summary>
private bool WriteFileFromRegionWave(string sourceFile, string destFile, long from, long to)
        {
            System.IO.BinaryWriter w = null;
            DateTime now = System.DateTime.Now;
            int info = 0;
            Int64 totalLen = 0;
            double fromSec = 0;
            double toSec = 0;
            BASS_CHANNELINFO BassNetInfo = new BASS_CHANNELINFO();
            int device = 0;
            if (Bass.BASS_Init(device, GetTransferSampleRate(), BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                BASSError err = Bass.BASS_ErrorGetCode();
                if (err != BASSError.BASS_OK)
                {
                    ShowError("WriteFileFromRegionWave", string.Format("Couldn't init BASS (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
            }
            try
            {
                info = Bass.BASS_StreamCreateFile(sourceFile, 0L, 0L, BASSFlag.BASS_STREAM_DECODE);
                if (info == 0)
                {
                    ShowError("WriteFileFromRegionWave", string.Format("Couldn't open BASS stream {0} (error = {1})", Path.GetFileName(sourceFile), Bass.BASS_ErrorGetCode()));
                    return false;
                }
                if (!Bass.BASS_ChannelGetInfo(info, BassNetInfo))
                {
                    ShowError("WriteFileFromRegionWave", string.Format("Couldn't get BASS channel info (error = {0})", Bass.BASS_ErrorGetCode()));
                    return false;
                }
                totalLen = Bass.BASS_ChannelGetLength(info, BASSMode.BASS_POS_BYTE);
                fromSec = Bass.BASS_ChannelBytes2Seconds(info, from);
                toSec = Bass.BASS_ChannelBytes2Seconds(info, to);

            }
            catch (Exception exp)
            {
                ShowError("WriteFileFromRegionWave: Couldn't read region size", Path.GetFileName(sourceFile), exp.Message);
                return false;
            }
            finally
            {
                if (info != 0)
                {
                    Bass.BASS_StreamFree(info);
                }
            }
            int pos = 0;
            int dataPos = 0;
            try
            {
                w = new System.IO.BinaryWriter(File.Open(destFile, FileMode.Create));
                using (WaveStreamReader reader = new WaveStreamReader(sourceFile))
                {
                    AxmlChunk AxmlChunk = null;
                    BextChunk bextChunk = null;

                    totalLen = reader.Length;
                    // newFrom and newTo are rounded up to whole frames and capped at the data
                    // length, the same as in the cut version.
                    long newFrom = (long)(fromSec * reader.Channels * reader.SamplingFrequency * (reader.BitsPerSample / 8));
                    int align1 = (int)(newFrom % reader.BlockAlign);
                    if (align1 != 0)
                    {
                        newFrom += (reader.BlockAlign - align1);
                    }
                    newFrom = newFrom > totalLen ? totalLen : newFrom;

                    long newTo = (long)(toSec * reader.Channels * reader.SamplingFrequency * (reader.BitsPerSample / 8));
                    align1 = (int)(newTo % reader.BlockAlign);
                    if (align1 != 0)
                    {
                        newTo += (reader.BlockAlign - align1);
                    }
                    newTo = newTo > totalLen ? totalLen : newTo;

                    // Only bext and axml are picked up here; the coding history marker rule
                    // matches WriteFileWithoutRegionWave.
                    foreach (Chunk chunk in reader.chunkList)
                    {
                        if (chunk.signature.ToLower().CompareTo("bext") == 0)
                        {
                            bextChunk = new BextChunk(chunk);
                        }
                        else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                        {
                            AxmlChunk = new AxmlChunk(chunk);
                        }
                    }
                    if (bextChunk == null)
                    {
                        bextChunk = new BextChunk();
                    }
                    else
                    {
                        bextChunk.CodingHistory = bextChunk.CodingHistory.Trim();
                        if (bextChunk.CodingHistory.Length > 0)
                        {
                            if (!bextChunk.CodingHistory.Contains("ElveZo Edited"))
                            {
                                bextChunk.CodingHistory += "\r\nElveZo Edited";
                            }
                        }
                        else
                        {
                            bextChunk.CodingHistory = "ElveZo Edited";
                        }
                    }
                    if (AxmlChunk == null)
                    {
                        AxmlChunk = new AxmlChunk();
                    }
                    WAVHDR header = Utils.WaveHeaderFill(reader);
                    int aligment = (int)(header.wBlockAlign % 2 != 0 ? header.wBlockAlign + 1 : header.wBlockAlign);
                    bextChunk.aligment = aligment;
                    bextChunk.Align(0);
                    AxmlChunk.aligment = aligment;
                    AxmlChunk.Align(0);
                   
                    Utils.WaveHeaderdWrite(w, header);
                    bextChunk.Save(w);  // write bext chunk
                    pos += (bextChunk.len + 8);
                    AxmlChunk.Save(w);  // write axml chunk
                    pos += (AxmlChunk.len + 8);
                   
                    uint totalLenCopy = 0;
                    foreach (Chunk chunk in reader.chunkList)
                    {
                        if(chunk.signature.ToLower().CompareTo("bext")==0 ||
                            chunk.signature.ToLower().CompareTo("axml") == 0 ||
                            chunk.signature.ToLower().CompareTo("fmt ") == 0 ||
                            chunk.signature.ToLower().CompareTo("cue ") == 0 ||
                            chunk.signature.ToLower().CompareTo("list") == 0 ||
                            chunk.signature.ToLower().CompareTo("smpl") == 0)
                        {
                            continue;
                        }

                        if (chunk.signature.ToLower().CompareTo("data") == 0)
                        {
                            dataPos = Utils.DataHeaderdWrite(w, header);
                            int readed;
                            byte[] buffer = new byte[20000];
                            // With newFrom 0 no seek is made, and reading begins where the reader
                            // already stands.
                            if (newFrom > 0)
                            {
                                reader.Seek(newFrom, System.IO.SeekOrigin.Begin);
                            }
                            
                            // Copies newTo minus newFrom bytes. For example, newFrom 264,600 and
                            // newTo 441,000 give 176,400 bytes: eight 20,000-byte buffers, then
                            // 16,400. A count of 0 makes the first read write nothing and stop.
                            long toBeWrited = newTo - newFrom;
                            while((readed = reader.Read(buffer, 0, 20000)) > 0)
                            {
                                if (toBeWrited < readed)
                                {
                                    w.Write(buffer, 0, (int)toBeWrited);
                                    totalLenCopy += Convert.ToUInt32(toBeWrited);
                                    break;
                                }
                                else
                                {
                                    w.Write(buffer, 0, readed);
                                    totalLenCopy += Convert.ToUInt32(readed);
                                    toBeWrited -= readed;
                                }
                            }
                        }
                        else
                        {
                            chunk.Align(aligment);
                            chunk.Save(w);
                            pos += (chunk.len + 8);
                        }
                    }
                    int extraLen = header.cbSize;
                    if (extraLen > 0)
                    {
                        extraLen += 2;
                    }

                    Utils.WaveDataHeaderLengthdWrite(w, (uint)(totalLenCopy + 44 - 8 + pos + extraLen), totalLenCopy, dataPos);
                    w.Close();
                    w = null;
                    reader.Close();
                }
            }
            catch (Exception exp)
            {
                ShowError("WriteFileFromRegionWave: Couldn't write sound file from region", Path.GetFileName(destFile), exp.ToString());
                // As in the cut version, the writer is closed but the partial destFile is left on
                // disk.
                if (w != null)
                {
                    w.Close();
                }
                return false;
            }

            return true;
        }

}
}
