/*
 * Plans maneuvers for the active ship in three groups of code. PlanSiblingRoutine searches
 * departure windows from a body to a sibling that orbits the same parent, checks the ejection
 * burn, sphere-of-influence crossings and optional fine-tune burns, then passes the accepted burn
 * to CreateNodes. The rendezvous code works as follows: RecalculateRendezvous fills the rv*
 * fields, DrawRendezvousMode draws them as a paged list, and button clicks go through Defer to
 * StartRendezvous, which checks the ship and target before running RendezvousSearch and
 * CreateRendezvousNodes as a coroutine. The Lambert helpers give the normalized time of flight,
 * its multi-revolution minimum, a bisection root and the highest usable revolution count. All of
 * these share the searching, searchProgress, nodeStatus and fullPlan fields.
 */
namespace TransferWarp
{
    using System.Collections;
    using UnityEngine;

    public abstract partial class TransferWarpBase : MonoBehaviour
    {
        // ----------------------------------------------------------- PLAN MY ROUTE
        // One transfer-planning search to a sibling body. Up to six candidate
        // windows (departures of origin) are walked in time order from 60 s
        // after now. The first window whose ejection burn works is turned into
        // nodes; otherwise the last reason (or the body whose sphere of
        // influence got in the way) is reported.
        private IEnumerator PlanSiblingRoutine(Vessel v, CelestialBody origin, CelestialBody target)
        {
            // Setting searching first greys out the start buttons (they test !searching) while the
            // search runs. The failure exits below clear it again; the success path leaves it set
            // when it hands over to CreateNodes.
            searching = true;
            searchProgress = 0f;
            // The slice timer is restarted so that SliceDue measures this search's own time. Each
            // loop below yields a frame when SliceDue returns true.
            slice.Reset();
            slice.Start();
            CelestialBody parent = origin.referenceBody;
            Orbit vo = v.orbit;
            double muO = origin.gravParameter;
            double muP = parent.gravParameter;
            double now = Planetarium.GetUniversalTime();
            // No burn is planned earlier than 60 s from now; both burn-time scans skip any time
            // before tMin.
            double tMin = now + 60.0;
            double patchEnd = double.MaxValue;
            // When the ship's current patch ends in a transition later than tMin, burn times are
            // capped 5 s before that end, so no burn falls after the ship has left the patch. For
            // a FINAL patch there is no cap.
            if (vo.patchEndTransition != Orbit.PatchTransitionType.FINAL && vo.EndUT > tMin) patchEnd = vo.EndUT - 5.0;

            double po = origin.orbit.period;
            double pt = target.orbit.period;
            bool periodsOk = po > 0.0 && pt > 0.0 && !double.IsInfinity(po) && !double.IsInfinity(pt);
            // Rejects zero, negative or infinite periods, and periods within 1 s of each other,
            // where the synodic period below would divide by nearly zero.
            if (!periodsOk || System.Math.Abs(po - pt) < 1.0)
            {
                searching = false;
                nodeStatus = "Can't plan a transfer between these two orbits.";
                yield break;
            }
            // Synodic period. Example: po = 100 d and pt = 150 d give 1/|0.01 − 0.00667| = 300 d.
            double syn = 1.0 / System.Math.Abs(1.0 / po - 1.0 / pt);

            // Eight Orbit objects are allocated once and reused for every window. EjectionMiss
            // works in scratch and helio, and pre is read back from helio after the call.
            Orbit scratch = new Orbit();
            Orbit helio = new Orbit();
            Orbit eject = new Orbit();
            Orbit pre = new Orbit();
            Orbit midOrb = new Orbit();
            Orbit post = new Orbit();
            Orbit hyp1 = new Orbit();
            Orbit hyp2 = new Orbit();
            Vector3d nRef = DetectReferenceNormal(scratch, origin);

            // failNote keeps only the latest window's reason. A conflictBody, once set, wins over
            // failNote in the final message even if later windows failed for some other reason.
            string failNote = null;
            CelestialBody conflictBody = null;
            int windowsLooked = 0;
            double searchFrom = tMin;
            bool accepted = false;
            double accTb = 0.0;
            double accDv = 0.0;
            TunePlan accPlan = null;

            // The loop stops after six windows, on the first accepted window, or when FindWindow
            // finds no further window.
            for (int k = 0; k < 6 && !accepted; k++)
            {
                double w, tof, wIdeal, wNow;
                if (!FindWindow(origin.orbit, target.orbit, muP, searchFrom, out w, out tof, out wIdeal, out wNow))
                    break;
                // The next search starts a quarter synodic period past this window, so the
                // following call does not find this window again.
                searchFrom = w + 0.25 * syn;
                windowsLooked++;
                // Inside the loop progress reaches at most 0.95·5/6 ≈ 0.79. It is set to 0.95 on
                // acceptance and to 1 on failure.
                searchProgress = 0.95f * k / 6f;

                Vector3d rOrg = origin.orbit.getRelativePositionAtUT(w);
                Vector3d vOrg = origin.orbit.getOrbitalVelocityAtUT(w);
                double r1 = rOrg.magnitude;
                double r2 = target.orbit.getRelativePositionAtUT(w + tof).magnitude;
                // Vis-viva speed at r1 on a transfer ellipse whose semi-major axis is (r1 + r2)/2.
                // Its excess over origin's speed is the hyperbolic excess speed the ship needs,
                // positive for an outward transfer and negative for an inward one.
                double vTransfer = System.Math.Sqrt(muP * (2.0 / r1 - 2.0 / (r1 + r2)));
                double vInfSigned = vTransfer - vOrg.magnitude;
                double vInf = System.Math.Abs(vInfSigned);
                if (vInf < 5.0)
                {
                    failNote = "These two orbits are too close together for an ejection burn.";
                    continue;
                }

                // Hyperbolic escape: find the burn time on the parking orbit whose
                // outgoing asymptote best matches the needed escape direction.
                Vector3d dHat = vOrg.normalized * (vInfSigned >= 0.0 ? 1.0 : -1.0);
                // The ship's distance from origin at the window time is taken as the periapsis
                // radius of the escape hyperbola.
                double rb0 = vo.getRelativePositionAtUT(w).magnitude;
                // aH = μ/v∞² is the hyperbola's semi-major axis magnitude, and e0 = 1 + rp·v∞²/μ
                // is its eccentricity for periapsis rp = rb0.
                double aH = muO / (vInf * vInf);
                double e0 = 1.0 + rb0 * vInf * vInf / muO;
                // Solves r = aH(e0·coshF − 1) for coshF at the sphere-of-influence radius. Since
                // e0 = 1 + rb0/aH, coshF < 1 exactly when rb0 is larger than the sphere of
                // influence.
                double coshF = (origin.sphereOfInfluence / aH + 1.0) / e0;
                if (coshF < 1.0)
                {
                    failNote = "Your orbit is too high for an ejection burn.";
                    continue;
                }
                // acosh(coshF) written with a logarithm.
                double fH = System.Math.Log(coshF + System.Math.Sqrt(coshF * coshF - 1.0));
                // Hyperbolic Kepler equation: the time from periapsis out to the
                // sphere-of-influence edge. Burning tFlight before w makes the ship leave the
                // sphere at the window time.
                double tFlight = (e0 * System.Math.Sinh(fH) - fH) * System.Math.Sqrt(aH * aH * aH / muO);
                double tbT = w - tFlight;
                // The step is 1/2000 of the parking period, but at least 1 s, so the one-period
                // scan takes about 2000 samples.
                double scanStep = System.Math.Max(1.0, vo.period / 2000.0);
                // bestErr starts at 10 rad, above any angle, so the scan keeps its best alignment;
                // if no time is scanned, tb0 stays at tbT and the later threshold test rejects the window.
                double bestErr = 10.0;
                double tb0 = tbT;
                // Scans one full parking-orbit period centred on tbT, for every phase of the
                // orbit.
                for (double tbs = tbT - vo.period / 2.0; tbs <= tbT + vo.period / 2.0; tbs += scanStep)
                {
                    if (tbs < tMin || tbs > patchEnd) continue;
                    Vector3d rr = vo.getRelativePositionAtUT(tbs);
                    Vector3d vv = vo.getOrbitalVelocityAtUT(tbs);
                    // For a burn at this point, the hyperbola's eccentricity uses the current
                    // radius as periapsis. The outgoing asymptote lies at true anomaly acos(−1/e)
                    // from periapsis; for example, e = 2 gives 120°.
                    double ecc = 1.0 + rr.magnitude * vInf * vInf / muO;
                    double nu = System.Math.Acos(-1.0 / ecc);
                    Vector3d u = rr.normalized;
                    // nrm is the orbit normal and ahead is the in-plane direction of motion at
                    // right angles to u. Rotating u by nu toward ahead gives the asymptote
                    // direction.
                    Vector3d nrm = Vector3d.Cross(u, vv.normalized).normalized;
                    Vector3d ahead = Vector3d.Cross(nrm, u);
                    Vector3d asym = u * System.Math.Cos(nu) + ahead * System.Math.Sin(nu);
                    // The dot product is clamped into [-1, 1] so that rounding cannot make Acos
                    // return NaN.
                    double err = System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, Vector3d.Dot(asym, dHat))));
                    if (err < bestErr)
                    {
                        bestErr = err;
                        tb0 = tbs;
                    }
                    if (SliceDue()) yield return null;
                }
                // 0.35 rad is about 20°. Any window whose best alignment is worse than that is
                // dropped.
                if (bestErr > 0.35)
                {
                    failNote = "Your orbit can't line up with the escape direction (check its direction and tilt).";
                    continue;
                }

