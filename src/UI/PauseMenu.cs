using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using MIBENIX.AudioSystems;
using MIBENIX.Core;
using MIBENIX.Race;

namespace MIBENIX.UI
{
    /// <summary>
    /// In-race pause. Freezes the game with <c>Time.timeScale = 0</c>, pauses
    /// audio through <see cref="AudioListener.pause"/>, and builds its own
    /// screen-space panel the first time it is opened.
    ///
    /// Everything the menu animates or polls runs on unscaled time, so the
    /// rows and the title stay live while the race is held.
    /// </summary>
    public class PauseMenu : MonoBehaviour
    {
        public static bool IsPaused { get; private set; }

        /// <summary>
        /// Pausing makes no sense once the race has ended or in the post-race
        /// phase, and while a scene load owns the screen.
        /// </summary>
        public bool CanPause
        {
            get
            {
                if (LoadingScreen.Busy) return false;
                RaceManager r = RaceManager.Instance;
                return r == null || (r.Phase != RacePhase.Finished && r.Phase != RacePhase.PostRace);
            }
        }

        // ------------------------------------------------------------------

        readonly List<MenuRow> _rows = new List<MenuRow>();
        readonly List<System.Action> _actions = new List<System.Action>();
        Canvas _canvas;
        RectTransform _root;
        RectTransform _title;
        Text _info;
        int _index;
        float _openedAt;
        float _savedTimeScale = 1f;
        bool _pausedAudio;
        MenuRow _musicRow;

        void Awake()
        {
            IsPaused = false;
        }

        /// <summary>
        /// Defensive: if the race is torn down while paused, release the freeze
        /// (the canvas dies with this object anyway, so nothing is left open).
        /// </summary>
        void OnDestroy()
        {
            if (IsPaused)
            {
                SetFrozen(false);
            }
            IsPaused = false;
        }

        /// <summary>Esc routes here: in when CanPause, out when already paused.</summary>
        public void Toggle()
        {
            if (IsPaused) Resume();
            else if (CanPause) Pause();
        }

        /// <summary>Freeze the race and show the menu. No-op if already paused.</summary>
        public void Pause()
        {
            if (IsPaused) return;
            // The panel is built lazily on the first pause and then reused; Build leaves it
            // inactive.
            if (_canvas == null) Build();

            // IsPaused is set before freezing and before the rows can run, so Toggle and Update
            // see a consistent state.
            IsPaused = true;
            SetFrozen(true);
            _canvas.gameObject.SetActive(true);
            _openedAt = Time.unscaledTime;
            _index = 0;
            Refresh();
            _musicRow.SetText(MusicLabel());

            RacerProgress p = RaceManager.Instance != null ? RaceManager.Instance.Player : null;
            string track = Track.display.ToUpperInvariant();
            // Lap is clamped to the total so the strip never shows a lap past the last one.
            _info.text = p != null
                ? $"{track}   ·   LAP {Mathf.Min(p.Lap, p.TotalLaps)}/{p.TotalLaps}   ·   {p.Position}{Suffix(p.Position)} PLACE"
                : track;
        }

        public void Resume()
        {
            if (!IsPaused) return;
            IsPaused = false;
            SetFrozen(false);
            if (_canvas != null) _canvas.gameObject.SetActive(false);
        }

        void SetFrozen(bool on)
        {
            if (on)
            {
                // A zero scale is never saved, so resuming from an already frozen state restores 1
                // rather than leaving the game stuck.
                _savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
                Time.timeScale = 0f;

                // Freeze the audio too; remember whether this menu did it, so
                // resuming only undoes its own pause.
                _pausedAudio = !AudioListener.pause;
                AudioListener.pause = true;
            }
            else
            {
                Time.timeScale = _savedTimeScale;
                if (_pausedAudio) AudioListener.pause = false;
                _pausedAudio = false;
            }
        }

        void Restart()
        {
            // Resume comes first so the scene load runs with time and audio restored.
            Resume();
            QuickRaceConfig.IsRematch = true;
            LoadingScreen.Load(Track.scene, Track.display, Track.subtitle);
        }

