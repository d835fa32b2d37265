/*
 * Runs the game's front-end menus on a canvas while a stripped-down preview car sits on a stage in
 * front of the main camera. Start sorts the prefabs, builds the audio, all four panels and the
 * first preview, and then shows the main panel. Show swaps the visible panel, rebuilds the ordered
 * navigation lists and wires their hover callbacks. Each Update eases the camera, lens and field
 * of view toward the current panel's framing and turns keyboard and gamepad presses into
 * navigation. Every choice is written straight into the static QuickRaceConfig, which StartRace
 * and StartDrift then read to load a scene. Versus keeps a separate car, trim, paint, control
 * scheme and readiness for each of two players.
 */
using System.Collections.Generic;
using System.Linq;
using MIBENIX.AudioSystems;
using MIBENIX.Core;
using MIBENIX.Net;
using MIBENIX.Race;
using MIBENIX.Vehicle;
using UnityEngine;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// The front end: main menu, car select, race settings and the two-player versus showroom,
    /// with a preview car on the stage behind the menus.
    /// </summary>
    public class FrontEndController : MonoBehaviour
    {
        private static readonly Color Cyan = new Color(0.30f, 0.92f, 1f);
        private static readonly Color Amber = new Color(1f, 0.72f, 0.16f);
        private static readonly Color Paper = new Color(0.92f, 0.96f, 1f);

        /// <summary>
        /// Parent for every preview holder. ApplyCar and LayoutVersusCars return early while this
        /// is unassigned, so no car appears without it.
        /// </summary>
        [Header("Showroom")]
        public Transform carAnchor;

        /// <summary>
        /// SortFamily sorts this list in place once. After that, _carIndex, _p2Index, _entries and
        /// both trim maps all store positions in it, so the order has to stay fixed once
        /// BuildEntries has run.
        /// </summary>
        public List<GameObject> vehiclePrefabs = new List<GameObject>();
        /// <summary>
        /// ConfigFor pairs a prefab with the config whose name equals the prefab's name exactly. A
        /// prefab with no matching config falls back to its own name and gets no stats.
        /// </summary>
        public List<VehicleConfig> vehicleConfigs = new List<VehicleConfig>();

        /// <summary>
        /// Main-route centreline per track, from the track designs, so the track card shows the real shape.
        /// </summary>
        [System.Serializable]
        public class TrackOutline
        {
            /// <summary>
            /// Matched by equality against TrackCatalog ids, both for the footer cards and for the
            /// settings track card.
            /// </summary>
            public string id;
            /// <summary>
            /// Both the footer and the track card ignore an outline with eight points or fewer and
            /// draw no shape for it.
            /// </summary>
            public List<Vector3> points = new List<Vector3>();
        }
        [Tooltip("Main-route centreline per track, from the track designs, so the\ntrack card shows the real shape.")]
        public List<TrackOutline> trackOutlines = new List<TrackOutline>();

        /// <summary>
        /// Also the key type of _panels. Show activates only the root stored under the chosen
        /// value.
        /// </summary>
        public enum Panel
        {
            Main = 0,
            CarSelect = 1,
            Settings = 2,
            Versus = 3
        }

        private Camera _cam;
        /// <summary>
        /// Stays zero until the first Update that has a camera, which records the camera's starting
        /// field of view here. FitStage does not scale the backdrop while it is still zero.
        /// </summary>
        private float _baseFov;
        [Tooltip("How far the camera slides right (m) on Car Select, bringing the car\nback to centre-left so the stats card does not cover it.")]
        public float carSelectCameraShift = 1.5f;
        /// <summary>
        /// _camHome is the camera position captured in CacheCamera, which Update offsets per panel.
        /// _camVel is the velocity state that SmoothDamp carries from frame to frame.
        /// </summary>
        private Vector3 _camHome, _camVel;
        private Canvas _canvas;
        private readonly Dictionary<Panel, RectTransform> _panels = new Dictionary<Panel, RectTransform>();
        /// <summary>
        /// _active, _rows and _settings are rebuilt by Show from the visible panel, in on-screen
        /// order. The single _index cursor selects within them.
        /// </summary>
        private readonly List<MenuButton> _active = new List<MenuButton>();
        private readonly List<MenuRow> _rows = new List<MenuRow>();
        private readonly List<SettingRow> _settings = new List<SettingRow>();
        private readonly Dictionary<string, StatBar> _stats = new Dictionary<string, StatBar>();
        private readonly List<Image> _paintSwatches = new List<Image>();
        /// <summary>
        /// Each inner list holds the prefab indices of one model family, in sorted prefab order. A
        /// car with no family gets a one-element list of its own.
        /// </summary>
        private readonly List<List<int>> _entries = new List<List<int>>();   // model families, one entry each
        /// <summary>
        /// Keyed by entry index, not by family name. The value is the prefab index last used for
        /// that entry, which PickFor restores.
        /// </summary>
        private readonly Dictionary<int, int> _trimPick = new Dictionary<int, int>();  // family -> trim in use
        private readonly List<SettingRow> _settingRows = new List<SettingRow>();
        private Panel _panel;
        /// <summary>
        /// Navigation cursor. On the Settings and Versus panels it runs over the setting rows first
        /// and then the buttons, and on other panels over menu rows or buttons.
        /// </summary>
        private int _index;
        private GameObject _preview;
        /// <summary>
        /// Prefab index of the car shown for player one or single player. It is also written to
        /// QuickRaceConfig.VehicleAssetName by ApplyCar.
        /// </summary>
        private int _carIndex;
        private int _paintIndex;
        private Text _carName, _carTagline, _settingsSummary;
        private MenuButton _btnOpponents, _btnLaps, _btnDifficulty, _btnPowerups, _btnPaint, _btnTime;
        private AudioSource _ui;
        /// <summary>
        /// Counts down in unscaled time. While it is above zero, Update ignores the gamepad stick
        /// and d-pad, so a held stick steps once every 0.22 s instead of every frame.
        /// </summary>
        private float _repeatCooldown;

        /// <summary>
        /// Indices into this table are stored in _paintIndex and _p2Paint. P2 starts at 1, so the
        /// two cars begin in different colours.
        /// </summary>
        private static readonly (string name, Color color)[] Paints =
        {
            ("SILVER", new Color(0.66f, 0.69f, 0.73f)), ("SIGNAL RED", new Color(0.58f, 0.055f, 0.06f)),
            ("NORDIC BLUE", new Color(0.09f, 0.20f, 0.42f)), ("GRAPHITE", new Color(0.10f, 0.11f, 0.125f)),
            ("TEAL", new Color(0.04f, 0.52f, 0.50f)), ("WHITE", new Color(0.80f, 0.82f, 0.84f))
        };
        /// <summary>
        /// The order in which NextScheme steps through control schemes. ControlScheme.Any is not in
        /// the list, so the swap buttons never select it.
        /// </summary>
        private static readonly ControlScheme[] Schemes =
        {
            ControlScheme.KeyboardLeft, ControlScheme.KeyboardRight, ControlScheme.Keyboard,
            ControlScheme.Gamepad1, ControlScheme.Gamepad2, ControlScheme.Phone1, ControlScheme.Phone2
        };
        private Text _carDesc;
        private CarCarousel _carousel;
        private Ink.Box _trimTab;
        private Text _trimValue;
        /// <summary>
        /// Guards SortFamily, because both Start and BuildForCapture call it, and a second sort
        /// after BuildEntries would shift stored indices.
        /// </summary>
        private bool _sorted;
        private Text _paintLabel;
        private Image _qrImage;
        private Text _phoneUrl, _phoneStatus;
        /// <summary>
        /// Holds the URL the current QR was drawn for. An empty start forces the first draw, a
        /// null URL (no network) included.
        /// </summary>
        private string _qrFor = "";      // re-draw the QR only when the URL changes

        // versus
        // Each versus player picks their own car, trim and paint.
        class VsSide
        {
            /// <summary>
            /// 0 for the left side and P1, 1 for the right side and P2. VsPrefab uses it to choose
            /// between _carIndex and _p2Index.
            /// </summary>
            public int player;
            public CarCarousel carousel;
            public Text name, detail, controls, ready;
            public Ink.Box readyBox, controlsBox;
            public bool isReady;
            /// <summary>
            /// One countdown shared by the gamepad stick repeat (0.22 s) and the phone brake repeat
            /// (0.4 s) for this side.
            /// </summary>
            public float repeat;
            /// <summary>
            /// Last frame's phone steer value, so a flick counts once when it crosses 0.6, not on
            /// every frame it is held.
            /// </summary>
            public float lastSteer;
            public int lastGas;   // phone throttle, edge-detected
            /// <summary>
            /// This player's own memory of trim per model: entry index to prefab index, kept apart
            /// from single-player _trimPick.
            /// </summary>
            public readonly Dictionary<int, int> trims = new Dictionary<int, int>();
        }
        private readonly VsSide[] _vs = { new VsSide { player = 0 }, new VsSide { player = 1 } };
        private GameObject _preview2;
        /// <summary>
        /// _p2Index is P2's prefab index. _p2Paint indexes Paints and starts at 1.
        /// </summary>
        private int _p2Index, _p2Paint = 1;
        /// <summary>
        /// The backdrop and contact shadow, found lazily by FitStage. The scale and rotation fields
        /// hold their starting values, so each frame scales from the base and does not compound.
        /// </summary>
        private Transform _backdrop;
        private Transform _shadow;
        private Vector3 _backdropScale, _shadowScale;
        private Quaternion _shadowRot;
        private CanvasGroup _band;
        /// <summary>
        /// Track-card sprites cached by track id. A null sprite is cached too, so a track with no
        /// usable outline is not searched again.
        /// </summary>
        private readonly Dictionary<string, Sprite> _shapes = new Dictionary<string, Sprite>();

        // track card
        private Text _cardTitle, _cardSubtitle, _cardBlurb;
        /// <summary>
        /// Value texts of the four spec rows, in the order LENGTH, JUMPS, SETTING, SURFACE, which
        /// RefreshTrackCard fills by index.
        /// </summary>
        private Text[] _cardSpecs;
        private Image _cardShape;


        /// <summary>
        /// The current single-player or P1 preview holder, or null before the first ApplyCar.
        /// </summary>
        public GameObject Preview => _preview;

        /// <summary>
        /// Builds the front end, if it is not built yet, and shows the given panel, for captures.
        /// </summary>
        public void BuildForCapture(Panel panel)
        {
            // Works whether or not Start has run. The null-canvas check keeps a repeat call from
            // building a second UI. No audio source is built on this path, so Blip plays nothing.
            CacheCamera();
            SortFamily();
            if (_canvas == null)
            {
                BuildUi();
                SpawnPreview();
            }
            Show(panel);
        }

        /// <summary>
        /// Runs only once. The camera's position at that moment becomes _camHome, which every
        /// panel's camera target is offset from.
        /// </summary>
        private void CacheCamera()
        {
            if (_cam != null) return;
            _cam = Camera.main;
            if (_cam != null) _camHome = _cam.transform.position;
        }

        /// <summary>
        /// Raised by Show with the root of the panel that has just been made active.
        /// </summary>
        public event System.Action<RectTransform> PanelShown;

        // --- lifecycle ---------------------------------------------------------

        private void Start()
        {
            // Sorting comes before BuildUi because BuildEntries inside it groups the sorted
            // indices. SpawnPreview comes after BuildUi because ApplyCar writes into the spec card
            // texts. Show runs last so the navigation lists find the built buttons.
            CacheCamera();
            SortFamily();
            // Reaching the front end clears the rematch flag in the shared race config.
            QuickRaceConfig.IsRematch = false;
            BuildAudio();
            BuildUi();
            SpawnPreview();
            Show(Panel.Main);
        }

        /// <summary>
        /// A non-positional (spatialBlend 0) source parented to this object, used for every menu
        /// blip.
        /// </summary>
        private void BuildAudio()
        {
            var a = new GameObject("UiAudio");
            a.transform.SetParent(transform, false);
            _ui = a.AddComponent<AudioSource>();
            _ui.playOnAwake = false; _ui.spatialBlend = 0f; _ui.volume = 0.35f;
        }

        /// <summary>
        /// Plays a generated 0.10 s tone at the given frequency, at half volume scaled by the
        /// effects setting. The null-conditional call makes it silent when BuildAudio has not run.
        /// </summary>
        private void Blip(float freq) =>
            _ui?.PlayOneShot(ProceduralAudio.CreateBlip("ui", freq, 0.10f), 0.5f * GameSettings.Effects);

        // --- UI ----------------------------------------------------------------

        private void BuildUi()
        {
            _canvas = UiFactory.CreateCanvas("FrontEnd", 5);
            _canvas.transform.SetParent(transform, false);
            var root = _canvas.transform;
            // FitStage later looks for a child named Backdrop under this canvas and regroups its
            // InkBandRim and InkBand children, so those names come from what this builds.
            MenuBackdrop.Build(root, Ink.Cyan, Ink.Hazard, true);

            // "FULL///" right on top of "BOOST", all leaning the same way.
            var tl = new Vector2(0, 1);
            // All three title pieces are tilted by the same 4 degrees, so the stacked words lean
            // as one block.
            var titleA = Ink.Letter(Ink.Text(root, "TitleA", "FULL", Ink.Headline, 104, Ink.Paper,
                TextAnchor.UpperLeft, tl, tl, new Vector2(60, -30), new Vector2(400, 120)), 4);
            titleA.rectTransform.localRotation = Quaternion.Euler(0, 0, 4);
            var titleSlash = Ink.Letter(Ink.Text(root, "TitleSlashes", "///", Ink.Headline, 64, Ink.Signal,
                TextAnchor.UpperLeft, tl, tl, new Vector2(220, -44), new Vector2(200, 90)), 3);
            titleSlash.rectTransform.localRotation = Quaternion.Euler(0, 0, 4);
            var titleB = Ink.Text(root, "TitleB", "BOOST", Ink.Headline, 132, Ink.Black,
                TextAnchor.UpperLeft, tl, tl, new Vector2(70, -100), new Vector2(860, 150));
            titleB.rectTransform.localRotation = Quaternion.Euler(0, 0, 4);

            // Each builder registers its root in _panels through MakePanel. All four start active
            // until the first Show hides all but one.
            BuildMainPanel(root);
            BuildCarSelectPanel(root);
            BuildSettingsPanel(root);
            BuildVersusPanel(root);
        }


        /// <summary>
        /// A transparent, centred 1900 by 900 root. Storing it in _panels is what lets Show toggle
        /// it. A second call for the same Panel replaces the stored root.
        /// </summary>
        private RectTransform MakePanel(Transform root, Panel p)
        {
            var rt = UiFactory.Panel(root, "Panel_" + p, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1900, 900), new Color(0, 0, 0, 0));
            _panels[p] = rt;
            return rt;
        }

        /// <summary>
        /// A left-pivoted headline, tilted 2 degrees, whose box is the font size plus 16 high. With
        /// the default size of 72 the box is 760 by 88.
        /// </summary>
        private static Text Header(Transform rt, string name, string text, Vector2 pos, int size = 72)
        {
            var l = Ink.Letter(Ink.Text(rt, name, text, Ink.Headline, size, Ink.Paper,
                TextAnchor.MiddleLeft, Vector2.one * 0.5f, new Vector2(0, 0.5f), pos,
                new Vector2(760, size + 16)), 3.5f);
            l.rectTransform.localRotation = Quaternion.Euler(0, 0, 2);
            return l;
        }

        /// <summary>
        /// A bordered strip 36 high with centred black body text. The left pivot means pos marks
        /// its left edge.
        /// </summary>
        private static void Caption(Transform rt, string name, string text, Vector2 pos, float width, Color fill)
        {
            var c = new Vector2(0.5f, 0.5f);
            var box = Ink.Panel(rt, name, c, new Vector2(0, 0.5f), pos, new Vector2(width, 36), fill,
                false, border: 3f, shadow: 4);
            Ink.Text(box.root, "T", text, Ink.Body, 21, Ink.Black, TextAnchor.MiddleCenter, c, c,
                Vector2.zero, new Vector2(width, 36));
        }

        /// <summary>
        /// A 1400-wide line of key hints in paper colour at 75% alpha.
        /// </summary>
        private static void Hints(Transform rt, string text, Vector2 pos)
        {
            var c = new Vector2(0.5f, 0.5f);
            Ink.Text(rt, "Hints", text, Ink.Body, 20, new Color(Ink.Paper.r, Ink.Paper.g, Ink.Paper.b, 0.75f),
                TextAnchor.MiddleCenter, c, c, pos, new Vector2(1400, 28));
        }

        /// <summary>
        /// Builds the main menu: caption, side tagline, track footer and a column of six menu rows,
        /// each bound to an action.
        /// </summary>
        private void BuildMainPanel(Transform root)
        {
            var rt = MakePanel(root, Panel.Main);
            Caption(rt, "TagCaption", "AN ORDINARY SWEDISH SEDAN. AN EXTREMELY BAD IDEA.",
                new Vector2(-880, 236), 560, Ink.Paper);

            // Tagline on the right, then track shapes along the bottom.
            BuildSideInfo(rt);
            BuildFooter(rt);

            // Ordered most-used first.
            var rows = new[]
            {
                ("QUICK RACE!", new System.Action(() => { SetSinglePlayer(); Show(Panel.CarSelect); }), Ink.Hazard),
                ("VS MODE", new System.Action(() => { SetVersus(); Show(Panel.Versus); }), Ink.Cyan),
                ("DRIFT MODE", new System.Action(() => { SetSinglePlayer(); QuickRaceConfig.FreeRoam = true; Show(Panel.CarSelect); }), Ink.Signal),
                ("CAR SELECT", new System.Action(() => { SetSinglePlayer(); Show(Panel.CarSelect); }), Ink.Hazard),
                ("OPTIONS", new System.Action(() => OptionsMenu.Open()), Ink.Cyan),
                ("QUIT", new System.Action(Quit), Ink.Signal)
            };
            for (int i = 0; i < rows.Length; i++)
            {
                // Rows step down 56 px from y 162, so QUICK RACE! sits at 162 and QUIT (i = 5) at
                // -118. Only the first row uses the larger 38-point font.
                var row = MenuRow.Create(rt, rows[i].Item1, new Vector2(-880, 162 - i * 56), new Vector2(500, 50),
                    rows[i].Item3, i == 0 ? 38 : 30);
                // Each action sets the mode in QuickRaceConfig before Show, so the next panel
                // reads the right player count and free-roam flag.
                row.onClick = rows[i].Item2;
            }
        }


        private void BuildSideInfo(Transform root)
        {
            // A statement, not a status feed — rotated to match the title stamp, not axis-aligned.
            var right = new Vector2(1, 0.5f);
            var l1 = Ink.Letter(Ink.Text(root, "Tagline1", "SAME ROADS.", Ink.Headline, 58, Ink.Paper,
                TextAnchor.UpperRight, right, right, new Vector2(-60, 330), new Vector2(760, 70)), 3);
            var l2 = Ink.Letter(Ink.Text(root, "Tagline2", "DIFFERENT ATTITUDE.", Ink.Headline, 58, Ink.Hazard,
                TextAnchor.UpperRight, right, right, new Vector2(-60, 268), new Vector2(760, 70)), 3);
            l1.rectTransform.localRotation = l2.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -3f);
        }

        /// <summary>
        /// Draws a grid of track cards, two or more rows, padded with COMING SOON slots. For 6
        /// tracks: cols 4, total = max(8, ceil(6/4)*4 = 8) = 8, so 2 rows and 2 empty slots. For 12
        /// tracks: cols 5, total = max(10, 15) = 15, so 3 rows.
        /// </summary>
        private void BuildFooter(Transform root)
        {
            // "The Tracks" label above the track cards.
            var bl = new Vector2(0, 0);
            var c = new Vector2(0.5f, 0.5f);
            Ink.Letter(Ink.Text(root, "FeaturedLabel", "THE TRACKS", Ink.Headline, 30, Ink.Hazard,
                TextAnchor.LowerLeft, bl, bl, new Vector2(64, 232), new Vector2(300, 36)), 2);

            var tracks = TrackCatalog.All.ToArray();
            // More than eight tracks switch to five narrower columns (178 against 216 px) so a row
            // fits across the screen.
            int cols = tracks.Length > 8 ? 5 : 4;   // all of them show, just one row up
            float cellW = cols == 4 ? 216 : 178;
            // Pad out to a full grid so the empty slots read as deliberate rather than missing.
            int total = Mathf.Max(cols * 2, ((tracks.Length + cols - 1) / cols) * cols);
            int rows = total / cols;
            for (int i = 0; i < total; i++)
            {
                int col = i % cols, row = i / cols;
                // The column step is the cell width plus a 22 px gap (238 px with four columns).
                // Row 0 is the top row: with 2 rows it sits at y 144 and row 1 at y 62.
                float x = 64 + col * (cellW + 22);
                float y = 62 + (rows - 1 - row) * 82;
                bool real = i < tracks.Length;
                var box = Ink.Panel(root, "Card" + i, bl, bl, new Vector2(x, y), new Vector2(cellW, 72),
                    real ? Ink.Paper : new Color(0.12f, 0.13f, 0.16f, 0.95f),
                    false, border: 4f, shadow: 5, halftone: true);
                // Cards lean one way and then the other along the row; ~1.2 degrees reads
                // deliberate rather than like the layout is falling over.
                box.root.localRotation = Quaternion.Euler(0f, 0f, ((i + row) % 2 == 0) ? -1.2f : 1.2f);

                if (real)
                {
                    // Tracks are matched to outlines by id. A track with no outline, or a short
                    // one, gets a card with no shape.
                    var outline = trackOutlines.Find(t => t.id == tracks[i].id);
                    if (outline != null && outline.points.Count > 8)
                    {
                        // Rasterised at 96 px in black and shown at 62 px at the right end of the
                        // card, with cellW/2 - 38 from the centre as its offset.
                        var tex = TrackMinimap.Rasterise(outline.points, 96, Ink.Black, 2);
                        var shape = UiFactory.Panel(box.root, "Shape", c, c, c, new Vector2(cellW / 2f - 38, 0),
                            new Vector2(62, 62), Color.white);
                        shape.GetComponent<Image>().sprite =
                            Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                    // The name box leaves 72 px on the right for the shape.
                    var name = Ink.Text(box.root, "Name", tracks[i].display, Ink.Headline, 30, Ink.Black,
                        TextAnchor.LowerLeft, bl, bl, new Vector2(11, 26), new Vector2(cellW - 72, 38));
                    name.resizeTextForBestFit = true;      // long names shrink rather than spill off the card
                    name.resizeTextMinSize = 18;
                    name.resizeTextMaxSize = 30;
                    // The subline joins the catalogue length text with the jump count, for example
                    // a length followed by "·  4 JUMPS".
                    Ink.Text(box.root, "Sub", tracks[i].lengthKm + "  ·  " + tracks[i].jumps + " JUMPS",
                        Ink.Body, 15, Ink.Steel, TextAnchor.LowerLeft, bl, bl, new Vector2(12, 7),
                        new Vector2(cellW - 20, 20));
                }
                else
                {
                    // An empty slot that says so, rather than a card that looks like it is broken.
                    Ink.Text(box.root, "Soon", "COMING SOON", Ink.Headline, 24,
                        new Color(Ink.Paper.r, Ink.Paper.g, Ink.Paper.b, 0.35f),
                        TextAnchor.MiddleCenter, c, c, Vector2.zero, new Vector2(cellW, 72));
                }
            }

            // One hint line for the whole main panel, placed toward the bottom right.
            Hints(root, "[ENTER] SELECT      [ESC] BACK      [ARROWS] MOVE", new Vector2(420, -420));
        }

        // --- car select ----------------------------------------------------------

        private void BuildCarSelectPanel(Transform root)
        {
            // Builds the car select screen: a carousel of model entries along the bottom, a tilted
            // spec card with stat bars and paint swatches on the right, and the trim tab.
            var rt = MakePanel(root, Panel.CarSelect);
            var c = new Vector2(0.5f, 0.5f);
            Header(rt, "CsHead", "PICK YOUR RIDE", new Vector2(-880, 262));

            // Entries must exist before the carousel labels are made, and carousel positions are
            // entry indices, not prefab indices.
            BuildEntries();
            var models = new List<(string top, string sub)>();
            for (int i = 0; i < _entries.Count; i++) models.Add(EntryLabel(i));
            // 1780 px wide, showing seven entries at a time.
            _carousel = new CarCarousel(rt, "Garage", new Vector2(0, -318), 1780, Ink.Hazard,
                models, visible: 7);
            // The carousel reports an entry. PickFor turns it into a prefab, restoring that
            // model's last trim. ApplyPaint runs after ApplyCar because it inspects the new
            // preview for factory paint.
            _carousel.onChanged = i => { _carIndex = PickFor(i); ApplyCar(); ApplyPaint(); Blip(440); };
            // Same branch as Enter in Update: drift mode loads the drift park directly, and every
            // other mode goes on to race settings.
            _carousel.onConfirm = () =>
            {
                Blip(880);
                // Drift mode has no opponents, so the race setup screen does not apply.
                if (QuickRaceConfig.FreeRoam) StartDrift(); else Show(Panel.Settings);
            };

            // Spec card centred at x 640 and tilted -1 degree. Its root is the parent of every
            // stat, name and paint control below.
            var stats = Ink.Panel(rt, "SpecCard", c, c, new Vector2(640, 52),
                new Vector2(600, 520), Ink.Paper, false, 5f, 10f, true);
            stats.root.localRotation = Quaternion.Euler(0, 0, -1);
            var rowsRt = stats.root;
            var L = new Vector2(0, 0.5f);
            // Placeholder text only. ApplyCar overwrites it with the selected config's display
            // name.
            _carName = Ink.Text(rowsRt, "CarName", "MIBENIX 2.5T", Ink.Headline, 64, Ink.Black,
                TextAnchor.MiddleLeft, L, L, new Vector2(30, 206), new Vector2(600, 72));
            var tag = Ink.Panel(rowsRt, "TagBox", L, L, new Vector2(30, 150), new Vector2(540, 34),
                Ink.Hazard, border: 3f, shadow: 4);
            _carTagline = Ink.Text(tag.root, "CarTag", "", Ink.Body, 21, Ink.Black,
                TextAnchor.MiddleLeft, L, L, new Vector2(12, 0), new Vector2(520, 34));
            _carDesc = Ink.Text(rowsRt, "CarDesc", "", Ink.Body, 21, Ink.Steel,
                TextAnchor.MiddleLeft, L, L, new Vector2(32, 108), new Vector2(600, 28));

            // These strings are also the keys of _stats, and ApplyCar's SetBar calls look them up
            // by the same names, so a rename must change both places.
            string[] statKeys = { "SPEED", "ACCELERATION", "GRIP", "DRIFT", "BOOST", "WEIGHT" };
            var statColors = new[] { Ink.Hazard, Ink.Signal, Ink.Hazard, Ink.Cyan, Ink.Hazard, Ink.Signal };
            for (int i = 0; i < statKeys.Length; i++)
                _stats[statKeys[i]] = new StatBar(rowsRt, statKeys[i], new Vector2(-270, 62 - i * 38), 280, statColors[i]);

            _paintLabel = Ink.Text(rowsRt, "PaintLabel", "PAINT", Ink.Headline, 30, Ink.Black,
                TextAnchor.MiddleLeft, L, L, new Vector2(30, -196), new Vector2(200, 36));
            // Cleared first so the list index always equals the Paints index that ApplyPaint
            // relies on.
            _paintSwatches.Clear();
            for (int i = 0; i < Paints.Length; i++)
            {
                // A per-iteration copy, so each swatch's click handler keeps its own index instead
                // of the loop's final value.
                int captured = i;
                // Swatches sit 70 px apart starting at x 150, level with the PAINT label.
                var sw = Ink.Panel(rowsRt, "Swatch" + i, L, L, new Vector2(150 + i * 70, -196),
                    new Vector2(50, 40), Paints[i].color, false, 3f, 4f, false);
                // Only the fill image is stored. ApplyPaint reaches the whole swatch panel through
                // the fill's parent when it hides them.
                _paintSwatches.Add(sw.fill);
                var click = sw.fill.gameObject.AddComponent<MenuButtonProxy>();
                click.onClick = () => { _paintIndex = captured; ApplyPaint(); };
                // Raycasts have to hit the fill for the proxy's click to fire.
                sw.fill.raycastTarget = true;
            }

            // The trim tab sits above the spec card, and RefreshTrimTab hides it for single-trim
            // cars.
            BuildTrimTab(rt);
            Hints(rt, "[LEFT/RIGHT] CAR      [UP/DOWN] TRIM      [Q/E] PAINT      [ENTER] CONFIRM      [ESC] BACK", new Vector2(0, -410));
        }

        /// <summary>Carousel label for an entry: the family and its trim count, or the car and its class.</summary>
        private (string top, string sub) EntryLabel(int e)
        {
            // Sub-label is the class now, not the family again.
            var cfg = ConfigFor(vehiclePrefabs[_entries[e][0]]);
            // The label comes from the entry's first prefab. A family of two or more shows its
            // name and count, such as "3 TRIMS". Otherwise the label is the config's display name,
            // or the prefab name, with the vehicle class or an empty subline.
            if (_entries[e].Count > 1 && cfg != null && !string.IsNullOrEmpty(cfg.family))
                return (cfg.family.ToUpperInvariant(), $"{_entries[e].Count} TRIMS");
            return (cfg != null ? cfg.displayName.ToUpperInvariant() : vehiclePrefabs[_entries[e][0]].name.ToUpperInvariant(),
                cfg != null ? cfg.vehicleClass : "");
        }

        /// <summary>
        /// Entries, one per model. A model with trims is stepped through on the main list as one
        /// entry and cycled between with the other axis, rather than flooding the list — so trims
        /// stay selectable without crowding a dozen rows out.
        /// </summary>
        private void BuildEntries()
        {
            // Groups prefabs by family name into entries, in the order each family first appears.
            // For prefabs A (family X), B (no family), C (family X) the result is [[0, 2], [1]].
            // Prefabs without a config or family never merge.
            _entries.Clear();
            var byFamily = new Dictionary<string, List<int>>();
            for (int i = 0; i < vehiclePrefabs.Count; i++)
            {
                var cfg = ConfigFor(vehiclePrefabs[i]);
                string f = cfg != null ? cfg.family : "";
                // A later member of a known family is appended to that family's existing list,
                // which is the same object already held in _entries.
                if (!string.IsNullOrEmpty(f) && byFamily.TryGetValue(f, out var g)) g.Add(i);
                else
                {
                    var ne = new List<int> { i };
                    // Only named families are recorded, so blank families always start a new
                    // entry.
                    if (!string.IsNullOrEmpty(f)) byFamily[f] = ne;
                    _entries.Add(ne);
                }
            }
        }
        /// <summary>Which entry a prefab index belongs to.</summary>
        private int EntryOf(int prefabIndex)
        {
            // Linear search. A prefab index found in no entry maps to entry 0.
            for (int e = 0; e < _entries.Count; e++)
                if (_entries[e].Contains(prefabIndex)) return e;
            return 0;
        }
        /// <summary>The prefab to use for an entry - the trim you last had on it, or the first.</summary>
        private int PickFor(int entry)
        {
            // An out-of-range entry leaves the current car unchanged.
            if (entry < 0 || entry >= _entries.Count) return _carIndex;
            // The remembered trim is used only if it still belongs to this entry. Otherwise the
            // entry's first prefab is used.
            return _trimPick.TryGetValue(entry, out var t) && _entries[entry].Contains(t) ? t : _entries[entry][0];
        }

        /// <summary>True when the car on screen has trims to pick between.</summary>
        private bool HasTrims => _entries.Count > 0 && _entries[EntryOf(_carIndex)].Count > 1;

        /// <summary>
        /// Steps through the trims of the current model with wrap-around. For entry [3, 4, 5] at
        /// prefab 5, dir 1 gives (2 + 1 + 3) % 3 = 0, so prefab 3. From 3, dir -1 gives 5.
        /// </summary>
        private void CycleTrim(int dir)
        {
            int e = EntryOf(_carIndex);
            var g = _entries[e];
            // A one-member family has nothing to cycle.
            if (g.Count < 2) return;
            int at = g.IndexOf(_carIndex);
            _carIndex = g[(at + dir + g.Count) % g.Count];
            // Recorded so that returning to this model on the carousel restores this trim.
            _trimPick[e] = _carIndex;
            ApplyCar();
            ApplyPaint();
            Blip(600);
        }

        // The trim axis is secondary, so it is a small tab on the side the arrows already live
        // on, not a second column of arrows fighting them for space.
        private void BuildTrimTab(Transform rt)
        {
            var c = new Vector2(0.5f, 0.5f);
            // Anchored above the spec card at (700, 346) and tilted to match it.
            _trimTab = Ink.Panel(rt, "TrimTab", c, c, new Vector2(700, 346), new Vector2(420, 52),
                Ink.Hazard, true, 4f, 6f, false);
            _trimTab.root.localRotation = Quaternion.Euler(0, 0, -1);
            var rowsRt = _trimTab.root;
            var L = new Vector2(0, 0.5f);
            var R = new Vector2(1, 0.5f);
            Ink.Text(rowsRt, "Label", "TRIM", Ink.Headline, 26, Ink.Black,
                TextAnchor.MiddleLeft, L, L, new Vector2(24, 1), new Vector2(80, 40));
            _trimValue = Ink.Text(rowsRt, "Value", "", Ink.Headline, 32, Ink.Black,
                TextAnchor.MiddleCenter, c, c, new Vector2(30, 1), new Vector2(220, 44));

            // Two triangles rather than "<"/">" glyphs; the left one is the right one turned round.
            var left = UiFactory.Panel(rowsRt, "Left", L, L, c, new Vector2(110, 0), new Vector2(26, 26),
                Ink.Black, sprite: Ink.Triangle());
            // Both arrows use the same triangle sprite, and turning this one 180 degrees points it
            // left.
            left.localRotation = Quaternion.Euler(0, 0, 180);
            var right = UiFactory.Panel(rowsRt, "Right", R, R, c, new Vector2(-30, 0), new Vector2(26, 26),
                Ink.Black, sprite: Ink.Triangle());
            // Each proxy's lambda captures its own dir from the tuple, so the left arrow steps -1
            // and the right +1.
            foreach (var (zone, dir) in new[] { (left, -1), (right, 1) })
            {
                var img = zone.GetComponent<Image>();
                img.raycastTarget = true;
                // The hit area is enlarged to 40 px while the drawn glyph stays at 26 px.
                zone.sizeDelta = new Vector2(40, 40);   // click area past the glyph
                zone.gameObject.AddComponent<MenuButtonProxy>().onClick = () => CycleTrim(dir);
            }
            // Whole tab clicks to the next trim; the arrows are for when one isn't enough.
            _trimTab.fill.raycastTarget = true;
            // A click anywhere else on the tab steps forward one trim.
            _trimTab.fill.gameObject.AddComponent<MenuButtonProxy>().onClick = () => CycleTrim(1);
        }

        /// <summary>
        /// Shows the tab only for cars with more than one trim. The value shows the config's trim
        /// name and its position, for example "&lt;trim&gt;   2/3".
        /// </summary>
        private void RefreshTrimTab()
        {
            // Skips when the tab has not been built.
            if (_trimTab == null) return;
            bool on = HasTrims;
            _trimTab.root.gameObject.SetActive(on);
            if (!on) return;
            var cfg = ConfigFor(vehiclePrefabs[_carIndex]);
            var g = _entries[EntryOf(_carIndex)];
            // Positions are 1-based for display: IndexOf 1 shows as 2.
            _trimValue.text = $"{(cfg != null ? cfg.trimName : "")}   {g.IndexOf(_carIndex) + 1}/{g.Count}";
        }

        /// <summary>
        /// Sorts the prefab list by family and catalogue order, so a model's trims sit together
        /// in order on the car carousel rather than falling wherever the scene happened to list them.
        /// </summary>
        private void SortFamily()
        {
            // Sorts by the config's selectOrder, with prefabs lacking a config treated as 99, and
            // breaks ties by ordinal name comparison, so a family's trims stay in a fixed order.
            if (_sorted) return;
            _sorted = true;
            vehiclePrefabs.Sort((a, b) =>
            {
                var ca = ConfigFor(a);
                var cb = ConfigFor(b);
                int oa = ca != null ? ca.selectOrder : 99;
                int ob = cb != null ? cb.selectOrder : 99;
                if (oa == ob) return string.Compare(a.name, b.name, System.StringComparison.Ordinal);
                return oa.CompareTo(ob);
            });
        }

        /// <summary>
        /// Exact, case-sensitive name match. A null prefab, or null entries in the config list,
        /// give no match.
        /// </summary>
        private VehicleConfig ConfigFor(GameObject prefab) =>
            prefab == null ? null : vehicleConfigs.Find(v => v != null && prefab.name == v.name);

        /// <summary>True when the car on show carries its own factory paint.</summary>
        private bool FactoryCar => _preview != null && _preview.GetComponentInChildren<FactoryPaint>(true) != null;

        /// <summary>
        /// Applies the paint selection to the preview, to QuickRaceConfig and to the swatch
        /// highlight. For a car with factory paint it only relabels and hides the swatches.
        /// </summary>
        private void ApplyPaint()
        {
            // Clamped to the Paints range so the index lookups below cannot fall outside the
            // table.
            _paintIndex = Mathf.Clamp(_paintIndex, 0, Paints.Length - 1);
            bool factory = FactoryCar;
            if (_paintLabel != null) _paintLabel.text = factory ? "FACTORY PAINT" : "PAINT";
            // Factory paint is part of the model, so the swatches hide.
            foreach (var sw in _paintSwatches) sw.transform.parent.gameObject.SetActive(!factory);
            // Factory cars leave QuickRaceConfig's paint colour and name as they were.
            if (factory) return;

            QuickRaceConfig.PaintColor = Paints[_paintIndex].color;
            QuickRaceConfig.PaintName = Paints[_paintIndex].name;
            // The preview is recoloured directly, without being rebuilt.
            if (_preview != null) RaceBootstrap.Paint(_preview, QuickRaceConfig.PaintColor);
            for (int i = 0; i < _paintSwatches.Count; i++)
            {
                var col = Paints[i].color;
                // Unselected swatches are dimmed to 55% brightness at 0.9 alpha: silver at 0.66
                // red becomes about 0.36. The selected swatch keeps full colour and is scaled by
                // 1.18.
                _paintSwatches[i].color = i == _paintIndex ? col : new Color(col.r * 0.55f, col.g * 0.55f, col.b * 0.55f, 0.9f);
                _paintSwatches[i].rectTransform.localScale = Vector3.one * (i == _paintIndex ? 1.18f : 1f);
            }
            Blip(780);
        }

        // --- settings -------------------------------------------------------------

        // Rows start at x = -560, not the panel centre, so the track card fits on the right.
        private void BuildSettingsPanel(Transform root)
        {
            // Builds six setting rows and a start button on the left and the track card on the
            // right. Every row writes straight into QuickRaceConfig and then redraws through
            // RefreshSettings.
            var rt = MakePanel(root, Panel.Settings);

            Header(rt, "SetHead", "RACE SETTINGS", new Vector2(-880, 262));
            Caption(rt, "SetSub", "SET IT UP, THEN FLOOR IT.", new Vector2(-872, 200), 360, Ink.Paper);

            // RefreshSettings writes values by position 0 to 5, so rows must be added in this
            // exact order.
            _settingRows.Clear();
            var rowSize = new Vector2(600, 58);
            // Rows fall 68 px apart from y 130, to -210 for the sixth. The start button sits at
            // 130 - 6 * 68 - 34 = -312.
            float top = 130, step = 68;
            float x = -560;
            var track = SettingRow.Create(rt, "TRACK", new Vector2(x, top), rowSize, Ink.Hazard);
            // Steps the track with wrap-around. With 5 tracks at index 4, d = 1 gives (4 + 1 + 5)
            // % 5 = 0.
            track.onStepDir = d =>
            {
                var all = TrackCatalog.All;
                int i = (TrackCatalog.IndexOf(QuickRaceConfig.TrackId) + d + all.Count) % all.Count;
                QuickRaceConfig.TrackId = all[i].id;
                RefreshSettings();
                Blip(520);
            };
            _settingRows.Add(track);

            var catchUp = SettingRow.Create(rt, "AI CATCH-UP", new Vector2(x, top - step), rowSize, Ink.Hazard);
            // Either direction flips the flag.
            catchUp.onStepDir = _ => { QuickRaceConfig.CatchUpEnabled = !QuickRaceConfig.CatchUpEnabled; RefreshSettings(); };
            _settingRows.Add(catchUp);

            var opponents = SettingRow.Create(rt, "OPPONENTS", new Vector2(x, top - step * 2), rowSize, Ink.Hazard);
            opponents.onStepDir = d =>
            {
                // The range is 0 to 6 in versus and 1 to 7 alone. Stepping past one end wraps to
                // the other: alone at 7, +1 gives 8, which is over 7, so 1.
                int max = QuickRaceConfig.Versus ? 6 : 7;   // 8 cars total either way
                int min = QuickRaceConfig.Versus ? 0 : 1;   // two players can race each other alone; one player needs someone to race
                int v = QuickRaceConfig.OpponentCount + d;
                QuickRaceConfig.OpponentCount = v > max ? min : (v < min ? max : v);
                RefreshSettings();
            };
            _settingRows.Add(opponents);

            var laps = SettingRow.Create(rt, "LAPS", new Vector2(x, top - step * 3), rowSize, Ink.Hazard);
            laps.onStepDir = d =>
            {
                int v = QuickRaceConfig.LapCount + d;
                // Laps wrap between 1 and 5: 5 + 1 gives 1, and 1 - 1 gives 5.
                QuickRaceConfig.LapCount = v > 5 ? 1 : (v < 1 ? 5 : v);
                RefreshSettings();
            };
            _settingRows.Add(laps);

            var diff = SettingRow.Create(rt, "DIFFICULTY", new Vector2(x, top - step * 4), rowSize, Ink.Hazard);
            diff.onStepDir = d =>
            {
                // Wraps over four difficulty values. Adding 4 keeps a left step from the first
                // value non-negative: (0 - 1 + 4) % 4 = 3.
                QuickRaceConfig.Difficulty = (Difficulty)(((int)QuickRaceConfig.Difficulty + d + 4) % 4);
                RefreshSettings();
            };
            _settingRows.Add(diff);

            var power = SettingRow.Create(rt, "POWER-UPS", new Vector2(x, top - step * 5), rowSize, Ink.Hazard);
            // Either direction flips power-ups on or off.
            power.onStepDir = _ => { QuickRaceConfig.PowerupsEnabled = !QuickRaceConfig.PowerupsEnabled; RefreshSettings(); };
            _settingRows.Add(power);

            // The only MenuButton on this panel, so with six rows before it, it sits at navigation
            // index 6.
            var start = MenuButton.Create(rt, "START RACE!", new Vector2(x, top - step * 6 - 34), new Vector2(600, 84),
                Ink.Signal, 40);
            start.onClick = StartRace;
            start.SetAlwaysHot();

            // The card is filled by RefreshSettings whenever a setting changes or the panel is
            // shown.
            BuildTrackCard(rt);
            Hints(rt, "[UP/DOWN] OPTION      [LEFT/RIGHT] CHANGE      [ENTER] START      [ESC] BACK",
                new Vector2(0, -410));
        }

        // --- versus ------------------------------------------------------------

        /// <summary>Would these two schemes fight over the same inputs?</summary>
        private static bool Conflict(ControlScheme a, ControlScheme b)
        {
            // Schemes clash if they are identical, or if one is the whole keyboard and the other a
            // half. The two halves do not clash with each other. Gamepads and phones clash only
            // with themselves.
            if (a == b) return true;
            bool Halves(ControlScheme s) => s == ControlScheme.KeyboardLeft || s == ControlScheme.KeyboardRight;
            // A whole keyboard against one half of it.
            return (a == ControlScheme.Keyboard && Halves(b)) || (b == ControlScheme.Keyboard && Halves(a));
        }

        /// <summary>Next scheme in the list, skipping anything that would clash with the other player.</summary>
        private static ControlScheme NextScheme(ControlScheme cur, ControlScheme other)
        {
            // Scans forward from the current scheme with wrap-around. With cur KeyboardLeft and
            // other Keyboard, KeyboardRight and Keyboard both clash, so Gamepad1 is chosen. A cur
            // not in the list gives IndexOf -1, so the scan starts at the first entry. The last
            // candidate tried is cur itself.
            int i = System.Array.IndexOf(Schemes, cur);
            for (int step = 1; step <= Schemes.Length; step++)
            {
                var cand = Schemes[(i + step + Schemes.Length) % Schemes.Length];
                if (!Conflict(cand, other)) return cand;
            }
            // Reached only if every scheme, cur included, clashes with the other player's.
            return cur;  // nothing free — leave it rather than swap to a clash
        }

        /// <summary>
        /// Configures a one-player race. P1 listens to any device, and free roam is cleared. The
        /// drift row sets it again after this call.
        /// </summary>
        private void SetSinglePlayer()
        {
            QuickRaceConfig.FreeRoam = false;
            QuickRaceConfig.PlayerCount = 1;
            // One player may use any device, so no scheme is pinned.
            QuickRaceConfig.P1Controls = ControlScheme.Any;
            // Versus may have left no opponents; one player needs someone to race.
            QuickRaceConfig.OpponentCount = Mathf.Max(QuickRaceConfig.OpponentCount, 1);
        }

        /// <summary>
        /// Two players, with default schemes chosen from the devices present: a phone becomes P2;
        /// two pads go one each; one pad goes to P2 with P1 on the whole keyboard; no pads split
        /// the keyboard in halves.
        /// </summary>
        private void SetVersus()
        {
            QuickRaceConfig.FreeRoam = false;
            QuickRaceConfig.PlayerCount = 2;
            // Whatever hardware is actually here are the defaults; both players can swap.
            int pads = UnityEngine.InputSystem.Gamepad.all.Count;
            if (PhoneInputHub.ConnectedCount > 0)
            {
                // A phone counts as a second device, not as shared control.
                QuickRaceConfig.P1Controls = pads > 0 ? ControlScheme.Gamepad1 : ControlScheme.Keyboard;
                QuickRaceConfig.P2Controls = ControlScheme.Phone1;
            }
            else if (pads >= 2)
            {
                QuickRaceConfig.P1Controls = ControlScheme.Gamepad1;
                QuickRaceConfig.P2Controls = ControlScheme.Gamepad2;
            }
            else if (pads == 1)
            {
                QuickRaceConfig.P1Controls = ControlScheme.Keyboard;
                QuickRaceConfig.P2Controls = ControlScheme.Gamepad1;
            }
            else
            {
                QuickRaceConfig.P1Controls = ControlScheme.KeyboardLeft;
                QuickRaceConfig.P2Controls = ControlScheme.KeyboardRight;
            }
            // Caps AI opponents at 6 so two players plus AI make at most 8 cars.
            QuickRaceConfig.OpponentCount = Mathf.Min(QuickRaceConfig.OpponentCount, 6); // 8 cars total
            // If both players would start in the same car, P2 gets the prefab after P1's,
            // wrapping: with 4 prefabs and P1 at 3, P2 gets 0.
            if (QuickRaceConfig.P2VehicleAssetName == QuickRaceConfig.VehicleAssetName && vehiclePrefabs.Count > 1)
                QuickRaceConfig.P2VehicleAssetName = vehiclePrefabs[(_carIndex + 1) % vehiclePrefabs.Count].name;
        }

        private string CarName(string asset)
        {
            var cfg = vehicleConfigs.Find(v => v != null && asset != null && asset.Contains(v.name));
            return cfg != null ? cfg.displayName.ToUpperInvariant() : (asset ?? "-");
        }

        // --- versus ----------------------------------------------------------

        private void BuildVersusPanel(Transform root)
        {
            // Builds the two-player showroom: a carousel and status strip per player, a
            // race-settings button and the phone pairing card.
            var rt = MakePanel(root, Panel.Versus);
            Header(rt, "VsHead", "VS MODE", new Vector2(-880, 262));
            Caption(rt, "VsSub", "TWO PLAYERS. ONE SCREEN. NO MERCY.", new Vector2(-872, 200), 440, Ink.Cyan);

            // Rebuilt from the same sorted prefabs as car select, so entry indices mean the same
            // thing on both panels.
            BuildEntries();
            var models = new List<(string top, string sub)>();
            for (int i = 0; i < _entries.Count; i++) models.Add(EntryLabel(i));

            // One showroom, both cars. Each player has their own half of the screen.
            for (int i = 0; i < 2; i++)
            {
                // Side 0 is built on the left half and side 1 on the right, each with a three-item
                // carousel.
                BuildVsSide(rt, _vs[i], models);
            }

            // Race settings are not two-player things (one track, one number of laps),
            // so they get a button rather than two columns arguing over a single value.
            var settings = MenuButton.Create(rt, "RACE SETTINGS  >", new Vector2(-720, 120),
                new Vector2(400, 64), Ink.Signal, 30);
            // Opens settings directly, without waiting for both players to be ready.
            settings.onClick = () => Show(Panel.Settings);
            settings.SetAlwaysHot();

            BuildPhoneCard(rt);
            Hints(rt, "[LEFT/RIGHT] CAR    [UP/DOWN] TRIM / PAINT    [DRIFT KEY / ENTER / A] READY    [F1] [F2] SWAP CONTROLS    [ESC] BACK",
                new Vector2(0, -440));
        }

        private void BuildVsSide(Transform rt, VsSide side, List<(string top, string sub)> items)
        {
            bool p2 = side.player == 1;
            // Each side's carousel and strip are centred 478 px from the middle, on that player's
            // half.
            float cx = p2 ? 478 : -478;            // near-centre, on each player's own half
            var color = p2 ? Ink.Cyan : Ink.Hazard;

            // Carousel plus a strip, matching the single-player layout without the stats card.
            side.carousel = new CarCarousel(rt, p2 ? "P2Garage" : "P1Garage", new Vector2(cx, -300),
                900, color, items, visible: 3);
            // A carousel move picks that player's remembered trim for the entry. P2's blip is
            // pitched higher (520 against 440) so the two can be told apart.
            side.carousel.onChanged = i => { VsPick(side, i); Blip(p2 ? 520 : 440); };
            // Confirming on a carousel toggles that player's readiness instead of starting
            // anything.
            side.carousel.onConfirm = () => ToggleReady(side);

            // One strip per player: who they are, what they've picked, how they steer.
            var bar = Ink.Panel(rt, (p2 ? "P2" : "P1") + "Strip", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(cx, -196), new Vector2(820, 70), Ink.Night, true, 4f, 6f, false);
            // The P1 or P2 tag block sits at the left end of the strip, coloured to match that
            // player's carousel.
            var tag = Ink.Panel(bar.root, "Tag", new Vector2(0, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(46, 0), new Vector2(76, 54), color, true, 3f, 3f, false);
            Ink.Text(tag.root, "T", p2 ? "P2" : "P1", Ink.Headline, 40, Ink.Black, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 1), new Vector2(76, 54));
            side.name = Ink.Letter(Ink.Text(bar.root, "Name", "", Ink.Headline, 40, Ink.Paper,
                TextAnchor.MiddleLeft, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(96, 9), new Vector2(420, 46)), 2);
            side.detail = Ink.Text(bar.root, "Detail", "", Ink.Body, 19, color, TextAnchor.MiddleLeft,
                new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(98, -20), new Vector2(420, 22));

            // Controls box on the right of the strip, beside READY; clicking it swaps schemes.
            side.controlsBox = Ink.Panel(bar.root, "Controls", new Vector2(1, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-222, 0), new Vector2(170, 40), Ink.Paper, false, 3f, 3f, false);
            // Text filled by RefreshVersus with the label of the player's current scheme.
            side.controls = Ink.Text(side.controlsBox.root, "T", "", Ink.Body, 18, Ink.Black, TextAnchor.MiddleCenter,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(170, 40));
            side.controlsBox.fill.raycastTarget = true;
            // Clicking the box steps to the next non-clashing scheme, the same action as F1 or F2.
            side.controlsBox.fill.gameObject.AddComponent<MenuButtonProxy>().onClick = () => SwapControls(side);

            // Readiness: once both players are ready the race settings come up.
            side.readyBox = Ink.Panel(bar.root, "Ready", new Vector2(1, 0.5f), new Vector2(0.5f, 0.5f),
                new Vector2(-64, 0), new Vector2(116, 44), new Color(0.20f, 0.22f, 0.27f), true, 3f, 3f, false);
            // The box and text colours are switched by RefreshVersus when readiness changes.
            side.ready = Ink.Text(side.readyBox.root, "T", "READY?", Ink.Headline, 24, Ink.Paper,
                TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0, 1), new Vector2(116, 44));
            side.readyBox.fill.raycastTarget = true;
            // Clicking READY does the same as the ready key for that player.
            side.readyBox.fill.gameObject.AddComponent<MenuButtonProxy>().onClick = () => ToggleReady(side);
        }


        /// <summary>
        /// Pair by scanning the QR with a normal phone camera, no app, same Wi-Fi.
        /// </summary>
        private void BuildPhoneCard(Transform rt)
        {
            // Builds a card that shows a QR code, the server URL and a connection status.
            // UpdatePhoneCard fills it in.
            var c = new Vector2(0.5f, 0.5f);
            var L = new Vector2(0, 0.5f);
            var card = Ink.Panel(rt, "PhoneCard", c, c, new Vector2(640, 300), new Vector2(560, 180),
                Ink.Paper, false, 4f, 7f, true);
            card.root.localRotation = Quaternion.Euler(0, 0, 1);
            var r = card.root;

            // The QR's own quiet zone is already white; the frame just holds it.
            var frame = Ink.Panel(r, "QrFrame", L, L, new Vector2(14, 0), new Vector2(156, 156), Color.white,
                false, 3f, 0f, false);
            // Starts as a plain white panel. UpdatePhoneCard puts the QR sprite on it.
            _qrImage = UiFactory.Panel(frame.root, "Qr", c, c, c, Vector2.zero, new Vector2(150, 150),
                Color.white).GetComponent<Image>();

            Ink.Text(r, "Title", "PHONE CONTROLLER", Ink.Headline, 32, Ink.Black, TextAnchor.MiddleLeft,
                L, L, new Vector2(186, 60), new Vector2(360, 38));
            Ink.Text(r, "Steps", "SAME WI-FI, SCAN WITH THE CAMERA.\nSAFARI WARNS: SHOW DETAILS > VISIT WEBSITE.",
                Ink.Body, 16, Ink.Steel, TextAnchor.UpperLeft, L, new Vector2(0, 1), new Vector2(188, 40),
                new Vector2(360, 44));

            var urlBox = Ink.Panel(r, "UrlBox", L, L, new Vector2(186, -30), new Vector2(356, 32), Ink.Black,
                false, 0f, 0f, false);
            _phoneUrl = Ink.Text(urlBox.root, "Url", "", Ink.Numbers, 22, Ink.Hazard, TextAnchor.MiddleCenter,
                c, c, Vector2.zero, new Vector2(356, 32));
            _phoneStatus = Ink.Text(r, "Status", "", Ink.Headline, 24, Ink.Black, TextAnchor.MiddleLeft,
                L, L, new Vector2(186, -66), new Vector2(360, 30));
        }

        /// <summary>
        /// Called every frame on the versus panel and from RefreshVersus. The QR texture is rebuilt
        /// only when the URL differs from _qrFor, while the status line is rewritten on every call.
        /// </summary>
        private void UpdatePhoneCard()
        {
            // Does nothing until the phone card has been built.
            if (_phoneUrl == null) return;
            string url = PhoneControllerServer.Url;
            if (url != _qrFor)
            {
                _qrFor = url;
                // An empty or null URL produces no code and takes the faint empty-frame branch.
                // After that, _qrFor holds null, so later null URLs skip the redraw.
                var code = string.IsNullOrEmpty(url) ? null : QrCode.Encode(url);
                if (code != null)
                {
                    var tex = QrCode.ToTexture(code, 8, 2);
                    _qrImage.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    _qrImage.color = Color.white;
                }
                else
                {
                    _qrImage.color = new Color(0, 0, 0, 0.1f);   // empty frame until there's a URL, no blank sprite
                }
                _phoneUrl.text = string.IsNullOrEmpty(url) ? "NO NETWORK" : url.Replace("https://", "");
            }
            int n = PhoneInputHub.ConnectedCount;
            // While the server is not running, its own status message is shown. Otherwise the line
            // reflects the number of connected phones: none, one, or two and more.
            _phoneStatus.text = !PhoneControllerServer.Running
                ? PhoneControllerServer.Status
                : (n == 0 ? "WAITING FOR A PHONE..."
                  : n == 1 ? "PHONE 1 CONNECTED!" : "PHONES 1 + 2 CONNECTED!");
            // The text turns green once any phone is connected.
            _phoneStatus.color = n > 0 ? new Color(0.1f, 0.5f, 0.2f) : Ink.Black;
        }

        /// <summary>
        /// P1's prefab is the shared _carIndex, which also drives the main preview. P2 has its own
        /// index.
        /// </summary>
        private int VsPrefab(VsSide side) => side.player == 0 ? _carIndex : _p2Index;

        /// <summary>
        /// Uses this player's remembered trim for the entry if it still belongs there, otherwise
        /// the entry's first prefab. The entry is used as an index into _entries directly, so it
        /// must be in range.
        /// </summary>
        private void VsPick(VsSide side, int entry)
        {
            int pick = side.trims.TryGetValue(entry, out var t) && _entries[entry].Contains(t) ? t : _entries[entry][0];
            SetVsCar(side, pick);
        }

        /// <summary>One player's car changed: update their car, colour and readiness.</summary>
        private void SetVsCar(VsSide side, int prefabIndex)
        {
            // Remembered under the model's entry so this player's trim comes back when they return
            // to the model.
            side.trims[EntryOf(prefabIndex)] = prefabIndex;   // remember their trim for this model
            // Any change of car cancels this player's ready flag.
            side.isReady = false;
            if (side.player == 0)
            {
                // P1 goes through ApplyCar, which rebuilds _preview, updates _trimPick and writes
                // VehicleAssetName.
                _carIndex = prefabIndex;
                ApplyCar();
            }
            else
            {
                // P2's car is stored only as an asset name in QuickRaceConfig, and its preview is
                // rebuilt in P2's paint.
                _p2Index = prefabIndex;
                QuickRaceConfig.P2VehicleAssetName = vehiclePrefabs[prefabIndex].name;
                if (_preview2 != null) Destroy(_preview2);
                _preview2 = MakePreview(vehiclePrefabs[prefabIndex], QuickRaceConfig.P2PaintColor);
            }
            // Snaps both cars to their stage spots at once, then redraws both strips and
            // re-centres the carousels.
            LayoutVersusCars();
            RefreshVersus();
        }

        /// <summary>Up/down cycles that player's trim if the model has any, otherwise their paint.</summary>
        private void VsUpDown(VsSide side, int dir)
        {
            // With several trims, up and down step through them with wrap-around, like CycleTrim.
            // For a single-trim model they change paint instead, unless the car has factory paint.
            var g = _entries[EntryOf(VsPrefab(side))];
            if (g.Count > 1)
            {
                int at = g.IndexOf(VsPrefab(side));
                // For trims [7, 8] at 8 with dir 1: (1 + 1 + 2) % 2 = 0, giving prefab 7.
                SetVsCar(side, g[(at + dir + g.Count) % g.Count]);
            }
            else if (side.player == 0)
            {
                // Factory paint is baked into the model, so a swatch there changes nothing.
                if (!FactoryCar) CyclePaint(dir);
            }
            else if (_preview2 != null && _preview2.GetComponentInChildren<FactoryPaint>(true) == null)
            {
                // P2 paint wraps over the table: index 5 with dir 1 gives 0. It only changes when
                // P2's preview exists and has no factory paint.
                _p2Paint = (_p2Paint + dir + Paints.Length) % Paints.Length;
                QuickRaceConfig.P2PaintColor = Paints[_p2Paint].color;
                RaceBootstrap.Paint(_preview2, QuickRaceConfig.P2PaintColor);
            }
            // Changing trim or paint also cancels readiness, as choosing a car does.
            side.isReady = false;
            RefreshVersus();
        }

        /// <summary>
        /// Changes one player's scheme while avoiding the other's. NextScheme is given the other
        /// player's current scheme as its constraint.
        /// </summary>
        private void SwapControls(VsSide side)
        {
            // Step to the next scheme that does not clash with the other player's.
            if (side.player == 0)
                QuickRaceConfig.P1Controls = NextScheme(QuickRaceConfig.P1Controls, QuickRaceConfig.P2Controls);
            else
                QuickRaceConfig.P2Controls = NextScheme(QuickRaceConfig.P2Controls, QuickRaceConfig.P1Controls);
            // The strip's controls label is redrawn through RefreshVersus.
            Blip(700);
            RefreshVersus();
        }

        /// <summary>
        /// When this toggle makes both players ready, both flags are cleared and settings open.
        /// Showing Settings from Versus keeps P2's car on stage, so going back finds the same cars.
        /// </summary>
        private void ToggleReady(VsSide side)
        {
            side.isReady = !side.isReady;
            Blip(side.isReady ? 880 : 330);
            RefreshVersus();
            if (_vs[0].isReady && _vs[1].isReady)
            {
                // Cleared before Show, so returning to the showroom does not immediately reopen
                // settings.
                _vs[0].isReady = _vs[1].isReady = false;
                Show(Panel.Settings);
            }
        }

        /// <summary>
        /// Redraws both strips from the current picks and configs, and keeps both carousels on each
        /// player's entry.
        /// </summary>
        private void RefreshVersus()
        {
            // Keep the control combination legal.
            QuickRaceConfig.SanitiseVersusControls();

            for (int i = 0; i < 2; i++)
            {
                var side = _vs[i];
                // Skips a side whose strip is not built yet, and everything when no prefabs exist.
                if (side.name == null || vehiclePrefabs.Count == 0) continue;
                // Clamped, so a stale index still reads a real prefab.
                int prefab = Mathf.Clamp(VsPrefab(side), 0, vehiclePrefabs.Count - 1);
                var cfg = ConfigFor(vehiclePrefabs[prefab]);
                side.name.text = cfg != null ? cfg.displayName.ToUpperInvariant() : vehiclePrefabs[prefab].name;
                // Null when there are no entries, which leaves the trim part of the text empty.
                var g = _entries.Count > 0 ? _entries[EntryOf(prefab)] : null;
                // Here factory paint comes from the config flag, not from a component on the
                // preview.
                bool factory = cfg != null && cfg.factoryPaint;
                // Only multi-trim models show a trim part, for example "TRIM 2/3   ·   ".
                string trim = g != null && g.Count > 1 ? $"TRIM {g.IndexOf(prefab) + 1}/{g.Count}   ·   " : "";
                // P1 reads the shared _paintIndex and P2 reads _p2Paint.
                string paint = factory ? "FACTORY PAINT" : Paints[i == 0 ? _paintIndex : _p2Paint].name;
                // The detail line joins trim, paint and top speed in the player's display unit,
                // with the speed omitted when there is no config.
                side.detail.text = trim + paint +
                    (cfg != null ? $"   ·   {GameSettings.DisplaySpeed(cfg.topSpeedKph)} {GameSettings.SpeedUnit}" : "");
                side.controls.text = QuickRaceConfig.SchemeLabel(i == 0 ? QuickRaceConfig.P1Controls : QuickRaceConfig.P2Controls);
                side.ready.text = side.isReady ? "READY!" : "READY?";
                // The box is green while ready and dark grey otherwise.
                side.readyBox.fill.color = side.isReady ? new Color(0.25f, 0.80f, 0.35f) : new Color(0.20f, 0.22f, 0.27f);
                side.ready.color = side.isReady ? Ink.Black : Ink.Paper;
                // Keeps each carousel on its player's entry without animating, for example after a
                // trim change made with the up and down keys.
                side.carousel.Set(EntryOf(prefab), false, animate: false);
            }
            // Refreshes the phone card too, so a change of control scheme and a phone connecting
            // show together.
            UpdatePhoneCard();
        }


        // --- versus input ----------------------------------------------------

        /// <summary>
        /// Reads one player's scheme: car direction, trim/paint cycling, and ready.
        /// </summary>
        private (int dir, int cycle, bool toggleReady) ReadScheme(VsSide side, ControlScheme sc)
        {
            // Turns one frame of this player's device into a car step (dir), a trim or paint step
            // (cycle) and a ready toggle. Each device block can only set values, so later blocks
            // override earlier ones within a frame.
            int dir = 0, cycle = 0;
            bool toggle = false;

            // Null-safe key check, so a key missing from the keyboard layout counts as not
            // pressed.
            bool Pressed(UnityEngine.InputSystem.Controls.KeyControl k) => k != null && k.wasPressedThisFrame;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // The left half reads WASD and Space. The whole keyboard also reads the arrows below,
            // which override WASD if both are pressed in one frame.
            if (kb != null && (sc == ControlScheme.KeyboardLeft || sc == ControlScheme.Keyboard))
            {
                if (Pressed(kb.aKey)) dir = -1;
                if (Pressed(kb.dKey)) dir = 1;
                if (Pressed(kb.wKey)) cycle = 1;
                if (Pressed(kb.sKey)) cycle = -1;
                toggle |= Pressed(kb.spaceKey);
            }
            if (kb != null && (sc == ControlScheme.KeyboardRight || sc == ControlScheme.Keyboard))
            {
                if (Pressed(kb.leftArrowKey)) dir = -1;
                if (Pressed(kb.rightArrowKey)) dir = 1;
                if (Pressed(kb.upArrowKey)) cycle = 1;
                if (Pressed(kb.downArrowKey)) cycle = -1;
                // The right half has three ready keys: Enter, right Shift and numpad Enter.
                toggle |= Pressed(kb.enterKey) || Pressed(kb.rightShiftKey) || Pressed(kb.numpadEnterKey);
            }
            if (sc == ControlScheme.Gamepad1 || sc == ControlScheme.Gamepad2)
            {
                // Gamepad1 and Gamepad2 map to positions 0 and 1 in the list of connected
                // gamepads.
                int gi = sc == ControlScheme.Gamepad1 ? 0 : 1;
                // A scheme whose pad is not connected produces no input.
                if (gi < UnityEngine.InputSystem.Gamepad.all.Count)
                {
                    var pad = UnityEngine.InputSystem.Gamepad.all[gi];
                    // The countdown runs every frame the pad exists, whether or not the stick is
                    // held.
                    side.repeat -= Time.unscaledDeltaTime;
                    var s = pad.leftStick.ReadValue();
                    // A d-pad press steps at once. A stick held past 0.6 steps again every 0.22 s.
                    // Every step restarts the countdown.
                    if (pad.dpad.left.wasPressedThisFrame || (side.repeat <= 0 && s.x < -0.6f)) { dir = -1; side.repeat = 0.22f; }
                    if (pad.dpad.right.wasPressedThisFrame || (side.repeat <= 0 && s.x > 0.6f)) { dir = 1; side.repeat = 0.22f; }
                    if (pad.dpad.up.wasPressedThisFrame || (side.repeat <= 0 && s.y > 0.6f)) { cycle = 1; side.repeat = 0.22f; }
                    if (pad.dpad.down.wasPressedThisFrame || (side.repeat <= 0 && s.y < -0.6f)) { cycle = -1; side.repeat = 0.22f; }
                    // The bottom face button toggles ready.
                    toggle |= pad.buttonSouth.wasPressedThisFrame;
                }
            }
            // Phone 1 and phone 2 are read from PhoneInputHub by their own slot.
            if (sc == ControlScheme.Phone1 || sc == ControlScheme.Phone2)
            {
                // Phone1 reads hub slot 0 and Phone2 slot 1. A phone that is not connected
                // produces nothing.
                if (PhoneInputHub.TryGet(sc == ControlScheme.Phone1 ? 0 : 1, out var ph))
                {
                    // Moves only on the frame the steer crosses above 0.6 from at or below it, so
                    // tilting once moves one car.
                    if (Mathf.Abs(ph.steer) > 0.6f && Mathf.Abs(side.lastSteer) <= 0.6f)
                        dir = ph.steer > 0 ? 1 : -1;
                    side.lastSteer = ph.steer;
                    int gas = ph.throttle > 0.5f ? 1 : 0;
                    // Ready toggles on the throttle's rising edge past 0.5. Holding it down does
                    // nothing more.
                    toggle |= gas == 1 && side.lastGas == 0;   // rising edge only, so holding it isn't auto-ready
                    side.lastGas = gas;
                    // A held brake steps back through trims or paints every 0.4 s. The countdown
                    // is reduced after the check.
                    if (ph.brake > 0.5f && side.repeat <= 0) { cycle = -1; side.repeat = 0.4f; }
                    side.repeat -= Time.unscaledDeltaTime;
                }
            }
            // A zero means no input on that axis this frame.
            return (dir, cycle, toggle);
        }

        private void UpdateVersusInput(bool back)
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;

            // Swap schemes without a mouse: F1 for P1, F2 for P2.
            if (kb != null && kb.f1Key.wasPressedThisFrame) SwapControls(_vs[0]);
            if (kb != null && kb.f2Key.wasPressedThisFrame) SwapControls(_vs[1]);

            // Each player is read only through their own scheme, so one device cannot drive both
            // sides.
            for (int i = 0; i < 2; i++)
            {
                var side = _vs[i];
                // The scheme is read fresh each frame, so an F1 or F2 swap earlier in this method
                // already applies.
                var scheme = i == 0 ? QuickRaceConfig.P1Controls : QuickRaceConfig.P2Controls;
                var (dir, cycle, toggle) = ReadScheme(side, scheme);
                // Only the carousel moves here. Its onChanged callback then calls VsPick, which
                // rebuilds the car.
                if (dir != 0) side.carousel.Move(dir);   // the spin is the feedback
                if (cycle != 0) VsUpDown(side, cycle);
                if (toggle) ToggleReady(side);
            }
        }

        /// <summary>
        /// Both cars face the camera from either side of the stage, with a gentle sway.
        /// The per-frame caller passes false.
        /// </summary>
        private void LayoutVersusCars(bool snap = true)
        {
            // Places P1's and P2's previews 2.9 m either side of the anchor, facing the camera and
            // angled 34 degrees outward in mirror image.
            if (_cam == null || carAnchor == null) return;
            // Both directions are flattened onto the ground plane so the cars stay level even when
            // the camera is pitched.
            var right = Vector3.ProjectOnPlane(_cam.transform.right, Vector3.up).normalized;
            var toCam = Vector3.ProjectOnPlane(-_cam.transform.forward, Vector3.up).normalized;
            // Both cars sway together by up to 6 degrees, one full cycle about every 10.5 s (2π /
            // 0.6), in unscaled time.
            var sway = Mathf.Sin(Time.unscaledTime * 0.6f) * 6f;
            void Put(GameObject car, float side, float yaw)
            {
                if (car == null) return;
                car.transform.position = carAnchor.position + right * side;
                // Rotation starts from facing the camera, then adds the side's yaw and the sway
                // about the vertical axis.
                car.transform.rotation = Quaternion.LookRotation(toCam, Vector3.up) * Quaternion.Euler(0f, yaw + sway, 0f);
            }
            // The two cars are angled mirror-wise, P1 on the left, P2 on the right.
            Put(_preview, -2.9f, -34f);
            // The positive offset and yaw put P2 on the camera's right.
            Put(_preview2, 2.9f, 34f);
        }

        /// <summary>
        /// Fades the ink band, keeps the backdrop covering the frame as the lens widens and
        /// shifts, and lays the contact shadow under both cars in versus.
        /// </summary>
        private void FitStage(bool vs, bool hideBand)
        {
            // The band group is built once, on the first call that finds the backdrop frame.
            if (_band == null)
            {
                // Group the band pieces of the backdrop under one CanvasGroup so they fade together.
                var frame = _canvas != null ? _canvas.transform.Find("Backdrop") : null;
                if (frame != null)
                {
                    var grp = new GameObject("BandGroup", typeof(RectTransform));
                    grp.transform.SetParent(frame, false);
                    var grt = (RectTransform)grp.transform;
                    grt.anchorMin = Vector2.zero; grt.anchorMax = Vector2.one;
                    grt.offsetMin = grt.offsetMax = Vector2.zero;
                    // Sibling index 1 puts the group just after the frame's first child, so the
                    // band pieces keep drawing in the same position among their siblings.
                    grp.transform.SetSiblingIndex(1);
                    foreach (var n in new[] { "InkBandRim", "InkBand" })
                    {
                        var o = frame.Find(n);
                        // Reparented with world position kept, so the band pieces do not move on
                        // screen.
                        if (o != null) o.SetParent(grp.transform, true);
                    }
                    _band = grp.AddComponent<CanvasGroup>();
                    // The fading band never takes clicks from the menus.
                    _band.blocksRaycasts = false;
                }
            }
            if (_band != null)
                _band.alpha = Mathf.MoveTowards(_band.alpha, hideBand ? 0f : 1f, Time.unscaledDeltaTime * 4f);

            // The backdrop and shadow are looked up until either is found, and their starting
            // scale and rotation are kept as the base. Every later frame scales from that base
            // rather than compounding on the last frame's value.
            if (_backdrop == null && _shadow == null)
            {
                // The backdrop hangs off the camera.
                _backdrop = _cam.transform.Find("MenuBackdrop");
                if (_backdrop != null) _backdropScale = _backdrop.localScale;
                var shadow = GameObject.Find("ContactShadow");
                if (shadow != null)
                {
                    _shadow = shadow.transform;
                    _shadowScale = _shadow.localScale;
                    _shadowRot = _shadow.rotation;
                }
            }
            // Waits until Update has recorded the base field of view.
            if (_backdrop != null && _baseFov > 0f)
            {
                const float D2R = Mathf.Deg2Rad;
                // The ratio of half-angle tangents is how much wider the view is. From 60 to 76
                // degrees it is tan 38 / tan 30, about 1.35.
                float framing = Mathf.Tan(_cam.fieldOfView * 0.5f * D2R) /
                    Mathf.Tan(_baseFov * 0.5f * D2R);
                // A wider or shifted lens would show the backdrop's edges, so scale it up to match.
                float shift = Mathf.Abs(_cam.lensShift.x) + Mathf.Abs(_cam.lensShift.y);
                // Never shrinks below the base scale. In versus, a shift of 0.11 gives 1.35 × (1 +
                // 0.176), about 1.59. Car select's 0.28 total shift gives 1.448 at the base field
                // of view.
                _backdrop.localScale = _backdropScale * Mathf.Max(1f, framing * (1f + shift * 1.6f));
            }
            if (_shadow != null)
            {
                // In versus the shadow lies flat and stretches under both cars.
                var toCam = Vector3.ProjectOnPlane(-_cam.transform.forward, Vector3.up).normalized;
                // In versus the shadow is laid face down and turned toward the camera. Otherwise
                // it returns to its recorded rotation.
                _shadow.rotation = vs ? Quaternion.LookRotation(Vector3.down, toCam) : _shadowRot;
                // Stretched 1.9 times wide and 0.95 times deep to lie under both cars. Otherwise
                // it returns to its recorded scale.
                _shadow.localScale = vs ? new Vector3(_shadowScale.x * 1.9f, _shadowScale.y * 0.95f, 1) : _shadowScale;
            }
        }

        /// <summary>
        /// Puts P2's car on the stage beside P1's and resets both players' readiness.
        /// </summary>
        private void EnterVersusShowroom()
        {
            // Keep P2's car if they have one, so leaving and returning is not a surprise.
            _p2Index = Mathf.Max(0, vehiclePrefabs.FindIndex(p => p != null && p.name == QuickRaceConfig.P2VehicleAssetName));
            // _p2Index falls back to 0 when P2's asset name matches no prefab. Any old second
            // preview is destroyed before the new one is made in P2's paint.
            if (_preview2 != null) Destroy(_preview2);
            _preview2 = MakePreview(vehiclePrefabs[_p2Index], QuickRaceConfig.P2PaintColor);
            // Entering the showroom always starts with both players not ready.
            _vs[0].isReady = _vs[1].isReady = false;
            LayoutVersusCars();
            RefreshVersus();
        }

        /// <summary>
        /// Removes P2's car but keeps P2's choices in QuickRaceConfig for the next visit.
        /// </summary>
        private void LeaveVersusShowroom()
        {
            if (_preview2 != null) Destroy(_preview2);
            _preview2 = null;
            // P1 goes back to the middle, facing forward again.
            if (_preview != null)
            {
                // Undoes the versus layout, which had moved P1's holder off the anchor's centre.
                _preview.transform.localPosition = Vector3.zero;
                _preview.transform.localRotation = Quaternion.identity;
            }
        }


        // --- track card ------------------------------------------------------

        private void BuildTrackCard(Transform rt)
        {
            // Builds a tilted card on the right of settings with the track's title, subtitle
            // stamp, shape, four spec rows and a wrapped blurb.
            var c = new Vector2(0.5f, 0.5f);
            var L = new Vector2(0, 0.5f);
            var card = Ink.Panel(rt, "TrackCard", c, c, new Vector2(560, 10), new Vector2(620, 560),
                Ink.Paper, false, 5f, 10f, true);
            // A rotated card — axis-aligned it was the one flat thing left on settings.
            card.root.localRotation = Quaternion.Euler(0, 0, 1);
            var r = card.root;

            _cardTitle = Ink.Text(r, "TrackTitle", "", Ink.Headline, 76, Ink.Black, TextAnchor.MiddleLeft,
                L, L, new Vector2(30, 220), new Vector2(420, 86));
            // A stamp, not a label.
            var sub = Ink.Panel(r, "SubBox", L, L, new Vector2(30, 162), new Vector2(340, 34), Ink.Hazard,
                border: 3f, shadow: 4);
            _cardSubtitle = Ink.Text(sub.root, "TrackSubtitle", "", Ink.Body, 21, Ink.Black,
                TextAnchor.MiddleCenter, c, c, Vector2.zero, new Vector2(340, 34));

            // A 230 px image in the upper right of the card. RefreshTrackCard sets its sprite or
            // hides it.
            _cardShape = UiFactory.Panel(r, "TrackShape", c, c, c, new Vector2(170, 100), new Vector2(230, 230),
                Color.white).GetComponent<Image>();

            string[] keys = { "LENGTH", "JUMPS", "SETTING", "SURFACE" };
            _cardSpecs = new Text[keys.Length];
            // Spec rows sit 40 px apart from y 96, with each value 2 px higher than its key label.
            for (int i = 0; i < keys.Length; i++)
            {
                Ink.Text(r, "SpecK" + i, keys[i], Ink.Body, 21, Ink.Steel, TextAnchor.MiddleLeft, L, L,
                    new Vector2(32, 96 - i * 40), new Vector2(160, 28));
                _cardSpecs[i] = Ink.Text(r, "SpecV" + i, "-", Ink.Headline, 28, Ink.Black,
                    TextAnchor.MiddleLeft, L, L, new Vector2(160, 98 - i * 40), new Vector2(420, 32));
            }

            var blurbBox = Ink.Panel(r, "BlurbBox", L, L, new Vector2(30, -178), new Vector2(580, 110),
                Ink.PaperShade, false, 3f, 0f, false);
            _cardBlurb = Ink.Text(blurbBox.root, "TrackBlurb", "", Ink.Body, 22, Ink.Black, TextAnchor.MiddleLeft,
                L, L, new Vector2(16, 0), new Vector2(550, 100));
            // Wrapping lets a long blurb run onto several lines inside its 550 by 100 box.
            _cardBlurb.horizontalOverflow = HorizontalWrapMode.Wrap;
        }

        /// <summary>
        /// Fills the card from the catalogue entry for the current track id, building and caching
        /// the track's shape sprite on first view.
        /// </summary>
        private void RefreshTrackCard()
        {
            if (_cardTitle == null) return;
            var t = TrackCatalog.Get(QuickRaceConfig.TrackId);
            _cardTitle.text = t.display;
            _cardSubtitle.text = t.subtitle;
            _cardBlurb.text = t.blurb;
            _cardSpecs[0].text = t.lengthKm;
            // The JUMPS row also carries the shortcut count, for example "4   SHORTCUTS 2".
            _cardSpecs[1].text = $"{t.jumps}   SHORTCUTS {t.shortcuts}";
            _cardSpecs[2].text = t.environment;
            _cardSpecs[3].text = t.surfaces;

            // Each track's outline is rasterised at most once. Later views reuse the cached
            // sprite, or the cached null.
            if (!_shapes.TryGetValue(t.id, out var sprite))
            {
                var outline = trackOutlines.Find(o => o.id == t.id);
                if (outline != null && outline.points.Count > 8)
                {
                    // Drawn at 256 px with a 3 px line, larger than the footer cards' 96 px.
                    var tex = TrackMinimap.Rasterise(outline.points, 256, Ink.Black, 3);
                    sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
                _shapes[t.id] = sprite;
            }
            _cardShape.sprite = sprite;
            // With no sprite the image is disabled, so no blank white square shows.
            _cardShape.enabled = sprite != null;
        }
        /// <summary>
        /// Switches panel: tears down the versus stage if needed, rebuilds the navigation lists
        /// from the new panel, resets the cursor and runs that panel's own refresh.
        /// </summary>
        private void Show(Panel p)
        {
            // Going from Versus to Settings keeps the second car on stage. Leaving Versus for
            // anything else removes it.
            if (_panel == Panel.Versus && p != Panel.Versus && p != Panel.Settings) LeaveVersusShowroom();
            if (p == Panel.Main) LeaveVersusShowroom();   // the main menu never shows the second car
            _panel = p;
            // Exactly one panel root stays active.
            foreach (var kv in _panels) kv.Value.gameObject.SetActive(kv.Key == p);
            // Listeners receive the new panel's root after it has been made active.
            if (_panels.TryGetValue(p, out var announce)) PanelShown?.Invoke(announce);

            _active.Clear();
            // Buttons are grouped into 24 px bands of y before sorting by x. For example, y 130
            // and 120 both round to band 5, so they order left to right.
            if (_panels.TryGetValue(p, out var panel))
            {
                // Navigation follows on-screen order: top to bottom, then left to right.
                _active.AddRange(panel.GetComponentsInChildren<MenuButton>(false)
                    .OrderByDescending(b => Mathf.Round(((RectTransform)b.transform).anchoredPosition.y / 24f))
                    .ThenBy(b => ((RectTransform)b.transform).anchoredPosition.x));
                // Menu rows and setting rows are ordered top to bottom by exact y.
                _rows.Clear();
                _rows.AddRange(panel.GetComponentsInChildren<MenuRow>(false)
                    .OrderByDescending(r => ((RectTransform)r.transform).anchoredPosition.y));
                _settings.Clear();
                _settings.AddRange(panel.GetComponentsInChildren<SettingRow>(false)
                    .OrderByDescending(r => ((RectTransform)r.transform).anchoredPosition.y));
            }
            // Each new panel starts with its first item selected.
            _index = 0;
            for (int i = 0; i < _active.Count; i++)
            {
                int captured = i;
                // On panels that list setting rows first, button indices are offset past them. On
                // Settings the start button is index 6, after rows 0 to 5.
                _active[i].onHover = () => { _index = RowsFirst ? _settings.Count + captured : captured; Refresh(); };
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                int captured = i;
                _rows[i].onHover = () => { _index = captured; Refresh(); };
            }
            for (int i = 0; i < _settings.Count; i++)
            {
                int captured = i;
                _settings[i].onHover = () => { _index = captured; Refresh(); };
            }

            // Re-centres the carousel on the current car's entry and rebuilds the preview and
            // paint, in case the versus panel changed the car.
            if (p == Panel.CarSelect)
            {
                _carousel?.Set(EntryOf(_carIndex), false, animate: false);
                ApplyCar(); ApplyPaint();
            }
            if (p == Panel.Settings) RefreshSettings();
            // Builds P2's car and resets readiness every time the versus panel opens.
            if (p == Panel.Versus) EnterVersusShowroom();
            // Highlights item 0, then plays the panel-change blip.
            Refresh();
            Blip(660);
        }

        /// <summary>
        /// Marks the item at _index as selected in each list, then corrects the buttons on
        /// row-first panels.
        /// </summary>
        private void Refresh()
        {
            // Buttons, menu rows and setting rows each compare their own position with the same
            // cursor.
            for (int i = 0; i < _active.Count; i++) _active[i].SetSelected(i == _index);
            for (int i = 0; i < _rows.Count; i++) _rows[i].SetSelected(i == _index);
            for (int i = 0; i < _settings.Count; i++) _settings[i].SetSelected(i == _index);
            // Settings rows come first in the shared index.
            if (RowsFirst)
                for (int i = 0; i < _active.Count; i++)
                    _active[i].SetSelected(_index - _settings.Count == i);
        }

        // Settings lists its rows first and the action button after.
        private bool RowsFirst => _panel == Panel.Settings || _panel == Panel.Versus;
        /// <summary>
        /// Row-first panels count rows plus buttons: 6 + 1 = 7 on Settings. Other panels count menu
        /// rows if there are any, otherwise buttons.
        /// </summary>
        private int NavCount => RowsFirst ? _settings.Count + _active.Count
            : (_rows.Count > 0 ? _rows.Count : _active.Count);

        /// <summary>
        /// On row-first panels, a setting row is stepped in the given direction and a button is
        /// clicked whatever the direction. On other panels the selected row or button is clicked.
        /// </summary>
        private void Activate(int dir = 1)
        {
            if (RowsFirst)
            {
                if (_index < _settings.Count) _settings[_index].Step(dir);
                else if (_index - _settings.Count < _active.Count) _active[_index - _settings.Count].onClick?.Invoke();
            }
            else if (_rows.Count > 0)
            {
                if (_index < _rows.Count) _rows[_index].onClick?.Invoke();
            }
            else if (_index < _active.Count) _active[_index].onClick?.Invoke();
        }

        /// <summary>
        /// Rewrites all six values by position in _settingRows, then the track card. The guard
        /// skips the values until all six rows exist.
        /// </summary>
        private void RefreshSettings()
        {
            if (_settingRows.Count >= 6)
            {
                _settingRows[0].SetValue(QuickRaceConfig.TrackName);
                _settingRows[1].SetValue(QuickRaceConfig.CatchUpEnabled ? "ON" : "OFF");
                _settingRows[2].SetValue(QuickRaceConfig.OpponentCount.ToString());
                _settingRows[3].SetValue(QuickRaceConfig.LapCount.ToString());
                // The difficulty shows as its enum name in capitals.
                _settingRows[4].SetValue(QuickRaceConfig.Difficulty.ToString().ToUpper());
                _settingRows[5].SetValue(QuickRaceConfig.PowerupsEnabled ? "ON" : "OFF");
            }
            RefreshTrackCard();
        }

        private string PaintName => Paints[Mathf.Clamp(_paintIndex, 0, Paints.Length - 1)].name;

        /// <summary>
        /// Starts on the prefab named in QuickRaceConfig.VehicleAssetName, or on the first prefab
        /// if none matches.
        /// </summary>
        private void SpawnPreview()
        {
            _carIndex = Mathf.Max(0, vehiclePrefabs.FindIndex(p => p != null && p.name == QuickRaceConfig.VehicleAssetName));
            ApplyCar();
        }

        private void CycleCar(int dir)
        {
            if (vehiclePrefabs.Count == 0) return;
            _carIndex = (_carIndex + dir + vehiclePrefabs.Count) % vehiclePrefabs.Count;
            ApplyCar();
            Blip(520);
        }

        /// <summary>
        /// Paint steps wrap: from 0, dir -1 gives (0 - 1 + 6) % 6 = 5.
        /// </summary>
        private void CyclePaint(int dir)
        {
            _paintIndex = (_paintIndex + dir + Paints.Length) % Paints.Length;
            ApplyPaint();
        }

        /// <summary>
        /// Rebuilds the single-player or P1 preview for _carIndex, records the choice in
        /// QuickRaceConfig and trim memory, and fills the spec card from the car's config.
        /// </summary>
        private void ApplyCar()
        {
            // Without prefabs or an anchor nothing is built, and the previous preview stays.
            if (vehiclePrefabs.Count == 0 || carAnchor == null) return;

            // Remember the trim selected so cycling back to this model restores it.
            if (_entries.Count > 0) _trimPick[EntryOf(_carIndex)] = _carIndex;
            // Refreshed before the preview is rebuilt. It reads only indices and config, not the
            // preview.
            RefreshTrimTab();
            // The old preview holder is destroyed first so only one single-player car ever sits on
            // the anchor.
            if (_preview != null) Destroy(_preview);
            // Clamped so an out-of-range index still shows a car.
            var prefab = vehiclePrefabs[Mathf.Clamp(_carIndex, 0, vehiclePrefabs.Count - 1)];
            _preview = MakePreview(prefab, QuickRaceConfig.PaintColor);
            // In versus the new car is placed at P1's spot immediately, instead of appearing
            // centred for a frame.
            if (_panel == Panel.Versus) LayoutVersusCars();
            // This is what the race loads for player one.
            QuickRaceConfig.VehicleAssetName = prefab.name;

            var cfg = ConfigFor(prefab);
            if (cfg != null)
            {
                _carName.text = cfg.displayName.ToUpper();
                _carTagline.text = cfg.tagline;
                if (_carDesc != null)
                {
                    // Any layout other than all-wheel or rear-wheel is labelled front-wheel drive.
                    string drive = cfg.driveLayout == DriveLayout.AllWheel ? "ALL-WHEEL DRIVE"
                        : cfg.driveLayout == DriveLayout.RearWheel ? "REAR-WHEEL DRIVE" : "FRONT-WHEEL DRIVE";
                    // The mass is printed with no decimals, and the top speed is converted to the
                    // player's chosen unit.
                    _carDesc.text = $"{drive}   ·   {cfg.mass:0} KG   ·   {GameSettings.DisplaySpeed(cfg.topSpeedKph)} {GameSettings.SpeedUnit}";
                }
                // Bars reflect the car you've actually picked.
                void SetBar(string key, float v) { if (_stats.TryGetValue(key, out var b)) b.Set(v); }
                // Each bar is looked up by name, and a name missing from _stats is skipped.
                SetBar("SPEED", cfg.statSpeed);
                SetBar("ACCELERATION", cfg.statAcceleration);
                SetBar("GRIP", cfg.statGrip);
                SetBar("DRIFT", cfg.statDrift);
                SetBar("BOOST", cfg.statBoost);
                SetBar("WEIGHT", cfg.statWeight);
            }
        }

        /// <summary>
        /// Builds a display-only car under a new holder on the anchor and returns the holder, which
        /// callers destroy to remove the car.
        /// </summary>
        private GameObject MakePreview(GameObject prefab, Color paint)
        {
            var holder = new GameObject("PreviewHolder");
            // Parented without keeping world position, so the holder sits exactly on the anchor.
            holder.transform.SetParent(carAnchor, false);
            // Build, strip, and only then show, so no stripped component wakes up on a half-stripped car.
            holder.SetActive(false);
            // Instantiated under an inactive holder, so the car's components have not woken up yet
            // when they are stripped.
            var car = Object.Instantiate(prefab, holder.transform);
            car.transform.localPosition = Vector3.zero;
            car.transform.localRotation = Quaternion.identity;

            // Stripping happens while inactive, and DestroyImmediate removes components at once,
            // so none of them runs when the holder is activated.
            StripToDisplayModel(car);
            DropWheelsToRideHeight(car);

            holder.SetActive(true);
            // The holder, not the car, is painted, covering every renderer beneath it.
            RaceBootstrap.Paint(holder, paint);
            return holder;
        }

        /// <summary>
        /// The showroom car is a model, not a drivable car: keep the body and wheels,
        /// lose the audio, effects, input and physics, so menu input never steers it.
        /// </summary>
        private static void StripToDisplayModel(GameObject car)
        {
            // Removes sound, effects, boost, slipstream, input, the vehicle controller, physics
            // bodies and colliders from the whole hierarchy, inactive children included, leaving
            // meshes and transforms.
            foreach (var a in car.GetComponentsInChildren<VehicleAudio>(true)) Object.DestroyImmediate(a);
            foreach (var a in car.GetComponentsInChildren<VehicleVfx>(true)) Object.DestroyImmediate(a);
            foreach (var a in car.GetComponentsInChildren<Slipstream>(true)) Object.DestroyImmediate(a);
            foreach (var a in car.GetComponentsInChildren<BoostSystem>(true)) Object.DestroyImmediate(a);
            foreach (var a in car.GetComponentsInChildren<PlayerVehicleInput>(true)) Object.DestroyImmediate(a);
            foreach (var a in car.GetComponentsInChildren<ArcadeVehicleController>(true)) Object.DestroyImmediate(a);
            foreach (var a in car.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(a);
            foreach (var a in car.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(a);
            // Particle systems and lights go together with their objects.
            foreach (var a in car.GetComponentsInChildren<ParticleSystem>(true)) Object.DestroyImmediate(a.gameObject);
            // Particle systems and lights are removed with their whole objects, not just the
            // component.
            foreach (var a in car.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(a.gameObject);
        }

        /// <summary>
        /// Nothing holds the car up on the showroom stage, so set only the wheel visuals
        /// to the rest ride height; everything else keeps its original transform.
        /// </summary>
        private static void DropWheelsToRideHeight(GameObject car)
        {
            // The first transform named Wheels anywhere in the car is used. A car without one is
            // left as it is.
            var wheels = car.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Wheels");
            if (wheels == null) return;
            // Only direct children of Wheels move. Each keeps its x and z and gets the fixed ride
            // height of 0.332.
            foreach (Transform w in wheels)
                w.localPosition = new Vector3(w.localPosition.x, 0.332f, w.localPosition.z);
        }

        /// <summary>
        /// Animates the stage and camera every frame, then reads menu input unless the options menu
        /// is open or has just closed.
        /// </summary>
        private void Update()
        {
            // One car spins; two cars are laid out side by side every frame.
            bool vs = _preview2 != null;
            // A second preview means versus layout. Otherwise the single car turns 16 degrees per
            // second in scaled time, one turn about every 22.5 s.
            if (vs) LayoutVersusCars(false);
            else if (_preview != null) _preview.transform.Rotate(Vector3.up, 16f * Time.deltaTime, Space.World);

            // Versus carousels and the phone card update only on the versus panel, and carousel
            // animation uses unscaled time.
            if (_panel == Panel.Versus) { _vs[0].carousel?.Update(Time.unscaledDeltaTime); _vs[1].carousel?.Update(Time.unscaledDeltaTime); }
            if (_panel == Panel.Versus) UpdatePhoneCard();
            if (_panel == Panel.CarSelect) _carousel?.Update(Time.unscaledDeltaTime);

            // Camera work needs a camera. Without one the menus still take input.
            if (_cam != null)
            {
                // Car select slides the camera right by carSelectCameraShift (1.5 m by default).
                // The versus stage slides it 2.1 m, which also holds on Settings reached from
                // versus, because _preview2 is still present. Otherwise it returns home.
                var camTarget = _camHome + (_panel == Panel.CarSelect ? _cam.transform.right * carSelectCameraShift
                    : vs ? _cam.transform.right * 2.1f : Vector3.zero);
                // On the first frame the base field of view is captured and the camera switches to
                // physical properties so lens shift can be used.
                if (_baseFov <= 0f)
                {
                    _baseFov = _cam.fieldOfView;
                    // Physical camera so lens shift can be used; gate fit is set explicitly.
                    _cam.usePhysicalProperties = true;
                    _cam.gateFit = Camera.GateFitMode.Vertical;
                    _cam.fieldOfView = _baseFov;
                }
                // Nudge the lens towards the panel's framing rather than moving only the camera.
                float shiftY = _panel == Panel.CarSelect ? -0.15f : vs ? -0.11f : 0f;
                // Car select shifts the lens 0.13 across and -0.15 down. Versus shifts it only
                // down, by 0.11.
                float shiftX = _panel == Panel.CarSelect ? 0.13f : 0f;
                var lens = _cam.lensShift;
                // Frame-rate independent easing: at 60 fps each frame covers about 9.5% of the
                // remaining gap, and after 0.5 s about 95% (1 - e^-3).
                float lerp = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f);
                lens.y = Mathf.Lerp(lens.y, shiftY, lerp);
                lens.x = Mathf.Lerp(lens.x, shiftX, lerp);
                // The lens shift is written back as a whole, after both components have been
                // eased.
                _cam.lensShift = lens;
                // A wider lens in versus so both cars fit; FitStage scales the backdrop to match.
                _cam.fieldOfView = Mathf.Lerp(_cam.fieldOfView, vs ? _baseFov + 16f : _baseFov,
                    1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f));
                // The ink band fades out in versus and on car select.
                FitStage(vs, hideBand: vs || _panel == Panel.CarSelect);
                // The camera eases to its target over about 0.22 s in unscaled time, with no speed
                // cap.
                _cam.transform.position = Vector3.SmoothDamp(_cam.transform.position, camTarget, ref _camVel,
                    0.22f, float.PositiveInfinity, Time.unscaledDeltaTime);
            }

            // No menu input while the options menu is open, nor on the frame it closes, so the
            // key that closed it does not act here too.
            _repeatCooldown -= Time.unscaledDeltaTime;
            // The repeat cooldown keeps counting down even while the options menu blocks input.
            if (OptionsMenu.IsOpen || OptionsMenu.ClosedFrame == Time.frameCount) return;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Only the current gamepad drives menu navigation here. Versus reads pads by position
            // through ReadScheme.
            var pad = UnityEngine.InputSystem.Gamepad.current;
            float dir = 0, horiz = 0;
            bool confirm = false, back = false;

            if (kb != null)
            {
                // Later checks win within one frame, so down overrides up and right overrides left
                // if both are pressed.
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) dir = 1;
                if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) dir = -1;
                if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) horiz = -1;
                if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) horiz = 1;
                // Enter and Space both confirm.
                confirm |= kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame;
                if (_panel == Panel.CarSelect)
                {
                    // On car select, Q and E change paint immediately, outside the navigation step
                    // below.
                    if (kb.qKey.wasPressedThisFrame) CyclePaint(-1);
                    if (kb.eKey.wasPressedThisFrame) CyclePaint(1);
                }
                back |= kb.escapeKey.wasPressedThisFrame;
            }
            if (pad != null)
            {
                // Any stick or d-pad step starts the shared 0.22 s cooldown, which also blocks
                // d-pad presses until it runs out.
                if (_repeatCooldown <= 0)
                {
                    var s = pad.leftStick.ReadValue();
                    // Stick and d-pad feed the same dir and horiz values as the keyboard.
                    if (pad.dpad.up.wasPressedThisFrame || s.y > 0.6f) { dir = 1; _repeatCooldown = 0.22f; }
                    if (pad.dpad.down.wasPressedThisFrame || s.y < -0.6f) { dir = -1; _repeatCooldown = 0.22f; }
                    if (pad.dpad.left.wasPressedThisFrame || s.x < -0.6f) { horiz = -1; _repeatCooldown = 0.22f; }
                    if (pad.dpad.right.wasPressedThisFrame || s.x > 0.6f) { horiz = 1; _repeatCooldown = 0.22f; }
                }
                // The bottom face button confirms and the right face button goes back.
                confirm |= pad.buttonSouth.wasPressedThisFrame;
                if (_panel == Panel.CarSelect)
                {
                    if (pad.leftShoulder.wasPressedThisFrame) CyclePaint(-1);
                    if (pad.rightShoulder.wasPressedThisFrame) CyclePaint(1);
                }
                // Shoulder buttons change paint on car select, in the same way as Q and E.
                back |= pad.buttonEast.wasPressedThisFrame;
            }

            if (_panel == Panel.CarSelect)
            {
                // The carousel moves in spin increments, so this is one step, not a per-frame repeat.
                if (horiz != 0) _carousel?.Move((int)horiz);
                // Up gives dir 1, which steps the trim by -1, so up moves back through the list.
                if (dir != 0 && HasTrims) CycleTrim(-(int)dir);   // up steps back through the trims
                // Same choice as the carousel's confirm: drift loads directly, everything else
                // goes to race settings.
                if (confirm) { Blip(880); if (QuickRaceConfig.FreeRoam) StartDrift(); else Show(Panel.Settings); }
            }
            else if (_panel == Panel.Versus)
            {
                // Versus panel input is read per player from each player's own scheme, not from
                // the shared keys above.
                UpdateVersusInput(back);
            }
            else
            {
                // Up moves the cursor toward index 0 with wrap-around: with 7 items at index 0, up
                // gives (0 - 1 + 7) % 7 = 6.
                if (dir != 0 && NavCount > 0) { _index = (_index - (int)dir + NavCount) % NavCount; Refresh(); Blip(440); }
                // Left and right step the selected setting, but only on panels that list setting
                // rows first.
                if (horiz != 0 && NavCount > 0 && RowsFirst) Activate(horiz < 0 ? -1 : 1);
                // Confirm activates the selected item in the forward direction.
                if (confirm && NavCount > 0) { Blip(880); Activate(1); }
            }
            if (back)
            {
                // Back from settings returns to whichever screen led there. Car select and versus
                // go back to the main menu, and back on the main menu does nothing.
                if (_panel == Panel.Settings) Show(QuickRaceConfig.Versus ? Panel.Versus : Panel.CarSelect);
                else if (_panel == Panel.CarSelect || _panel == Panel.Versus) Show(Panel.Main);
            }
        }

        /// <summary>
        /// Loads the catalogue's drift park scene, with its name and subtitle on the loading
        /// screen, whatever track is set in settings.
        /// </summary>
        private void StartDrift()
        {
            var t = TrackCatalog.DriftPark;
            LoadingScreen.Load(t.scene, t.display, t.subtitle);
        }

        /// <summary>
        /// Loads the scene for the track chosen in settings, titled with its name and the catalogue
        /// subtitle.
        /// </summary>
        private void StartRace() => LoadingScreen.Load(QuickRaceConfig.TrackScene, QuickRaceConfig.TrackName,
            TrackCatalog.Get(QuickRaceConfig.TrackId).subtitle);

        /// <summary>
        /// Quits the application.
        /// </summary>
        private void Quit() => Application.Quit();
    }
}
