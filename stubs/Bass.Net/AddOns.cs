// Stand-in for the Bass.Net add-on classes ElveZo calls: BassMix (mixer), BassFx (tempo and reverse
// streams), BassEnc (PCM encoding to a WAV file), BassVst (VST hosting, a plain stand-in: plug-ins
// are attached but do nothing) and BassTags (reading a file's channel info).
using System;
using System.IO;

namespace Un4seen.Bass.AddOn.Mix
{
    public static class BassMix
    {
        public static int BASS_Mixer_StreamCreate(int freq, int chans, BASSFlag flags)
        {
            lock (Engine.Sync)
            {
                if (freq <= 0 || chans <= 0)
                {
                    Engine.Fail(BASSError.BASS_ERROR_ILLPARAM);
                    return 0;
                }
                return Engine.Register(new MixerChannel(freq, chans, flags));
            }
        }

        /// <summary>A channel can be in one mixer at a time (BASS_ERROR_ALREADY otherwise).</summary>
        public static bool BASS_Mixer_StreamAddChannel(int handle, int channel, BASSFlag flags)
        {
            lock (Engine.Sync)
            {
                var mixer = Engine.Get<MixerChannel>(handle);
                var source = Engine.Channel(channel);
                if (mixer == null || source == null)
                    return false;
                if (source == mixer)
                    return Engine.Fail(BASSError.BASS_ERROR_ILLPARAM);
                if (source.Mixer != null)
                    return Engine.Fail(BASSError.BASS_ERROR_ALREADY);
                source.Mixer = mixer;
                mixer.Inputs.Add(new MixerInput(source, flags));
                return Engine.Ok();
            }
        }

        public static bool BASS_Mixer_ChannelRemove(int handle)
        {
            lock (Engine.Sync)
            {
                var source = Engine.Channel(handle);
                if (source == null)
                    return false;
                if (source.Mixer == null)
                    return Engine.Fail(BASSError.BASS_ERROR_HANDLE);
                source.Mixer.Inputs.Remove(source.Mixer.Input(source));
                source.Mixer = null;
                return Engine.Ok();
            }
        }

        public static bool BASS_Mixer_ChannelSetPosition(int handle, long pos)
        {
            return Bass.BASS_ChannelSetPosition(handle, pos, BASSMode.BASS_POS_BYTE);
        }

        public static bool BASS_Mixer_ChannelSetPosition(int handle, long pos, BASSMode mode)
        {
            return Bass.BASS_ChannelSetPosition(handle, pos, mode);
        }

        /// <summary>The position of a source as far as the mixer has used it.</summary>
        public static long BASS_Mixer_ChannelGetPosition(int handle)
        {
            lock (Engine.Sync)
            {
                var source = Engine.Channel(handle);
                if (source == null)
                    return -1;
                long frames = source.Position - (source.Mixer != null ? source.Mixer.Input(source).Buffered : 0);
                Engine.Ok();
                return Math.Max(0, frames) * source.BytesPerFrame;
            }
        }

        /// <summary>Sets how a source's channels feed the mixer's: matrix[output, input]. It is used
        /// when the source was added with BASS_MIXER_MATRIX.</summary>
        public static bool BASS_Mixer_ChannelSetMatrix(int handle, float[,] matrix)
        {
            lock (Engine.Sync)
            {
                var source = Engine.Channel(handle);
                if (source == null)
                    return false;
                if (source.Mixer == null)
                    return Engine.Fail(BASSError.BASS_ERROR_HANDLE);
                source.Matrix = (float[,])matrix.Clone();
                return Engine.Ok();
            }
        }

        /// <summary>Nothing is loaded by this stand-in, so there is nothing to unload.</summary>
        public static void FreeMe()
        {
        }
    }
}

namespace Un4seen.Bass.AddOn.Fx
{
    public static class BassFx
    {
        public static int BASS_FX_TempoCreate(int channel, BASSFlag flags)
        {
            lock (Engine.Sync)
            {
                var source = Engine.Channel(channel);
                return source == null ? 0 : Engine.Register(new TempoChannel(source, flags));
            }
        }

        public static int BASS_FX_ReverseCreate(int channel, float decBlock, BASSFlag flags)
        {
            lock (Engine.Sync)
            {
                var source = Engine.Channel(channel);
                if (source == null)
                    return 0;
                if (source.Length < 0)
                {
                    Engine.Fail(BASSError.BASS_ERROR_NOTAVAIL);
                    return 0;
                }
                return Engine.Register(new ReverseChannel(source, flags));
            }
        }
    }
}

namespace Un4seen.Bass.AddOn.Enc
{
    public static class BassEnc
    {
        /// <summary>With BASS_ENCODE_PCM, cmdline is a WAV file that receives all data later read from
        /// the channel; it is closed when the channel is freed (as BASS_ENCODE_AUTOFREE asks). An external
        /// encoder (no PCM flag) cannot be run here.</summary>
        public static int BASS_Encode_Start(int handle, string cmdline, BASSEncode flags, ENCODEPROC proc, IntPtr user)
        {
            lock (Engine.Sync)
            {
                var channel = Engine.Channel(handle);
                if (channel == null)
                    return 0;
                if ((flags & BASSEncode.BASS_ENCODE_PCM) == 0)
                {
                    Engine.Fail(BASSError.BASS_ERROR_NOTAVAIL);
                    return 0;
                }
                try
                {
                    var sink = new WavSink(channel, cmdline, 0);
                    Engine.Ok();
                    return sink.Handle = Engine.Add(sink);
                }
                catch (Exception)
                {
                    Engine.Fail(BASSError.BASS_ERROR_FILEOPEN);
                    return 0;
                }
            }
        }
    }

