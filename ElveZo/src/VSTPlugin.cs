using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Un4seen.Bass.AddOn.Vst;

namespace ElveZo
{
    /// <summary>
    /// One VST effect in a rack slot, run as a DSP on the player's mixer. ConnectionString is the
    /// plug-in's descriptor from settings.VSTPlugins: tab-separated fields, the name first and the
    /// DLL path third, with "\tfxp" appended when the preset keeps its state in an .fxp file.
    /// </summary>
    public class VSTPlugin
    {
        public int Scope;
        public string ConnectionString = "";
        public string Name = "";
        public int Stream; //VST handle, 0 when closed
        public string FxpPresetPath = "";
        public Window PluginUI;

        private int mixer;
        // The state the plug-in had when it was closed or that a preset gave it; Recall puts it
        // back after the next Open.
        private List<float> keptParams;
        private byte[] keptChunk;

        /// <summary>
        /// Attaches the DLL named by ConnectionString to the mixer. If it can't be loaded, the
        /// connection string is cleared, so the caller does not recall settings into it.
        /// </summary>
        public void Open(int mixerHandle)
        {
            Close();
            string[] fields = ConnectionString.Split('\t');
            if (fields.Length < 3)
            {
                ConnectionString = "";
                return;
            }
            Name = fields[0];
            mixer = mixerHandle;
            Stream = BassVst.BASS_VST_ChannelSetDSP(mixerHandle, fields[2], BASSVSTDsp.BASSVSTDSP_NODSP, Scope);
            if (Stream == 0)
            {
                Utils.LogWrite(LogEventType.Error, "VSTPlugin.Open: can't load " + fields[2] + " (" + Un4seen.Bass.Bass.BASS_ErrorGetCode() + ")");
                ConnectionString = "";
            }
        }

        /// <summary>
        /// Detaches the plug-in and keeps its state for Recall.
        /// </summary>
        public void Close()
        {
            if (PluginUI != null)
            {
                PluginUI.Close();
                PluginUI = null;
            }
            if (Stream == 0)
                return;
            byte[] chunk = LoadChunk();
            ObservableCollection<float> values = LoadParams(ref chunk);
            keptChunk = chunk;
            keptParams = chunk == null ? new List<float>(values) : null;
            BassVst.BASS_VST_ChannelRemoveDSP(mixer, Stream);
            Stream = 0;
        }

        public void SetByPass(bool bypass)
        {
            if (Stream != 0)
                BassVst.BASS_VST_SetBypass(Stream, bypass);
        }

        /// <summary>
        /// Puts back the preset file FxpPresetPath when it exists, else the state kept by Close or
        /// SetParams.
        /// </summary>
        public void Recall()
        {
            if (Stream == 0)
                return;
            if (FxpPresetPath != "" && File.Exists(FxpPresetPath))
            {
                FxpLoad(FxpPresetPath);
                return;
            }
            if (keptChunk != null)
                BassVst.BASS_VST_SetChunk(Stream, true, keptChunk);
            else if (keptParams != null)
                for (int i = 0; i < keptParams.Count; i++)
                    BassVst.BASS_VST_SetParam(Stream, i, keptParams[i]);
        }