                // Refine: around the best burn time, bisect the prograde dv so the
                // ejection path passes the target.
                Vector3d rS = vo.getRelativePositionAtUT(tb0);
                double speedS = vo.getOrbitalVelocityAtUT(tb0).magnitude;
                // Starting guess: the prograde speed change that raises the speed to the
                // hyperbola's periapsis speed sqrt(v∞² + 2μ/r).
                double dv0 = System.Math.Sqrt(vInf * vInf + 2.0 * muO / rS.magnitude) - speedS;
                // The time span given to EjectionMiss, 70% beyond the window's time of flight. The
                // winner's span is later reused for AnalyzeApproach.
                double horizon = tof * 1.7;
                // These track the best candidate so far. wHave means any candidate converged, wEnc
                // means one reaches within 90% of the target's sphere of influence, and wOut is
                // the smallest miss seen.
                bool wHave = false;
                bool wEnc = false;
                double wDv = 0.0;
                double wTb = 0.0;
                double wOut = double.MaxValue;
                double wHor = 0.0;
                // Try seven burn times, ±3 scan steps around the best one. Each gets a bracket of
                // dv0 ± 100 m/s, and the time is used only if the miss distance changes sign
                // across that bracket.
                for (int off = -3; off <= 3; off++)
                {
                    double tb = tb0 + off * scanStep;
                    if (tb < tMin || tb > patchEnd) continue;
                    Vector3d r = vo.getRelativePositionAtUT(tb);
                    Vector3d vel = vo.getOrbitalVelocityAtUT(tb);
                    double speed = vel.magnitude;
                    double lo = dv0 - 100.0;
                    double hi = dv0 + 100.0;
                    double mLo, oLo;
                    bool okLo = EjectionMiss(scratch, helio, r, vel, speed, tb, lo, origin, target, parent, horizon, out mLo, out oLo);
                    double mHi, oHi;
                    bool okHi = EjectionMiss(scratch, helio, r, vel, speed, tb, hi, origin, target, parent, horizon, out mHi, out oHi);
                    if (SliceDue()) yield return null;
                    // Bisection needs both ends to evaluate and the miss to change sign, that is,
                    // a product of at most zero.
                    if (!(okLo && okHi) || mLo * mHi > 0.0) continue;

                    // broke marks a failed evaluation inside the bisection, and the candidate time
                    // is then dropped.
                    bool broke = false;
                    // Sixteen halvings shrink the 200 m/s bracket to 1/65536 of its width.
                    for (int it = 0; it < 16; it++)
                    {
                        double mid = 0.5 * (lo + hi);
                        double mMid, oMid;
                        if (!EjectionMiss(scratch, helio, r, vel, speed, tb, mid, origin, target, parent, horizon, out mMid, out oMid))
                        {
                            broke = true;
                            break;
                        }
                        // Keeps the half whose ends still have opposite signs, so the root always
                        // stays inside [lo, hi].
                        if (mLo * mMid <= 0.0)
                        {
                            hi = mid;
                            mHi = mMid;
                        }
                        else
                        {
                            lo = mid;
                            mLo = mMid;
                        }
                        if (SliceDue()) yield return null;
                    }
                    if (broke) continue;

                    // Midpoint of the final bracket, which is about 200/65536 ≈ 0.003 m/s wide.
                    double dv = 0.5 * (lo + hi);
                    double mi, mo;
                    if (!EjectionMiss(scratch, helio, r, vel, speed, tb, dv, origin, target, parent, horizon, out mi, out mo)) continue;
                    wHave = true;
                    // The second EjectionMiss output is compared with 90% of the target's
                    // sphere-of-influence radius to decide an encounter.
                    bool encounter = System.Math.Abs(mo) < target.sphereOfInfluence * 0.9;
                    // An encounter always beats a non-encounter, and among encounters the smaller
                    // |dv| wins. A non-encounter replaces the best only while none encounters and
                    // its |mo| is smaller.
                    if (encounter && (!wEnc || System.Math.Abs(dv) < System.Math.Abs(wDv)))
                    {
                        wEnc = true;
                        wDv = dv;
                        wTb = tb;
                        wOut = System.Math.Abs(mo);
                        wHor = horizon;
                    }
                    else if (!wEnc && System.Math.Abs(mo) < wOut)
                    {
                        wDv = dv;
                        wTb = tb;
                        wOut = System.Math.Abs(mo);
                        wHor = horizon;
                    }
                }
                if (!wHave)
                {
                    failNote = "No ejection burn lines up with " + target.bodyName + ".";
                    continue;
                }

