// Stand-in for the game's API: a two-body conic (ellipse or hyperbola) in one inertial,
// right-handed frame, and the game's patched-conic prediction of where a path changes sphere of
// influence. Inclination is the angle between r x v and +Z.
using System;

public class Orbit
{
    public enum PatchTransitionType { INITIAL, FINAL, ENCOUNTER, ESCAPE, MANEUVER, IMPACT }

    public CelestialBody referenceBody;
    public double eccentricity, inclination, semiMajorAxis, period;
    public double StartUT, EndUT = double.PositiveInfinity;
    public PatchTransitionType patchEndTransition = PatchTransitionType.FINAL;
    public Orbit nextPatch;

    double mu, epoch, meanAnomalyAtEpoch, meanMotion;
    Vector3d P, Q;           // unit vectors toward periapsis and 90 degrees ahead of it
    double spin;             // a point on the surface: the body's spin rate about +Z (rad/s)
    Vector3d surfacePoint;

    public Orbit() { }

    /// <summary>From elements: angles in degrees, mean anomaly at epoch in radians.</summary>
    public Orbit(double inc, double e, double sma, double lan, double argPe, double mEp, double t, CelestialBody body)
    {
        double i = inc * Math.PI / 180, O = lan * Math.PI / 180, w = argPe * Math.PI / 180;
        double cO = Math.Cos(O), sO = Math.Sin(O), cw = Math.Cos(w), sw = Math.Sin(w), ci = Math.Cos(i), si = Math.Sin(i);
        P = new Vector3d(cO * cw - sO * sw * ci, sO * cw + cO * sw * ci, sw * si);
        Q = new Vector3d(-cO * sw - sO * cw * ci, -sO * sw + cO * cw * ci, cw * si);
        Set(body, e, sma, mEp, t);
        inclination = inc;
        StartUT = t;
    }

    /// <summary>A point on the body's equator at this longitude, carried round by its spin.</summary>
    public static Orbit OnSurface(CelestialBody body, double longitudeDeg, double UT)
    {
        double l = longitudeDeg * Math.PI / 180, w = 2 * Math.PI / body.rotationPeriod;
        Vector3d r = new Vector3d(Math.Cos(l), Math.Sin(l), 0) * body.Radius;
        Orbit o = new Orbit();
        o.UpdateFromStateVectors(r, Vector3d.Cross(new Vector3d(0, 0, w), r), body, UT);
        o.spin = w;
        o.surfacePoint = r;
        return o;
    }

    public double PeR => semiMajorAxis * (1 - eccentricity);
    public double ApR => semiMajorAxis * (1 + eccentricity);
    public double PeA => PeR - referenceBody.Radius;
    public double ApA => ApR - referenceBody.Radius;

    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
    {
        double m = refBody.gravParameter, r = pos.magnitude;
        Vector3d h = Vector3d.Cross(pos, vel);
        Vector3d eVec = (pos * (vel.sqrMagnitude - m / r) - vel * Vector3d.Dot(pos, vel)) / m;
        double e = eVec.magnitude;
        double a = -m / (2 * (vel.sqrMagnitude / 2 - m / r));
        Vector3d hn = h.normalized;
        P = e > 1e-11 ? eVec / e : pos / r;
        Q = Vector3d.Cross(hn, P);
        double nu = Math.Atan2(Vector3d.Dot(pos, Q), Vector3d.Dot(pos, P));
        double mEp;
        if (e < 1)
        {
            double E = Math.Atan2(Math.Sqrt(1 - e * e) * Math.Sin(nu), e + Math.Cos(nu));
            mEp = E - e * Math.Sin(E);
        }
        else
        {
            double H = Asinh(Math.Sqrt(e * e - 1) * Math.Sin(nu) / (1 + e * Math.Cos(nu)));
            mEp = e * Math.Sinh(H) - H;
        }
        Set(refBody, e, a, mEp, UT);
        inclination = Math.Acos(Math.Max(-1, Math.Min(1, hn.z))) * 180 / Math.PI;
        StartUT = UT;
        spin = 0;
    }

