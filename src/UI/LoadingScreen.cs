using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace MIBENIX.UI
{
    /// <summary>
    /// Covers every scene load with a progress bar, a random tip and a drawn title
    /// card, and stays up while the LOD system picks levels for the first time, so
    /// that work is done behind the cover instead of on the first race frame.
    ///
    /// Built as an overlay, not a scene, because LoadSceneAsync unloads the scene the
    /// menu lives in; the overlay survives the switch.
    /// </summary>
    public class LoadingScreen : MonoBehaviour
    {
        static LoadingScreen _instance;
        static readonly string[] Tips = {
            "TAP SPACE WHILE TURNING TO DRIFT. HOLD IT FOR BLUE, ORANGE, PURPLE.",
            "LET GO OF A DRIFT TO CASH IT IN AS A BOOST.",
            "BOOST PADS LINE UP ON THE CENTRE LINE.",
            "SHORTCUTS ARE FASTER. THEY ARE ALSO NARROWER.",
            "LAND STRAIGHT FOR A LANDING BOOST.",
            "SIT IN SOMEONE'S WAKE TO CHARGE A SLINGSHOT.",
            "PRESS R IF YOU'RE STUCK. THE RESPAWN KEEPS YOUR SPEED.",
        };

        Text _dots, _tip;
        Image _bar;
        CanvasGroup _group;

        public static bool Busy => _instance != null;

        public static void Load(string scene, string title = null, string subtitle = null)
        {
            // A second call while a load is running is ignored, not queued.
            if (_instance != null) return;
            var go = new GameObject("LoadingScreen");
            // The overlay must be marked before LoadSceneAsync starts, or the scene switch
            // destroys it.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LoadingScreen>();
            _instance.Build(title ?? "LOADING", subtitle);
            _instance.StartCoroutine(_instance.Run(scene));
        }

        void Build(string title, string subtitle)
        {
            // Sort order 100 keeps the cover above the menu canvases while both scenes exist.
            var canvas = UiFactory.CreateCanvas("LoadingCanvas", 100);
            canvas.transform.SetParent(transform, false);
            _group = canvas.gameObject.AddComponent<CanvasGroup>();

            var c = new Vector2(0.5f, 0.5f);
            UiFactory.Panel(canvas.transform, "Black", Vector2.zero, Vector2.one, c, Vector2.zero, Vector2.zero, new Color(0.06f, 0.06f, 0.08f, 1f), null);
            UiFactory.Panel(canvas.transform, "Tone", Vector2.zero, Vector2.one, c, Vector2.zero, Vector2.zero, new Color(1f, 1f, 1f, 0.05f), Ink.Halftone()).GetComponent<Image>().type = Image.Type.Tiled;

            // A hazard slash behind the title.
            var slash = UiFactory.Panel(canvas.transform, "Slash", c, c, c, new Vector2(0, 60), new Vector2(2400, 210),
                                        Ink.Hazard, UiFactory.Chevron(128, 64, 0.32f));
            slash.localRotation = Quaternion.Euler(0, 0, -4);

            var t = Ink.Text(canvas.transform, "Title", title, Ink.Headline, 150, Ink.Black, TextAnchor.MiddleCenter, c, c, new Vector2(-40, 66), new Vector2(1600, 180));
            t.rectTransform.localRotation = Quaternion.Euler(0, 0, -4);
            // The dots sit after the title, separate so the title is measured once.
            _dots = Ink.Text(canvas.transform, "Dots", "", Ink.Headline, 150, Ink.Black, TextAnchor.MiddleLeft, c, new Vector2(0, .5f), new Vector2(t.preferredWidth * .5f - 30, 60), new Vector2(300, 180));
            _dots.rectTransform.localRotation = t.rectTransform.localRotation;

            if (!string.IsNullOrEmpty(subtitle))
            {
                var sub = Ink.Panel(canvas.transform, "Sub", c, c, new Vector2(0, -110), new Vector2(620, 44), Ink.Paper, border: 3, shadow: 5);
                Ink.Text(sub.root, "T", subtitle, Ink.Body, 24, Ink.Black, TextAnchor.MiddleCenter, c, c, Vector2.zero, new Vector2(620, 44));
            }

            // The bar: a black tube with a hazard fill.
            var bar = Ink.Panel(canvas.transform, "Bar", c, c, new Vector2(0, -210), new Vector2(700, 26), new Color(.15f, .16f, .20f), slant: true, border: 4, shadow: 6);
            _bar = UiFactory.Panel(bar.root, "Fill", new Vector2(0, .5f), new Vector2(0, .5f), new Vector2(0, .5f), Vector2.zero, new Vector2(700, 26), Ink.Hazard, UiFactory.Chevron(128, 64, 0.32f)).GetComponent<Image>();
            _bar.type = Image.Type.Filled; _bar.fillMethod = Image.FillMethod.Horizontal; _bar.fillAmount = 0f;

            _tip = Ink.Letter(Ink.Text(canvas.transform, "Tip", "TIP: " + Tips[Random.Range(0, Tips.Length)], Ink.Body, 26, Ink.Paper, TextAnchor.MiddleCenter, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 80), new Vector2(1600, 40)), 1.5f);
        }

        IEnumerator Run(string scene)
        {
            // The hold is set before loading starts, so the new scene cannot begin its countdown
            // early.
            MIBENIX.Race.RaceManager.HoldCountdown = true; // the 3-2-1 waits until the cover is gone
            float t0 = Time.unscaledTime;

            var op = SceneManager.LoadSceneAsync(scene);
            op.allowSceneActivation = false;
            // With activation held, progress stops at 0.9. That is scaled onto the first 60% of
            // the bar.
            while (op.progress < 0.9f) { SetProgress(op.progress / 0.9f * 0.6f); yield return null; }
            op.allowSceneActivation = true;
            while (!op.isDone) yield return null;
            SetProgress(.7f);

            // Let the world build and the first frame render, twice, before forcing.
            yield return null; SetProgress(.8f);
            yield return null;

            // LOD: force every group to level 0, then level 1, then hand it back, so
            // the level switching happens now, behind the cover.
            var groups = FindObjectsByType<LODGroup>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (var g in groups) g.ForceLOD(0);
            // Waiting for end of frame makes each forced level actually render before the next
            // switch.
            for (int i = 0; i < 3; i++) yield return new WaitForEndOfFrame();
            foreach (var g in groups) if (g != null) g.ForceLOD(1);
            for (int i = 0; i < 2; i++) yield return new WaitForEndOfFrame();
            // The null checks cover groups destroyed during the waits.
            foreach (var g in groups) if (g != null) g.ForceLOD(-1); // back to its own reckoning
            SetProgress(1f);

            // Never under 1.6s, so the card is not a strobe.
            while (Time.unscaledTime - t0 < 1.6f) yield return null;
            // The countdown is released before the fade, so it may begin while the card is still
            // fading.
            MIBENIX.Race.RaceManager.HoldCountdown = false;

            // Fade out rather than cut.
            for (float a = 1f; a > 0f; a -= Time.unscaledDeltaTime * 4f) { _group.alpha = a; yield return null; }
            // Clearing the instance makes Busy false and lets Load accept the next scene.
            _instance = null;
            Destroy(gameObject);
        }

        /// <summary>
        /// Max keeps the bar from ever moving backwards.
        /// </summary>
        void SetProgress(float p) { if (_bar != null) _bar.fillAmount = Mathf.Max(_bar.fillAmount, p); }

        void Update()
        {
            // This cycles through one to three dots, three steps a second.
            if (_dots != null) _dots.text = new string('.', 1 + (int)(Time.unscaledTime * 3f) % 3);
        }
    }
}