        /// <summary>
        /// Shows the plug-in's editor in its own window. A plug-in without an editor gets none.
        /// </summary>
        public void ShowEditor()
        {
            if (Stream == 0)
                return;
            if (PluginUI == null)
            {
                PluginUI = new Window { Title = Name, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
                IntPtr handle = new WindowInteropHelper(PluginUI).EnsureHandle();
                if (!BassVst.BASS_VST_EmbedEditor(Stream, handle))
                {
                    PluginUI.Close();
                    PluginUI = null;
                    return;
                }
                PluginUI.Closed += (s, e) => PluginUI = null;
            }
            PluginUI.Show();
            PluginUI.Activate();
        }

        /// <summary>
        /// Attaches the M/S decoder shipped in the Engine folder to the player's mixer.
        /// </summary>
        public void ApplyMS()
        {
            string startupPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            mixer = WindowMain.self._SoundPlayer.MixerVST;
            Name = "msDecoder";
            if (mixer != 0)
                Stream = BassVst.BASS_VST_ChannelSetDSP(mixer, startupPath + "\\Engine\\msDecoder.dll", BASSVSTDsp.BASSVSTDSP_NODSP, 0);
        }

        /// <summary>
        /// Writes the plug-in's state to FxpPresetPath as an .fxp file: the chunk when the plug-in
        /// keeps one, else its parameters.
        /// </summary>
        public bool FxpStore()
        {
            if (Stream == 0 || FxpPresetPath == "")
                return false;
            byte[] chunk = LoadChunk();
            ObservableCollection<float> values = chunk == null ? LoadParams(ref chunk) : new ObservableCollection<float>();
            try
            {
                using (var writer = new BinaryWriter(File.Create(FxpPresetPath)))
                {
                    // Header fields are big-endian. The byte size counts everything after it.
                    int body = 4 * 6 + 28 + (chunk != null ? 4 + chunk.Length : 4 * values.Count);
                    writer.Write(Encoding.ASCII.GetBytes("CcnK"));
                    WriteBE(writer, body);
                    writer.Write(Encoding.ASCII.GetBytes(chunk != null ? "FPCh" : "FxCk"));
                    WriteBE(writer, 1); //format version
                    WriteBE(writer, 0); //plug-in id, not known here
                    WriteBE(writer, 1); //plug-in version
                    WriteBE(writer, values.Count);
                    byte[] programName = new byte[28];
                    byte[] name = Encoding.ASCII.GetBytes(Name);
                    Array.Copy(name, programName, Math.Min(name.Length, 27));
                    writer.Write(programName);
                    if (chunk != null)
                    {
                        WriteBE(writer, chunk.Length);
                        writer.Write(chunk);
                    }
                    else
                    {
                        foreach (float value in values)
                            WriteBE(writer, BitConverter.ToInt32(BitConverter.GetBytes(value), 0));
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "VSTPlugin.FxpStore: " + e.Message);
                return false;
            }
        }

        private void FxpLoad(string path)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "CcnK")
                        return;
                    ReadBE(reader);
                    string magic = Encoding.ASCII.GetString(reader.ReadBytes(4));
                    ReadBE(reader);
                    ReadBE(reader);
                    ReadBE(reader);
                    int count = ReadBE(reader);
                    reader.ReadBytes(28);
                    if (magic == "FPCh")
                    {
                        BassVst.BASS_VST_SetChunk(Stream, true, reader.ReadBytes(ReadBE(reader)));
                    }
                    else if (magic == "FxCk")
                    {
                        for (int i = 0; i < count; i++)
                            BassVst.BASS_VST_SetParam(Stream, i, BitConverter.ToSingle(BitConverter.GetBytes(ReadBE(reader)), 0));
                    }
                }
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "VSTPlugin.FxpLoad: " + path + ": " + e.Message);
            }
        }

        private static void WriteBE(BinaryWriter writer, int value)
        {
            writer.Write(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        private static int ReadBE(BinaryReader reader)
        {
            byte[] b = reader.ReadBytes(4);
            if (b.Length < 4)
                throw new EndOfStreamException();
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }

        /// <summary>
        /// The plug-in's state as one opaque block, or null when it has none (then its parameters
        /// are its state).
        /// </summary>
        public byte[] LoadChunk()
        {
            if (Stream == 0)
                return null;
            return BassVst.BASS_VST_GetChunk(Stream, true);
        }

        /// <summary>
        /// The current parameter values; chunk is set to the plug-in's chunk (null when none).
        /// </summary>
        public ObservableCollection<float> LoadParams(ref byte[] chunk)
        {
            var values = new ObservableCollection<float>();
            chunk = LoadChunk();
            if (Stream == 0)
                return values;
            int count = BassVst.BASS_VST_GetParamCount(Stream);
            for (int i = 0; i < count; i++)
                values.Add(BassVst.BASS_VST_GetParam(Stream, i));
            return values;
        }

        /// <summary>
        /// Applies the chunk, or else the parameter values, and keeps them for Recall. False when
        /// nothing could be applied.
        /// </summary>
        public bool SetParams(ObservableCollection<float> values, byte[] chunk)
        {
            keptChunk = chunk;
            keptParams = chunk == null && values != null ? new List<float>(values) : null;
            if (Stream == 0 || (chunk == null && values == null))
                return false;
            if (chunk != null)
                return BassVst.BASS_VST_SetChunk(Stream, true, chunk) >= 0;
            bool ok = true;
            for (int i = 0; i < values.Count; i++)
                ok &= BassVst.BASS_VST_SetParam(Stream, i, values[i]);
            return ok;
        }
    }
}
