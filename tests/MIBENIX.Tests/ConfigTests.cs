using MIBENIX.Core;
using Xunit;

namespace MIBENIX.Tests
{
    public class ConfigTests
    {
        static (ControlScheme, ControlScheme) Sanitise(int players, ControlScheme p1, ControlScheme p2)
        {
            QuickRaceConfig.PlayerCount = players;
            QuickRaceConfig.P1Controls = p1;
            QuickRaceConfig.P2Controls = p2;
            QuickRaceConfig.SanitiseVersusControls();
            var result = (QuickRaceConfig.P1Controls, QuickRaceConfig.P2Controls);
            QuickRaceConfig.ResetToDefaults();
            return result;
        }

        [Fact]
        public void VersusControlsNeverClash()
        {
            // Solo keeps whatever was picked.
            Assert.Equal((ControlScheme.Any, ControlScheme.Any), Sanitise(1, ControlScheme.Any, ControlScheme.Any));
            // Both on Any: P2 takes the arrows, P1 the left half.
            Assert.Equal((ControlScheme.KeyboardLeft, ControlScheme.KeyboardRight), Sanitise(2, ControlScheme.Any, ControlScheme.Any));
            // The same half twice: P1 moves to the other half.
            Assert.Equal((ControlScheme.KeyboardRight, ControlScheme.KeyboardLeft), Sanitise(2, ControlScheme.KeyboardLeft, ControlScheme.KeyboardLeft));
            // P1 on the whole keyboard while P2 holds a half, or Any, which becomes the arrows.
            Assert.Equal((ControlScheme.KeyboardLeft, ControlScheme.KeyboardRight), Sanitise(2, ControlScheme.Keyboard, ControlScheme.KeyboardRight));
            Assert.Equal((ControlScheme.KeyboardLeft, ControlScheme.KeyboardRight), Sanitise(2, ControlScheme.Keyboard, ControlScheme.Any));
            // A pad or phone on P2 gives P1 the whole keyboard.
            Assert.Equal((ControlScheme.Keyboard, ControlScheme.Gamepad1), Sanitise(2, ControlScheme.Gamepad1, ControlScheme.Gamepad1));
            // P2 on the whole keyboard while P1 holds a half gets the other half.
            Assert.Equal((ControlScheme.KeyboardLeft, ControlScheme.KeyboardRight), Sanitise(2, ControlScheme.KeyboardLeft, ControlScheme.Keyboard));
            // Distinct devices are left alone.
            Assert.Equal((ControlScheme.Gamepad1, ControlScheme.Phone1), Sanitise(2, ControlScheme.Gamepad1, ControlScheme.Phone1));
        }

        [Fact]
        public void TrackCatalogFallsBackToTheFirstCircuit()
        {
            Assert.Equal("Ice", TrackCatalog.Get("Ice").scene);
            Assert.Same(TrackCatalog.All[0], TrackCatalog.Get("nowhere"));
            Assert.Same(TrackCatalog.All[0], TrackCatalog.Get(null));
            Assert.Same(TrackCatalog.All[0], TrackCatalog.Get("ice"));
            Assert.Same(TrackCatalog.DriftPark, TrackCatalog.Get("Drift"));
            Assert.Equal(3, TrackCatalog.IndexOf("Lava"));
            Assert.Equal(0, TrackCatalog.IndexOf("Drift"));
            Assert.Equal(TrackCatalog.All.Count + 1, System.Linq.Enumerable.Count(TrackCatalog.Buildable));
            QuickRaceConfig.TrackId = "City";
            Assert.Equal("CITY", QuickRaceConfig.TrackName);
            QuickRaceConfig.ResetToDefaults();
        }
    }
}