                Vector3d rBurn = vo.getRelativePositionAtUT(wTb);
                Vector3d vBurn = vo.getOrbitalVelocityAtUT(wTb);
                double spBurn = vBurn.magnitude;
                double miW, moW;
                // Reruns EjectionMiss for the chosen burn, because later candidates overwrote
                // scratch, helio and lastTExit. lastTExit is read right after this call, so this
                // must be the last call before it.
                if (!EjectionMiss(scratch, helio, rBurn, vBurn, spBurn, wTb, wDv, origin, target, parent, wHor, out miW, out moW))
                {
                    failNote = "Couldn't follow the ejection path.";
                    continue;
                }
                double tExit = lastTExit;
                // The parking-orbit state with its velocity scaled by (1 + dv/speed), that is, a
                // pure prograde burn of wDv.
                eject.UpdateFromStateVectors(rBurn, vBurn * (1.0 + wDv / spBurn), origin, wTb);
                // pre is the parent-relative path from the moment of leaving origin's sphere,
                // taken from helio at tExit.
                pre.UpdateFromStateVectors(helio.getRelativePositionAtUT(tExit), helio.getOrbitalVelocityAtUT(tExit), parent, tExit);
                // The first check covers the escape leg inside origin's sphere, from the burn to
                // tExit.
                CelestialBody c1 = SoiConflict(eject, origin, wTb, tExit, null, null);
                if (c1 != null)
                {
                    conflictBody = c1;
                    continue;
                }
                Approach ap1 = AnalyzeApproach(pre, target, tExit, tExit + wHor, hyp1);
                // The cruise leg ends at sphere-of-influence entry when the path enters it,
                // otherwise at closest approach.
                double tEnd1 = ap1.enters ? ap1.tEntry : ap1.tCa;
                // The parent-relative legs pass origin and target in the two extra slots; the
                // checks inside one body's sphere pass null.
                CelestialBody c2 = SoiConflict(pre, parent, tExit, tEnd1, origin, target);
                if (c2 != null)
                {
                    conflictBody = c2;
                    continue;
                }
                double span = tEnd1 - tExit;
                // 7200 s is two hours. Shorter cruises are rejected.
                if (span < 7200.0)
                {
                    failNote = "Too little time between leaving " + origin.bodyName + " and the encounter.";
                    continue;
                }

