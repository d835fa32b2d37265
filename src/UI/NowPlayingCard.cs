using MIBENIX.AudioSystems;
using UnityEngine;
using UnityEngine.UI;

namespace MIBENIX.UI
{
    /// <summary>
    /// A small card at the top right: slides in when a track starts, or when poked after the
    /// volume changed, showing the title, the artist, the music volume and how far the track
    /// has played, then slides back out. It sits on the MusicPlayer object, so it survives
    /// scene loads with it, and runs on unscaled time, so it also shows in the pause menu.
    /// </summary>
    public class NowPlayingCard : MonoBehaviour
    {
        const float Hold = 4f;
        // The card's resting and hidden x (its right edge from the screen's), and its height.
        const float In = -24f, Out = 480f, Y = -56f;
        static NowPlayingCard _instance;

        Canvas _canvas;
        RectTransform _card;
        CanvasGroup _group;
        Text _kicker, _title, _artist;
        Image _progress;
        float _shownAt;

        /// <summary>Shows the card again with what is playing now, e.g. after a volume change.</summary>
        public static void Poke() => _instance.Show(MusicPlayer.Instance.Current);

        void Awake()
        {
            _instance = this;
            Build();
        }

        void OnEnable() => MusicPlayer.TrackChanged += Show;
        void OnDisable() => MusicPlayer.TrackChanged -= Show;

        void Build()
        {
            // Above the pause menu (60), below the loading cover (100).
            _canvas = UiFactory.CreateCanvas("NowPlayingCanvas", 90);
            _canvas.transform.SetParent(transform, false);
            var tr = new Vector2(1f, 1f);
            var c = new Vector2(0.5f, 0.5f);
            var left = new Vector2(0f, 0.5f);
            var bl = Vector2.zero;

            var box = Ink.Panel(_canvas.transform, "Card", tr, tr, new Vector2(Out, Y), new Vector2(440f, 100f),
                Ink.Night, true, 4f, 6f, false);
            _card = box.root;
            _group = _card.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;

            // A hazard tag straddling the top edge carries the kicker and the volume.
            var tag = Ink.Panel(_card, "Tag", new Vector2(0f, 1f), left, new Vector2(24f, 0f), new Vector2(250f, 28f),
                Ink.Hazard, false, 3f, 3f, false);
            _kicker = Ink.Text(tag.root, "Kicker", "", Ink.Body, 18, Ink.Black, TextAnchor.MiddleCenter, c, c,
                Vector2.zero, new Vector2(250f, 28f));
            _title = Ink.Letter(Ink.Text(_card, "Title", "", Ink.Headline, 34, Ink.Paper, TextAnchor.MiddleLeft,
                left, left, new Vector2(26f, 2f), new Vector2(390f, 40f)), 2f);
            _title.resizeTextForBestFit = true; _title.resizeTextMinSize = 20; _title.resizeTextMaxSize = 34;
            _artist = Ink.Text(_card, "Artist", "", Ink.Body, 20, Ink.Cyan, TextAnchor.MiddleLeft,
                left, left, new Vector2(28f, -28f), new Vector2(390f, 24f));

            _progress = UiFactory.Panel(_card, "Progress", bl, bl, bl, new Vector2(24f, 8f), new Vector2(392f, 5f),
                Ink.Hazard, UiFactory.White).GetComponent<Image>();
            _progress.type = Image.Type.Filled;
            _progress.fillMethod = Image.FillMethod.Horizontal;

            _canvas.gameObject.SetActive(false);
        }

        void Show(MusicPlayer.Track t)
        {
            // Before the first track (or with no playlist) a poke still shows the volume.
            _title.text = t != null ? t.title.ToUpperInvariant() : "";
            _artist.text = t != null ? t.artist : "";
            float v = MusicPlayer.UserVolume;
            _kicker.text = v <= 0f ? "NOW PLAYING  ·  MUTED" : $"NOW PLAYING  ·  {Mathf.RoundToInt(v * 100f)}%";
            // A poke while the card is up only restarts the hold; otherwise it slides in afresh.
            float age = Time.unscaledTime - _shownAt;
            bool up = _canvas.gameObject.activeSelf && age < Hold;
            _shownAt = Time.unscaledTime - (up ? Mathf.Min(age, 0.25f) : 0f);
            _canvas.gameObject.SetActive(true);
        }

        void Update()
        {
            if (!_canvas.gameObject.activeSelf) return;
            float age = Time.unscaledTime - _shownAt;
            // 0.25 s in with an ease-out, held, then 0.3 s back out with an ease-in.
            float slideIn = Mathf.Clamp01(age / 0.25f);
            float slideOut = Mathf.Clamp01((age - Hold) / 0.3f);
            float x = Mathf.Lerp(Out, In, 1f - (1f - slideIn) * (1f - slideIn));
            x = Mathf.Lerp(x, Out, slideOut * slideOut);
            _card.anchoredPosition = new Vector2(x, Y);
            _group.alpha = 1f - slideOut;
            _progress.fillAmount = MusicPlayer.Instance.Progress;
            if (slideOut >= 1f) _canvas.gameObject.SetActive(false);
        }
    }
}
