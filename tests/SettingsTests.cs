using Xunit;

namespace OutOfFocus.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TextureWidthFollowsOrbitalDistanceAndBodySize()
        {
            using (var world = new World())
            {
                CelestialBody laythe = world.Body("Laythe", world.Far, 2.7e7, 5e5, 1.96e12);
                var settings = world.Settings;
                // A moon of the homeworld: t = sqrt(1.2e7 / 1.36e10), 256 - 224 t = 249.3, times sqrt(1/3).
                Assert.Equal(144, settings.TextureWidth(world.Home, world.Moon));
                // A moon of another planet: |1.36e10 - 6.85e10| + 2.7e7 is past one home orbit, so far
                // width 32, times sqrt(5/6).
                Assert.Equal(29, settings.TextureWidth(world.Home, laythe));
                settings.farDistance = 5;
                Assert.Equal(50, settings.TextureWidth(world.Home, laythe));
                settings.sizeScaling = false;
                Assert.Equal(55, settings.TextureWidth(world.Home, laythe));
                settings.distanceScaling = false;
                Assert.Equal(256, settings.TextureWidth(world.Home, laythe));
            }
        }

        [Fact]
        public void TextureWidthClampsItsWidthsAndNeverShrinksBelowTheFarMinimum()
        {
            using (var world = new World())
            {
                var settings = world.Settings;
                settings.nearWidth = 1000;
                settings.farWidth = 2000;
                // Far never exceeds near, so a far planet keeps the clamped near width.
                Assert.Equal(256, settings.TextureWidth(world.Home, world.Far));
                CelestialBody pebble = world.Body("Pebble", world.Home, 5e6, 1, 1);
                settings.nearWidth = 8;
                Assert.Equal(4, settings.TextureWidth(world.Home, pebble));
            }
        }
    }
}
