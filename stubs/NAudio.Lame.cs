// Replacement for the NAudio.Lame package, which no registry here serves: only what MainWindow
// calls. It encodes through the LAME library itself (libmp3lame: libmp3lame.dll beside the
// program on Windows, Debian's libmp3lame0 and libmp3lame-dev on Linux), by P/Invoke on lame.h.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>
    /// LAME's VBR modes; Default is lame.h's vbr_default.
    /// </summary>
    public enum VBRMode
    {
        Default = 4
    }

    /// <summary>
    /// The VBR settings handed to LAME.
    /// </summary>
    public class LameConfig
    {
        public VBRMode VBR { get; set; } = VBRMode.Default;
        public int VBRMinimumRateKbps { get; set; }
        public int VBRMaximumRateKbps { get; set; }
        public int VBRQuality { get; set; }
    }

    /// <summary>
    /// Encodes 16-bit interleaved PCM to an MP3 file, at a constant bitrate or with VBR.
    /// </summary>
    public class LameMP3FileWriter : IDisposable
    {
        const string Library = "libmp3lame";

        [DllImport(Library)] static extern IntPtr lame_init();
        [DllImport(Library)] static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Library)] static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Library)] static extern int lame_set_brate(IntPtr gfp, int kbps);
        [DllImport(Library)] static extern int lame_set_VBR(IntPtr gfp, int mode);
        [DllImport(Library)] static extern int lame_set_VBR_min_bitrate_kbps(IntPtr gfp, int kbps);
        [DllImport(Library)] static extern int lame_set_VBR_max_bitrate_kbps(IntPtr gfp, int kbps);
        [DllImport(Library)] static extern int lame_set_VBR_q(IntPtr gfp, int quality);
        [DllImport(Library)] static extern int lame_init_params(IntPtr gfp);
        [DllImport(Library)] static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int samplesPerChannel, byte[] mp3, int mp3Size);
        [DllImport(Library)] static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int mp3Size);
        [DllImport(Library)] static extern UIntPtr lame_get_lametag_frame(IntPtr gfp, byte[] buffer, UIntPtr size);
        [DllImport(Library)] static extern int lame_close(IntPtr gfp);

        readonly FileStream output;
        readonly int channels;
        IntPtr lame;

        public LameMP3FileWriter(string path, WaveFormat format, LameConfig config)
            : this(path, format, gfp =>
            {
                lame_set_VBR(gfp, (int)config.VBR);
                lame_set_VBR_min_bitrate_kbps(gfp, config.VBRMinimumRateKbps);
                lame_set_VBR_max_bitrate_kbps(gfp, config.VBRMaximumRateKbps);
                lame_set_VBR_q(gfp, config.VBRQuality);
            })
        {
        }

        public LameMP3FileWriter(string path, WaveFormat format, int bitrateKbps)
            : this(path, format, gfp => lame_set_brate(gfp, bitrateKbps))
        {
        }

        LameMP3FileWriter(string path, WaveFormat format, Action<IntPtr> setRate)
        {
            channels = format.Channels;
            lame = lame_init();
            if (lame == IntPtr.Zero) throw new InvalidOperationException("lame_init failed");
            lame_set_in_samplerate(lame, format.SampleRate);
            lame_set_num_channels(lame, channels);
            setRate(lame);
            if (lame_init_params(lame) < 0)
            {
                lame_close(lame);
                throw new ArgumentException("LAME refused the MP3 settings");
            }
            output = new FileStream(path, FileMode.Create, FileAccess.Write);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            short[] pcm = new short[count / 2];
            Buffer.BlockCopy(buffer, offset, pcm, 0, pcm.Length * 2);
            int samplesPerChannel = pcm.Length / channels;
            // lame.h's worst case for the MP3 buffer: 1.25 bytes a sample plus 7200.
            byte[] mp3 = new byte[samplesPerChannel * 5 / 4 + 7200];
            int written = lame_encode_buffer_interleaved(lame, pcm, samplesPerChannel, mp3, mp3.Length);
            if (written < 0) throw new IOException("LAME encoding failed: " + written);
            output.Write(mp3, 0, written);
        }

        public void Flush() => output.Flush();

        public void Dispose()
        {
            if (lame == IntPtr.Zero) return;
            byte[] mp3 = new byte[7200];
            int written = lame_encode_flush(lame, mp3, mp3.Length);
            if (written > 0) output.Write(mp3, 0, written);
            // LAME left an empty frame at the start for the final Xing (VBR) or Info (CBR) tag,
            // which tells players the length.
            int tagSize = (int)lame_get_lametag_frame(lame, mp3, (UIntPtr)mp3.Length);
            if (tagSize > 0 && tagSize <= mp3.Length)
            {
                output.Seek(0, SeekOrigin.Begin);
                output.Write(mp3, 0, tagSize);
            }
            lame_close(lame);
            lame = IntPtr.Zero;
            output.Dispose();
        }
    }
}
