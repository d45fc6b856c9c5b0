using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Mix;
using Un4seen.Bass.AddOn.Vst;

namespace ElveZo
{
    /// <summary>
    /// Playback on top of the streams SetupPlayStream builds: the sources go into Mixer (ten
    /// channels, where the VST rack runs), and Mixer goes through the matrix UpdateMatrix sets
    /// into the output mixer of as many channels as speakers, which is what the device plays.
    /// </summary>
    public partial class SoundPlayer
    {
        /// <summary>
        /// A listed WASAPI output device. The combo box shows ToString, the device name.
        /// </summary>
        public class AudioDevice
        {
            public string DeviceName;
            public int DeviceID;

            public override string ToString()
            {
                return DeviceName;
            }
        }

        public long _PausePos; //byte position of Streams[0] where Play starts and Pause stopped
        public bool _IsPaused;
        public bool _IsFieldRecorder;
        public bool _IsRewireEnabled;
        public float _Pitch, _PitchFX, _Speed;
        public string pathSplit = "";
        public int speakers = 2;
        public int[] CurVstPreset = new int[WindowMain.self.m_nVstCnt]; //program of each rack slot
        public int[] CurVstMonPreset = new int[2]; //program of each monitor slot

        private int output;
        private bool playing;

        /// <summary>
        /// The mixer that carries the VST effects and whose matrix UpdateMatrix sets. A transfer
        /// adds it to its own mixer, so it is in the output mixer only for playback.
        /// </summary>
        public int MixerVST
        {
            get { return Mixer; }
        }

        /// <summary>
        /// True from Play until Pause or Stop, or until the file has been played to its end.
        /// </summary>
        public bool IsPlaying
        {
            get { return playing && Bass.BASS_ChannelIsActive(Streams[0]) == BASSActive.BASS_ACTIVE_PLAYING; }
        }

        /// <summary>
        /// Loads the file (or the split files) and plays it from _PausePos, or from the start when
        /// _PausePos is not inside the file.
        /// </summary>
        public void Play(string path)
        {
            if (Mixer == 0)
                InitBASS();
            playing = false;
            SetupPlayStream(path);
            if (Streams[0] == 0)
            {
                Utils.LogWrite(LogEventType.Error, "SoundPlayer.Play: can't open " + path + " (" + Bass.BASS_ErrorGetCode() + ")");
                return;
            }
            playing = true;
            _IsPaused = false;
            if (_PausePos > 0 && _PausePos < Bass.BASS_ChannelGetLength(Streams[0]))
                SetPosition(_PausePos);
            Pan = _Pan;
            Bass.BASS_ChannelPlay(output, true);
        }

        /// <summary>
        /// Stops playback and keeps the file loaded; _PausePos gets the position reached.
        /// </summary>
        public void Pause()
        {
            if (Streams[0] == 0)
                return;
            Bass.BASS_ChannelPause(output);
            if (IsPlaying)
                _PausePos = BassMix.BASS_Mixer_ChannelGetPosition(Streams[0]);
            playing = false;
            _IsPaused = true;
            StopStreams();
        }

        /// <summary>
        /// Stops playback and frees the streams, so the file is no longer held open.
        /// </summary>
        public void Stop()
        {
            playing = false;
            _IsPaused = false;
            _PausePos = 0;
            Bass.BASS_ChannelStop(output);
            KillBASS();
        }

        /// <summary>
        /// Moves every stream to the byte position of Streams[0]. A paused player stays paused.
        /// </summary>
        public void SetPosition(long bytePos)
        {
            if (Streams[0] == 0)
                return;
            for (int i = 0; i < Streams.Length; i++)
            {
                if (Streams[i] != 0)
                    BassMix.BASS_Mixer_ChannelSetPosition(Streams[i], Math.Max(0L, bytePos), BASSMode.BASS_POS_BYTES);
            }
            if (!playing)
                StopStreams();
        }

        private void StopStreams()
        {
            for (int i = 0; i < Streams.Length; i++)
            {
                if (Streams[i] != 0)
                    Bass.BASS_ChannelStop(Streams[i]);
            }
        }

        /// <summary>
        /// Creates the output mixer once Mixer exists. Mixer is plugged into it only for playback:
        /// while processing, the transfer adds Mixer to its own mixer.
        /// </summary>
        private void ConnectOutput(bool playback)
        {
            if (Mixer == 0)
                return;
            if (output == 0)
                output = BassMix.BASS_Mixer_StreamCreate(sampleRate, speakers, BASSFlag.BASS_SAMPLE_FLOAT | BASSFlag.BASS_MIXER_NORAMPIN);
            // Taken out of the mixer it is in (the output or a finished transfer's) first.
            BassMix.BASS_Mixer_ChannelRemove(Mixer);
            if (playback)
                BassMix.BASS_Mixer_StreamAddChannel(output, Mixer, BASSFlag.BASS_MIXER_MATRIX | BASSFlag.BASS_MIXER_NORAMPIN);
        }

        /// <summary>
        /// ReWire is not hosted by this player; this ends ReWire routing and sets the matrix for
        /// the device's own speakers again.
        /// </summary>
        public void KillReWire()
        {
            if (!_IsRewireEnabled)
                return;
            _IsRewireEnabled = false;
            WindowMain.self.UpdateMatrix("");
        }