    void Set(CelestialBody body, double e, double a, double mEp, double t)
    {
        referenceBody = body;
        mu = body.gravParameter;
        eccentricity = e;
        semiMajorAxis = a;
        meanAnomalyAtEpoch = mEp;
        epoch = t;
        meanMotion = Math.Sqrt(mu / Math.Abs(a * a * a));
        period = e < 1 ? 2 * Math.PI / meanMotion : double.PositiveInfinity;
        EndUT = double.PositiveInfinity;
        patchEndTransition = PatchTransitionType.FINAL;
        nextPatch = null;
    }

    static double Asinh(double x) => Math.Log(x + Math.Sqrt(x * x + 1));

    // Eccentric (ellipse) or hyperbolic anomaly at UT, from Kepler's equation by Newton's method.
    double Anomaly(double UT)
    {
        double e = eccentricity, M = meanAnomalyAtEpoch + meanMotion * (UT - epoch);
        if (e < 1)
        {
            M = M - 2 * Math.PI * Math.Floor((M + Math.PI) / (2 * Math.PI));
            double E = e < 0.8 ? M : (M < 0 ? -Math.PI : Math.PI);
            for (int i = 0; i < 60; i++)
            {
                double d = (E - e * Math.Sin(E) - M) / (1 - e * Math.Cos(E));
                E -= d;
                if (Math.Abs(d) < 1e-15) break;
            }
            return E;
        }
        double H = Math.Sign(M) * Math.Log(2 * Math.Abs(M) / e + 1.8);
        for (int i = 0; i < 100; i++)
        {
            double d = (e * Math.Sinh(H) - H - M) / (e * Math.Cosh(H) - 1);
            H -= d;
            if (Math.Abs(d) < 1e-15 * Math.Max(1, Math.Abs(H))) break;
        }
        return H;
    }

    public Vector3d getRelativePositionAtUT(double UT)
    {
        if (spin != 0) return Turn(UT);
        double e = eccentricity, a = semiMajorAxis, E = Anomaly(UT);
        if (e < 1) return P * (a * (Math.Cos(E) - e)) + Q * (a * Math.Sqrt(1 - e * e) * Math.Sin(E));
        return P * (-a * (e - Math.Cosh(E))) + Q * (-a * Math.Sqrt(e * e - 1) * Math.Sinh(E));
    }

    public Vector3d getOrbitalVelocityAtUT(double UT)
    {
        if (spin != 0) return Vector3d.Cross(new Vector3d(0, 0, spin), Turn(UT));
        double e = eccentricity, a = semiMajorAxis, E = Anomaly(UT);
        if (e < 1)
        {
            double Ed = meanMotion / (1 - e * Math.Cos(E));
            return P * (-a * Math.Sin(E) * Ed) + Q * (a * Math.Sqrt(1 - e * e) * Math.Cos(E) * Ed);
        }
        double Hd = meanMotion / (e * Math.Cosh(E) - 1);
        return P * (a * Math.Sinh(E) * Hd) + Q * (-a * Math.Sqrt(e * e - 1) * Math.Cosh(E) * Hd);
    }

    Vector3d Turn(double UT)
    {
        double t = spin * (UT - epoch), c = Math.Cos(t), s = Math.Sin(t);
        return new Vector3d(surfacePoint.x * c - surfacePoint.y * s, surfacePoint.x * s + surfacePoint.y * c, surfacePoint.z);
    }

    // First time after StartUT at which the path, going outward, reaches radius R.
    double TimeAtRadius(double R)
    {
        double e = eccentricity, a = semiMajorAxis, x = (1 - R / a) / e, M;
        if (e < 1)
        {
            double E = Math.Acos(Math.Max(-1, Math.Min(1, x)));
            M = E - e * Math.Sin(E);
        }
        else
        {
            double H = Math.Log(x + Math.Sqrt(Math.Max(0, x * x - 1)));
            M = e * Math.Sinh(H) - H;
        }
        double t = epoch + (M - meanAnomalyAtEpoch) / meanMotion;
        if (e < 1)
            while (t < StartUT) t += period;
        return Math.Max(t, StartUT);
    }

