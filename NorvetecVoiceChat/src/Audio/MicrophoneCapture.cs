/*
 * Keeps a microphone recording into a looping clip and, each frame, copies the samples written
 * since the last read. It applies the boost and slices them into fixed chunks. For each full chunk
 * it computes the RMS level and applies the transmit gate. RefreshFromConfig starts, stops or
 * restarts the device from Configuration. StartCapture's 5-second retry stamp throttles repeated
 * failed starts.
 */
using System;
using UnityEngine;

namespace Norvetec.VoiceChat.Audio
{
    /// <summary>
    /// Records the chosen microphone, measures the input level and, while the transmit mode says so, hands each
    /// chunk mu-law coded to the voice network (OnAudioChunkReady, raised on the main thread from Update).
    /// </summary>
    public class MicrophoneCapture : MonoBehaviour
    {
        /// <summary>
        /// The looping buffer holds one second, so Update must read more often than that, because
        /// available samples are measured modulo the clip length.
        /// </summary>
        private const int ClipSeconds = 1;
        /// <summary>
        /// Chunk length is rate * 40 / 1000 samples, for example 960 at 24000 Hz.
        /// </summary>
        private const int ChunkMs = 40;
        private const float RetryInterval = 5f;

        /// <summary>
        /// Carries the encoded chunk and the clip's actual sample rate.
        /// </summary>
        public event Action<byte[], int> OnAudioChunkReady;

        public bool IsCapturing { get; private set; }
        public bool IsSpeaking { get; private set; }
        public bool ToggleActive { get; private set; }
        public float CurrentLevel { get; private set; }
        public string LastError { get; private set; }
        public string ActiveDeviceName { get; private set; } = "";
        public int ActiveSampleRate { get; private set; }

        private AudioClip _clip;
        private string _device;
        /// <summary>
        /// Clip sample index up to which audio has already been consumed.
        /// </summary>
        private int _readPos;
        private float[] _chunk = new float[0];
        /// <summary>
        /// Persists across frames, so a partly filled chunk waits for the next Update.
        /// </summary>
        private int _chunkFill;
        private float _nextRetry;

        public static string[] GetAvailableDevices()
        {
            return Microphone.devices;
        }

        private void Start()
        {
            RefreshFromConfig();
        }

        // Enabled starts or stops the capture; a changed SampleRate restarts it. A failed start is retried every 5s.
        public void RefreshFromConfig()
        {
            // A missing Enabled entry counts as enabled.
            if (Configuration.Enabled != null && !Configuration.Enabled.Value)
            {
                StopCapture();
                LastError = null;
                _nextRetry = 0f;
                return;
            }

            int rate = Configuration.SampleRate != null ? Configuration.SampleRate.Value : 24000;
            // Capture restarts only when the configured rate differs from the rate the clip
            // actually reports.
            if (IsCapturing && rate != ActiveSampleRate)
            {
                StopCapture();
                _nextRetry = 0f;
            }

            // With _nextRetry at 0 the start is immediate; after a failure it waits until the
            // stamp set in StartCapture.
            if (!IsCapturing && Time.unscaledTime >= _nextRetry)
            {
                StartCapture(Configuration.MicrophoneDevice != null ? Configuration.MicrophoneDevice.Value : "", rate);
            }
        }

        // Stores the device choice (empty = system default) and opens it.
        public void RestartCapture(string deviceName)
        {
            if (Configuration.MicrophoneDevice != null)
            {
                Configuration.MicrophoneDevice.Value = deviceName ?? "";
                // A failed save is ignored; the new device is still used for this session.
                try { Configuration.MicrophoneDevice.ConfigFile.Save(); } catch (Exception) { }
            }
            StopCapture();
            // Clears the throttle so an explicit restart is attempted at once, even right after a
            // failure.
            _nextRetry = 0f;
            RefreshFromConfig();
        }

