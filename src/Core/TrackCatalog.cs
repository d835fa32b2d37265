/*
 * Static table of the circuits in picker order, plus one free-roam entry kept outside that list.
 * Buildable lists both, Get looks an entry up by id, and IndexOf gives a circuit's position in
 * All. Both lookups compare ids exactly and fall back to the first circuit, Beach, for anything
 * they do not find.
 */
using System.Collections.Generic;

namespace MIBENIX.Core
{
    /// <summary>
    /// Every track the game knows about, in one table.
    /// </summary>
    public static class TrackCatalog
    {
        /// <summary>
        /// Plain data with public mutable fields. All callers share the same instances, so changing
        /// a field affects every reader.
        /// </summary>
        public class Entry
        {
            /// <summary>The track's identifier.</summary>
            public string id;
            /// <summary>The short name on buttons, the podium and the menu screen.</summary>
            public string display;
            /// <summary>The name of the track's scene.</summary>
            public string scene;
            /// <summary>Menu screen copy.</summary>
            public string blurb;
            public string subtitle;
            public string environment;
            /// <summary>
            /// Default used when an entry sets no surfaces; of the entries shown, only Beach relies
            /// on it.
            /// </summary>
            public string surfaces = "TARMAC / SAND / DIRT";
            /// <summary>
            /// Stored as display text with its unit. DriftPark leaves it empty.
            /// </summary>
            public string lengthKm;
            /// <summary>
            /// DriftPark sets neither count, so it has 0 jumps and 0 shortcuts.
            /// </summary>
            public int jumps;
            public int shortcuts;
        }

