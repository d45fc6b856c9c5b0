/*
 * Describes one audio file in the list and builds its output name from the main window's current
 * options. CreateName applies the naming mode, character stripping, track name and a maxlength
 * cut. It then applies replacement and removal rules and a cut that keeps the whole path near 254
 * characters, before adding prefix, postfix, time range and processing suffixes. GetPrePost and
 * GetMaxFileLength leave their results in sPre, sPost and maxlength for CreateName to read. The
 * naming methods read controls on WindowMain.self, and getSampleRate opens the file through BASS
 * to fill samplerate and channels.
 */
using Un4seen.Bass;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElveZo
{
    public class SelectedRow
    {
        public int id;
        public string sFolder { get; set; }
        public string sHttpFolder { get; set; }
        public string sDescription { get; set; }
        public string sSourceFilename { get; set; }
        public string sOutputFilename { get; set; }
        public string sTransferpath { get; set; }
        public string sOriginator { get; set; }
        public string sTrackTitle { get; set; }
        public string sComments { get; set; }
        /// <summary>
        /// Overwritten by GetPrePost on each CreateName or RenameDescription call.
        /// </summary>
        public string sPre = "";
        public string sPost = "";
        public long samplerate;
        public int maxlength;
        public int index;
        public int bits;
        public int channels;
        public long syncpoint;
        public int has_region;

        /// <summary>
        /// WindowMain.settings must be loaded before a row is made. bits, channels, syncpoint and
        /// maxlength start at 0, and sHttpFolder and sTrackTitle stay null.
        /// </summary>
        public SelectedRow()
        {
            this.id = 0;
            this.sFolder = "";
            this.sDescription = "";
            this.sSourceFilename = "";
            this.sOutputFilename = "";
            this.sTransferpath = WindowMain.settings.strTransferPath;
            this.sOriginator = "";
            this.sComments = "";
            this.samplerate = 0;
            this.index = 0;
            this.has_region = 0;
        }

        /// <summary>
        /// Includes the dot, e.g. ".wav", and is "" when the file name has no extension.
        /// </summary>
        public string sExtension
        {
            get
            {
                string Extension = Path.GetExtension(sSourceFilename);
                if (Extension.Length > 0)
                    return Extension;
                else
                    return "";
            }
        }

        public string sFilenameOnly
        {
            get
            {
                string FilenameOnly = Path.GetFileNameWithoutExtension(sSourceFilename);
                return FilenameOnly;
            }
        }

        /// <summary>
        /// Uses "/" for folders starting with http and a backslash otherwise, added only if the
        /// folder does not already end with it. For example, "C:\Sfx" and "door.wav" give
        /// "C:\Sfx\door.wav", while an empty sFolder gives "\door.wav".
        /// </summary>
        public string sFullPath
        {
            get
            {
                if (sFolder.StartsWith("http"))
                {
                    if (!sFolder.EndsWith("/"))
                        return this.sFolder + "/" + sSourceFilename;
                    else
                        return this.sFolder + sSourceFilename;
                }
                else
                {
                    if (!sFolder.EndsWith("\\"))
                        return this.sFolder + "\\" + sSourceFilename;
                    else
                        return this.sFolder + sSourceFilename;
                } 
            }
        }

        /// <summary>
        /// Indexes 0 to 3 choose no separator, '-', '_' or ' '. Any other index, such as -1, gives
        /// none. The separator follows the prefix text and precedes the postfix text.
        /// </summary>
        public void GetPrePost()
        {
            if (WindowMain.self.chkRenameEnable.IsChecked == true)
            {
                int iPre = WindowMain.self.cmbRenameTransferSeparatorPre.SelectedIndex;
                int iPost = WindowMain.self.cmbRenameTransferSeparatorPost.SelectedIndex;
                string separatorPre = "";
                string separatorPost = "";

                switch (iPre)
                {
                    case 0:
                        separatorPre = "";
                        break;
                    case 1:
                        separatorPre = "-";
                        break;
                    case 2:
                        separatorPre = "_";
                        break;
                    case 3:
                        separatorPre = " ";
                        break;
                }

                switch (iPost)
                {
                    case 0:
                        separatorPost = "";
                        break;
                    case 1:
                        separatorPost = "-";
                        break;
                    case 2:
                        separatorPost = "_";
                        break;
                    case 3:
                        separatorPost = " ";
                        break;
                }

                sPre = WindowMain.self.txtBoxPre.Text + separatorPre;
                sPost = separatorPost + WindowMain.self.txtBoxPost.Text;

                // Any one-character result is dropped: empty text with '_' gives "", and so does a
                // one-letter text with no separator.
                if (sPre.Length == 1)
                    sPre = "";
                if (sPost.Length == 1)
                    sPost = "";
            }
            else
            {
                sPre = "";
                sPost = "";
            }
        }

        /// <summary>
        /// An index outside 0 to 4 leaves maxlength unchanged, which is 0 on a new row; CreateName
        /// then cuts the base name to nothing.
        /// </summary>
        private void GetMaxFileLength()
        {
            switch (WindowMain.self.cmbMaxFileLength.SelectedIndex)
            {
                case 0:
                    maxlength = 246;
                    break;
                case 1:
                    maxlength = 31;
                    break;
                case 2:
                    maxlength = 64;
                    break;
                case 3:
                    maxlength = 128;
                    break;
                case 4:
                    maxlength = 180;
                    break;
            }
        }

        /// <summary>
        /// start and stop of -1 mean no range. Otherwise they become " (start-stop)" in the current
        /// culture, e.g. 1.5 and 3 give " (1.5-3)". pathLength only feeds the 254-character check.
        /// </summary>
        public string CreateName(double start, double stop, int pathLength)
        {
            string sTimes = "";
            string sPitchRatio = WindowMain.self.PitchSliderRatio();
            if (start != -1 && stop != -1)
                sTimes = $" ({start.ToString()}-{stop.ToString()})";

            string rename = TargetNaming(sFilenameOnly);

            // Strip illegal characters from source filename
            rename = Utils.StripIllegals(rename);

            // Split-stereo markers are removed only in the cases where a .A or .M channel tag is
            // added later.
            if (WindowMain.self._SoundPlayer._IsSplitStereo)
            {
                if (WindowMain.self.IsExtracted || WindowMain.self.iSoloed != 0 || WindowMain.self.IsDmixMono || WindowMain.self.IsSummed2Mono)
                {
                    rename = Utils.StripSplitExtensions(rename);
                }
            }

            if (WindowMain.self.IsExtracted || WindowMain.self.iSoloed != 0)
            {
                string trackName = "";
                trackName = WindowMain.self.GetTrackName(WindowMain.self.iExtractedChan, false);
                // The track name, e.g. "Door (Boom)", is added before the length cut and can be
                // cut off by it.
                if (trackName != "")
                    rename = rename + " (" + trackName + ")";
            }

            // maxlength covers only the base name plus the time range; sPre, sPost and the later
            // suffixes are not counted.
            GetMaxFileLength();

            // Cut so that the base name plus the time range fits maxlength. If sTimes alone is
            // longer than maxlength, the base name is cut to an empty string.
            if ((rename.Length + sTimes.Length) > maxlength)
                rename = rename.Substring(0, Math.Max(0, maxlength - sTimes.Length));

            GetPrePost();

            // These rules run after the maxlength cut, so their result is not checked against
            // maxlength again.
            rename = Utils.ReplaceWithThis(rename);
            rename = RenameRemove(rename);

            // Remove any diacritics
            if (WindowMain.self.IsSpotting)
                rename = Utils.RemoveDiacritics(rename);

            // Calculate total length (max 254) for new filename with path 
            int length = pathLength + 2 + rename.Length + sTimes.Length + sPre.Length + sPost.Length;
            if (!IsVSTEmpty())
            {
                length += 5;   // _Prcs
            }
            if (WindowMain.self.IsReversed)
            {
                length += 4;   // _Rvrs
            }
            if (sPitchRatio != "0")
            {
                length += 10;   // -100p2_100p1
            }
            if (WindowMain.self.IsExtracted)
            {
                length += (WindowMain.self.iExtractedChan + 1);  // .Ax
            }
            else if (WindowMain.self.iSoloed != 0)
            {
                length += (WindowMain.self.iSoloed + 1);  // .Ax
            }
            else if (WindowMain.self.IsSummed2Mono || WindowMain.self.IsDmixMono)
            {
                length += 2;   // .M
            }

            // Above 254 characters the base name is cut down to a total of 250, leaving 4
            // characters spare. For example, a length of 260 removes 10 characters. If rename is
            // shorter than the excess, it is cut to an empty string.
            if (length > 254)
            {
                int excess = length - 250;
                rename = rename.Remove(Math.Max(0, rename.Length - excess));
            }

            // Add prefix and postfix
            rename = sPre + rename + sPost + sTimes;

            // Suffixes are added in a fixed order: _Prcs, _Rvrs, channel or mono tag, pitch text,
            // then .wav. Example: prefix "SFX_", base "Door", range " (1-2)", reversed, channel 2
            // extracted and no active plugin give "SFX_Door (1-2)_Rvrs.A2.wav".
            if (!IsVSTEmpty())
            {
                rename = rename + "_Prcs";
            }
            // Skipped when the name already contains _Rvrs, e.g. from a reversed source file, so
            // the suffix is not doubled.
            if (WindowMain.self.IsReversed && !rename.Contains("_Rvrs"))
            {
                rename = rename + "_Rvrs";
            }
            // Extraction wins over soloing, and both win over mono, so at most one tag is added.
            if (WindowMain.self.IsExtracted)
            {
                rename = rename + ".A" + WindowMain.self.iExtractedChan.ToString();
            }
            else if (WindowMain.self.iSoloed != 0)
            {
                rename = rename + ".A" + WindowMain.self.iSoloed.ToString();
            }
            else if (WindowMain.self.IsSummed2Mono || WindowMain.self.IsDmixMono)
            {
                rename = rename + ".M";
            }
            if (sPitchRatio != "0")
            {
                rename = rename + sPitchRatio;
            }
            // The output always ends in .wav, whatever the source format.
            rename = rename + ".wav";

            return rename;
        }

        /// <summary>
        /// Applies the same stripping, rules and prefix/postfix as CreateName, but no length cuts,
        /// time range, suffixes or diacritic removal.
        /// </summary>
        public string RenameDescription(string desc)
        {
            desc = Utils.StripIllegals(desc);

            GetPrePost();

            desc = Utils.ReplaceWithThis(desc);
            desc = RenameRemove(desc);

            // Add prefix and postfix
            desc = sPre + desc + sPost;

            return desc;
        }

        /// <summary>
        /// True means no plugin applies: VST is off, bypass-all is on, or lstCheckedVstPlugins has
        /// at most one entry. Otherwise it returns false at the first slot with non-empty button
        /// content and an unchecked checkbox at the same index, provided isVSTforProcess is true
        /// when isProcessing is true. With isProcessing false, the processing setting is not
        /// consulted. vstCheckBoxes needs at least as many entries as vstSlots.
        /// </summary>
        public bool IsVSTEmpty(bool isProcessing = true)
        {
            if (WindowMain.self.chkVSTEnable.IsChecked != true)
                return true;

            if (WindowMain.self.chkBypassVSTALL.IsChecked == true)
                return true;

            if (WindowMain.self.lstCheckedVstPlugins.Count > 1)
            {
                if (WindowMain.self.chkVSTEnable.IsChecked == true)
                {
                    bool allDisabled = true;

                    for (int i = 0; i < WindowMain.self.vstSlots.Count; i++)
                    {
                        System.Windows.Controls.Button button = WindowMain.self.vstSlots[i];
                        System.Windows.Controls.CheckBox chkBox = WindowMain.self.vstCheckBoxes[i];

                        if (!string.IsNullOrEmpty(button.Content.ToString()))
                        {
                            if (chkBox.IsChecked != true)
                            {
                                if (!isProcessing || WindowMain.self.isVSTforProcess(i)) // it has processing togged on								
                                {
                                    allDisabled = false;
                                    break;
                                }
                            }
                        }
                    }
                    return allDisabled;
                }
            }

            return true;
        }

        /// <summary>
        /// Index 1 uses the description. For name Door and description Slam, index 2 gives "Door -
        /// Slam" and index 3 gives "Slam - Door". Both give the description alone when name and
        /// description match ignoring case, and other indexes keep the file name.
        /// </summary>
        private string TargetNaming(string name)
        {
            switch (WindowMain.self.cmbFileNaming.SelectedIndex)
            {
                case 1:// Description
                    name = sDescription;
                    break;
                case 2:// Filename - Description
                    if (name.ToLower() != sDescription.ToLower())
                    {
                        name = name + " - " + sDescription;
                    }
                    else
                    {
                        name = sDescription;
                    }
                    break;
                case 3:
                    if (name.ToLower() != sDescription.ToLower())
                    {
                        name = sDescription + " - " + name;
                    }
                    else
                    {
                        name = sDescription;
                    }
                    break;
            }
            return name;
        }

        /// <summary>
        /// These checks pass sSourceFilename, not sFullPath, to Utils.
        /// </summary>
        public bool isUnCompressedFile()
        {
            return Utils.isUnCompressedFile(sSourceFilename);
        }

        public bool isWaveFile()
        {
            return Utils.isWaveFile(sSourceFilename);
        }

        public bool isMP3File()
        {
            return Utils.isMP3File(sSourceFilename);
        }

        public bool isFlacFile()
        {
            return Utils.isFlacFile(sSourceFilename);
        }

        public bool isAiffFile()
        {
            return Utils.isAiffFile(sSourceFilename);
        }

        /// <summary>
        /// Only an explicitly unchecked chkRenameEnable skips the rules; an indeterminate state
        /// still applies them, unlike GetPrePost, which needs the box checked. One rule (indexes 1
        /// to 5) is applied, then spaces are removed if chkRemoveSpaces is checked.
        /// </summary>
        public string RenameRemove(string name)
        {
            if (WindowMain.self.chkRenameEnable.IsChecked == false)
                return name;

            switch (WindowMain.self.cmbRenameRemove.SelectedIndex)
            {
                case 1:
                    name = Utils.RemoveDuplicateWords(name);
                    break;
                case 2:
                    name = Utils.DecapRecap(name);
                    break;
                case 3:
                    name = Utils.RemoveNonAlphaNumeric(name);
                    break;
                case 4:
                    name = Utils.RemoveNonAscii(name);
                    break;
                case 5:
                    name = Utils.RemoveNumbers(name);
                    break;
            }
            if (WindowMain.self.chkRemoveSpaces.IsChecked == true)
                name = Utils.RemoveSpaces(name);

            return name;
        }

        /// <summary>
        /// Returns true after filling samplerate and channels from sFullPath. Any failure is
        /// logged, returns false and leaves both fields as they were.
        /// </summary>
        public bool getSampleRate()
        {
            int stream = 0;
            string strFileName = "SelectedRow.getSampleRate: ";

            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            int device = 0;

            // Device 0 is BASS's no-sound device, which is enough for decoding. A false return
            // from BASS_Init, such as when BASS is already initialised, lets the method continue.
            if (Bass.BASS_Init(device, 44100, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
            {
                var error = Bass.BASS_ErrorGetCode();

                if (error != 0)
                {
                    Utils.LogWrite(LogEventType.Error, strFileName + $"Couldn't init BASS (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }
            }

            try
            {
                // BASS_STREAM_DECODE reads the file without playing it. The finally block frees
                // the stream on every path once it has been created.
                stream = Bass.BASS_StreamCreateFile(sFullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (stream == 0)
                {
                    Utils.LogWrite(LogEventType.Error, strFileName + $"Couldn't open BASS stream {Path.GetFileName(sFullPath)} (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }

                if (!Bass.BASS_ChannelGetInfo(stream, info))
                {
                    Utils.LogWrite(LogEventType.Error, strFileName + $"Couldn't get BASS channel info (error = {Bass.BASS_ErrorGetCode()})");
                    return false;
                }

                this.samplerate = info.freq;
                this.channels = info.chans;
            }
            catch (Exception exception)
            {
                Utils.LogWrite(LogEventType.Error, strFileName + exception.Message);
                return false;
            }
            finally
            {
                if (stream != 0)
                    Bass.BASS_StreamFree(stream);
            }

            return true;
        }

    }
}