        /// <summary>The drift park in drift mode, which leaves the circuit chosen for quick races
        /// alone; else that circuit.</summary>
        static TrackCatalog.Entry Track => QuickRaceConfig.FreeRoam ? TrackCatalog.DriftPark
            : TrackCatalog.Get(QuickRaceConfig.TrackId);

        void ToMenu()
        {
            Resume();
            LoadingScreen.Load("MainMenu", null, null);
        }

        internal static string Suffix(int n)
        {
            // 11, 12 and 13 take TH before the last-digit rule, so 111 reads 111TH and 121 reads
            // 121ST.
            int mod100 = n % 100;
            if (mod100 >= 11 && mod100 <= 13) return "TH";
            switch (n % 10)
            {
                case 1: return "ST";
                case 2: return "ND";
                case 3: return "RD";
                default: return "TH";
            }
        }

        // ------------------------------------------------------------------ UI

        void Build()
        {
            _canvas = UiFactory.CreateCanvas("PauseMenu", 60);
            _canvas.transform.SetParent(transform, false);
            _root = (RectTransform)_canvas.transform;
            Vector2 center = new Vector2(0.5f, 0.5f);

            // Scrim, flooded with a halftone so the screen reads as dimmed,
            // not voided.
            UiFactory.Panel(_root, "Dim", Vector2.zero, Vector2.one, center, Vector2.zero, Vector2.zero,
                new Color(0.02f, 0.02f, 0.05f, 0.62f), null);
            Image tone = UiFactory.Panel(_root, "Tone", Vector2.zero, Vector2.one, center, Vector2.zero,
                Vector2.zero, new Color(0f, 0f, 0f, 0.35f), Ink.Halftone()).GetComponent<Image>();
            tone.type = Image.Type.Tiled;
            tone.pixelsPerUnitMultiplier = 1.2f;

            // Title band: hazard fill on a black rim, with a touch of tilt,
            // across the top of the stage.
            RectTransform bandRim = UiFactory.Panel(_root, "BandRim", center, center, center,
                new Vector2(0f, 250f), new Vector2(2400f, 196f), Ink.Black, null);
            bandRim.localRotation = Quaternion.Euler(0f, 0f, -3f);
            RectTransform band = UiFactory.Panel(_root, "Band", center, center, center,
                new Vector2(0f, 250f), new Vector2(2400f, 170f), Ink.Hazard, null);
            band.localRotation = bandRim.localRotation;

            Text title = Ink.Text(_root, "Title", "PAUSED", Ink.Headline, 150, Ink.Black,
                TextAnchor.MiddleCenter, center, center, new Vector2(0f, 256f), new Vector2(900f, 190f));
            title.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -3f);
            _title = title.rectTransform;

            Text slash = Ink.Letter(Ink.Text(_root, "Slashes", "///", Ink.Headline, 90, Ink.Signal,
                TextAnchor.MiddleLeft, center, center, new Vector2(330f, 262f),
                new Vector2(220f, 130f)), 3f);
            slash.rectTransform.localRotation = title.rectTransform.localRotation;

            // Live race strip: where you are in this race, so the menu is not
            // a place to lose your picture of it.
            Ink.Box strip = Ink.Panel(_root, "InfoStrip", center, center, new Vector2(0f, 110f),
                new Vector2(760f, 50f), Ink.Paper, true, 4f, 6f, false);
            _info = Ink.Text(strip.root, "Info", "", Ink.Body, 28, Ink.Black,
                TextAnchor.MiddleCenter, center, center, new Vector2(0f, 1f),
                new Vector2(740f, 50f));

            AddRow("RESUME", Resume);
            AddRow("RESTART", Restart);
            AddRow("NEXT SONG", () => MusicPlayer.Instance?.Skip());
            // The label is set again each time the menu opens (M steps the level outside it too)
            // and after each volume cycle from this row.
            _musicRow = AddRow(MusicLabel(), () =>
            {
                MusicPlayer.Instance?.CycleVolume();
                _musicRow.SetText(MusicLabel());
            });
            AddRow("OPTIONS", () => OptionsMenu.Open(null));
            AddRow("MAIN MENU", ToMenu);

