using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlleTra
{
	// Detects sphere-of-influence encounters of packed vessels moving on rails. Each watched
	// trajectory is a copy of the vessel orbit; the patched conics solver is run on further
	// copies from the cached boundary, so the vessel itself is never changed.
	internal sealed class RailsEncounters
	{
		private sealed class Watch
		{
			public readonly Orbit Trajectory;
			public double LastSeen;
			public double Boundary;
			public CelestialBody Encounter;

			public Watch(Orbit orbit, double now)
			{
				Trajectory = new Orbit(orbit);
				LastSeen = now;
				Boundary = now;
			}

			public void Advance(double time)
			{
				Encounter = null;
				Boundary = time;
			}
		}

		private readonly Dictionary<Guid, Watch> watches
			= new Dictionary<Guid, Watch>();
		private readonly PatchedConics.SolverParameters parameters
			= new PatchedConics.SolverParameters { FollowManeuvers = false };
		private bool loggedSolverFailure;
		private const int MaxSearchWindows = 8;

		public CelestialBody Observe(
			Vessel vessel, double now, Func<CelestialBody, bool> isDiscovered)
		{
			Orbit trajectory = vessel.orbit;
			if (!vessel.packed || trajectory == null || trajectory.referenceBody == null ||
				(vessel.situation != Vessel.Situations.ORBITING &&
				vessel.situation != Vessel.Situations.ESCAPING &&
				vessel.situation != Vessel.Situations.SUB_ORBITAL))
			{
				Forget(vessel);
				return null;
			}
			Watch watch;
			// Time going backwards or any change of orbital elements restarts the search from now.
			if (!watches.TryGetValue(vessel.id, out watch) ||
				now < watch.LastSeen || !SameTrajectory(watch.Trajectory, trajectory))
			{
				watch = new Watch(trajectory, now);
				watches[vessel.id] = watch;
			}
			// A fresh watch has Boundary equal to now, so it searches nothing until a later time;
			// repeated calls at the same time return early.
			if (now == watch.LastSeen && watch.Boundary >= now)
				return null;
			watch.LastSeen = now;

			// Each observation runs at most MaxSearchWindows solver searches, which keeps
			// every update bounded.
			for (int attempt = 0; attempt < MaxSearchWindows; attempt++)
			{
				if (watch.Encounter != null)
				{
					if (watch.Boundary >= now) break;
					CelestialBody body = watch.Encounter;
					double entry = watch.Boundary;
					// Report only an undiscovered body the vessel was actually inside shortly
					// after entry.
					if (!isDiscovered(body) &&
						WasInside(watch.Trajectory, body, entry, now))
					{
						watch.Advance(now);
						return body;
					}
					// Keep a fresh encounter for the next observation; drop it after a second.
					if (now - entry >= 1d)
						watch.Advance(now);
					break;
				}
				if (watch.Boundary > now)
					break;
				double cursor = watch.Boundary;
				if (!CanReachUndiscoveredChild(watch.Trajectory, isDiscovered))
				{
					// No undiscovered child body can be reached: stop searching this trajectory.
					watch.Boundary = double.PositiveInfinity;
					break;
				}
				CalculateNextBoundary(watch, cursor);
				if (watch.Boundary <= cursor)
				{
					// The boundary did not advance; retry from one second later instead of
					// searching the same cursor again.
					watch.Advance(cursor + 1d);
					break;
				}
			}
			return null;
		}

		private void CalculateNextBoundary(Watch watch, double cursor)
		{
			// Never mutate the vessel orbit; the solver works on a copy.
			try
			{
				Orbit cursorOrbit = new Orbit(watch.Trajectory);
				Orbit nextPatch = new Orbit();
				cursorOrbit.UpdateFromUT(cursor);
				cursorOrbit.StartUT = cursor;
				// One period for closed orbits, unbounded for open ones: period 3600 s at cursor
				// 1000 gives EndUT 4600 unless the solver ends the patch earlier.
				cursorOrbit.EndUT = cursorOrbit.eccentricity < 1d
					? cursor + cursorOrbit.period : double.PositiveInfinity;
				bool hasNext = PatchedConics.CalculatePatch.Invoke(
					cursorOrbit, nextPatch, cursor, parameters, null);
				watch.Boundary = double.IsNaN(cursorOrbit.EndUT) ?
					double.PositiveInfinity : cursorOrbit.EndUT;
				if (hasNext && cursorOrbit.patchEndTransition ==
					Orbit.PatchTransitionType.ENCOUNTER)
				{
					watch.Encounter = nextPatch.referenceBody;
				}
				else if (hasNext)
				{
					// Any other transition ends the search on this trajectory.
					watch.Boundary = double.PositiveInfinity;
				}
			}
			catch (Exception ex)
			{
				// Stop searching this trajectory after a solver failure.
				watch.Boundary = double.PositiveInfinity;
				if (!loggedSolverFailure)
				{
					Debug.LogWarning(
						"[Out of focus] On-rails encounter search failed: " + ex);
					loggedSolverFailure = true;
				}
			}
		}

		private static bool CanReachUndiscoveredChild(
			Orbit orbit, Func<CelestialBody, bool> isDiscovered)
		{
			List<CelestialBody> children = orbit.referenceBody.orbitingBodies;
			if (children == null) return false;
			// Widens each child's SOI by 10% for the coarse test, so 100 km becomes 110 km.
			const double childSoiMargin = 1.1;
			foreach (CelestialBody child in children)
			{
				if (child == null || isDiscovered(child) || child.orbit == null ||
					child.sphereOfInfluence <= 0d) continue;
				if (Orbit.PeApIntersects(orbit, child.orbit,
					child.sphereOfInfluence * childSoiMargin))
				{
					return true;
				}
			}
			return false;
		}

		public void Forget(Vessel vessel)
		{
			watches.Remove(vessel.id);
		}

		public void Clear()
		{
			watches.Clear();
		}

		private static bool WasInside(
			Orbit vessel, CelestialBody body, double entry, double now)
		{
			Orbit orbit = body.orbit;
			// Only bodies orbiting the vessel's own reference body are compared, since both
			// positions are relative to that body.
			if (orbit == null || orbit.referenceBody != vessel.referenceBody) return false;
			double soi2 = body.sphereOfInfluence * body.sphereOfInfluence;
			// Sample at most one second after the cached entry, halving the offset each step.
			double span = Math.Min(now - entry, 1d);
			// With a full second available, samples fall at entry plus 1, 0.5, 0.25 s, down to
			// 1/128 s.
			for (int i = 0; i < 8; i++)
			{
				double time = entry + span;
				Vector3d relative = vessel.getRelativePositionAtUT(time) -
					orbit.getRelativePositionAtUT(time);
				if (relative.sqrMagnitude < soi2) return true;
				span *= 0.5;
			}
			return false;
		}

		/// <summary>
		/// Exact equality: any change to the elements, including a burn, counts as a new
		/// trajectory.
		/// </summary>
		private static bool SameTrajectory(Orbit first, Orbit second)
		{
			return first.referenceBody == second.referenceBody &&
				first.semiMajorAxis == second.semiMajorAxis &&
				first.eccentricity == second.eccentricity &&
				first.inclination == second.inclination &&
				first.LAN == second.LAN &&
				first.argumentOfPeriapsis == second.argumentOfPeriapsis &&
				first.meanAnomalyAtEpoch == second.meanAnomalyAtEpoch &&
				first.epoch == second.epoch;
		}
	}
}
