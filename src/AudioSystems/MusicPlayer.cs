using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MIBENIX.AudioSystems
{
    /// <summary>
    /// Background music that sets itself up: after the first scene load it spawns a
    /// <c>MusicPlayer</c> GameObject (via <c>[RuntimeInitializeOnLoadMethod]</c>) and plays
    /// shuffled tracks from the playlist forever. During a race the music is turned down,
    /// in the pause menu it is ducked and muffled with a low-pass. Two AudioSources
    /// crossfade linearly over 2.2 s.
    /// </summary>
    public class MusicPlayer : MonoBehaviour
    {
        public static MusicPlayer Instance { get; private set; }
        public static event Action<Track> TrackChanged;
        [Serializable] public class Track
        { public string clip, title, artist, group, source; }
        [Serializable] class Playlist { public Track[] tracks; }

        /// <summary>
        /// Starts empty rather than null so Update and Draw can read Length before or without a
        /// playlist.
        /// </summary>
        Track[] _tracks = new Track[0];
        const float Fade = 2.2f;
        AudioSource _a, _b, _active;
        AudioLowPassFilter _lpA, _lpB;
        /// <summary>
        /// Also holds the first-track start: PlayNext sets 1.1, which is already half of Fade, so
        /// the opening track reaches full volume in about 1.1 s.
        /// </summary>
        float _fadeT = -1;       // <0 = not fading
        float _level = 1f, _cutoff = 22000f;

        /// <summary>Current track and play progress (for the HUD card).</summary>
        public Track Current { get; private set; }
        /// <summary>
        /// Zero when there is no clip or the clip has zero length, so the card never divides by
        /// zero.
        /// </summary>
        public float Progress => _active != null && _active.clip != null && _active.clip.length > 0
            ? Mathf.Clamp01(_active.time / _active.clip.length) : 0f;
        public AudioSource ActiveSource => _active;

        // Master music volume (player setting, 0-1). The race/pause level multiplies on top of it.
        public static float UserVolume
        {
            get => PlayerPrefs.GetFloat("music_volume", 0.7f);
            set { PlayerPrefs.SetFloat("music_volume", Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Skipped in batch mode, and a second scene load finds Instance already set, so only
            // one player exists.
            if (Application.isBatchMode || Instance != null) return;
            var go = new GameObject("MusicPlayer");
            DontDestroyOnLoad(go);
            go.AddComponent<MusicPlayer>();
        }

        void Awake()
        {
            Instance = this;
            var json = Resources.Load<TextAsset>("Music/playlist");
            // A missing asset, unparsable JSON or a playlist without a tracks array all leave an
            // empty list, which keeps Update silent.
            if (json != null)
                try { _tracks = JsonUtility.FromJson<Playlist>(json.text)?.tracks ?? new Track[0]; }
                catch (Exception) { _tracks = new Track[0]; }
            _a = MakeSource("A", out _lpA); _b = MakeSource("B", out _lpB);
            _active = _a;
            // Added last, after the sources and Instance exist, since the card is built on the
            // same GameObject.
            gameObject.AddComponent<MIBENIX.UI.NowPlayingCard>();  // now-playing card
        }

        AudioSource MakeSource(string n, out AudioLowPassFilter lp)
        {
            var go = new GameObject($"Music_{n}");
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false; s.loop = false; s.spatialBlend = 0f; s.volume = 0f;
            s.priority = 0;               // highest — music shouldn't be stolen by SFX voices
            s.ignoreListenerPause = true; // keep playing under the pause-menu AudioListener.pause
            lp = go.AddComponent<AudioLowPassFilter>();
            lp.cutoffFrequency = 22000f;
            return s;
        }

        void Update()
        {
            // No music on the splash scene or when the playlist is empty.
            if (SceneManager.GetActiveScene().name == "Splash" || _tracks.Length == 0) return;
            // The first track starts on the first eligible frame, not in Awake, so the splash
            // scene stays silent.
            if (Current == null) PlayNext();

            HandleKeys();

            // Level and cutoff ease towards their targets every frame, so a pause landing
            // mid-crossfade is safe. Everything runs on unscaled time.
            bool racing = MIBENIX.Race.RaceManager.Instance != null;
            bool paused = MIBENIX.UI.PauseMenu.IsPaused;
            // Pause wins over racing: 0.6 while paused, 0.42 in a race, 1.0 elsewhere.
            float level = paused ? 0.6f : racing ? 0.42f : 1f;   // full volume on the title/menus
            float cutoff = paused ? 900f : 22000f;
            float dt = Time.unscaledDeltaTime;
            // Linear at 0.8 per second, so going from 0.42 to 1.0 takes about 0.7 s.
            _level = Mathf.MoveTowards(_level, level, dt * 0.8f);   // ease back up on resume
            // Frame-rate independent exponential ease: each second leaves about e^-8 of the gap,
            // so the cutoff settles within a fraction of a second.
            _cutoff = Mathf.Lerp(_cutoff, cutoff, 1f - Mathf.Exp(-dt * 8f));
            _lpA.cutoffFrequency = _lpB.cutoffFrequency = _cutoff;
            float vol = UserVolume * _level;
            // The source that is not active is the one fading out, or idle outside a crossfade.
            var other = _active == _a ? _b : _a;
            // Track advance: the incoming source fades in while the outgoing one fades out.
            if (_fadeT >= 0)
            {
                _fadeT += dt;
                float t = Mathf.Clamp01(_fadeT / Fade);
                // UserVolume and _level are reapplied every frame, so volume changes take effect
                // mid-fade.
                _active.volume = vol * t;
                other.volume = vol * (1f - t);
                if (t >= 1f)
                {
                    // Reset before the unload so a new advance can start next frame.
                    _fadeT = -1;
                    other.Stop();
                    // Loaded clips stay resident in memory unless released once the
                    // crossfade settles. UnloadAsset on a clip that is still playing would
                    // cut the track, so it happens here, after the outgoing source stopped, and not
                    // when the same track was drawn again and now plays on the active source.
                    if (other.clip != null)
                    {
                        if (other.clip != _active.clip) Resources.UnloadAsset(other.clip);
                        other.clip = null;
                    }
                }
            }
            else _active.volume = vol;
            // Track end → next, with an early crossfade kick.
            if (_active.clip != null && _fadeT < 0
                && ((!_active.isPlaying && _active.time == 0) || _active.time > _active.clip.length - Fade))
                PlayNext();
        }

        void HandleKeys()
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) return;
            if (kb.tabKey.wasPressedThisFrame) Skip();       // force-next
            if (kb.mKey.wasPressedThisFrame) CycleVolume();  // 100 → 70 → 40 → mute
        }

        /// <summary>Skip to the next track (ignored during the first 0.4 s of a crossfade).</summary>
        public void Skip() { if (_fadeT < 0 || _fadeT > 0.4f) PlayNext(); }

        static readonly float[] VolumeSteps = { 1f, 0.7f, 0.4f, 0f };

        /// <summary>M: step through 100% → 70% → 40% → mute → back; flashes the now-playing card.</summary>
        public void CycleVolume()
        {
            float cur = UserVolume;
            // Matched with a 0.05 tolerance because the stored value is a float; an unmatched
            // value gives -1, so the next step is 100%.
            int i = Array.FindIndex(VolumeSteps, s => Mathf.Abs(s - cur) < 0.05f);
            UserVolume = VolumeSteps[(i + 1) % VolumeSteps.Length];
            MIBENIX.UI.NowPlayingCard.Poke();
        }

        void PlayNext()
        {
            var t = Draw();
            // An empty playlist leaves Current null, and Update tries again next frame.
            if (t == null) return;
            var clip = Resources.Load<AudioClip>($"Music/{t.clip}");
            // On a missing clip, Current stays as it was; before the first track that means a
            // retry and a warning every frame.
            if (clip == null) { Debug.LogWarning($"[MUSIC] missing clip {t.clip}"); return; }
            var incoming = _active == _a ? _b : _a;
            // Reuses the outgoing source when no fade is running; during a fade it cuts the
            // still-audible outgoing track, whose clip is released as the fade's end would.
            if (incoming.clip != null && incoming.clip != clip && incoming.clip != _active.clip) Resources.UnloadAsset(incoming.clip);
            incoming.clip = clip; incoming.volume = 0f; incoming.Play();
            // -s60musicseek: jump the track to 6 s from the end — handy for reviewing
            // the track-change crossfade without waiting out the whole track.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-s60musicseek") >= 0
                && clip.length > 8f) incoming.time = clip.length - 6f;
            bool first = Current == null;
            _active = incoming; _fadeT = first ? 1.1f : 0f; // first track fades in over 1.1s
            Current = t;
            // Remembered so the next shuffled round does not open with this group.
            _lastGroup = t.group;
            Debug.Log($"[MUSIC] now playing: {t.title} - {t.artist}");
            TrackChanged?.Invoke(t);
        }

        // Shuffled bag of groups: every group comes up once per round, with a random track
        // picked from it, and a new round never starts with the group that played last.
        readonly List<int> _bag = new List<int>();
        List<string> _groups = new List<string>();
        string _lastGroup;
        Track Draw()
        {
            if (_tracks.Length == 0) return null;
            if (_bag.Count == 0)
            {
                var groups = new List<string>();
                foreach (var t in _tracks) if (!groups.Contains(t.group)) groups.Add(t.group);
                for (int i = 0; i < groups.Count; i++) _bag.Add(i);
                // Fisher-Yates shuffle: each index swaps with a random one at or below it, so
                // every order is equally likely.
                for (int i = _bag.Count - 1; i > 0; i--)   // shuffle group order
                { int j = UnityEngine.Random.Range(0, i + 1); (_bag[i], _bag[j]) = (_bag[j], _bag[i]); }
                _groups = groups;
                // With a single group no swap is possible, so a repeat is allowed there.
                if (_bag.Count > 1 && _groups[_bag[0]] == _lastGroup)
                { var tmp = _bag[0]; _bag[0] = _bag[1]; _bag[1] = tmp; }   // no back-to-back repeat
            }
            var g = _groups[_bag[0]]; _bag.RemoveAt(0);
            // Never empty, since g was collected from _tracks itself.
            var pool = Array.FindAll(_tracks, t => t.group == g);
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }
    }
}
