/*
 * Works out transfer windows between two orbits and draws one warp-to row of the window, and holds
 * the window's fields and row types. FindWindow scans forward over about one synodic period for
 * the departure time where Mismatch crosses zero, then bisects it. Mismatch models each departure
 * as a half-ellipse that reaches the target's radius, and PhaseDeg reports the phase angle at that
 * departure and at the current time. DrawWtRow edits the static input strings in place and passes
 * a clicked warp to Defer as a closure. MakeIcon paints the toolbar texture pixel by pixel through
 * Over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace TransferWarp
{
    // Shared logic + window for both scenes.
    public abstract partial class TransferWarpBase : MonoBehaviour
    {
        /// <summary>
        /// Starts only 10 px tall; the width comes from WindowWidth.
        /// </summary>
        private Rect win = new Rect(220f, 120f, WindowWidth, 10f);
        private readonly List<Action> pending = new List<Action>();

        private void DrawWtRow(WtRow r)
        {
            // Rows with an `input` value get unit-labelled text boxes instead of a detail label.
            // Each NumBox result is written back to a static field, so typed values survive
            // redraws.
            GUILayout.BeginHorizontal();
            GUILayout.Label(r.name, Ui.Label, GUILayout.Width(176f));
            if (r.input == "set")
            {
                setD = NumBox("tw_set_d", setD, 46f);
                GUILayout.Label("d", Ui.DimLabel, GUILayout.Width(14f));
                setH = NumBox("tw_set_h", setH, 46f);
                GUILayout.Label("h", Ui.DimLabel, GUILayout.Width(14f));
                setM = NumBox("tw_set_m", setM, 46f);
                GUILayout.Label("m", Ui.DimLabel, GUILayout.Width(14f));
            }
            else if (r.input == "date")
            {
                GUILayout.Label("Y", Ui.DimLabel, GUILayout.Width(12f));
                dateY = NumBox("tw_date_y", dateY, 44f);
                GUILayout.Label("D", Ui.DimLabel, GUILayout.Width(12f));
                dateD = NumBox("tw_date_d", dateD, 44f);
                dateH = NumBox("tw_date_h", dateH, 36f);
                GUILayout.Label(":", Ui.DimLabel, GUILayout.Width(8f));
                dateM = NumBox("tw_date_m", dateM, 36f);
            }
            else if (r.input == "orbits")
            {
                orbitsN = NumBox("tw_orbits", orbitsN, 60f);
                GUILayout.Label("orbits", Ui.DimLabel, GUILayout.Width(50f));
            }
            else if (r.input == "met")
            {
                missionDays = NumBox("tw_met_d", missionDays, 46f);
                GUILayout.Label("d", Ui.DimLabel, GUILayout.Width(14f));
                missionHours = NumBox("tw_met_h", missionHours, 46f);
                GUILayout.Label("h", Ui.DimLabel, GUILayout.Width(14f));
                missionMinutes = NumBox("tw_met_m", missionMinutes, 46f);
                GUILayout.Label("m", Ui.DimLabel, GUILayout.Width(14f));
            }
            else if (r.input == "alt")
            {
                altitudeKm = NumBox("tw_alt", altitudeKm, 70f);
                GUILayout.Label("km", Ui.DimLabel, GUILayout.Width(24f));
            }
            else
            {
                // Rows without an editor show the blocking reason if there is one, otherwise the
                // detail text.
                GUILayout.Label(r.why ?? r.detail, Ui.DimLabel, GUILayout.Width(270f));
            }
            GUILayout.FlexibleSpace();
            // "-" when there is no qualifying event
            GUILayout.Label(double.IsNaN(r.eventUT) ? "-" : FormatShort(r.stopUT - nowUT), Ui.Value,
                GUILayout.Width(118f));
            // The button is live only when there is no window-wide reason, no reason for this row,
            // and an event time exists. The countdown next to it uses stopUT, not eventUT.
            GUI.enabled = wtGlobalWhy == null && r.why == null
                && !double.IsNaN(r.eventUT);
            if (GUILayout.Button("WARP TO", Ui.Button, GUILayout.Width(88f)))
            {
                // Copies stopUT into a local so the deferred closure warps to the value seen at
                // click time.
                double stop = r.stopUT;
                Defer(() => WtWarp(stop));
            }
            // Turns GUI.enabled back on so the controls drawn after this row stay clickable.
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            // Rows with editors have no label slot for the reason, so it is shown on an indented
            // note line below them.
            if (r.input.Length > 0 && r.why != null)
                GUILayout.Label("      " + r.why, Ui.Note);
        }
        // Position at `ut` relative to the orbit's reference body
        private static Vector3d Pos(Orbit o, double ut)
        {
            return o.getRelativePositionAtUT(ut);
        }
        // signed angle a -> b about axis n
        private static double SignedAngle(Vector3d a, Vector3d b, Vector3d n)
        {
            // Neither a nor b needs to be unit length. The cross and dot products both scale by
            // |a||b|, which cancels in Atan2. The result lies in (-π, π] and is positive when b is
            // counterclockwise from a about n.
            Vector3d c = Vector3d.Cross(a, b);
            double sin = Vector3d.Dot(n.normalized, c);
            double cos = Vector3d.Dot(a, b);
            return Math.Atan2(sin, cos);
        }
        // (angle from our position at departure d to the target's at
        // arrival) - pi, for a half-ellipse transfer; tof returns its
        // flight time. 4 iterations refine the arrival radius.
        private static double Mismatch(
            Orbit o, Orbit t, double mu, double d, out double tof)
        {
            Vector3d p0 = Pos(o, d);
            double r1 = p0.magnitude;
            // The first guess for the arrival radius is the target's semi-major axis. Each pass
            // replaces it with the target's actual distance at the predicted arrival time.
            double a = t.semiMajorAxis;
            Vector3d p1 = Vector3d.zero;
            tof = 0;
            for (int i = 0; i < 4; i++)
            {
                // s is the transfer ellipse's semi-major axis, (r1 + r2) / 2, and tof is half that
                // ellipse's period, π·sqrt(s³/mu).
                double s = (r1 + a) / 2;
                tof = Math.PI * Math.Sqrt(s * s * s / mu);
                p1 = Pos(t, d + tof);
                a = p1.magnitude;
            }
            // The orbit normal comes from the position and the displacement one second later, so
            // angles are measured in our direction of motion.
            Vector3d n = Vector3d.Cross(p0, Pos(o, d + 1) - p0);
            // A half-ellipse arrives directly opposite its departure point, so subtracting π gives
            // zero when the target reaches that point just as we do. Worked case: a raw angle of
            // -0.36 rad gives -3.50 rad, which wraps to +2.78 rad.
            double dth = SignedAngle(p0, p1, n) - Math.PI;
            while (dth <= -Math.PI) dth += 2 * Math.PI;
            while (dth > Math.PI) dth -= 2 * Math.PI;
            return dth;
        }
        // the target's angle ahead of us at `ut` (deg), normalized
        // to [0, 360)
        private static double PhaseDeg(Orbit o, Orbit t, double ut)
        {
            Vector3d po = Pos(o, ut);
            Vector3d pt = Pos(t, ut);
            // Uses the same motion-based normal as Mismatch, so "ahead" means ahead along our
            // orbit.
            Vector3d n = Vector3d.Cross(po, Pos(o, ut + 1) - po);
            // The C# % operator keeps the sign, so -90° stays -90° here and the next line turns it
            // into 270°.
            double deg = SignedAngle(po, pt, n) * 180 / Math.PI % 360;
            if (deg < 0) deg += 360;
            return deg;
        }
        // scans 1.1 synodic periods in 900 steps for the first sign
        // change of the mismatch whose both ends stay under 1.5 rad (so
        // the wrap jump is skipped), then bisects it
        private static bool FindWindow(Orbit o, Orbit t, double mu, double now,
            out double departUT, out double travel, out double idealDeg, out double nowDeg)
        {
            departUT = 0; travel = 0; idealDeg = 0; nowDeg = 0;
            double po = o.period, pt = t.period;
            // Non-finite periods, non-positive periods, or periods less than 1 s apart give no
            // usable synodic period. The last case would make the scan span almost infinite.
            if (double.IsNaN(po) || double.IsInfinity(po) ||
                double.IsNaN(pt) || double.IsInfinity(pt)) return false;
            if (po <= 0 || pt <= 0 || Math.Abs(po - pt) < 1) return false;
            // Worked case: periods of 3600 s and 7200 s give a synodic period of 1/(1/3600 −
            // 1/7200) = 7200 s. The span is then 7920 s, scanned in steps of 8.8 s.
            double synodic = 1.0 /
                Math.Abs(1.0 / po - 1.0 / pt);
            double span = synodic * 1.1;
            double step = span
                / 900;
            double time = now, value = Mismatch(o, t, mu, time, out travel);
            for (int i = 1; i <= 900; i++)
            {
                double nextTime = now + i * step;
                double nextVal = Mismatch(o, t, mu, nextTime, out travel);
                // A product of 0 or less means the sign flipped or one end is exactly zero. The
                // wrap from +π to -π also flips the sign, but both of its ends are near π, so the
                // 1.5 rad limit rejects it.
                if (value * nextVal <= 0 &&
                    Math.Abs(value) < 1.5 &&
                    Math.Abs(nextVal) <
                    1.5)
                {
                    double lo = time, hi = nextTime, vLo = value;
                    // Each of the 50 halvings keeps the half whose ends still differ in sign,
                    // which shrinks one 8.8 s step far below a second.
                    for (int it = 0; it < 50; it++)
                    {
                        double mid = (lo + hi) / 2;
                        double vMid = Mismatch(o, t, mu, mid, out travel);
                        if (vLo * vMid <= 0) hi = mid;
                        else { lo = mid; vLo = vMid; }
                    }
                    departUT = (lo + hi) / 2;
                    // Recomputes travel at the midpoint itself, because the last bisection call
                    // left travel set for a different time.
                    Mismatch(o, t, mu, departUT, out travel);
                    idealDeg = PhaseDeg(o, t, departUT);
                    nowDeg = PhaseDeg(o, t, now);
                    return true;
                }
                time = nextTime; value = nextVal;
            }
            return false;
        }
        // "167 d 3 h" - for the window row
        private static string FormatDuration(double seconds)
        {
            // Negative inputs show as "0 d 0 h". Both days and hours are truncated, not rounded.
            if (seconds < 0) seconds = 0;
            double day = DayLength;
            long days = (long)(seconds / day);
            long hours = (long)((seconds - days * day) / 3600);
            return days + " d " + hours + " h";
        }
        // blends c over under by the clamped coverage, opaque result
        private static Color Over(Color under, Color c, float cover)
        {
            // Values of cover at or below 0 keep `under`, and values at or above 1 replace it with
            // c. Alpha is forced to 1, so the result is always opaque.
            cover = Mathf.Clamp01(cover);
            return new Color(
                under.r + (c.r - under.r) * cover,
                under.g + (c.g - under.g) * cover,
                under.b + (c.b - under.b) * cover, 1f);
        }
        // 38px toolbar icon: three orbit rings around a sun, one planet
        // dot on each ring
        private static Texture2D MakeIcon()
        {
            var back = new Color(0.05490196f, 0.05490196f, 0.05490196f, 1f);
            var ringCol = Ui.Orange;
            var sunCol = new Color(1f, 0.82f, 0.35f, 1f);
            float[] radii = { 6.5f, 11.5f, 16.5f };
            float[] angles = { 0.7f, 2.9f, 5.1f };
            float[] sizes = { 1.7f, 2.1f, 2.5f };
            Color[] planetCols =
            {
                new Color(0.6f, 0.8f, 1f, 1f),
                new Color(0.95f, 0.95f, 0.95f, 1f),
                new Color(1f, 0.7f, 0.3f, 1f)
            };
            var tex = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            var colors = new Color32[38 * 38];
            for (int y = 0; y < 38; y++)
                for (int x = 0; x < 38; x++)
                {
                    // Distances are measured from pixel centres, which is why 0.5 is added before
                    // the 18.5 centre offset is subtracted.
                    float dx = x + 0.5f - 18.5f, dy = y + 0.5f - 18.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color col = back;
                    for (int k = 0; k < 3; k++)
                        col = Over(col, ringCol, (1.15f - Mathf.Abs(r - radii[k])) * 0.75f);
                    // The sun is fully opaque within 2.9 px of the centre and fades out by 3.9 px.
                    col = Over(col, sunCol, 3.9f - r);
                    for (int k = 0; k < 3; k++)
                    {
                        float px = 18.5f + radii[k] * Mathf.Cos(angles[k]);
                        float py = 18.5f + radii[k] * Mathf.Sin(angles[k]);
                        float ex = x + 0.5f - px, ey = y + 0.5f - py;
                        // A planet dot is solid out to sizes[k] − 0.5 px from its centre and fades
                        // to nothing at sizes[k] + 0.5 px.
                        col = Over(col, planetCols[k], sizes[k] + 0.5f - Mathf.Sqrt(ex * ex + ey * ey));
                    }
                    // Casting to byte truncates, so a channel of 1.0 becomes 255 and 0.999 becomes
                    // 254.
                    colors[y * 38 + x] = new Color32((byte)(col.r * 255f), (byte)(col.g * 255f), (byte)(col.b * 255f), 255);
                }
            tex.SetPixels32(colors);
            tex.Apply();
            return tex;
        }
        private readonly List<CelestialBody>
            fromList = new List<CelestialBody>(),
            toList = new List<CelestialBody>();
        private readonly List<string>
            fromNames = new List<string>(),
            toNames = new List<string>();
        private string message = "";
        private float lastCalc = -10f;
        private bool dirty = true;

        // which pick-list is open - "" is closed
        private string openDrop = "";

        private readonly List<BodyRow> rows = new List<BodyRow>();

        private string yourMain = "";
        private float lastOrbitCalc = -10f;
        private bool fullPlan = true;
        private readonly List<RvRow> rvRows = new List<RvRow>();
        private string rvActiveName = "";
        private float lastRendezvousCalc = -10f;

        private string searchBody = "";

        private string nodeStatus = "";
        private string nodeWarning = "";
        private readonly List<string[]> nodeRows = new List<string[]>();
        private readonly List<ManeuverNode> madeNodes = new List<ManeuverNode>();
        private readonly Stopwatch slice = Stopwatch.StartNew();

        private readonly List<WtRow> wtRows = new List<WtRow>();
        private string wtStatus = "";
        private float lastWarpToCalc = -10f;
        private float lastWarpCheck = -10f;
        private readonly List<WtObj> wtObjs = new List<WtObj>();
        private readonly List<string> wtMoonNames = new List<string>();
        private readonly List<string> wtPlanetNames = new List<string>();
        private readonly List<string> wtCloseNames = new List<string>();
        private readonly List<string> wtPlaneNames = new List<string>();
        private readonly WtCache eclCache = new WtCache();
        private readonly WtCache conjCache = new WtCache();

        /// <summary>
        /// These input strings are static, so the flight and tracking-station windows share them
        /// and keep the typed text when the window object is replaced.
        /// </summary>
        private static string leadDays = "0";
        private static string leadHours = "6";
        private static string offD = "0";
        private static string offH = "0";
        private static string offM = "5";
        private static string offS = "0";
        private static string setD = "0";
        private static string setH = "1";
        private static string setM = "0";
        private static string dateY = "";
        private static string dateD = "";
        private static string dateH = "0";
        private static string dateM = "0";
        private static string orbitsN = "1";
        private static string missionDays = "0";
        private static string missionHours = "0";
        private static string missionMinutes = "0";
        private static string altitudeKm = "100";
        private static string eclMoon = "";
        private static string conjPlanet = "";
        private static string closeSel = "MY TARGET";
        private static string planeSel = "AUTO (TARGET OR EQUATOR)";

        /// <summary>
        /// One candidate destination with its phase angles, the time until its window, a delta-v
        /// range, and warning flags.
        /// </summary>
        private class BodyRow
        {
            public CelestialBody body;
            public bool incWarn;
            public bool eccWarn;
            public bool available;
            public double idealDeg;
            public double nowDeg;
            public double windowIn;
            public double dvMin;
            public double dvMax;
            public bool dvRetro;
        }

        private class RvRow
        {
            public Vessel vessel;
            public double dist;
            public double relInc;
            public double pe;
            public double ap;
            public double dvEst;
            public string name = "";
            public string type = "";
        }

        private class Approach
        {
            public bool enters;
            public double tCa;
            public double dCa;
            public double tEntry;
            public double rp;
            public double incl;
        }

        private class AimJob
        {
            public Orbit path;
            public Orbit scratch;
            public Orbit post;
            public Orbit hyp;
            public CelestialBody parent;
            public CelestialBody target;
            public Vector3d nRef;
            public double tn;
            public double tCa;
            public bool ok;
            public double xN;
            public double xP;
            public double rp;
            public double incl;
            public Vector3d dirN;
            public Vector3d dirP;
        }

        private class TunePlan
        {
            public bool hasPlane;
            public double tPlane;
            public double xPlane;
            public Vector3d dirPlane;
            public double tn;
            public double xN;
            public double xP;
            public double rp;
            public double incl;
            public double score;
            public Vector3d dirN;
            public Vector3d dirP;
        }

        private class ChildCand
        {
            public double tb;
            public double dv;
            public double rp;
            public double tbStep;
            public double dvStep;
            public bool hit;
        }

        private class TuneResult
        {
            public bool ok;
            public string row = "";
            public string error = "";
        }

        private class RvPlan
        {
            public bool ok;
            public double tb;
            public double tof;
            public double rp;
            public double cost;
            public Vector3d dv1;
            public Vector3d dv2;
            public string error = "";
        }

        private class RvCand
        {
            public double cost;
            public double tb;
            public double tof;
            public int dir;
            public int M;
            public int br;
        }

        private class RvNodeResult
        {
            public bool ok;
            public string row = "";
            public string error = "";
        }

        /// <summary>
        /// One warp-to option. eventUT stays NaN when no qualifying event exists, stopUT is where
        /// the warp halts, a non-null `why` blocks the button, and `input` chooses the editor
        /// DrawWtRow draws.
        /// </summary>
        private class WtRow
        {
            public double stopUT;
            public string why;
            public string group = "";
            public string name = "";
            public string detail = "";
            public string input = "";
            public double eventUT = double.NaN;
        }

        // a point tracked against the sun: a surface spot turning with
        // the body, or an orbit
        private class SunTrack
        {
            public CelestialBody body;
            public Orbit orbit;
            public bool surface;
            public Vector3d n;
            public Vector3d p0;
            public double omega;
            public double t0;

            /// <summary>
            /// A surface point is p0 turned about n by omega·(t − t0). An orbit position is read
            /// directly from the orbit.
            /// </summary>
            public Vector3d Pos(double t)
            {
                return surface
                    ? TransferWarpBase.RotateAbout(p0, n, omega * (t - t0))
                    : orbit.getRelativePositionAtUT(t);
            }

            // surface: height of the sun direction along the position;
            // orbit: 1 on the sunlit side, else distance outside the
            // body's shadow cylinder
            public double Elev(double t)
            {
                Vector3d sun = TransferWarpBase.SunDirection(body, t);
                Vector3d p = Pos(t);
                // Projects the position onto SunDirection, the measure both branches below are
                // built on.
                double along = Vector3d.Dot(p, sun);
                if (surface) return along;
                if (along >= 0) return 1;
                // The perpendicular distance from the sun line minus the body radius is negative
                // inside the shadow cylinder and positive outside it, so its zero marks the shadow
                // edge.
                return (p - sun * along).magnitude - body.Radius;
            }

            public double Overhead(double t)
            {
                // Dot product of the unit position with SunDirection, the largest value when the
                // sun lies straight along the position.
                return Vector3d.Dot(Pos(t).normalized, TransferWarpBase.SunDirection(body, t));
            }
        }

        private class WtObj
        {
            public string name;
            public Orbit orbit;
        }

        /// <summary>
        /// Holds one computed event: its time, reason and detail, plus the key and stamp saved with
        /// it.
        /// </summary>
        private class WtCache
        {
            public double ut;
            public string why;
            public string key = "";
            public float stamp = -100f;
            public string detail = "";
        }
    }
}
