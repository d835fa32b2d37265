// Stand-in for Unity's engine (UnityEngine): audio clips that keep their samples. Written from the game's calls; not Unity's code.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>Interleaved float samples, lengthSamples frames of <see cref="channels"/> each.</summary>
    public sealed class AudioClip : Object
    {
        float[] m_Data = Array.Empty<float>();

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream argument is never read, and the clip always keeps all lengthSamples ×
        /// channels samples in an array. Unity uses the flag to mark the clip as streamed.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_Data = new float[lengthSamples * channels] };
        }

        /// <summary>Writes data from frame offsetSamples on, wrapping around to the start past the end.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0) return false;
            int start = (offsetSamples % samples) * channels, n = Math.Min(data.Length, m_Data.Length);
            for (int i = 0; i < n; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }

        /// <summary>Reads a RIFF WAVE file (PCM 8/16/24/32-bit or IEEE float 32/64-bit); null when it is not one.</summary>
        internal static AudioClip LoadWav(string filePath)
        {
            try
            {
                using var r = new BinaryReader(File.OpenRead(filePath));
                if (Tag(r) != "RIFF") return null;
                r.ReadInt32();
                if (Tag(r) != "WAVE") return null;
                int format = 0, ch = 0, rate = 0, bits = 0;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = Tag(r);
                    long size = r.ReadUInt32(), next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = r.ReadUInt16(); ch = r.ReadUInt16(); rate = r.ReadInt32();
                        r.ReadInt32(); r.ReadUInt16(); bits = r.ReadUInt16();
                        if (format == 0xFFFE && size >= 40) { r.ReadUInt16(); r.ReadUInt16(); r.ReadUInt32(); format = r.ReadUInt16(); }
                    }
                    else if (id == "data")
                    {
                        if (ch <= 0 || rate <= 0 || bits % 8 != 0 || bits == 0) return null;
                        int bytes = bits / 8;
                        long avail = Math.Min(size, r.BaseStream.Length - r.BaseStream.Position);
                        int frames = (int)(avail / (bytes * ch));
                        if (frames <= 0) return null;
                        var data = new float[frames * ch];
                        var raw = r.ReadBytes(frames * ch * bytes);
                        for (int i = 0; i < data.Length; i++) data[i] = Sample(raw, i * bytes, bits, format);
                        return new AudioClip { name = Path.GetFileNameWithoutExtension(filePath), samples = frames, channels = ch, frequency = rate, m_Data = data };
                    }
                    r.BaseStream.Position = next;
                }
            }
            catch (IOException) { }
            catch (NotSupportedException) { }
            catch (ArgumentException) { }
            return null;
        }

        static string Tag(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));

        static float Sample(byte[] b, int o, int bits, int format)
        {
            if (format == 3)
                return bits == 64 ? (float)BitConverter.ToDouble(b, o) : bits == 32 ? BitConverter.ToSingle(b, o) : throw new NotSupportedException();
            if (format != 1) throw new NotSupportedException();
            switch (bits)
            {
                case 8: return (b[o] - 128) / 128f;
                case 16: return BitConverter.ToInt16(b, o) / 32768f;
                case 24: return ((b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)) << 8 >> 8) / 8388608f;
                case 32: return BitConverter.ToInt32(b, o) / 2147483648f;
                default: throw new NotSupportedException();
            }
        }
    }
}
