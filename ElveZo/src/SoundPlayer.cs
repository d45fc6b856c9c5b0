/*
 * Plays audio through BASS by opening one source, or up to ten per-channel files in split mode,
 * wrapping each source in a tempo stream and adding it to one shared mixer before ConnectOutput is
 * called. InitBASS must run first to open the device and create the mixer. SetupPlayStream then
 * frees the previous streams with KillBASS, loads new ones with LoadStreams, routes them into the
 * mixer, and reapplies the stored volume, pitch and speed. Property setters keep their value in a
 * backing field so it survives a reload. VST plugins named in the window's slot list are attached
 * to the mixer on the first successful load.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.AddOn.Fx;
using System.ComponentModel;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using WPFSoundVisualizationLib;

namespace ElveZo
{
    /// <summary>
    /// Owns the BASS device, a decode-only mixer and up to ten tempo streams. Streams[0] is always
    /// the main stream; slots 1 to 9 are used only in split mode.
    /// </summary>
    public partial class SoundPlayer : INotifyPropertyChanged, ISpectrumPlayer
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Used only when _IsSplitStereo is set. path01 to path10 are loaded into stream slots 0 to
        /// 9; an empty path leaves its slot empty.
        /// </summary>
        public string path01 = "", path02 = "", path03 = "", path04 = "", path05 = "", path06 = "", path07 = "", path08 = "", path09 = "", path10 = ""; //file paths, split stereo for SYNC
        /// <summary>
        /// Holds m_nVstCnt + 2 plugin objects, created once in the constructor and indexed like the
        /// window's vstSlots and vstCheckBoxes.
        /// </summary>
        public List<VSTPlugin> VSTPlugins;
        /// <summary>
        /// Remembers whether the editor was open, so VSTSetupPlugin can show it again after it
        /// reopens a plugin.
        /// </summary>
        public bool isVSTEditorOpen;
        public int[] Streams; //stream handles
        /// <summary>
        /// Holds the source handle for slot 0 and, in split mode, the tempo handle for slots 1 to
        /// 9.
        /// </summary>
        public int[] StreamsTempo; //tempo stream handles
        public int Mixer;
        /// <summary>
        /// Set after the first successful load, so plugins are attached to the mixer only once
        /// rather than on every file.
        /// </summary>
        public bool VSTInit;
        public int SplitCount;
        private string _LogSource;
        /// <summary>
        /// The 44100 default is used only until InitBASS replaces it with the window's transfer
        /// sample rate.
        /// </summary>
        private int sampleRate = 44100;

        private string _FolderPath;

        public string FolderPath
        {
            get { return _FolderPath; }
            set { _FolderPath = value; }
        }
        /// <summary>
        /// Points to the most recently constructed instance.
        /// </summary>
        private static SoundPlayer self;

        public SoundPlayer()
        {
            BassNet.Registration("user@registration.example", "REGISTRATION_KEY");
            VSTPlugins = new List<VSTPlugin>();
            // Scope is 1-based, so the plugin at index n gets scope n + 1. This reads
            // WindowMain.self, so the main window must exist before a SoundPlayer is built.
            for (int n = 0; n < WindowMain.self.m_nVstCnt + 2; n++)
            {
                var plugin = new VSTPlugin();
                plugin.Scope = n + 1;
                VSTPlugins.Add(plugin);
            }
            Streams = new int[10];
            StreamsTempo = new int[10];
            // All handles start at 0, which KillBASS and SetupPlayStream treat as "nothing
            // loaded".
            ZeroStreams();
            self = this;

            Volume = 1F;

            // BASS_ATTRIB_FREQ is a playback rate in Hz, so setting it to the sample rate (44100
            // by default) plays at normal pitch and speed.
            Pitch = sampleRate;

            _FolderPath = "";
        }

        public float _Volume;

        public float Volume
        {
            get { return _Volume; }
            set
            {
                // Volume is set on each stream rather than on the mixer, so split stems keep the
                // same level. It is kept for the streams of the next file.
                _Volume = value;
                Bass.BASS_ChannelSetAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_VOL, value);
                if (_IsSplitStereo)
                {
                    for (int i = 1; i < Streams.Length; i++)
                    {
                        Bass.BASS_ChannelSetAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_VOL, value);
                    }
                }
            }
        }

        public float _Pan;

        /// <summary>
        /// The balance of what the device plays, -1 (left) to 1 (right); kept for the output.
        /// </summary>
        public float Pan
        {
            set
            {
                _Pan = value;
                Bass.BASS_ChannelSetAttribute(output, BASSAttribute.BASS_ATTRIB_PAN, value);
            }
        }

        public float Pitch
        {
            set
            {
                _Pitch = value;
                Bass.BASS_ChannelSetAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_FREQ, value);
                if (_IsSplitStereo)
                {
                    for (int i = 1; i < Streams.Length; i++)
                    {
                        Bass.BASS_ChannelSetAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_FREQ, value);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike Pitch and Speed, this setter writes to every slot whether or not split mode is
        /// on.
        /// </summary>
        public float PitchFX
        {
            set
            {
                _PitchFX = value;
                Bass.BASS_ChannelSetAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO_PITCH, value);
                for (int i = 1; i < Streams.Length; i++)
                {
                    Bass.BASS_ChannelSetAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO_PITCH, value);
                }
            }
        }

        /// <summary>
        /// BASS_ATTRIB_TEMPO changes speed without changing pitch, while Pitch changes both
        /// together.
        /// </summary>
        public float Speed
        {
            set
            {
                _Speed = value;
                Bass.BASS_ChannelSetAttribute(Streams[0], BASSAttribute.BASS_ATTRIB_TEMPO, value);
                if (_IsSplitStereo)
                {
                    for (int i = 1; i < Streams.Length; i++)
                    {
                        Bass.BASS_ChannelSetAttribute(Streams[i], BASSAttribute.BASS_ATTRIB_TEMPO, value);
                    }
                }
            }
        }


        public bool _IsSplitStereo; //is the sound splited between demo, instrum... files needed for SYNC!.

        long channelLength;

        /// <summary>
        /// Setter and getter raise PropertyChanged only when the value actually differs, so
        /// repeated writes of the same length notify no one.
        /// </summary>
        public long ChannelLength
        {
            get
            {
                return channelLength;
            }

            protected set
            {
                var oldValue = channelLength;
                channelLength = value;
                if (oldValue != channelLength)
                    NotifyPropertyChanged("ChannelLength");
            }
        }

        long currentChannelPosition;
        public long ChannelPosition
        {
            get
            {
                return currentChannelPosition;
            }
            set
            {
                var oldValue = currentChannelPosition;
                currentChannelPosition = value;
                if (oldValue != currentChannelPosition)
                    NotifyPropertyChanged("ChannelPosition");
            }
        }

        void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Resets both handle arrays without freeing anything. Only KillBASS calls it, after the
        /// streams are freed.
        /// </summary>
        private void ZeroStreams()
        {
            for (int i = 0; i < Streams.Length; i++)
            {
                Streams[i] = 0;
                StreamsTempo[i] = 0;
            }
        }

        public void InitBASS()
        {
            // Sample rate and resampling quality are read again on every call, but the device and
            // mixer below are created only while Mixer is 0.
            sampleRate = WindowMain.self.GetTransferSampleRate();
            Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_SRC, WindowMain.self.cmbTransferQuality.SelectedIndex); //transfer sound quality
            // While the import grid is visible, no device or mixer is created.
            if (!ImportingStarted()) //if NOT importing
            {
                if (Mixer == 0)
                {
                    Bass.BASS_SetConfig(BASSConfig.BASS_CONFIG_FLOATDSP, 1);

                    // The device chosen in cmbAudioDevice (by name), else the default one.
                    int device = -1;
                    var info = new BASS_DEVICEINFO();
                    // Device numbering starts at 1, and the loop runs until BASS_GetDeviceInfo
                    // fails. If several devices share the chosen name the last one wins; if none
                    // match, -1 selects the default device.
                    for (int n = 1; Bass.BASS_GetDeviceInfo(n, info); n++)
                    {
                        if (info.name == Convert.ToString(WindowMain.self.cmbAudioDevice.SelectedItem))
                            device = n;
                    }
                    //Init BASS
                    if (!Bass.BASS_Init(device, sampleRate, BASSInit.BASS_DEVICE_DEFAULT, IntPtr.Zero))
                    {
                        BASSError err = Bass.BASS_ErrorGetCode();
                        if (err != BASSError.BASS_OK)
                        {
                            Utils.LogWrite(LogEventType.Error, "SoundPlayer.InitBass: BASS_Init failed with error code " + err.ToString());
                        }
                    }

                    // Ten output channels match the ten stream slots. BASS_STREAM_DECODE means the
                    // mixer does not play by itself: its data must be pulled by whatever consumes
                    // it.
                    Mixer = BassMix.BASS_Mixer_StreamCreate(sampleRate, 10, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_MIXER_NORAMPIN);
                }
            }
        }

        public void LoadStreams(string path)
        {
            if (_IsSplitStereo)
            {
                string[] paths = { path01, path02, path03, path04, path05, path06, path07, path08, path09, path10 };
                for (int i = 0; i < paths.Length; i++)
                {
                    // PRESCAN scans the whole file up front so that length and byte seeking are
                    // exact. An empty path leaves 0 in the slot.
                    this.StreamsTempo[i] = paths[i] == "" ? 0 : Bass.BASS_StreamCreateFile(paths[i], 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                }
            }
            else
            {
                // Any path starting with "http" is opened as a network stream, without prescan.
                if (path.StartsWith("http"))
                {
                    this.StreamsTempo[0] = Bass.BASS_StreamCreateURL(path, 0, BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero);
                }
                else
                {
                    this.StreamsTempo[0] = Bass.BASS_StreamCreateFile(path, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                }
            }
            // BASS_FX_FREESOURCE ties the source's lifetime to the tempo stream, so freeing
            // Streams[0] in KillBASS also frees StreamsTempo[0]. SetupPlayStream checks Streams[0]
            // to tell whether loading worked.
            this.Streams[0] = BassFx.BASS_FX_TempoCreate(this.StreamsTempo[0], BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE);
            if (_IsSplitStereo)
            {
                // In split mode, StreamsTempo[1..9] are overwritten with the tempo handles, while
                // StreamsTempo[0] keeps the source handle. Empty slots stay 0.
                for (int i = 1; i < Streams.Length; i++)
                {
                    if (this.StreamsTempo[i] != 0)
                        this.Streams[i] = (this.StreamsTempo[i] = BassFx.BASS_FX_TempoCreate(this.StreamsTempo[i], BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_FX_FREESOURCE));
                }
            }
        }

        public void SetupPlayStream(string path)
        {
            // The old streams must be freed first, because LoadStreams overwrites the handle
            // arrays and the old handles would otherwise be lost.
            KillBASS(); //kill BASS to create the new stream

            LoadStreams(path);

            if (Streams[0] != 0)
            {
                // Plugins attach to the mixer, so this waits for the first file that opens and
                // then never repeats.
                if (!VSTInit)
                {
                    VSTSetup(); //Setup VST plugin
                    VSTInit = true;
                }

                if (!_IsSplitStereo)
                {
                    //stream add channel
                    BassMix.BASS_Mixer_StreamAddChannel(Mixer, Streams[0], BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_NORAMPIN);
                }
                else //Split option: one file per channel
                {
                    // Stream slot i feeds mixer channel i, so the four files of a front/rear set
                    // (slots 0 to 3) take the first four channels and a 5.1 set takes six. Each
                    // file gets a one-column matrix, since speaker flags name only six channels.
                    for (int i = 0; i < Streams.Length; i++)
                    {
                        if (Streams[i] == 0)
                            continue;
                        // Rows are mixer output channels and the single column is the file's
                        // input. For slot 2, only slot[2,0] is 1, so that file is heard only on
                        // mixer channel 2.
                        float[,] slot = new float[Streams.Length, 1];
                        slot[i, 0] = 1f;
                        BassMix.BASS_Mixer_StreamAddChannel(Mixer, Streams[i], BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_NORAMPIN);
                        BassMix.BASS_Mixer_ChannelSetMatrix(Streams[i], slot);
                    }
                }
            }

            // The volume is kept from the previous file.
            Volume = _Volume;

            // Values are copied from the window's player, which may be this same instance. In that
            // case the setters just reapply the stored values to the new handles.
            if (WindowMain.self.isSingleSelected()) //avoid unecessary effet at transfer
            {
                this.PitchFX = WindowMain.self._SoundPlayer._PitchFX;
                this.Pitch = WindowMain.self._SoundPlayer._Pitch;
                this.Speed = WindowMain.self._SoundPlayer._Speed;
            }
            // With the slider locked at a non-zero pitch, the frequency is reapplied even when the
            // branch above was skipped.
            if (WindowMain.self.chkLockSlider.IsChecked.Value && WindowMain.self.sliderPitch.Value != 0.0)
            {
                Pitch = WindowMain.self._SoundPlayer._Pitch;
            }

            if (Streams[0] != 0)
            {
                // Every stream is moved to byte 0 inside the mixer. In split mode this keeps the
                // stems starting together.
                BassMix.BASS_Mixer_ChannelSetPosition(Streams[0], 0L, BASSMode.BASS_POS_BYTES);
                if (_IsSplitStereo)
                {
                    for (int i = 1; i < Streams.Length; i++)
                    {
                        BassMix.BASS_Mixer_ChannelSetPosition(Streams[i], 0L, BASSMode.BASS_POS_BYTES);
                    }
                }
            }
            // Output is connected only when the window is not processing.
            ConnectOutput(!WindowMain.self.IsProcessing);
            WindowMain.self.UpdateMatrix(path); //Update audio matrix Input level
        }

        public void KillBASS()
        {
            //Stop and free the stream
            if (Streams[0] != 0)
            {
                Bass.BASS_ChannelStop(Streams[0]);
                // Because of FREESOURCE, freeing each tempo stream also frees its source handle.
                Bass.BASS_StreamFree(Streams[0]);
                for (int i = 1; i < Streams.Length; i++)
                {
                    if (Streams[i] != 0)
                    {
                        Bass.BASS_ChannelStop(Streams[i]);
                        Bass.BASS_StreamFree(Streams[i]);
                    }
                }
                BassMix.FreeMe();
                ZeroStreams(); //Zero stream
            }
        }

        public bool ImportingStarted()
        {
            // Without a main window there is no import grid to check, so importing counts as not
            // started.
            if (WindowMain.self == null)
            {
                return false;
            }
            else
            {
                if (WindowMain.self.grdImport.Visibility == Visibility.Visible)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the finalizer thread when the object is collected. It frees plugins and the BASS
        /// device, so any other player still using BASS loses its output.
        /// </summary>
        ~SoundPlayer()
        {
            Bass.BASS_PluginFree(0);
            Bass.BASS_Stop();
            Bass.BASS_Free();
            BassMix.FreeMe();
        }

        public void VSTSetupPlugin(int index)
        {
            if (index >= VSTPlugins.Count) return;

            // The flag is captured before Close and restored after Open, so the editor state
            // carries over the reopen.
            bool bEditor = isVSTEditorOpen;
            VSTPlugins[index].Close();
            // When VSTs are disabled, or the slot shows a placeholder or an empty name, the plugin
            // is left closed.
            if (!WindowMain.settings.isVSTEnabled)
                return;
            string name = "";
            name = WindowMain.self.vstSlots[index].Content.ToString();
            bool bypass = (WindowMain.self.vstCheckBoxes[index].IsChecked == true) ? true : false;
            if (name == "" || name == "(none)" || name == "--" || name.StartsWith("!! ")) return;

            if (VSTPlugins[index].PluginUI != null) VSTPlugins[index].PluginUI.Hide();

            int totalIndex = -1;
            for (int n = 0; n < WindowMain.settings.VSTPlugins.Count; n++)
            {
                // Matching is by prefix, so the first settings entry that starts with the slot's
                // name is used even if several would match.
                if (WindowMain.settings.VSTPlugins[n].StartsWith(name))
                {
                    totalIndex = n;
                    break;
                }
            }

            //If found
            if (totalIndex != -1)
            {
                VSTPlugins[index].ConnectionString = WindowMain.settings.VSTPlugins[totalIndex];

                // Without a mixer the connection string is stored but nothing is opened. The next
                // call after InitBASS does the opening.
                if (Mixer != 0)
                {
                    string path = VSTPlugins[index].ConnectionString;
                    VSTPlugins[index].Open(Mixer);
                    VSTPlugins[index].SetByPass(bypass);
                    isVSTEditorOpen = bEditor;
                    // Saved settings are recalled only if Open left the connection string
                    // unchanged.
                    if (path == VSTPlugins[index].ConnectionString) VSTPlugins[index].Recall();
                    // The editor is shown only while the edited-media grid is hidden.
                    if (isVSTEditorOpen && WindowMain.self.grdMediaEdited.Visibility == Visibility.Hidden) VSTPlugins[index].ShowEditor();

                }
            }
        }

        /// <summary>
        /// Returns true for an empty or placeholder slot and otherwise the bypass checkbox state.
        /// An index past the plugin list returns false.
        /// </summary>
        public bool IsVSTPluginAvailable(int index)
        {
            bool bReturn = false;
            if (index >= VSTPlugins.Count) return bReturn;
            string name = "";
            name = WindowMain.self.vstSlots[index].Content.ToString();
            bool bypass = (WindowMain.self.vstCheckBoxes[index].IsChecked == true) ? true : false;
            if (name == "" || name == "(none)" || name == "--" || name.StartsWith("!! "))
                return true;
            else
                bReturn = bypass;
            return bReturn;
        }

        /// <summary>
        /// Returns "" for an index past the list or a placeholder slot, otherwise the slot's shown
        /// name.
        /// </summary>
        public string VSTPluginName(int index)
        {
            string sReturn = "";
            if (index >= VSTPlugins.Count) return sReturn;
            string name = "";
            name = WindowMain.self.vstSlots[index].Content.ToString();
            if (name == "" || name == "(none)" || name == "--" || name.StartsWith("!! ")) return sReturn;
            else
                sReturn = name;
            return sReturn;
        }

        public void VSTSetup()
        {
            for (int n = 0; n < VSTPlugins.Count; n++)
            {
                VSTSetupPlugin(n);
            }
            //set Master Section VST
            if (WindowMain.self.chkMS.IsChecked == true)
            {
                // The master section effect is applied through a fresh VSTPlugin that is not added
                // to VSTPlugins.
                var pProcess = new VSTPlugin();
                pProcess.ApplyMS();
            }
        }

        /// <summary>
        /// Closes every plugin but keeps the list, so VSTSetup can reopen the same objects.
        /// </summary>
        public void VSTCleanup()
        {
            for (int n = 0; n < VSTPlugins.Count; n++)
            {
                VSTPlugins[n].Close();
            }
        }
    }
}
