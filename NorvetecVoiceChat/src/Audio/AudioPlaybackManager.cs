using System;
using System.Collections.Generic;
using Norvetec.VoiceChat.Network;
using UnityEngine;

namespace Norvetec.VoiceChat.Audio
{
    /// <summary>
    /// Plays each heard player's voice from its own AudioSource at the speaker's position. Every voice has a jitter
    /// buffer (held back JitterBufferPrimeMs on a cold start, trimmed to JitterBufferMaxMs) read by a streamed clip
    /// at the sender's rate; the gain OutputVolume x proximity volume is applied to the samples.
    /// </summary>
    public class AudioPlaybackManager : MonoBehaviour
    {
        private const float SpeakingWindow = 0.3f;
        private const float IdleStopSeconds = 1f;

        private sealed class Voice
        {
            public GameObject Go;
            public AudioSource Source;
            public int Rate;
            public int PrimeSamples;
            public bool Primed;
            public float LastHeard;
            public readonly Queue<float> Buffer = new Queue<float>();
        }

        private readonly Dictionary<long, Voice> _voices = new Dictionary<long, Voice>();
        private readonly Dictionary<long, string> _names = new Dictionary<long, string>();

        public void PlayVoiceChunk(long playerId, string playerName, Vector3 sourcePos, float[] samples, int sampleRate, float proximityVolume)
        {
            if (samples == null || samples.Length == 0)
            {
                return;
            }
            if (!string.IsNullOrEmpty(playerName))
            {
                _names[playerId] = playerName;
            }

            Voice voice;
            if (!_voices.TryGetValue(playerId, out voice) || voice.Rate != sampleRate)
            {
                if (voice != null) Destroy(voice.Go);
                voice = CreateVoice(playerId, sampleRate);
                _voices[playerId] = voice;
            }
            voice.Go.transform.position = sourcePos;
            voice.LastHeard = Time.unscaledTime;

            float volume = Configuration.OutputVolume != null ? Configuration.OutputVolume.Value : 1f;
            float gain = Mathf.Clamp(volume, 0f, 8f) * proximityVolume;
            float maxMs = Configuration.JitterBufferMaxMs != null ? Configuration.JitterBufferMaxMs.Value : 750f;
            float primeMs = Configuration.JitterBufferPrimeMs != null ? Configuration.JitterBufferPrimeMs.Value : 60f;
            int maxSamples = Math.Max(samples.Length, (int)(maxMs * sampleRate / 1000f));
            lock (voice.Buffer)
            {
                // A prime above the backlog limit could never be reached, so it is held to the limit.
                voice.PrimeSamples = Math.Min((int)(primeMs * sampleRate / 1000f), maxSamples);
                foreach (float s in samples) voice.Buffer.Enqueue(Mathf.Clamp(s * gain, -1f, 1f));
                while (voice.Buffer.Count > maxSamples) voice.Buffer.Dequeue();
            }
            if (!voice.Source.isPlaying)
            {
                voice.Source.Play();
            }
        }

        private Voice CreateVoice(long playerId, int rate)
        {
            var voice = new Voice { Rate = rate, Go = new GameObject("ProxVoice_" + playerId) };
            voice.Go.transform.SetParent(transform);
            voice.Source = voice.Go.AddComponent<AudioSource>();
            voice.Source.spatialBlend = 1f;
            // The proximity volume already fades with distance, so the source itself does not roll off.
            voice.Source.minDistance = Mathf.Max(1f, Configuration.EffectiveMaxVoiceDistance);
            voice.Source.loop = true;
            voice.Source.clip = AudioClip.Create("ProxVoice_" + playerId, rate, 1, rate, true, data => ReadVoice(voice, data));
            return voice;
        }

        // Called by the audio output (its own thread in the game): silence until primed, and again after an underrun.
        private static void ReadVoice(Voice voice, float[] data)
        {
            lock (voice.Buffer)
            {
                if (!voice.Primed && voice.Buffer.Count >= voice.PrimeSamples) voice.Primed = true;
                for (int i = 0; i < data.Length; i++)
                {
                    if (voice.Primed && voice.Buffer.Count > 0)
                    {
                        data[i] = voice.Buffer.Dequeue();
                    }
                    else
                    {
                        data[i] = 0f;
                        voice.Primed = false;
                    }
                }
            }
        }

        private void Update()
        {
            foreach (var voice in _voices.Values)
            {
                if (voice.Source.isPlaying && Time.unscaledTime - voice.LastHeard > IdleStopSeconds)
                {
                    voice.Source.Stop();
                }
            }
        }

        public HashSet<long> GetSpeakingPlayers()
        {
            var speaking = new HashSet<long>();
            foreach (var kv in _voices)
            {
                if (Time.unscaledTime - kv.Value.LastHeard <= SpeakingWindow) speaking.Add(kv.Key);
            }
            return speaking;
        }

        public Dictionary<long, string> SnapshotKnownPlayers()
        {
            var known = new Dictionary<long, string>(_names);
            // A muted player is never heard, so a muted player in the world is listed too, to be unmuted.
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player == Player.m_localPlayer) continue;
                long id = player.GetPlayerID();
                if (!known.ContainsKey(id) && MuteList.IsMuted(id)) known[id] = player.GetPlayerName();
            }
            return known;
        }

        public void ClearAllVoices()
        {
            foreach (var voice in _voices.Values)
            {
                Destroy(voice.Go);
            }
            _voices.Clear();
            _names.Clear();
        }

        private void OnDestroy()
        {
            ClearAllVoices();
        }
    }
}