            Ink.Text(_root, "Hint", "[ARROWS] MOVE     [ENTER] SELECT     [ESC] RESUME", Ink.Body, 24,
                new Color(Ink.Paper.r, Ink.Paper.g, Ink.Paper.b, 0.8f), TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 70f),
                new Vector2(1000f, 40f));

            // The rows need an event system for pointer input; create one if
            // the scene has none.
            if (EventSystem.current == null)
            {
                GameObject es = new GameObject("EventSystem");
                es.transform.SetParent(transform, false);
                es.AddComponent<EventSystem>();
                es.AddComponent<InputSystemUIInputModule>();
            }

            _canvas.gameObject.SetActive(false);
        }

        static string MusicLabel()
        {
            float v = MusicPlayer.UserVolume;
            return v <= 0f ? "MUSIC: OFF" : $"MUSIC: {Mathf.RoundToInt(v * 100f)}%";
        }

        MenuRow AddRow(string label, System.Action action)
        {
            int row = _rows.Count;
            MenuRow r = MenuRow.Create(_root, label, new Vector2(-230f, 20f - row * 66f),
                new Vector2(460f, 56f), Ink.Hazard, 30);
            // Hover and click capture the row index at creation, which matches the position in
            // _actions.
            r.onHover = () => { _index = row; Refresh(); };
            r.onClick = () => Choose(row);
            _rows.Add(r);
            _actions.Add(action);
            return r;
        }

        void Refresh()
        {
            for (int i = 0; i < _rows.Count; i++) _rows[i].SetSelected(i == _index);
        }

        void Choose(int i)
        {
            // The open press (Enter/Esc) is still down for the first realtime
            // frame; never let a still-held key activate a row.
            if (Time.unscaledTime - _openedAt < 0.1f) return;
            _actions[i]?.Invoke();
        }

        void Update()
        {
            if (!IsPaused) return;
            // The options screen owns input while it is open, and on the very
            // frame it closes.
            if (OptionsMenu.IsOpen || OptionsMenu.ClosedFrame == Time.frameCount) return;

            // Pop in on open, then breathe gently, on realtime.
            float age = Time.unscaledTime - _openedAt;
            // Scale starts near 1.18 and decays back toward 1 within a fraction of a second, with
            // a gentle sine on top.
            float bop = 1f + 0.18f * Mathf.Exp(-age * 9f) + 0.015f * Mathf.Sin(Time.unscaledTime * 3f);
            _title.localScale = Vector3.one * bop;

            Keyboard kb = Keyboard.current;
            Gamepad gp = Gamepad.current;
            bool up = (kb != null && (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame)) ||
                      (gp != null && (gp.dpad.up.wasPressedThisFrame || gp.leftStick.up.wasPressedThisFrame));
            bool down = (kb != null && (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame)) ||
                        (gp != null && (gp.dpad.down.wasPressedThisFrame || gp.leftStick.down.wasPressedThisFrame));
            bool confirm = (kb != null && (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)) ||
                           (gp != null && gp.buttonSouth.wasPressedThisFrame);
            bool back = (gp != null && gp.buttonEast.wasPressedThisFrame);

            if (up)
            {
                // Adding Count before subtracting wraps up from the first row to the last without
                // going negative.
                _index = (_index + _rows.Count - 1) % _rows.Count;
                Refresh();
            }
            if (down)
            {
                _index = (_index + 1) % _rows.Count;
                Refresh();
            }
            if (confirm)
            {
                Choose(_index);
                // Returns after a choice because the chosen action may resume or load a scene,
                // leaving nothing for the back check.
                return;
            }
            // Esc is not read here; only the gamepad east button closes the menu from this loop.
            if (back) Resume();
        }
    }

    /// <summary>
    /// A QR Code writer (per ISO/IEC 18004), so the share screen can print a
    /// real, scannable code without shipping an imaging package. Byte mode,
    /// error-correction level M, versions 1 to 6. All eight masks are scored
    /// with the spec's penalty rules and the lowest wins.
    /// </summary>
    public static class QrCode
    {
        // { totalCodewords, eccCodewordsPerBlock, blocks, dataCodewordsPerBlock }
        // for level M, indexed by version.
        static readonly (int total, int ecc, int blocks, int blockSize)[] M =
        {
            default,
            (26, 10, 1, 16), (44, 16, 1, 28), (70, 26, 1, 44), (100, 18, 2, 32),
            (134, 24, 2, 43), (172, 16, 4, 27),
        };

        static readonly int[][] Align =
        {
            null, new int[0], new[] { 6, 18 }, new[] { 6, 22 }, new[] { 6, 26 },
            new[] { 6, 30 }, new[] { 6, 34 },
        };

        /// <summary>GF(256) tables over the QR polynomial 0x11d.</summary>
        static readonly byte[] Exp = new byte[512], Log = new byte[256];

        /// <summary>
        /// Encode to a boolean grid, true = dark; index as [row, col] with row 0
        /// at the top. Returns null if the text will not fit version 6 at M.
        /// </summary>
        public static bool[,] Encode(string text)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            int ver = 1;
            // Picks the smallest version whose data capacity holds the payload plus two bytes:
            // four bits of mode, eight of length and a four-bit terminator round up to two bytes.
            // Example: a 20-byte string needs 22, which exceeds version 1's 16, so version 2 (28)
            // is chosen.
            while (ver <= 6 && M[ver].blocks * M[ver].blockSize < data.Length + 2)
                ver++;
            if (ver > 6) return null;

            int dataCap = M[ver].blocks * M[ver].blockSize;
            // Bit stream: mode indicator, length, payload, terminator, padding.
            var bits = new List<bool>();
            void put(int v, int n) { for (int i = n - 1; i >= 0; i--) bits.Add(((v >> i) & 1) != 0); }
            put(0b0100, 4);
            // The byte-mode length field is eight bits for versions 1 to 9, so the version cap of
            // 6 also keeps the length below 256.
            put(data.Length, 8);
            foreach (byte b in data) put(b, 8);
            // The terminator is up to four zero bits, shortened when the stream already sits
            // within four bits of capacity.
            put(0, System.Math.Min(4, dataCap * 8 - bits.Count));
            while (bits.Count % 8 != 0) bits.Add(false);

            var stream = new List<byte>();
            for (int i = 0; i < bits.Count; i += 8)
            {
                int v = 0;
                for (int j = 0; j < 8; j++) v = (v << 1) | (bits[i + j] ? 1 : 0);
                stream.Add((byte)v);
            }
            // Pad bytes alternate, starting with 0xEC, until the stream fills every data codeword
            // of the chosen version.
            for (bool pad = true; stream.Count < dataCap; pad = !pad)
                stream.Add(pad ? (byte)0xEC : (byte)0x11);

            // Reed-Solomon per block, then interleave data then checks.
            var blocksData = new List<byte[]>();
            var blocksEcc = new List<byte[]>();
            byte[] gen = Generator(M[ver].ecc);
            int bs = M[ver].blockSize;
            for (int b = 0; b < M[ver].blocks; b++)
            {
                byte[] d = stream.GetRange(b * bs, bs).ToArray();
                blocksData.Add(d);
                blocksEcc.Add(Remainder(d, gen));
            }
            var interleaved = new List<byte>();
            // Every block at level M for versions 1 to 6 has the same data length, so a single
            // column-wise pass interleaves them with no short-block handling.
            for (int i = 0; i < bs; i++)
                foreach (var d in blocksData) interleaved.Add(d[i]);
            for (int i = 0; i < M[ver].ecc; i++)
                foreach (var e in blocksEcc) interleaved.Add(e[i]);

            // Side length grows by four modules per version: version 1 is 21x21 and version 6 is
            // 41x41.
            int N = ver * 4 + 17;
            var grid = new bool[N, N];
            var reserved = new bool[N, N];
            DrawFunctionPatterns(grid, reserved, ver);
            PlaceData(grid, reserved, interleaved);

            bool[,] best = null;
            int bestScore = int.MaxValue;
            // Each mask is tried on a fresh copy of the unmasked grid, so masks never stack; on
            // equal scores the lower-numbered mask is kept.
            for (int mask = 0; mask < 8; mask++)
            {
                var g = (bool[,])grid.Clone();
                ApplyMask(g, reserved, mask);
                DrawFormat(g, mask);
                int score = Penalty(g);
                if (score < bestScore) { bestScore = score; best = g; }
            }
            return best;
        }

        /// <summary>
        /// Texture form, for the share screen. Point filtering keeps every
        /// module a crisp square; a quiet zone of four modules is required for
        /// a reliable scan.
        /// </summary>
        public static Texture2D ToTexture(bool[,] grid, int pixelsPerModule = 8, int quiet = 4)
        {
            int n = grid.GetLength(0);
            // Example: a 21-module grid with the defaults gives (21 + 8) * 8 = 232 pixels per
            // side.
            int size = (n + quiet * 2) * pixelsPerModule;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[size * size];
            var dark = new Color32(18, 16, 18, 255);
            var light = new Color32(255, 255, 255, 255);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int mx = x / pixelsPerModule - quiet;
                    int my = y / pixelsPerModule - quiet;
                    // Texture rows run bottom-up, so the grid row is flipped to keep row 0 at the
                    // top of the image; anything outside the grid is quiet-zone light.
                    bool v = mx >= 0 && my >= 0 && mx < n && my < n && grid[n - 1 - my, mx];
                    px[y * size + x] = v ? dark : light;
                }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        // ------------------------------------------------------------------ RS

        static QrCode()
        {
            int x = 1;
            for (int i = 0; i < 255; i++)
            {
                Exp[i] = (byte)x;
                Log[x] = (byte)i;
                x <<= 1;
                // Multiplying by two and reducing by 0x11d once the value passes 255 walks every
                // nonzero field element; Log[0] is never set and Mul guards against zero.
                if (x >= 256) x ^= 0x11d;
            }
            // Exp is doubled to 512 entries so Log[a] + Log[b], at most 508, indexes it without a
            // modulo.
            for (int i = 255; i < 512; i++) Exp[i] = Exp[i - 255];
        }

        static byte Mul(byte a, byte b)
            => a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];

        /// <summary>
        /// Builds the product of (x - a^i) for i = 0 to degree - 1, highest coefficient first; the
        /// result has degree + 1 coefficients with a leading 1.
        /// </summary>
        static byte[] Generator(int degree)
        {
            var g = new byte[] { 1 };
            for (int i = 0; i < degree; i++)
            {
                var n = new byte[g.Length + 1];
                for (int j = 0; j < g.Length; j++)
                {
                    n[j] ^= g[j];
                    n[j + 1] ^= Mul(g[j], Exp[i]);
                }
                g = n;
            }
            return g;
        }

        /// <summary>
        /// Returns exactly gen.Length - 1 check bytes, the tail of data followed by zeros after
        /// division.
        /// </summary>
        static byte[] Remainder(byte[] data, byte[] gen)
        {
            // Polynomial division by a monic divisor: the quotient needs no
            // storage, only the running remainder matters.
            int degree = gen.Length - 1;
            var rem = new byte[data.Length + degree];
            System.Array.Copy(data, rem, data.Length);
            // Each step clears rem[i] because gen[0] is 1, so only the last degree bytes remain
            // nonzero.
            for (int i = 0; i < data.Length; i++)
            {
                byte factor = rem[i];
                if (factor == 0) continue;
                for (int j = 0; j < gen.Length; j++)
                    rem[i + j] ^= Mul(gen[j], factor);
            }
            var ecc = new byte[degree];
            System.Array.Copy(rem, data.Length, ecc, 0, degree);
            return ecc;
        }

        // --------------------------------------------------------- PLACEMENT

        static void Set(bool[,] g, bool[,] r, int row, int col, bool v)
        {
            g[row, col] = v;
            r[row, col] = true;
        }

        static void DrawFunctionPatterns(bool[,] g, bool[,] r, int ver)
        {
            int n = g.GetLength(0);
            void Finder(int rr, int cc)
            {
                // Draws the 7x7 finder and its one-module light separator; cells falling outside
                // the grid are skipped for the corners at the edges.
                for (int dr = -1; dr <= 7; dr++)
                    for (int dc = -1; dc <= 7; dc++)
                    {
                        int x = rr + dr, y = cc + dc;
                        if (x < 0 || y < 0 || x >= n || y >= n) continue;
                        bool ring = (dr >= 0 && dr <= 6 && dc >= 0 && dc <= 6 &&
                                     (dr == 0 || dr == 6 || dc == 0 || dc == 6 ||
                                      (dr >= 2 && dr <= 4 && dc >= 2 && dc <= 4)));
                        Set(g, r, x, y, ring);
                    }
            }
            Finder(0, 0); Finder(0, n - 7); Finder(n - 7, 0);

            // Timing modules alternate dark on even indices, starting dark at index 8 between the
            // finders.
            for (int i = 8; i < n - 8; i++)
            {
                Set(g, r, 6, i, i % 2 == 0);
                Set(g, r, i, 6, i % 2 == 0);
            }
            int[] centres = Align[ver];
            foreach (int row in centres)
                foreach (int col in centres)
                {
                    // The three alignment centres that would fall on a finder are skipped; version
                    // 1 has no centres at all.
                    if (row == 6 && col == 6) continue;
                    if (row == 6 && col == n - 7) continue;
                    if (row == n - 7 && col == 6) continue;
                    for (int dr = -2; dr <= 2; dr++)
                        for (int dc = -2; dc <= 2; dc++)
                            Set(g, r, row + dr, col + dc, Mathf.Max(Mathf.Abs(dr), Mathf.Abs(dc)) != 1);
                }
            // Reserve the format strips and the dark module.
            for (int i = 0; i < 9; i++) { r[8, i] = true; r[i, 8] = true; }
            for (int i = 0; i < 8; i++) { r[8, n - 1 - i] = true; r[n - 1 - i, 8] = true; }
            // The dark module at (n - 8, 8) is fixed by the standard and is drawn again after
            // masking.
            Set(g, r, n - 8, 8, true);
        }

        static void PlaceData(bool[,] g, bool[,] r, List<byte> stream)
        {
            int n = g.GetLength(0);
            int bit = 0, total = stream.Count * 8;
            bool upward = true;
            // Data fills two-column strips from the right edge, zig-zagging up and then down,
            // skipping reserved cells.
            for (int right = n - 1; right > 0; right -= 2)
            {
                // Stepping past column 6 keeps the strip pairs aligned on the left side of the
                // timing line.
                if (right == 6) right--; // the vertical timing line is skipped
                for (int i = 0; i < n; i++)
                {
                    int row = upward ? n - 1 - i : i;
                    for (int c = 0; c < 2; c++)
                    {
                        int col = right - c;
                        if (r[row, col]) continue;
                        // Remainder bits past the stream stay light; for versions 2 to 6 seven
                        // such bits are left over.
                        bool on = bit < total && ((stream[bit >> 3] >> (7 - (bit & 7))) & 1) != 0;
                        g[row, col] = on;
                        bit++;
                    }
                }
                upward = !upward;
            }
        }

        /// <summary>
        /// The eight mask conditions from the standard, indexed by the three-bit pattern number
        /// written into the format info.
        /// </summary>
        static bool MaskBit(int mask, int row, int col) => mask switch
        {
            0 => (row + col) % 2 == 0,
            1 => row % 2 == 0,
            2 => col % 3 == 0,
            3 => (row + col) % 3 == 0,
            4 => (row / 2 + col / 3) % 2 == 0,
            5 => (row * col % 2 + row * col % 3) == 0,
            6 => ((row * col % 2 + row * col % 3) % 2) == 0,
            _ => ((row + col) % 2 + row * col % 3) % 2 == 0,
        };

        static void ApplyMask(bool[,] g, bool[,] r, int mask)
        {
            int n = g.GetLength(0);
            for (int row = 0; row < n; row++)
                for (int col = 0; col < n; col++)
                    if (!r[row, col] && MaskBit(mask, row, col)) g[row, col] = !g[row, col];
        }

        static void DrawFormat(bool[,] g, int mask)
        {
            // Level M is 0b00, so the five format bits are just the mask.
            int n = g.GetLength(0);
            int format = (0b00 << 3) | mask, rem = format;
            // Computes the BCH remainder of the five format bits shifted by ten, dividing by
            // generator 0x537.
            for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
            // XOR with 0x5412 keeps the format word from ever being all zero.
            int bits = ((format << 10) | rem) ^ 0x5412;
            bool B(int i) => ((bits >> i) & 1) != 0;
            // First copy wraps the top-left finder, skipping the timing cell at (6, 8); second
            // copy is split between the top-right and bottom-left.
            for (int i = 0; i <= 5; i++) g[i, 8] = B(i);
            g[7, 8] = B(6); g[8, 8] = B(7); g[8, 7] = B(8);
            for (int i = 9; i < 15; i++) g[8, 14 - i] = B(i);
            for (int i = 0; i < 8; i++) g[8, n - 1 - i] = B(i);
            for (int i = 8; i < 15; i++) g[n - 15 + i, 8] = B(i);
            g[n - 8, 8] = true; // the fixed dark module
        }

        static int Penalty(bool[,] g)
        {
            int n = g.GetLength(0), score = 0;
            // Rule 1: runs of five or more in a row or column.
            for (int dir = 0; dir < 2; dir++)
                for (int a = 0; a < n; a++)
                {
                    int run = 1;
                    for (int b = 1; b < n; b++)
                    {
                        bool cur = dir == 0 ? g[a, b] : g[b, a];
                        bool prev = dir == 0 ? g[a, b - 1] : g[b - 1, a];
                        // A run of five scores 3 and each extra module adds 1, so a run of seven
                        // adds 5.
                        if (cur == prev) { run++; if (run == 5) score += 3; else if (run > 5) score++; }
                        else run = 1;
                    }
                }
            // Rule 2: 2x2 blocks.
            for (int row = 0; row < n - 1; row++)
                for (int col = 0; col < n - 1; col++)
                    if (g[row, col] == g[row + 1, col] && g[row, col] == g[row, col + 1] &&
                        g[row, col] == g[row + 1, col + 1]) score += 3;
            // Rule 3: finder-like 1:1:3:1:1 runs followed by four light modules.
            for (int a = 0; a < n; a++)
                for (int b = 0; b + 10 < n; b++)
                {
                    if (g[a, b] && !g[a, b + 1] && g[a, b + 2] && g[a, b + 3] && g[a, b + 4] &&
                        !g[a, b + 5] && g[a, b + 6] && !g[a, b + 7] && !g[a, b + 8] &&
                        !g[a, b + 9] && !g[a, b + 10]) score += 40;
                    if (g[b, a] && !g[b + 1, a] && g[b + 2, a] && g[b + 3, a] && g[b + 4, a] &&
                        !g[b + 5, a] && g[b + 6, a] && !g[b + 7, a] && !g[b + 8, a] &&
                        !g[b + 9, a] && !g[b + 10, a]) score += 40;
                }
            // Rule 4: dark balance.
            int dark = 0;
            foreach (bool v in g) if (v) dark++;
            // Scores 10 for each full 5% step away from an even dark share; example: 55% dark on
            // 441 modules gives 10.
            score += System.Math.Abs(dark * 20 - n * n * 10) / (n * n) * 10;
            return score;
        }
    }
}