        private void StartCapture(string deviceName, int rate)
        {
            // Stamped before the attempt, so the next attempt, whether this one succeeds or fails,
            // waits RetryInterval.
            _nextRetry = Time.unscaledTime + RetryInterval;
            string[] devices = Microphone.devices;
            string error = null;
            if (devices.Length == 0)
            {
                error = "No microphone found.";
            }
            else if (!string.IsNullOrEmpty(deviceName) && Array.IndexOf(devices, deviceName) < 0)
            {
                error = "Microphone not found: " + deviceName;
            }
            else
            {
                // A null device selects the default microphone.
                _device = string.IsNullOrEmpty(deviceName) ? null : deviceName;
                _clip = Microphone.Start(_device, true, ClipSeconds, rate);
                if (_clip == null) error = "Microphone failed to start: " + (_device ?? devices[0]);
            }

            if (error != null)
            {
                // Logs only when the message changes, so retrying every 5 s does not repeat the
                // warning.
                if (error != LastError && Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("[ProxChat] " + error);
                }
                LastError = error;
                return;
            }

            ActiveDeviceName = _device ?? devices[0];
            ActiveSampleRate = _clip.frequency;
            // Sized from the clip's frequency, not the requested rate.
            _chunk = new float[ActiveSampleRate * ChunkMs / 1000];
            _chunkFill = 0;
            // Starts at the current write position, so audio recorded before the start is skipped.
            _readPos = Microphone.GetPosition(_device);
            IsCapturing = true;
            LastError = null;
            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo(string.Format("[ProxChat] Microphone started: {0} @ {1}Hz", ActiveDeviceName, ActiveSampleRate));
            }
        }

        private void StopCapture()
        {
            if (IsCapturing)
            {
                Microphone.End(_device);
            }
            _clip = null;
            IsCapturing = false;
            IsSpeaking = false;
            CurrentLevel = 0f;
        }

        private void Update()
        {
            // In Toggle mode each key press flips the state, even while not capturing.
            if (Configuration.TransmitMode != null && Configuration.TransmitMode.Value == "Toggle"
                && Configuration.PushToTalkKey != null && Configuration.PushToTalkKey.Value.IsDown())
            {
                ToggleActive = !ToggleActive;
            }

            if (!IsCapturing)
            {
                return;
            }

            int pos = Microphone.GetPosition(_device);
            // For example, with 24000 samples, _readPos 23000 and pos 1000: (1000 - 23000 + 24000)
            // % 24000 = 2000.
            int available = (pos - _readPos + _clip.samples) % _clip.samples;
            if (available == 0)
            {
                return;
            }

            var fresh = new float[available];
            // Unity's GetData wraps past the clip end back to its start, so a read that crosses
            // the loop point stays contiguous.
            _clip.GetData(fresh, _readPos);
            _readPos = pos;
            float boost = Configuration.MicrophoneBoost != null ? Configuration.MicrophoneBoost.Value : 1f;
            foreach (float s in fresh)
            {
                // The boost is applied before RMS and gating, so it also raises the level compared
                // against the voice threshold.
                _chunk[_chunkFill++] = s * boost;
                if (_chunkFill == _chunk.Length)
                {
                    // Reset before sending because _chunk is refilled on the next iteration.
                    _chunkFill = 0;
                    SendChunk();
                }
            }
        }

        // Level is the chunk's RMS; the gate follows TransmitMode.
        private void SendChunk()
        {
            double sum = 0;
            foreach (float s in _chunk) sum += s * s;
            // The RMS of a chunk whose samples are all 0.1 is 0.1.
            CurrentLevel = (float)Math.Sqrt(sum / _chunk.Length);
            IsSpeaking = IsTransmitting();
            if (IsSpeaking && OnAudioChunkReady != null)
            {
                OnAudioChunkReady(AudioCompression.Compress(_chunk, 0, _chunk.Length), ActiveSampleRate);
            }
        }

        private bool IsTransmitting()
        {
            // An unknown mode also falls through to push-to-talk.
            string mode = Configuration.TransmitMode != null ? Configuration.TransmitMode.Value : "PushToTalk";
            switch (mode)
            {
                case "AlwaysOn":
                    return true;
                case "Toggle":
                    return ToggleActive;
                case "VoiceActivation":
                    // With the default threshold of 0.02, a chunk with an RMS of 0.01 is not sent.
                    return CurrentLevel >= (Configuration.VoiceActivationThreshold != null ? Configuration.VoiceActivationThreshold.Value : 0.02f);
                default:
                    // IsPressed keeps transmitting while the key is held.
                    return Configuration.PushToTalkKey != null && Configuration.PushToTalkKey.Value.IsPressed();
            }
        }

        private void OnDestroy()
        {
            // Releases the device when the component is destroyed.
            StopCapture();
        }
    }
}