        /// <summary>
        /// Order here is the picker order that IndexOf returns. All[0] is the fallback for both
        /// lookups. readonly only fixes the reference, so entries can still be added or removed.
        /// </summary>
        public static readonly List<Entry> All = new List<Entry>
        {
            new Entry
            {
                // Each id here matches its scene name, but lookups only ever compare id.
                id = "Beach", display = "BEACH", scene = "Beach",
                blurb = "Docks, a pier jump over the harbour, a clifftop leap across the cove.",
                subtitle = "COASTAL PORT CIRCUIT", environment = "BEACH / DOCKS", lengthKm = "2.8 KM", jumps = 4, shortcuts = 2,
            },
            new Entry
            {
                id = "Ice", display = "ICE", scene = "Ice",
                blurb = "Switchbacks, a frozen lake, a boost tunnel up the mountain, the crevasse.",
                subtitle = "ARCTIC MOUNTAIN CIRCUIT", environment = "SNOW / ICE", lengthKm = "3.9 KM", jumps = 4, shortcuts = 2,
                surfaces = "SNOW / ICE / TARMAC",
            },
            new Entry
            {
                id = "Fall", display = "FALL", scene = "Fall",
                blurb = "A village street, maple esses, a covered bridge and a jump over the creek.",
                subtitle = "MAPLE HOLLOW CIRCUIT", environment = "AUTUMN VALLEY", lengthKm = "2.9 KM", jumps = 4, shortcuts = 2,
                surfaces = "TARMAC / GRASS / DIRT",
            },
            new Entry
            {
                id = "Lava", display = "LAVA", scene = "Lava",
                blurb = "A catwalk over the lava lake, the lava tube, and the caldera jump.",
                subtitle = "MAGMA RIDGE CIRCUIT", environment = "VOLCANIC ISLAND", lengthKm = "2.7 KM", jumps = 3, shortcuts = 2,
                surfaces = "TARMAC / STEEL / CINDER",
            },
            new Entry
            {
                id = "City", display = "CITY", scene = "City",
                blurb = "Wet neon streets, a flyover that ends in mid-air, the tower tunnel and a canal jump.",
                subtitle = "NEON DOWNTOWN CIRCUIT", environment = "NEON DOWNTOWN / NIGHT", lengthKm = "3.5 KM", jumps = 3, shortcuts = 2,
                surfaces = "WET TARMAC / CONCRETE",
            },
            new Entry
            {
                id = "Desert", display = "DESERT", scene = "Desert",
                blurb = "Route 66, cliff switchbacks, a slot canyon and the big jump across the gorge.",
                subtitle = "RED ROCK CANYON CIRCUIT", environment = "DESERT CANYON", lengthKm = "3.5 KM", jumps = 3, shortcuts = 2,
                surfaces = "TARMAC / SAND / DIRT / WOOD",
            },
            new Entry
            {
                id = "Jungle", display = "JUNGLE", scene = "Jungle",
                blurb = "A rope bridge, a jump under the waterfall, and a road straight through the temple.",
                subtitle = "LOST TEMPLE CIRCUIT", environment = "RAINFOREST RUINS", lengthKm = "3.2 KM", jumps = 4, shortcuts = 2,
                surfaces = "TARMAC / MUD / WOOD / STONE",
            },
            new Entry
            {
                id = "Touge", display = "TOUGE", scene = "Touge",
                blurb = "Six hairpins down the mountain at dusk, the Kuragari tunnel and the ravine jump.",
                subtitle = "AKAGANE PASS", environment = "MOUNTAIN PASS / DUSK", lengthKm = "3.2 KM", jumps = 3, shortcuts = 2,
                surfaces = "TARMAC / GRAVEL",
            },
            new Entry
            {
                id = "Rainbow", display = "RAINBOW", scene = "Rainbow",
                blurb = "A banked sweeper, a helix that dives under itself, a hollow asteroid and a jump across the void.",
                subtitle = "STARLIGHT RIBBON CIRCUIT", environment = "DEEP SPACE / NEBULA", lengthKm = "3.7 KM", jumps = 3, shortcuts = 2,
                surfaces = "RAINBOW / METAL",
            },
            new Entry
            {
                id = "Candy", display = "CANDY", scene = "Candy",
                blurb = "A wafer bridge over the chocolate river, a frosting hill jump, and a road straight through the cake.",
                subtitle = "GUMDROP HILLS CIRCUIT", environment = "CANDYLAND / DAYTIME", lengthKm = "3.3 KM", jumps = 4, shortcuts = 2,
                surfaces = "TARMAC / SPRINKLES / WAFER",
            },
        };

        /// <summary>Free roam. Not one of the circuits in All.</summary>
        public static readonly Entry DriftPark = new Entry
        {
            id = "Drift", display = "DRIFT", scene = "Drift",
            blurb = "A desert gas station, a lot to spin on, and a mountain road to slide down. No clock.",
            subtitle = "OPEN WORLD DRIFT", environment = "DESERT TO MOUNTAINS", surfaces = "TARMAC / CONCRETE", lengthKm = "",
        };

        /// <summary>The circuits in picker order, then the free-roam park.</summary>
        public static IEnumerable<Entry> Buildable
        {
            // Walks All lazily each time it is enumerated, so it sees the list as it is at that
            // moment, with DriftPark always last.
            get
            {
                foreach (Entry t in All) yield return t;
                yield return DriftPark;
            }
        }

        /// <summary>The track with this id; unknown ids fall back to the first circuit.</summary>
        public static Entry Get(string id)
        {
            // Case-sensitive match, and the first match wins. A null or unknown id ends on All[0].
            // All is checked first, so a circuit with id "Drift" would shadow DriftPark.
            foreach (Entry t in All) if (t.id == id) return t;
            if (id == DriftPark.id) return DriftPark;
            return All[0];
        }

        /// <summary>The circuit picker's position for this id; 0 (Beach) for anything unknown.</summary>
        public static int IndexOf(string id)
        {
            // Only covers All. IndexOf("Drift") returns 0, the same as an unknown id.
            for (int i = 0; i < All.Count; i++) if (All[i].id == id) return i;
            return 0;
        }
    }
}
