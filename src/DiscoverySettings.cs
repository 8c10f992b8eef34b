/*
 * Holds the per-game settings shown in the game's options and computes the texture width for an
 * undiscovered body. TextureWidth clamps the near and far widths, blends them by orbital distance
 * from the homeworld in units of its semimajor axis, then optionally narrows the result for bodies
 * smaller than the homeworld.
 */
using System;
using System.Collections.Generic;

namespace AlleTra {
	public sealed class DiscoverySettings : GameParameters.CustomParameterNode {
		internal const string ModName = "Out of focus";
		internal const int MinNear = 8, MaxNear = 256, MinFar = 4, MaxFar = 256;
		internal const int MinDistance = 1, MaxDistance = 20;

		public override string Title { get { return "Planet appearance"; } }
		public override string Section { get { return ModName; } }
		public override string DisplaySection { get { return Section; } }
		public override int SectionOrder { get { return 1; } }
		public override GameParameters.GameMode GameMode { get { return GameParameters.GameMode.ANY; } }
		public override bool HasPresets { get { return false; } }
		/// <summary>
		/// Null when no game is loaded, so callers must check it.
		/// </summary>
		internal static DiscoverySettings Current {
			get { Game game = HighLogic.CurrentGame; return game != null ? game.Parameters.CustomParams<DiscoverySettings>() : null; }
		}

		[GameParameters.CustomParameterUI("Reduce detail on undiscovered bodies")]
		public bool pixelation = true;
		[GameParameters.CustomParameterUI("Smooth undiscovered globes", toolTip = "Replace bumpy map geometry with a smooth sphere until discovery.")]
		public bool simpleSurface = true;
		[GameParameters.CustomParameterUI("Hide undiscovered atmospheres and clouds", toolTip = "Hide the map-view atmosphere and cloud layers until a vessel reaches the body.")]
		public bool hideAtmospheres = true;
		[GameParameters.CustomParameterUI("Blur instead of pixelating", toolTip = "Blend the low-resolution surface colors for a soft telescope image.")]
		public bool blur = true;
		[GameParameters.CustomParameterUI("Reduce resolution with orbital distance")]
		public bool distanceScaling = true;
		[GameParameters.CustomParameterUI("Reduce resolution for smaller bodies", toolTip = "Bodies smaller than the homeworld use fewer pixels at the same orbital distance.")]
		public bool sizeScaling = true;
		[GameParameters.CustomIntParameterUI("Near texture width", minValue = MinNear, maxValue = MaxNear)]
		public int nearWidth = 256;
		[GameParameters.CustomIntParameterUI("Far texture width", minValue = MinFar, maxValue = MaxFar)]
		public int farWidth = 32;
		[GameParameters.CustomIntParameterUI("Distance to far resolution", minValue = MinDistance, maxValue = MaxDistance,
			toolTip = "Orbital distance measured in multiples of the homeworld's semimajor axis.")]
		public int farDistance = 1;
		[GameParameters.CustomParameterUI("Announce new close-up images")]
		public bool discoveryMessages = true;

		internal int TextureWidth(CelestialBody home, CelestialBody target)
		{
			// Far is capped at near, so distance never widens the texture; near 64 with far 128
			// gives far 64.
			int near = Math.Max(MinNear, Math.Min(MaxNear, nearWidth));
			int far = Math.Min(near, Math.Max(MinFar, Math.Min(MaxFar, farWidth)));
			double width = near;
			// Zero when scaling is off or the homeworld has no usable orbit, which leaves the
			// width at near.
			double universe = distanceScaling && home != null ? Axis(home) : 0.0;
			if (universe > 0.0) {
				double distance = OrbitalDistance(home, target);
				// With near 256, far 32 and farDistance 1, a target a quarter of the home axis
				// away gives t 0.5 and width 144; any distance at or beyond the axis gives 32.
				double t = Math.Sqrt(Math.Min(1.0, distance / (universe * Math.Max(1, farDistance))));
				width += (far - near) * t;
			}
			return sizeScaling && home != null && target != null ? ScaleWidthForRadius(width, home.Radius, target.Radius) : (int)Math.Round(width);
		}

		static int ScaleWidthForRadius(double width, double homeRadius, double targetRadius)
		{
			double ratio = targetRadius / homeRadius;
			// Only shrinks: a body a quarter of home's radius gives factor 0.5, so 144 becomes 72;
			// larger bodies or a zero or infinite home radius keep the width.
			if (homeRadius > 0.0 && ratio > 0.0 && ratio < 1.0 && !double.IsInfinity(homeRadius)) width *= Math.Sqrt(ratio);
			return Math.Max(MinFar, (int)Math.Round(width));
		}

		static double OrbitalDistance(CelestialBody home, CelestialBody target)
		{
			List<CelestialBody> homePath = OrbitPath(home), targetPath = OrbitPath(target);
			int h = homePath.Count - 1, t = targetPath.Count - 1;
			// Bodies whose chains end in different roots get distance zero.
			if (h < 0 || t < 0 || homePath[h] != targetPath[t]) return 0.0;
			// Strips the shared ancestors, leaving h and t on the bodies just below the common
			// ancestor.
			while (h >= 0 && t >= 0 && homePath[h] == targetPath[t]) { h--; t--; }
			double distance = 0.0;
			// Those two bodies add the difference of their axes, and each deeper body adds its own
			// axis: home at 10 around the root and a moon at 1 around a planet at 15 give 5 + 1 =
			// 6.
			if (h >= 0 && t >= 0) distance = Math.Abs(Axis(homePath[h--]) - Axis(targetPath[t--]));
			while (h >= 0) distance += Axis(homePath[h--]);
			while (t >= 0) distance += Axis(targetPath[t--]);
			return distance;
		}
		static List<CelestialBody> OrbitPath(CelestialBody body)
		{
			var path = new List<CelestialBody>();
			// Stops if a body repeats in the chain.
			while (body != null && !path.Contains(body)) { path.Add(body); body = body.referenceBody; }
			return path;
		}
		static double Axis(CelestialBody body)
		{
			// A missing orbit driver or a NaN or infinite axis counts as zero; negative axes use
			// their absolute value.
			Orbit orbit = body.orbitDriver == null ? null : body.orbit;
			return orbit != null && !double.IsNaN(orbit.semiMajorAxis) && !double.IsInfinity(orbit.semiMajorAxis) ?
				Math.Abs(orbit.semiMajorAxis) : 0.0;
		}
	}
}
