/*
 * Checks that a vessel on rails, seen only at a few set times, still discovers a body whose sphere
 * of influence its orbit passed through between two observed frames. It also checks that a miss or
 * an already discovered body posts nothing.
 */
using System;
using Xunit;

namespace OutOfFocus.Tests
{
    public class RailsEncounterTests
    {
        // A transfer from a 700 km periapsis at t = 5000 s to the moon's orbit, timed to meet the moon
        // at apoapsis; it enters the moon's sphere of influence near t = 24 900 s.
        static Orbit Transfer(World world, double turn = 0)
        {
            // Worked: the semi-major axis is (7e5 + 1.2e7) / 2 = 6.35e6 m and the eccentricity
            // (1.2e7 − 7e5) / (1.2e7 + 7e5) ≈ 0.89. half is half the period, the time from
            // periapsis to apoapsis, and moonRate is the angular rate of a circular orbit at the
            // apoapsis radius.
            double mu = world.Home.gravParameter, peri = 7e5, apo = 1.2e7, axis = (peri + apo) / 2;
            double half = Math.PI * Math.Sqrt(axis * axis * axis / mu), moonRate = Math.Sqrt(mu / (apo * apo * apo));
            // The argument is moonRate × (5000 + half), the moon's angle at arrival, less 180°
            // because apoapsis lies opposite periapsis, all in degrees. turn rotates the ellipse,
            // and 90° makes it miss.
            double argumentOfPeriapsis = (moonRate * (5000 + half) - Math.PI) * 180 / Math.PI + turn;
            return new Orbit(0, (apo - peri) / (apo + peri), axis, 0, argumentOfPeriapsis, 0, 5000, world.Home);
        }

        static Vessel Packed(World world, Orbit orbit)
        {
            Vessel vessel = world.Vessel("Probe", world.Home);
            vessel.orbitDriver.orbit = orbit;
            // No event changes this vessel's sphere of influence, so a discovery has to come from
            // the frames alone.
            vessel.packed = true;
            return vessel;
        }

        static void ObserveAt(params double[] times)
        {
            foreach (double time in times)
            {
                // Going from 5010 to 30000 s skips the entry near 24 900 s, so the encounter must
                // be found between two frames.
                Planetarium.fetch.time = time;
                UnityEngine.Host.RunFrame();
            }
        }

        [Fact]
        public void APackedVesselThatPassedThroughTheMoonsSphereDiscoversAndAnnouncesIt()
        {
            using (var world = new World(GameScenes.SPACECENTER))
            {
                world.Start();
                Packed(world, Transfer(world));
                ObserveAt(5010, 30000);
                Assert.Equal(new[] { "First close-up images of Mun" }, ScreenMessages.Posted);
            }
        }

        [Fact]
        public void AMissOrAnAlreadyDiscoveredMoonIsNotAnnounced()
        {
            using (var world = new World(GameScenes.SPACECENTER))
            {
                world.Start();
                // Apoapsis is 3e6 × 1.2 = 3.6e6 m, far inside the moon's orbit at 1.2e7 m.
                Vessel low = Packed(world, new Orbit(0, .2, 3e6, 0, 0, 0, 0, world.Home));
                Vessel wide = Packed(world, Transfer(world, 90));
                ObserveAt(5010, 30000, 60000);
                Assert.Empty(ScreenMessages.Posted);

                FlightGlobals.Vessels.Remove(low);
                FlightGlobals.Vessels.Remove(wide);
                var saved = new ConfigNode("SCENARIO");
                saved.AddValue("discoveredBody", "Mun");
                world.Scenario.OnLoad(saved);
                // Mun is loaded as discovered, so the same hit as in the first test must stay
                // silent.
                Packed(world, Transfer(world));
                ObserveAt(5010, 30000);
                Assert.Empty(ScreenMessages.Posted);
            }
        }
    }
}
