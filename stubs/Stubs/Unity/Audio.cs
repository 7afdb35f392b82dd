// Stand-in for Unity's audio API and the machine's sound devices: the microphone (Microphone recording into a
// looping AudioClip) and the output (AudioSource playing a clip). The microphones are chosen by the host option
// `--mic SPEC[,SPEC...]`, each SPEC `tone:HZ[:AMPLITUDE]` (a sine tone) or `wav:PATH` (a 16-bit PCM WAV file, looped);
// with no option the machine has no microphone. Nothing is heard: each frame every playing AudioSource takes from its
// clip the samples due for the time passed, and keeps the count of samples played and the peak of the last sound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        private float[] m_data;
        private PCMReaderCallback m_reader;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback = null)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                m_data = new float[lengthSamples * channels], m_reader = stream ? pcmreadercallback : null,
            };
        }

        /// <summary>Copies samples from offsetSamples on; a read past the end wraps round to the start.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = m_data[(offsetSamples * channels + i) % m_data.Length];
            return true;
        }

        internal void Write(long index, float value) { m_data[index % m_data.Length] = value; }

        /// <summary>The output's read: a streamed clip asks its reader, any other clip is read from position on.</summary>
        internal void Read(float[] buffer, int position)
        {
            if (m_reader != null) m_reader(buffer);
            else GetData(buffer, position);
        }
    }

    public static partial class Microphone
    {
        private sealed class Device
        {
            public string Name;
            public Func<long, int, float> Sample;
            public AudioClip Clip;
            public float Start;
            public long Written;
        }

        private static List<Device> s_devices;

        private static List<Device> Devices
        {
            get
            {
                if (s_devices != null) return s_devices;
                var args = Environment.GetCommandLineArgs();
                int at = Array.IndexOf(args, "--mic");
                string spec = at >= 0 && at + 1 < args.Length ? args[at + 1] : string.Empty;
                s_devices = spec.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Open).ToList();
                return s_devices;
            }
        }

        public static string[] devices => Devices.Select(d => d.Name).ToArray();

        /// <summary>Starts recording; a null or empty name is the first (default) device. Null when there is none.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var d = Find(deviceName);
            if (d == null) { Debug.LogError("Microphone: no device named '" + deviceName + "'"); return null; }
            d.Clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            d.Start = Time.unscaledTime;
            d.Written = 0;
            return d.Clip;
        }

        public static void End(string deviceName) { var d = Find(deviceName); if (d != null) d.Clip = null; }

        public static bool IsRecording(string deviceName) { var d = Find(deviceName); return d != null && d.Clip != null; }

        /// <summary>The write position in the clip: the device records in step with the game's clock.</summary>
        public static int GetPosition(string deviceName)
        {
            var d = Find(deviceName);
            if (d == null || d.Clip == null) return 0;
            long due = (long)((Time.unscaledTime - d.Start) * d.Clip.frequency);
            d.Written = Math.Max(d.Written, due - d.Clip.samples);
            for (; d.Written < due; d.Written++) d.Clip.Write(d.Written, d.Sample(d.Written, d.Clip.frequency));
            return (int)(due % d.Clip.samples);
        }

        private static Device Find(string name)
        {
            return string.IsNullOrEmpty(name) ? Devices.FirstOrDefault() : Devices.FirstOrDefault(d => d.Name == name);
        }

        private static Device Open(string spec)
        {
            var p = spec.Split(':');
            if (p[0] == "wav") return new Device { Name = Path.GetFileName(spec.Substring(4)), Sample = LoadWav(spec.Substring(4)) };
            float hz = float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture);
            float amp = p.Length > 2 ? float.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture) : 0.1f;
            return new Device { Name = "Tone " + p[1] + "Hz", Sample = (n, rate) => amp * (float)Math.Sin(2 * Math.PI * hz * n / rate) };
        }

        /// <summary>A 16-bit PCM WAV file (first channel), looped and taken at the nearest sample for the asked rate.</summary>
        private static Func<long, int, float> LoadWav(string path)
        {
            var b = File.ReadAllBytes(path);
            int channels = 1, rate = 0, pos = 12;
            float[] pcm = null;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int len = BitConverter.ToInt32(b, pos + 4);
                if (id == "fmt ")
                {
                    if (BitConverter.ToInt16(b, pos + 8) != 1 || BitConverter.ToInt16(b, pos + 22) != 16) throw new InvalidDataException(path + ": not 16-bit PCM");
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                }
                if (id == "data")
                {
                    pcm = new float[len / 2 / channels];
                    for (int i = 0; i < pcm.Length; i++) pcm[i] = BitConverter.ToInt16(b, pos + 8 + i * 2 * channels) / 32768f;
                }
                pos += 8 + len + (len & 1);
            }
            if (pcm == null || pcm.Length == 0 || rate == 0) throw new InvalidDataException(path + ": no PCM data");
            return (n, r) => pcm[(int)(n * rate / r % pcm.Length)];
        }
    }

    public partial class AudioBehaviour : Behaviour { }

    public sealed partial class AudioSource : AudioBehaviour
    {
        private static readonly List<AudioSource> s_playing = new List<AudioSource>();
        private double m_due;
        private int m_position;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public bool isPlaying { get; private set; }

        /// <summary>The output's record (not Unity API): samples played so far and the peak of the last sound.</summary>
        public long PlayedSamples { get; private set; }
        public float PeakLevel { get; private set; }

        public void Play()
        {
            if (clip == null) return;
            if (s_playing.Count == 0 && !s_hooked) { s_hooked = true; Engine.BeforeUpdate += Mix; }
            m_position = 0;
            isPlaying = true;
            if (!s_playing.Contains(this)) s_playing.Add(this);
        }

        public void Stop() { isPlaying = false; }

        private static bool s_hooked;

        private static void Mix()
        {
            s_playing.RemoveAll(s => s == null || !s.isPlaying || s.clip == null);
            foreach (var s in s_playing.ToList()) s.Pull(Time.unscaledDeltaTime);
        }

        private void Pull(float dt)
        {
            m_due += clip.frequency * dt;
            int n = (int)m_due;
            if (n <= 0) return;
            m_due -= n;
            var buffer = new float[n * clip.channels];
            clip.Read(buffer, m_position);
            m_position += n;
            if (m_position >= clip.samples) { m_position %= clip.samples; if (!loop) isPlaying = false; }
            float peak = 0f;
            foreach (var x in buffer) peak = Math.Max(peak, Math.Abs(x));
            PlayedSamples += n;
            if (peak > 0f) PeakLevel = peak;
        }
    }
}
