using System;

namespace Norvetec.VoiceChat.Audio
{
    /// <summary>
    /// The voice codec: G.711 mu-law, one byte a sample (the rate travels beside the data in the packet).
    /// </summary>
    public static class AudioCompression
    {
        private const int Bias = 0x84;
        private const int Clip = 32635;

        // Floats in -1..1 become 16-bit PCM, then one mu-law byte each.
        public static byte[] Compress(float[] samples, int offset, int count)
        {
            var output = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int pcm = (int)Math.Round(Math.Max(-1f, Math.Min(1f, samples[offset + i])) * 32767f);
                int sign = pcm < 0 ? 0x80 : 0;
                int magnitude = Math.Min(Math.Abs(pcm), Clip) + Bias;
                int exponent = 7;
                for (int mask = 0x4000; (magnitude & mask) == 0 && exponent > 0; mask >>= 1) exponent--;
                int mantissa = (magnitude >> (exponent + 3)) & 0x0F;
                output[i] = (byte)~(sign | (exponent << 4) | mantissa);
            }
            return output;
        }

        public static float[] Decompress(byte[] data, int offset, int count)
        {
            var output = new float[count];
            for (int i = 0; i < count; i++)
            {
                int b = ~data[offset + i] & 0xFF;
                int exponent = (b >> 4) & 0x07;
                int magnitude = (((b & 0x0F) << 3) + Bias) << exponent;
                output[i] = ((b & 0x80) != 0 ? Bias - magnitude : magnitude - Bias) / 32768f;
            }
            return output;
        }
    }
}
