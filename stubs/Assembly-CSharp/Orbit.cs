// Stand-in for the game's Orbit, PatchedConics and Vector3d: Kepler motion and a sphere-of-influence search.
using System;
using System.Collections.Generic;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
}

public class Orbit
{
    public enum PatchTransitionType { INITIAL, FINAL, ENCOUNTER, ESCAPE }

    // Angles in degrees.
    public double inclination, eccentricity, semiMajorAxis, LAN, argumentOfPeriapsis;
    // Mean anomaly in radians at time epoch (seconds).
    public double meanAnomalyAtEpoch, epoch;
    public CelestialBody referenceBody;
    public double StartUT, EndUT;
    public PatchTransitionType patchEndTransition;

    // Current state, set by UpdateFromUT: mean and true anomaly in radians, time since periapsis in seconds.
    public double meanAnomaly, trueAnomaly, ObT;

    public Orbit() { }

    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        inclination = inc;
        eccentricity = e;
        semiMajorAxis = sma;
        LAN = lan;
        argumentOfPeriapsis = argPe;
        meanAnomalyAtEpoch = mEp;
        epoch = t;
        referenceBody = body;
    }

    public Orbit(Orbit orbit)
        : this(orbit.inclination, orbit.eccentricity, orbit.semiMajorAxis, orbit.LAN,
            orbit.argumentOfPeriapsis, orbit.meanAnomalyAtEpoch, orbit.epoch, orbit.referenceBody)
    {
        StartUT = orbit.StartUT;
        EndUT = orbit.EndUT;
        patchEndTransition = orbit.patchEndTransition;
    }

    public double period => eccentricity < 1d
        ? 2d * Math.PI * Math.Sqrt(semiMajorAxis * semiMajorAxis * semiMajorAxis / referenceBody.gravParameter)
        : double.PositiveInfinity;

    public double PeR => semiMajorAxis * (1d - eccentricity);
    public double ApR => eccentricity < 1d ? semiMajorAxis * (1d + eccentricity) : double.PositiveInfinity;

    public Vector3d getRelativePositionAtUT(double UT)
    {
        Perifocal(UT, out _, out double px, out double py);
        double d = Math.PI / 180d;
        double cO = Math.Cos(LAN * d), sO = Math.Sin(LAN * d);
        double cw = Math.Cos(argumentOfPeriapsis * d), sw = Math.Sin(argumentOfPeriapsis * d);
        double ci = Math.Cos(inclination * d), si = Math.Sin(inclination * d);
        // Perifocal frame rotated by argument of periapsis, inclination, then longitude of ascending node.
        return new Vector3d(
            (cO * cw - sO * sw * ci) * px + (-cO * sw - sO * cw * ci) * py,
            (sO * cw + cO * sw * ci) * px + (-sO * sw + cO * cw * ci) * py,
            sw * si * px + cw * si * py);
    }

    public void UpdateFromUT(double UT)
    {
        Perifocal(UT, out double m, out double px, out double py);
        double n = Math.Sqrt(referenceBody.gravParameter / Math.Abs(semiMajorAxis * semiMajorAxis * semiMajorAxis));
        meanAnomaly = m;
        trueAnomaly = Math.Atan2(py, px);
        ObT = m / n;
    }

    public static bool PeApIntersects(Orbit a, Orbit b, double threshold)
    {
        // The radial ranges overlap once the gap between them is bridged by threshold.
        return a.PeR - threshold <= b.ApR && b.PeR - threshold <= a.ApR;
    }

    // Mean anomaly (elliptic: in [0, 2pi)) and position in the orbital plane, periapsis along +x.
    private void Perifocal(double UT, out double m, out double px, out double py)
    {
        double a = semiMajorAxis, e = eccentricity;
        double n = Math.Sqrt(referenceBody.gravParameter / Math.Abs(a * a * a));
        m = meanAnomalyAtEpoch + n * (UT - epoch);
        if (e < 1d)
        {
            m -= 2d * Math.PI * Math.Floor(m / (2d * Math.PI));
            // Solve E - e sin E = M; starting from pi converges for any eccentricity.
            double E = e < 0.8 ? m : Math.PI;
            for (int i = 0; i < 100; i++)
            {
                double dE = (E - e * Math.Sin(E) - m) / (1d - e * Math.Cos(E));
                E -= dE;
                if (Math.Abs(dE) < 1e-14) break;
            }
            px = a * (Math.Cos(E) - e);
            py = a * Math.Sqrt(1d - e * e) * Math.Sin(E);
        }
        else
        {
            // Solve e sinh H - H = M (a < 0).
            double H = Math.Sign(m) * Math.Log(2d * Math.Abs(m) / e + 1.8);
            for (int i = 0; i < 100; i++)
            {
                double dH = (e * Math.Sinh(H) - H - m) / (e * Math.Cosh(H) - 1d);
                H -= dH;
                if (Math.Abs(dH) < 1e-14 * Math.Max(1d, Math.Abs(H))) break;
            }
            px = a * (Math.Cosh(H) - e);
            py = -a * Math.Sqrt(e * e - 1d) * Math.Sinh(H);
        }
    }
}

public static class PatchedConics
{
    public class SolverParameters
    {
        public bool FollowManeuvers = true;
    }

    public delegate bool CalculatePatchDelegate(Orbit p, Orbit nextPatch, double startEpoch, SolverParameters pars, CelestialBody targetBody);

    public static CalculatePatchDelegate CalculatePatch = FindTransition;