    [Flags]
    public enum BASSEncode
    {
        BASS_ENCODE_PCM = 0x40,
        BASS_ENCODE_AUTOFREE = 0x40000,
    }

    public delegate void ENCODEPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);
}

namespace Un4seen.Bass.AddOn.Vst
{
    public static class BassVst
    {
        /// <summary>Attaches the plug-in file to the channel (none when chan is 0) and returns its handle
        /// (0 when the file is missing). Plug-ins cannot be hosted here: the data passes unchanged.</summary>
        public static int BASS_VST_ChannelSetDSP(int chan, string dllFile, BASSVSTDsp flags, int priority)
        {
            lock (Engine.Sync)
            {
                var channel = chan == 0 ? null : Engine.Channel(chan);
                if (chan != 0 && channel == null)
                    return 0;
                if (!File.Exists(dllFile))
                {
                    Engine.Fail(BASSError.BASS_ERROR_FILEOPEN);
                    return 0;
                }
                Engine.Ok();
                return Engine.Add(new VstPlugin(channel));
            }
        }

        public static bool BASS_VST_ChannelRemoveDSP(int chan, int vstHandle)
        {
            lock (Engine.Sync)
            {
                var plugin = Engine.Get<VstPlugin>(vstHandle);
                if (plugin == null || (plugin.Channel == null ? 0 : plugin.Channel.Handle) != chan)
                    return Engine.Fail(BASSError.BASS_ERROR_HANDLE);
                Engine.Remove(vstHandle);
                return Engine.Ok();
            }
        }

        /// <summary>A bypassed plug-in leaves the data alone (as every plug-in does here).</summary>
        public static bool BASS_VST_SetBypass(int vstHandle, bool onOff)
        {
            lock (Engine.Sync)
            {
                var plugin = Engine.Get<VstPlugin>(vstHandle);
                if (plugin == null)
                    return false;
                plugin.Bypass = onOff;
                return Engine.Ok();
            }
        }

        /// <summary>No plug-in code runs here, so a plug-in has no parameters.</summary>
        public static int BASS_VST_GetParamCount(int vstHandle)
        {
            lock (Engine.Sync)
            {
                if (Engine.Get<VstPlugin>(vstHandle) == null)
                    return -1;
                Engine.Ok();
                return 0;
            }
        }

        public static float BASS_VST_GetParam(int vstHandle, int paramIndex)
        {
            lock (Engine.Sync)
            {
                if (Engine.Get<VstPlugin>(vstHandle) != null)
                    Engine.Fail(BASSError.BASS_ERROR_ILLPARAM);
                return -1f;
            }
        }

        public static bool BASS_VST_SetParam(int vstHandle, int paramIndex, float value)
        {
            lock (Engine.Sync)
            {
                return Engine.Get<VstPlugin>(vstHandle) != null && Engine.Fail(BASSError.BASS_ERROR_ILLPARAM);
            }
        }

        /// <summary>null: the plug-in keeps no chunk (its state is its parameters).</summary>
        public static byte[] BASS_VST_GetChunk(int vstHandle, bool isPreset)
        {
            lock (Engine.Sync)
            {
                if (Engine.Get<VstPlugin>(vstHandle) != null)
                    Engine.Fail(BASSError.BASS_ERROR_NOTAVAIL);
                return null;
            }
        }

        /// <summary>Returns the bytes taken, -1 when the plug-in takes no chunk.</summary>
        public static int BASS_VST_SetChunk(int vstHandle, bool isPreset, byte[] chunk)
        {
            lock (Engine.Sync)
            {
                if (Engine.Get<VstPlugin>(vstHandle) != null)
                    Engine.Fail(BASSError.BASS_ERROR_NOTAVAIL);
                return -1;
            }
        }

        public static int BASS_VST_GetProgram(int vstHandle)
        {
            lock (Engine.Sync)
            {
                var plugin = Engine.Get<VstPlugin>(vstHandle);
                if (plugin == null)
                    return -1;
                Engine.Ok();
                return plugin.Program;
            }
        }

        public static bool BASS_VST_SetProgram(int vstHandle, int programIndex)
        {
            lock (Engine.Sync)
            {
                var plugin = Engine.Get<VstPlugin>(vstHandle);
                if (plugin == null)
                    return false;
                if (programIndex < 0)
                    return Engine.Fail(BASSError.BASS_ERROR_ILLPARAM);
                plugin.Program = programIndex;
                return Engine.Ok();
            }
        }

        /// <summary>No plug-in code runs here, so there is no editor to put in the window.</summary>
        public static bool BASS_VST_EmbedEditor(int vstHandle, IntPtr parentWindow)
        {
            lock (Engine.Sync)
            {
                return Engine.Get<VstPlugin>(vstHandle) != null && Engine.Fail(BASSError.BASS_ERROR_NOTAVAIL);
            }
        }

        private sealed class VstPlugin
        {
            internal readonly Channel Channel;
            internal bool Bypass;
            internal int Program;

            internal VstPlugin(Channel channel)
            {
                Channel = channel;
            }
        }
    }

    public enum BASSVSTDsp
    {
        BASSVSTDSP_NODSP = 0,
    }
}

namespace Un4seen.Bass.AddOn.Tags
{
    public static class BassTags
    {
        /// <summary>Reads the file's channel info; null when the file cannot be read.</summary>
        public static TAG_INFO BASS_TAG_GetFromFile(string file)
        {
            lock (Engine.Sync)
            {
                var channel = FileChannel.Open(file, 0);
                if (channel == null)
                    return null;
                using (channel)
                {
                    Engine.Ok();
                    return new TAG_INFO { channelinfo = channel.Info() };
                }
            }
        }
    }

    public sealed class TAG_INFO
    {
        public BASS_CHANNELINFO channelinfo;
    }
}
