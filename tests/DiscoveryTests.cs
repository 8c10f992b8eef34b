/*
 * Drives the discovery scenario through World and Host frames and reads the result back the way a
 * save does. The scenario writes its set into a node as discoveredBody values, and announcements
 * collect in ScreenMessages.Posted. The cases cover discovery during a frame, sphere-of-influence
 * changes in flight, and saving and loading the set.
 */
using UnityEngine;
using Xunit;

namespace OutOfFocus.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// Returns the values in the order OnSave wrote them, so the asserts below also check that
        /// the names come out sorted.
        /// </summary>
        static string[] Saved(World world)
        {
            var node = new ConfigNode("SCENARIO");
            world.Scenario.OnSave(node);
            return node.GetValues("discoveredBody");
        }

        [Fact]
        public void LateUpdateDiscoversHomeAndVesselBodiesSilentlyButNotDebrisDroppedOrDead()
        {
            using (var world = new World(GameScenes.SPACECENTER))
            {
                world.Vessel("Probe", world.Moon);
                world.Vessel("Stage", world.Far, VesselType.Debris);
                world.Vessel("Fairing", world.Sun, VesselType.DroppedPart);
                world.Vessel("Wreck", world.Far).state = Vessel.State.DEAD;
                // Start comes after the vessels exist and a single frame runs. Debris, a dropped
                // part and a dead vessel add nothing, while Kerbin is saved though no vessel is
                // there.
                world.Start();
                Host.RunFrame();
                // Saving observes vessels again, so they leave first: what is saved is what the frame found.
                FlightGlobals.Vessels.Clear();
                Assert.Equal(new[] { "Kerbin", "Mun" }, Saved(world));
                Assert.Empty(ScreenMessages.Posted);
            }
        }

        [Fact]
        public void SoiChangeAnnouncesTheFirstArrivalOnce()
        {
            using (var world = new World(GameScenes.FLIGHT))
            {
                world.Start();
                Vessel ship = world.Vessel("Ship", world.Home);
                // The ship goes into the moon's sphere, back home, then into the moon's sphere
                // again; only the first entry posts a message.
                World.ChangeSoi(ship, world.Home, world.Moon);
                World.ChangeSoi(ship, world.Moon, world.Home);
                World.ChangeSoi(ship, world.Home, world.Moon);
                Assert.Equal(new[] { "First close-up images of Mun" }, ScreenMessages.Posted);
            }
        }

        [Fact]
        public void SoiChangeStaysSilentForTheHomeworldAndWithMessagesOff()
        {
            using (var world = new World(GameScenes.FLIGHT))
            {
                world.Start();
                Vessel ship = world.Vessel("Ship", world.Moon);
                // No frame has run since the ship appeared at the moon, and Mun is absent from the
                // save, so only the body entered counts, not the one left. With messages off, Jool
                // is still recorded.
                World.ChangeSoi(ship, world.Moon, world.Home);
                world.Settings.discoveryMessages = false;
                World.ChangeSoi(ship, world.Home, world.Far);
                Assert.Empty(ScreenMessages.Posted);
                FlightGlobals.Vessels.Clear();
                Assert.Equal(new[] { "Jool", "Kerbin" }, Saved(world));
            }
        }

        [Fact]
        public void SaveWritesSortedUniqueNamesAndLoadReplacesTheSetSkippingEmptyValues()
        {
            using (var world = new World(GameScenes.SPACECENTER))
            {
                var saved = new ConfigNode("SCENARIO");
                foreach (string name in new[] { "Mun", "", "Eve", "Mun" }) saved.AddValue("discoveredBody", name);
                world.Start(saved);
                var node = new ConfigNode("SCENARIO");
                node.AddValue("discoveredBody", "Stale");
                world.Scenario.OnSave(node);
                // Stale is gone, so OnSave replaces the node's values; the empty name and the
                // second Mun are dropped and Kerbin is added.
                Assert.Equal(new[] { "Eve", "Kerbin", "Mun" }, node.GetValues("discoveredBody"));

                var other = new ConfigNode("SCENARIO");
                other.AddValue("discoveredBody", "Jool");
                // Loading again drops Eve and Mun instead of merging, yet Kerbin stays.
                world.Scenario.OnLoad(other);
                Assert.Equal(new[] { "Jool", "Kerbin" }, Saved(world));
            }
        }
    }
}