                TunePlan plan = null;
                // With fullPlan the fine-tune burns are planned and the whole path is rechecked;
                // otherwise the ejection alone must enter the target's sphere.
                if (fullPlan)
                {
                    AimJob job = new AimJob();
                    job.path = pre;
                    job.scratch = scratch;
                    job.post = post;
                    job.hyp = hyp2;
                    job.parent = parent;
                    job.target = target;
                    job.nRef = nRef;
                    job.tCa = ap1.tCa;
                    // A one-element array serves as the output slot, because an iterator method
                    // cannot have out parameters.
                    TunePlan[] res = new TunePlan[1];
                    // The fine-tune burns must fall between max(1800 s, 0.4% of span) after exit
                    // and max(900 s, 0.2% of span) before the end. Example: a span of 1e7 s gives
                    // 40000 s after exit and 20000 s before tEnd1.
                    IEnumerator pn = PlanNodes(job, tExit + System.Math.Max(1800.0, 0.004 * span), tEnd1 - System.Math.Max(900.0, 0.002 * span), res);
                    while (pn.MoveNext()) yield return null;
                    plan = res[0];
                    if (plan == null)
                    {
                        failNote = "No equatorial approach found for the fine-tune burns.";
                        continue;
                    }
                    // BuildPostOrbits fills midOrb and post from pre and the plan.
                    BuildPostOrbits(pre, plan, parent, midOrb, post);
                    // Only when the plan has a plane-change burn is the leg between that burn and
                    // plan.tn checked for conflicts.
                    if (plan.hasPlane)
                    {
                        CelestialBody c5 = SoiConflict(midOrb, parent, plan.tPlane, plan.tn, origin, target);
                        if (c5 != null)
                        {
                            conflictBody = c5;
                            continue;
                        }
                    }
                    // The approach after the fine-tune burns is searched for max(1 h, 1.5 × the
                    // remaining time to tEnd1).
                    Approach ap2 = AnalyzeApproach(post, target, plan.tn, plan.tn + System.Math.Max(3600.0, (tEnd1 - plan.tn) * 1.5), hyp2);
                    if (!ap2.enters)
                    {
                        failNote = "The path after the fine-tune burns misses " + target.bodyName + ".";
                        continue;
                    }
                    CelestialBody c3 = SoiConflict(post, parent, plan.tn, ap2.tEntry, origin, target);
                    if (c3 != null)
                    {
                        conflictBody = c3;
                        continue;
                    }
                    // Final check on the arrival hyperbola inside the target's sphere, from entry
                    // to closest approach and at least 1 s long.
                    CelestialBody c4 = SoiConflict(hyp2, target, ap2.tEntry, System.Math.Max(ap2.tCa, ap2.tEntry + 1.0), null, null);
                    if (c4 != null)
                    {
                        conflictBody = c4;
                        continue;
                    }
                }
                else if (!ap1.enters)
                {
                    failNote = "A transfer-only burn can't reach " + target.bodyName + " (the path misses its sphere of influence). Try FULL MANEUVER.";
                    continue;
                }
                accepted = true;
                accTb = wTb;
                accDv = wDv;
                accPlan = plan;
            }

            if (!accepted)
            {
                searching = false;
                searchProgress = 1f;
                // Message priority: a conflicting body first, then the latest failNote, then a
                // count of the windows tried.
                if (conflictBody != null)
                    nodeStatus = "No clean route to " + target.bodyName + ": every option crosses the sphere of influence of " + conflictBody.bodyName + ".";
                else
                    nodeStatus = failNote ?? "No route to " + target.bodyName + " found in " + windowsLooked + " window(s).";
                Debug.Log("[TransferWarp] " + nodeStatus);
                yield break;
            }
            searchProgress = 0.95f;
            // The bodies the created nodes are expected to pass through: origin, parent and
            // target.
            System.Collections.Generic.List<CelestialBody> expected = new System.Collections.Generic.List<CelestialBody>();
            expected.Add(origin);
            expected.Add(parent);
            expected.Add(target);
            IEnumerator cn = CreateNodes(v, target, accTb, accDv, accPlan, expected);
            while (cn.MoveNext()) yield return null;
        }

        /// <summary>
        /// Strings longer than max keep max − 1 characters plus a period, so the result is exactly
        /// max long. Example: max 22 and a 30-character name gives 21 characters and ".". null
        /// gives "".
        /// </summary>
        private static string ShortName(string s, int max)
        {
            if (s == null) return "";
            return s.Length <= max ? s : s.Substring(0, max - 1) + ".";
        }

        // Distance text: "742 m", "83.4 km", "12450 km", "5.9 Gm".
        private static string FormatDistance(double m)
        {
            // The switch points are under 1 km in metres, under 100 km with one decimal, under 1e6
            // km in whole km, and Gm above that.
            if (m < 1e3) return m.ToString("0") + " m";
            if (m < 1e5) return (m / 1e3).ToString("0.0") + " km";
            if (m < 1e9) return (m / 1e3).ToString("0") + " km";
            return (m / 1e9).ToString("0.0") + " Gm";
        }

        // Why the active ship can't run a rendezvous right now (holding an
        // orbit around its body, patched conics available); null when it can.
        private string RvShipProblem(Vessel v)
        {
            // The ship must be ORBITING with an orbit and eccentricity below 1. Without a
            // patched-conic solver no nodes can be added.
            if (!(v.situation == Vessel.Situations.ORBITING && v.orbit != null) || v.orbit.eccentricity >= 1.0)
                return "Needs a stable orbit around " + v.mainBody.bodyName + ".";
            if (v.patchedConicSolver == null)
                return "Can't create nodes: upgrade the Tracking Station (patched conics).";
            return null;
        }

        // Why a specific target can't be a rendezvous target; null when it can.
        private string RvTargetProblem(Vessel v, Vessel tv)
        {
            // tv is null when the target object is not a vessel.
            if (tv == null) return "That target isn't a vessel or an object in space.";
            if (tv == v) return "That's your own ship.";
            if (tv.mainBody != v.mainBody)
                return tv.vesselName + " is in the sphere of influence of " + tv.mainBody.bodyName + ", not " + v.mainBody.bodyName + ".";
            // The situation enum name is lowercased and underscores become spaces, so SUB_ORBITAL
            // shows as "sub orbital".
            if (!(tv.orbit != null && tv.situation == Vessel.Situations.ORBITING) || tv.orbit.eccentricity >= 1.0)
                return tv.vesselName + " isn't in a stable orbit (" + tv.situation.ToString().ToLowerInvariant().Replace('_', ' ') + ").";
            return null;
        }

        // Rough rendezvous cost for the list: circularise both orbits and
        // change plane; lower bound on the real two-burn transfer.
        private static double RoughRendezvousDv(Orbit so, Orbit to, double mu, double relIncRad)
        {
            // Treats both orbits as circles of their semi-major axes. dt is a two-burn
            // Hohmann-style change through an ellipse with semi-major axis c = (a + b)/2, which is
            // zero when a = b.
            double a = so.semiMajorAxis;
            double b = to.semiMajorAxis;
            // A non-positive semi-major axis gives an estimate of 0.
            if (a <= 0 || b <= 0) return 0;
            double c = 0.5 * (a + b);
            double vs = System.Math.Sqrt(mu / a);
            double vt = System.Math.Sqrt(mu / b);
            double dt = System.Math.Abs(System.Math.Sqrt(mu * (2.0 / a - 1.0 / c)) - vs) +
                        System.Math.Abs(vt - System.Math.Sqrt(mu * (2.0 / b - 1.0 / c)));
            double vc = System.Math.Sqrt(mu / c);
            // Plane change at the circular speed of c: 2·vc·sin(Δi/2). Example: vc = 2000 m/s and
            // Δi = 10° give about 349 m/s.
            double dp = 2.0 * vc * System.Math.Sin(0.5 * relIncRad);
            // A share of vc proportional to the eccentricity difference.
            double de = 0.5 * vc * System.Math.Abs(so.eccentricity - to.eccentricity);
            return dt + dp + de;
        }

        // Rebuilds the other-objects list (orbits the active ship's body) and
        // the active-target status.
        private void RecalculateRendezvous()
        {
            // Records when the list was last rebuilt, in real time rather than game time.
            lastRendezvousCalc = Time.realtimeSinceStartup;
            // Every output field is reset first, so no stale value survives an early return.
            rvRows.Clear();
            rvMessage = null;
            rvActiveWhy = null;
            rvActiveIsBody = false;
            rvActiveName = "";
            rvHidden = 0;

            if (!InFlight)
            {
                rvMessage = "Needs an active ship in flight.";
                return;
            }
            Vessel v = FlightGlobals.ActiveVessel;
            string shipProblem = RvShipProblem(v);
            if (shipProblem != null)
            {
                rvMessage = shipProblem;
                return;
            }

            // The active-target status only sets rvActiveWhy and rvActiveName; the object list
            // below is built either way.
            ITargetable tgt = v.targetObject;
            if (tgt == null)
            {
                rvActiveWhy = "No target set. Target a ship, station, debris or asteroid first.";
            }
            else if (tgt is CelestialBody)
            {
                rvActiveIsBody = true;
                rvActiveName = tgt.GetName();
                rvActiveWhy = "Your target is a body (" + tgt.GetName() + "). Rendezvous only works with ships, stations, debris and asteroids. Use MY ORBIT for bodies.";
            }
            else
            {
                Vessel tv = tgt.GetVessel();
                rvActiveName = tv != null ? tv.vesselName : tgt.GetName();
                rvActiveWhy = RvTargetProblem(v, tv);
            }

            Orbit so = v.orbit;
            Orbit to;
            double mu = v.mainBody.gravParameter, t = nowUT;
            Vector3d rs = Pos(so, t);
            // hs is the ship's angular momentum direction. The relative inclination is the angle
            // between the two orbits' angular momentum vectors.
            Vector3d hs = Vector3d.Cross(rs, so.getOrbitalVelocityAtUT(t));
            foreach (Vessel o in FlightGlobals.Vessels)
            {
                // Self, objects around other bodies and objects without an orbit are skipped
                // silently, and so are flags. Objects that are not in a stable orbit are counted
                // in rvHidden.
                if (o == null || o == v || o.mainBody != v.mainBody || o.orbit == null) continue;
                if (o.vesselType == VesselType.Flag) continue;
                if (o.situation != Vessel.Situations.ORBITING || o.orbit.eccentricity >= 1.0)
                {
                    rvHidden++;
                    continue;
                }
                RvRow r = new RvRow();
                r.vessel = o;
                r.name = ShortName(o.vesselName, 22);
                r.type = o.vesselType.ToString();
                to = o.orbit;
                Vector3d rt = Pos(to, t);
                Vector3d ht = Vector3d.Cross(rt, to.getOrbitalVelocityAtUT(t));
                r.dist = (rt - rs).magnitude;
                double rel = AngleBetween(hs, ht);
                // Converts the relative inclination from radians to degrees for display; dvEst
                // still uses radians.
                r.relInc = rel * 180.0 / System.Math.PI;
                r.pe = to.PeA;
                r.ap = to.ApA;
                r.dvEst = RoughRendezvousDv(so, to, mu, rel);
                rvRows.Add(r);
            }
            // Rows are sorted by current distance, nearest first.
            rvRows.Sort(delegate (RvRow x, RvRow y) { return x.dist.CompareTo(y.dist); });
            // Ceiling division with at least one page. Example: 17 rows at 8 per page give (17 +
            // 7)/8 = 3 pages. The clamp keeps rvPage valid after the list shrinks.
            int pages = System.Math.Max(1, (rvRows.Count + RvPerPage - 1) / RvPerPage);
            rvPage = Mathf.Clamp(rvPage, 0, pages - 1);
        }

        // ---------------- RENDEZVOUS MODE UI ------------------------------------

        // Second GUI mode: plan a rendezvous with the active target, or with any
        // other vessel/asteroid/debris that shares the active ship's SOI. Rows
        // sorted by distance, 8 per page.
        private void DrawRendezvousMode()
        {
            // rvMessage is set only when the ship itself can't rendezvous, and then nothing else
            // is drawn.
            if (rvMessage != null)
            {
                GUILayout.Space(6);
                GUILayout.Label(rvMessage, Ui.Note);
                return;
            }

            // ---- active target panel ----
            Ui.Header("ACTIVE TARGET");
            Row("TARGET", rvActiveName.Length > 0 ? rvActiveName : "none");
            // The target buttons are usable only when the target passed its checks and no search
            // is running. GUI.enabled is reset afterwards so it does not affect later controls.
            GUI.enabled = rvActiveWhy == null && !searching;
            GUILayout.BeginHorizontal();
            // The action is handed to Defer instead of running inside the GUI pass.
            if (GUILayout.Button("TRANSFER TO ACTIVE TARGET", Ui.Button)) { Defer(delegate { StartRendezvousActive(false); }); }
            if (GUILayout.Button("FULL MANEUVER TO ACTIVE TARGET", Ui.Button)) { Defer(delegate { StartRendezvousActive(true); }); }
            GUILayout.EndHorizontal();
            GUI.enabled = true;
            if (rvActiveWhy != null) GUILayout.Label(rvActiveWhy, rvActiveIsBody ? Ui.Warn : Ui.Note);

            // ---- other objects: 8 rows per page ----
            int pages = System.Math.Max(1, (rvRows.Count + RvPerPage - 1) / RvPerPage);
            // The page is clamped again here without writing rvPage, so a stale value still draws
            // a valid page.
            int page = Mathf.Clamp(rvPage, 0, pages - 1);
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label("OBJECTS", Ui.Section, GUILayout.Width(100));
            GUILayout.FlexibleSpace();
            GUI.enabled = page > 0;
            if (GUILayout.Button("<", Ui.Button, GUILayout.Width(34))) { Defer(delegate { rvPage = System.Math.Max(0, rvPage - 1); }); }
            GUI.enabled = true;
            GUILayout.Label("PAGE " + (page + 1) + " / " + pages, Ui.Center, GUILayout.Width(112));
            GUI.enabled = page < pages - 1;
            // rvPage can only grow by clicking while the button is enabled, and it is clamped
            // again on the next draw and rebuild.
            if (GUILayout.Button(">", Ui.Button, GUILayout.Width(34))) { Defer(delegate { rvPage++; }); }
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            Ui.Rule();
            if (rvRows.Count == 0)
            {
                GUILayout.Label("No other objects in orbit around " + FlightGlobals.ActiveVessel.mainBody.bodyName + ".", Ui.Note);
            }
            else
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("OBJECT", Ui.DimLabel, GUILayout.Width(170));
                GUILayout.Label("DISTANCE", Ui.DimLabel, GUILayout.Width(76));
                GUILayout.Label("PLANE", Ui.DimLabel, GUILayout.Width(62));
                GUILayout.Label("ORBIT (KM)", Ui.DimLabel, GUILayout.Width(130));
                GUILayout.Label("~DV (M/S)", Ui.DimLabel, GUILayout.Width(66));
                GUILayout.EndHorizontal();
                // from is the first row index and count the end index, exclusive. Example: 17 rows
                // on the third page give rows 16 to 16.
                int from = page * RvPerPage;
                int count = System.Math.Min(rvRows.Count, from + RvPerPage);
                for (int i = from; i < count; i++)
                {
                    RvRow r = rvRows[i];
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(r.name + "  " + r.type, Ui.Value, GUILayout.Width(170));
                    GUILayout.Label(FormatDistance(r.dist), Ui.Label, GUILayout.Width(76));
                    GUILayout.Label(r.relInc.ToString("0.0") + "°", Ui.Label, GUILayout.Width(62));
                    GUILayout.Label((r.pe / 1000.0).ToString("0") + " x " + (r.ap / 1000.0).ToString("0"), Ui.Label, GUILayout.Width(130));
                    GUILayout.Label("~" + r.dvEst.ToString("0"), Ui.Label, GUILayout.Width(66));
                    GUI.enabled = !searching;
                    // The row's vessel is copied into a local so the deferred delegate holds the
                    // vessel itself, not a row that a later rebuild may replace.
                    if (GUILayout.Button("TRANSFER", Ui.Button, GUILayout.Width(82))) { Vessel tv = r.vessel; Defer(delegate { StartRendezvous(tv, false); }); }
                    if (GUILayout.Button("FULL", Ui.Button, GUILayout.Width(82))) { Vessel tv = r.vessel; Defer(delegate { StartRendezvous(tv, true); }); }
                    GUI.enabled = true;
                    GUILayout.EndHorizontal();
                }
            }
            if (rvHidden > 0)
                GUILayout.Label(rvHidden + " object(s) not in a stable orbit are hidden.", Ui.Note);
            GUILayout.Label("TRANSFER = the rendezvous burn only.  FULL = also the brake burn.  " +
                            "PLANE = angle between orbit planes.  ~DV = rough guess.  You stop " + (StandoffMeters / 1000.0).ToString("0.0#") + " km from the target.", Ui.Note);
            DrawStatus();
        }

        private void StartRendezvousActive(bool full)
        {
            // Uses the same messages as the active-target panel. ClearResults runs before
            // nodeStatus is set, so the message is not cleared.
            if (!InFlight) return;
            Vessel v = FlightGlobals.ActiveVessel;
            ITargetable tt = v.targetObject;
            ClearResults();
            if (tt == null)
                nodeStatus = "No target set. Target a ship, station, debris or asteroid first.";
            else if (tt is CelestialBody)
                nodeStatus = "Your target is a body (" + tt.GetName() + "). Rendezvous only works with ships, stations, debris and asteroids. Use MY ORBIT for bodies.";
            else
                StartRendezvous(tt.GetVessel(), full);
        }

        // Validates then starts RendezvousRoutine. 'full' adds the brake burn.
        private void StartRendezvous(Vessel tv, bool full)
        {
            // Clicks are ignored while a search runs. fullPlan is the shared flag the later
            // planning steps read, and it is set before the coroutine starts.
            if (searching || !InFlight) return;
            fullPlan = full;
            Vessel v = FlightGlobals.ActiveVessel;
            ClearResults();
            string why = RvShipProblem(v);
            // The ship is checked first, so its problem is reported before any target problem.
            if (why == null) why = RvTargetProblem(v, tv);
            if (why != null)
            {
                nodeStatus = why;
                return;
            }
            searchBody = tv.vesselName;
            StartCoroutine(RendezvousRoutine(v, tv));
        }

        private IEnumerator RendezvousRoutine(Vessel v, Vessel tv)
        {
            searching = true;
            searchProgress = 0f;
            slice.Reset();
            slice.Start();
            RvPlan plan = new RvPlan();
            // RendezvousSearch fills plan; plan.ok and plan.error are read once it has run to the
            // end.
            IEnumerator srch = RendezvousSearch(v.orbit, tv.orbit, v.mainBody, Planetarium.GetUniversalTime(), plan);
            while (srch.MoveNext()) yield return null;
            if (!plan.ok)
            {
                searching = false;
                searchProgress = 1f;
                nodeStatus = plan.error;
                yield break;
            }
            IEnumerator cn = CreateRendezvousNodes(v, tv, plan);
            while (cn.MoveNext()) yield return null;
        }

        // ---------------- Izzo (2014, arXiv:1403.2705) Lambert ----------------

        // Battin's hypergeometric series 2F1(3, 1; 5/2; x), summed until a
        // term no longer changes the total (at most 200 terms).
        private static double Hypergeometric2F1(double x)
        {
            // t is the current term and s the running sum. Each term is the last one times (3 +
            // k)(1 + k)/(2.5 + k) · x/(k + 1). The loop stops when adding t no longer changes s in
            // double precision.
            double t = 1.0;
            double s = 1.0;
            for (int k = 0; k < 200; k++)
            {
                t = t * (3.0 + k) * (1.0 + k) / (2.5 + k) * x / (k + 1.0);
                double u = s + t;
                if (u == s) break;
                s = u;
            }
            return s;
        }

        // Izzo's normalized time of flight T(x) for transfer parameter ll and
        // M full revolutions. Close to the parabola (M = 0, 0.7746 < x < 1)
        // the closed form loses precision, so the hypergeometric series is
        // used there instead.
        private static double LambertTimeOfFlight(double x, double ll, int M)
        {
            // y = 1 − x² is positive for −1 < x < 1, the elliptic range that the other helpers
            // use.
            double y = 1.0 - x * x;
            double s1 = System.Math.Sqrt(1.0 - ll * ll * y);
            // Z0 equals sqrt(0.6).
            const double Z0 = 0.7745966692414834;
            if (M == 0 && x > Z0 && x < 1.0)
            {
                double eta = s1 - ll * x;
                double z = (1.0 - ll - x * eta) * 0.5;
                double q = 4.0 / 3.0 * Hypergeometric2F1(z);
                return (eta * eta * eta * q + 4.0 * ll * eta) * 0.5;
            }
            else
            {
                // The Acos argument is clamped into [-1, 1] against rounding.
                double arg = System.Math.Max(-1.0, System.Math.Min(1.0, x * s1 + ll * y));
                double an = System.Math.Acos(arg);
                // M full revolutions add M·π to the angle, which lengthens the flight time.
                return ((an + M * System.Math.PI) / System.Math.Sqrt(y) - x + ll * s1) / y;
            }
        }

        // Minimum of T(x) over -1 < x < 1 for a revolution count M >= 1, by
        // golden-section search (80 steps). Returns T there and its x.
        private static double LamTmin(double ll, int M, out double xMin)
        {
            const double phi = 0.6180339887498949; // (sqrt(5)-1)/2
            // The bounds sit just inside ±1, where y goes to zero and the closed form divides by
            // it.
            double lo = -0.999999999, hi = 0.999999999;
            double x1 = hi - phi * (hi - lo), x2 = lo + phi * (hi - lo);
            double f1 = LambertTimeOfFlight(x1, ll, M), f2 = LambertTimeOfFlight(x2, ll, M);
            for (int i = 0; i < 80; i++)
            {
                // Keeps the sub-interval holding the smaller value and reuses one old evaluation,
                // so each step costs one new evaluation. 80 steps shrink the width by 0.618^80 ≈
                // 2e-17.
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - phi * (hi - lo); f1 = LambertTimeOfFlight(x1, ll, M); }
                else         { lo = x1; x1 = x2; f1 = f2; x2 = lo + phi * (hi - lo); f2 = LambertTimeOfFlight(x2, ll, M); }
            }
            xMin = 0.5 * (lo + hi);
            return LambertTimeOfFlight(xMin, ll, M);
        }

        // Root of T(x) = T on [lo, hi] by 70 bisection steps; "decreasing"
        // tells which way T runs over the bracket.
        private static double LamBisect(double ll, int M, double T, double lo, double hi, bool decreasing)
        {
            for (int k = 0; k < 70; k++)
            {
                double m = 0.5 * (lo + hi);
                double f = LambertTimeOfFlight(m, ll, M);
                // For decreasing T, a value above the target means the root lies to the right, so
                // lo moves. For increasing T, hi moves instead.
                if ((f > T) == decreasing) lo = m; else hi = m;
            }
            return 0.5 * (lo + hi);
        }

        // Geometry of a transfer: semiperimeter s and the unsigned transfer
        // parameter ll0 = sqrt(1 - chord/s).
        private static void LamGeometry(Vector3d r1, Vector3d r2, out double s, out double ll0)
        {
            double r = (r2 - r1).magnitude;
            double r1m = r1.magnitude, r2m = r2.magnitude;
            s = (r1m + r2m + r) * 0.5;
            // chord/s lies in [0, 1] by the triangle inequality; the clamps only guard against
            // rounding before the square root.
            ll0 = System.Math.Sqrt(System.Math.Max(0.0, 1.0 - System.Math.Min(1.0, r / s)));
        }

        // Highest revolution count (at most 6) whose minimum normalized flight
        // time still fits within the given time of flight.
        private static int LamMmax(double mu, Vector3d r1, Vector3d r2, double tof)
        {
            double s, ll0;
            LamGeometry(r1, r2, out s, out ll0);
            // Normalized time of flight: T = sqrt(2μ/s³)·tof.
            double T = System.Math.Sqrt(2.0 * mu / (s * s * s)) * tof;
            int kv = 0;
            // Counts revolutions while T still reaches Tmin for kv + 1 revolutions. Example: T
            // above the minimum for 1 and 2 revolutions but not 3 returns 2.
            while (kv < 6)
            {
                double xm;
                double tm = LamTmin(ll0, kv + 1, out xm);
                if (T >= tm) { kv++; continue; }
                break;
            }
            return kv;
        }
    }
}