        /// <summary>
        /// FFT magnitudes (0..1, lowest frequency first) of what the device plays: a 2048-point
        /// FFT, 1024 values. The library reads them from the output without taking its data.
        /// </summary>
        public bool GetFFTData(float[] fftDataBuffer)
        {
            return IsPlaying && Bass.BASS_ChannelGetData(output, fftDataBuffer, (int)BASSData.BASS_DATA_FFT2048) > 0;
        }

        /// <summary>
        /// Sets up a slot from a preset entry: desc is the plug-in descriptor (name, ?, DLL path,
        /// and "fxp" when the state is in the preset folder's "NN-Name.fxp"), bypass the slot's
        /// check box, parameters the stored values (null when none). An empty or short desc
        /// empties the slot. False when the plug-in could not be opened.
        /// </summary>
        public bool VSTSetupPluginForPreset(int index, string desc, bool bypass, List<float> parameters)
        {
            if (index >= VSTPlugins.Count)
                return false;
            bool bEditor = isVSTEditorOpen;
            VSTPlugin plugin = VSTPlugins[index];
            plugin.Close();
            string[] fields = desc.Split('\t');
            if (fields.Length < 3)
            {
                plugin.ConnectionString = "";
                plugin.FxpPresetPath = "";
                WindowMain.self.vstSlots[index].Content = "";
                return desc == "";
            }
            plugin.ConnectionString = desc;
            plugin.Name = fields[0];
            WindowMain.self.vstSlots[index].Content = fields[0];
            WindowMain.self.vstCheckBoxes[index].IsChecked = bypass;
            // Monitor slots (the last two) number their files 01 and 02.
            int rackCount = VSTPlugins.Count - 2;
            int number = index < rackCount ? index + 1 : index - rackCount + 1;
            plugin.FxpPresetPath = fields.Length > 3 && fields[3] == "fxp" ? FolderPath + "\\" + number.ToString("d2") + "-" + fields[0] + ".fxp" : "";
            if (parameters != null)
                plugin.SetParams(new ObservableCollection<float>(parameters), null);
            // Without a mixer, VSTSetup opens the slot after the first load.
            if (!WindowMain.settings.isVSTEnabled || Mixer == 0)
                return true;
            plugin.Open(Mixer);
            if (plugin.Stream == 0)
                return false;
            plugin.SetByPass(bypass);
            plugin.Recall();
            isVSTEditorOpen = bEditor;
            return true;
        }

        /// <summary>
        /// Reads the program each open plug-in runs into CurVstPreset (rack) and CurVstMonPreset
        /// (monitor slots).
        /// </summary>
        public void ReadPlugins()
        {
            int rackCount = VSTPlugins.Count - 2;
            if (CurVstPreset.Length != rackCount)
                CurVstPreset = new int[Math.Max(0, rackCount)];
            for (int i = 0; i < VSTPlugins.Count; i++)
            {
                if (VSTPlugins[i].Stream == 0)
                    continue;
                int program = BassVst.BASS_VST_GetProgram(VSTPlugins[i].Stream);
                if (i < rackCount)
                    CurVstPreset[i] = program;
                else
                    CurVstMonPreset[i - rackCount] = program;
            }
        }

        public void VSTHide(int index)
        {
            if (index < VSTPlugins.Count && VSTPlugins[index].PluginUI != null)
                VSTPlugins[index].PluginUI.Hide();
        }

        /// <summary>
        /// Sends the program to every open plug-in of the rack (0) or of the monitor slots (1).
        /// </summary>
        public void VstSendProgram(int rack, int program)
        {
            int rackCount = VSTPlugins.Count - 2;
            int first = rack == 0 ? 0 : rackCount;
            int end = rack == 0 ? rackCount : VSTPlugins.Count;
            for (int i = first; i < end; i++)
            {
                if (VSTPlugins[i].Stream == 0)
                    continue;
                BassVst.BASS_VST_SetProgram(VSTPlugins[i].Stream, program);
                if (rack == 0 && i < CurVstPreset.Length)
                    CurVstPreset[i] = program;
                else if (rack != 0)
                    CurVstMonPreset[i - rackCount] = program;
            }
        }

        /// <summary>
        /// Sends the program again to every open plug-in, so each one drops the edits made since
        /// and shows the program's stored values.
        /// </summary>
        public void VstReloadProgram(int program)
        {
            for (int i = 0; i < VSTPlugins.Count; i++)
            {
                if (VSTPlugins[i].Stream != 0)
                    BassVst.BASS_VST_SetProgram(VSTPlugins[i].Stream, program);
            }
        }

        /// <summary>
        /// Closes the editor window of rack slot index; the next ShowEditor builds it anew.
        /// </summary>
        public void VstResetEditor(int index)
        {
            CloseEditor(index);
        }

        /// <summary>
        /// Closes the editor window of monitor slot index (0 or 1).
        /// </summary>
        public void VstResetMonitorEditor(int index)
        {
            CloseEditor(VSTPlugins.Count - 2 + index);
        }

        private void CloseEditor(int index)
        {
            if (index < 0 || index >= VSTPlugins.Count || VSTPlugins[index].PluginUI == null)
                return;
            VSTPlugins[index].PluginUI.Close();
            VSTPlugins[index].PluginUI = null;
        }
    }
}