    /// <summary>The game's patched conics: from StartUT, where the path first enters the sphere of
    /// influence of a body orbiting referenceBody, or leaves referenceBody's own, the patch ends
    /// and nextPatch goes on from there, up to depth patches in all.</summary>
    public void Predict(int depth)
    {
        patchEndTransition = PatchTransitionType.FINAL;
        nextPatch = null;
        EndUT = double.PositiveInfinity;
        if (depth <= 1 || spin != 0) return;
        CelestialBody body = referenceBody;
        double soi = body.sphereOfInfluence;
        bool escapes = !(eccentricity < 1 && ApR < soi) && !double.IsInfinity(soi);
        double tEscape = escapes ? TimeAtRadius(soi) : double.PositiveInfinity;
        double tEnd = escapes ? tEscape : eccentricity < 1 ? StartUT + period : StartUT + 3e8;

        double tHit = double.PositiveInfinity;
        CelestialBody hit = null;
        foreach (CelestialBody c in body.orbitingBodies)
        {
            double t = Entry(c, StartUT, Math.Min(tEnd, tHit));
            if (t < tHit) { tHit = t; hit = c; }
        }
        Vector3d r, v;
        if (hit != null)
        {
            EndUT = tHit;
            patchEndTransition = PatchTransitionType.ENCOUNTER;
            r = getRelativePositionAtUT(tHit) - hit.orbit.getRelativePositionAtUT(tHit);
            v = getOrbitalVelocityAtUT(tHit) - hit.orbit.getOrbitalVelocityAtUT(tHit);
            body = hit;
        }
        else if (escapes && body.referenceBody != null)
        {
            EndUT = tEscape;
            patchEndTransition = PatchTransitionType.ESCAPE;
            r = getRelativePositionAtUT(tEscape) + body.orbit.getRelativePositionAtUT(tEscape);
            v = getOrbitalVelocityAtUT(tEscape) + body.orbit.getOrbitalVelocityAtUT(tEscape);
            body = body.referenceBody;
        }
        else return;
        nextPatch = new Orbit();
        nextPatch.UpdateFromStateVectors(r, v, body, EndUT);
        nextPatch.Predict(depth - 1);
    }

    // First entry into c's sphere of influence in (t0, t1]: sampled, with each near pass between
    // samples refined, then the crossing bisected. A path that starts inside must leave first.
    double Entry(CelestialBody c, double t0, double t1)
    {
        const int N = 2000;
        double soi = c.sphereOfInfluence;
        Func<double, double> gap = t => (getRelativePositionAtUT(t) - c.orbit.getRelativePositionAtUT(t)).magnitude - soi;
        bool armed = gap(t0) > 0;
        double tA = t0, gA = gap(t0), tB = t0, gB = gA;
        for (int k = 1; k <= N; k++)
        {
            double t = t0 + (t1 - t0) * k / N, g = gap(t);
            if (!armed) { armed = g > 0; }
            else if (g <= 0) return Bisect(gap, tB, t);
            else if (k > 1 && gB < gA && gB < g && gB < soi * 2)
            {
                double tm = Minimum(gap, tA, t);
                if (gap(tm) <= 0) return Bisect(gap, tA, tm);
            }
            tA = tB; gA = gB; tB = t; gB = g;
        }
        return double.PositiveInfinity;
    }

    static double Bisect(Func<double, double> g, double outside, double inside)
    {
        for (int i = 0; i < 60; i++)
        {
            double mid = 0.5 * (outside + inside);
            if (g(mid) > 0) outside = mid; else inside = mid;
        }
        return inside;
    }

    static double Minimum(Func<double, double> g, double lo, double hi)
    {
        const double phi = 0.6180339887498949;
        for (int i = 0; i < 60; i++)
        {
            double x1 = hi - phi * (hi - lo), x2 = lo + phi * (hi - lo);
            if (g(x1) < g(x2)) hi = x2; else lo = x1;
        }
        return 0.5 * (lo + hi);
    }
}