    // Steps along the patch, sampling the vessel and each child body. Each step is the time the
    // vessel needs, at an upper bound of the relative speed, to reach the nearest boundary, but never
    // less than the time to cross a chord of a tenth of that sphere's diameter, so such a crossing
    // always holds a sample. A crossing found between two samples is refined by bisection.
    private static bool FindTransition(Orbit p, Orbit nextPatch, double startEpoch, SolverParameters pars, CelestialBody targetBody)
    {
        CelestialBody body = p.referenceBody;
        double soi = body.sphereOfInfluence;
        bool boundedSoi = soi > 0d && !double.IsInfinity(soi);
        double vessel = MaxSpeed(p);

        var children = new List<CelestialBody>();
        var speeds = new List<double>();
        double largest = 0d;
        foreach (CelestialBody child in body.orbitingBodies ?? new List<CelestialBody>())
        {
            if (child == null || child.orbit == null || !(child.sphereOfInfluence > 0d)) continue;
            children.Add(child);
            speeds.Add(vessel + MaxSpeed(child.orbit));
            largest = Math.Max(largest, child.orbit.ApR);
        }

        double t = startEpoch;
        double end = double.IsNaN(p.EndUT) ? double.PositiveInfinity : p.EndUT;
        if (double.IsPositiveInfinity(end))
        {
            if (p.eccentricity < 1d) end = t + p.period;
            else if (!boundedSoi) end = children.Count == 0 ? t : CapForOpenOrbit(p, 10d * largest);
        }

        bool[] inside = new bool[children.Count];
        for (int i = 0; i < children.Count; i++) inside[i] = IsInside(p, children[i], t);
        if (boundedSoi && IsOutside(p, soi, t)) return Finish(p, nextPatch, t, body.referenceBody, Orbit.PatchTransitionType.ESCAPE);

        while (t < end)
        {
            double r = p.getRelativePositionAtUT(t).magnitude;
            double step = boundedSoi ? Math.Max((soi - r) / vessel, 0.01 * soi / vessel) : double.PositiveInfinity;
            for (int i = 0; i < children.Count; i++)
            {
                double gap = Math.Abs(Distance(p, children[i], t) - children[i].sphereOfInfluence);
                step = Math.Min(step, Math.Max(gap, 0.2 * children[i].sphereOfInfluence) / speeds[i]);
            }
            double next = Math.Min(t + step, end);

            double first = double.PositiveInfinity;
            CelestialBody entered = null;
            for (int i = 0; i < children.Count; i++)
            {
                CelestialBody child = children[i];
                bool now = IsInside(p, child, next);
                if (now && !inside[i])
                {
                    double entry = Bisect(t, next, x => IsInside(p, child, x));
                    if (entry < first) { first = entry; entered = child; }
                }
                inside[i] = now;
            }
            if (boundedSoi && IsOutside(p, soi, next))
            {
                double exit = Bisect(t, next, x => IsOutside(p, soi, x));
                if (exit < first) return Finish(p, nextPatch, exit, body.referenceBody, Orbit.PatchTransitionType.ESCAPE);
            }
            if (entered != null) return Finish(p, nextPatch, first, entered, Orbit.PatchTransitionType.ENCOUNTER);
            t = next;
        }
        p.patchEndTransition = Orbit.PatchTransitionType.FINAL;
        return false;
    }

    private static bool Finish(Orbit p, Orbit nextPatch, double time, CelestialBody next, Orbit.PatchTransitionType transition)
    {
        p.EndUT = time;
        p.patchEndTransition = transition;
        nextPatch.referenceBody = next;
        nextPatch.StartUT = time;
        return true;
    }

    private static double Distance(Orbit p, CelestialBody child, double t)
    {
        return (p.getRelativePositionAtUT(t) - child.orbit.getRelativePositionAtUT(t)).magnitude;
    }

    private static bool IsInside(Orbit p, CelestialBody child, double t)
    {
        return Distance(p, child, t) < child.sphereOfInfluence;
    }

    private static bool IsOutside(Orbit p, double soi, double t)
    {
        return p.getRelativePositionAtUT(t).magnitude > soi;
    }

    // The condition is false at lo and true at hi; returns the first time known to hold it.
    private static double Bisect(double lo, double hi, Func<double, bool> condition)
    {
        for (int i = 0; i < 200 && hi - lo > 1e-3; i++)
        {
            double mid = 0.5 * (lo + hi);
            if (condition(mid)) hi = mid; else lo = mid;
        }
        return hi;
    }

    // Speed at periapsis, the highest speed on the orbit (vis-viva).
    private static double MaxSpeed(Orbit o)
    {
        return Math.Sqrt(o.referenceBody.gravParameter * (2d / o.PeR - 1d / o.semiMajorAxis));
    }

    // For a hyperbolic orbit: periapsis time plus three times the time from periapsis to radius.
    private static double CapForOpenOrbit(Orbit p, double radius)
    {
        double a = p.semiMajorAxis, e = p.eccentricity;
        double n = Math.Sqrt(p.referenceBody.gravParameter / Math.Abs(a * a * a));
        double coshH = Math.Max(1d, (1d - radius / a) / e);
        double H = Math.Log(coshH + Math.Sqrt(coshH * coshH - 1d));
        double periapsisTime = p.epoch - p.meanAnomalyAtEpoch / n;
        return periapsisTime + 3d * (e * Math.Sinh(H) - H) / n;
    }
}
