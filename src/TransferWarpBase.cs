/*
 * Shows a launcher-opened window that finds the next transfer window between two bodies sharing a
 * parent and can time-warp to it; in flight it adds tabs for planning from the vessel's own orbit,
 * for rendezvous and for warping to a time. Start builds the body lists and registers the launcher
 * button. Update first runs the click actions that OnGUI queued through Defer, then, while the
 * window is shown, recomputes the active tab's cached results on a real-time throttle. OnGUI only
 * draws from those cached fields. The tab index, wtSide, wtOptions and the last exit and
 * closest-approach times are static, so they outlive any single instance.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace TransferWarp
{
    // Finds the next transfer window between two bodies, lists windows from the active
    // vessel's orbit and warps to a chosen time.
    public abstract partial class TransferWarpBase : MonoBehaviour
    {
        /// <summary>
        /// Quoted in the My Orbit warning line, which names every body whose row has eccWarn set.
        /// </summary>
        const double EccWarnThreshold = 0.35;
        const double IncWarnDiff = 5;
        /// <summary>
        /// Degrees; this threshold and the one below only produce warnings in the planet tab and
        /// never disable node creation.
        /// </summary>
        const double PlanetIncWarn = 5;
        const double PlanetEccWarn = 0.3;
        /// <summary>
        /// Rows per page in the My Orbit table; PageCount divides by it, rounding up.
        /// </summary>
        const int BodiesPerPage = 8;
        const float WindowWidth = 740f;
        /// <summary>
        /// 0 planet to planet, 1 my orbit, 2 rendezvous, 3 warp to; Update forces it back to 0
        /// whenever there is no active vessel.
        /// </summary>
        static int mode;
        const string LockId = "TransferWarp_TextLock";
        static double lastTExit;
        static double lastTCa;
        bool textLocked;
        ApplicationLauncherButton button;
        Texture2D icon;
        bool show;
        bool inFlightCached;
        /// <summary>
        /// Sampled once per Update so every row drawn in a frame is measured against the same
        /// instant.
        /// </summary>
        double nowUT;
        int fromIdx;
        int toIdx;
        bool haveResult;
        double departUT;
        double travelTime;
        double idealPhaseDeg;
        double nowPhaseDeg;
        /// <summary>
        /// Set in UpdatePlanetCache: true only when a warp target lies more than 30 s ahead and
        /// WarpProblem found no objection.
        /// </summary>
        bool canWarp;
        bool isWarping;
        string planetWhy;
        double vesselInc;
        double vesselEcc;
        Vector2 dropScroll;
        int page;
        string orbitMessage;
        double yourInc;
        double yourEcc;
        const double BrakeWarnDv = 50;
        const double StandoffMeters = 200;
        const int RvPerPage = 8;
        int rvPage;
        string rvMessage;
        string rvActiveWhy;
        bool rvActiveIsBody;
        int rvHidden;
        bool searching;
        float searchProgress;
        const long SliceMs = 20L;
        const double AtmoMargin = 100;
        const double MinWarpAhead = 10;
        string wtMessage;
        string wtGlobalWhy;
        bool wtWarping;
        string planetWarpWhy;
        Vector2 wtScroll;
        static int wtSide;
        static bool wtOptions;

        // Click handlers run where Update runs, not during IMGUI's own layout pass.
        void Defer(Action a)
        {
            // Queued actions run at the start of the next Update. IMGUI calls OnGUI for a Layout
            // event and then for input events; changing lists or the tab between them would change
            // the control count and break the layout.
            pending.Add(a);
        }

        static bool InFlight
        {
            // Read each time it is used; Update copies it into inFlightCached so drawing and
            // recalculation see one value per frame.
            get { return HighLogic.LoadedSceneIsFlight && FlightGlobals.ActiveVessel != null; }
        }

        void Start()
        {
            // The texture must exist before AddButton hands it to the launcher.
            icon = MakeIcon();
            RebuildBodyLists();
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveButton);
            // If the launcher was ready before this object started, its ready event may have
            // already fired, so the button is added directly; AddButton ignores a second call.
            if (ApplicationLauncher.Ready)
                AddButton();
        }

        void AddButton()
        {
            // Both Start and the ready event can get here, and the null check keeps it to one
            // button.
            if (button != null || !ApplicationLauncher.Ready) return;
            button = ApplicationLauncher.Instance.AddModApplication(
                () =>
                {
                    // Rebuilding on open picks up the vessel's current system and keeps the
                    // previous picks when their names still exist.
                    RebuildBodyLists();
                    show = true;
                },
                () => show = false,
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW
                | ApplicationLauncher.AppScenes.TRACKSTATION,
                icon);
        }

        void RemoveButton()
        {
            // The launcher instance can be gone during scene teardown; the field is cleared either
            // way so a later AddButton can add the button again.
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
            button = null;
        }

        void OnDestroy()
        {
            // Releases the text lock and unsubscribes before the object goes away, so no event
            // reaches a destroyed instance.
            SetTextLock(false);
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveButton);
            RemoveButton();
        }

        CelestialBody Origin
        {
            // Null only when the list is empty; otherwise fromIdx must be in range, which
            // RebuildBodyLists and the dropdown pick ensure.
            get { return fromList.Count > 0 ? fromList[fromIdx] : null; }
        }

        CelestialBody Target
        {
            get { return toList.Count > 0 ? toList[toIdx] : null; }
        }

        void RebuildBodyLists()
        {
            // Selections are remembered by name because rebuilding the lists invalidates the old
            // indices.
            string keepFrom = Origin != null ? Origin.bodyName : null;
            string keepTo = Target != null ? Target.bodyName : null;

            fromList.Clear();
            if (FlightGlobals.Bodies != null)
            {
                foreach (CelestialBody body in FlightGlobals.Bodies)
                {
                    // Keeps only bodies that orbit something, which excludes a root body whose
                    // referenceBody is null or itself.
                    if (body != null && body.referenceBody != null && body.referenceBody != body && body.orbit != null)
                        fromList.Add(body);
                }
            }
            // Groups bodies by parent name, using ordinal comparison, and orders each group from
            // innermost to outermost by semi-major axis, so a planet's moons sit together.
            fromList.Sort((x, y) =>
            {
                int byParent = string.Compare(x.referenceBody.bodyName, y.referenceBody.bodyName, StringComparison.Ordinal);
                return byParent != 0 ? byParent : x.orbit.semiMajorAxis.CompareTo(y.orbit.semiMajorAxis);
            });
            fromNames.Clear();
            foreach (CelestialBody body in fromList)
                fromNames.Add(body.bodyName + "   (" + body.referenceBody.bodyName + ")");

            fromIdx = 0;
            // FindIndex returns -1 when the remembered body no longer exists, which falls through
            // to the default pick.
            int keptFrom = keepFrom == null ? -1 : fromList.FindIndex(x => x.bodyName == keepFrom);
            if (keptFrom >= 0)
                fromIdx = keptFrom;
            else
            {
                // Default to the home world, or in flight to the planet whose system the vessel is in.
                CelestialBody pick = null;
                foreach (CelestialBody body in fromList)
                {
                    if (body.isHomeWorld)
                    {
                        pick = body;
                        break;
                    }
                }
                if (InFlight)
                {
                    CelestialBody planet = FlightGlobals.ActiveVessel.mainBody;
                    // Climbs parents until the body's grandparent is null or is its own parent,
                    // meaning it directly orbits the root. For a vessel at a moon: moon, then its
                    // planet, and it stops there because the planet's parent is the root. A vessel
                    // orbiting the root stays on the root, which is not in fromList, so the home
                    // world is kept.
                    while (planet != null && planet.referenceBody != null && planet.referenceBody != planet
                           && planet.referenceBody.referenceBody != null
                           && planet.referenceBody.referenceBody != planet.referenceBody)
                        planet = planet.referenceBody;
                    if (planet != null && fromList.Contains(planet))
                        pick = planet;
                }
                // With neither a home world nor an in-flight match, fromIdx stays 0.
                if (pick != null)
                    fromIdx = fromList.IndexOf(pick);
            }

            // RebuildTargets resets toIdx to 0, so the previous target is restored afterwards when
            // it is still a sibling of the new origin.
            RebuildTargets();
            if (keepTo != null)
            {
                int keptTo = toList.FindIndex(x => x.bodyName == keepTo);
                if (keptTo >= 0)
                    toIdx = keptTo;
            }
            // A timestamp of -10 is always more than 0.5 s in the past, so the My Orbit results
            // are refreshed on the next Update.
            lastOrbitCalc = -10f;
        }

        void RebuildTargets()
        {
            CelestialBody from = Origin;
            toList.Clear();
            toNames.Clear();
            toIdx = 0;
            // With no origin the target list stays empty and Target returns null.
            if (from == null) return;
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                // Targets are siblings of the origin, meaning bodies that share its parent,
                // excluding the origin itself.
                if (body != from && body.referenceBody == from.referenceBody && body.orbit != null)
                    toList.Add(body);
            }
            toList.Sort((a, b) => a.orbit.semiMajorAxis.CompareTo(b.orbit.semiMajorAxis));
            foreach (CelestialBody body in toList)
                toNames.Add(body.bodyName);
            // Forces the planet tab to recalculate on the next Update without waiting out the 0.5
            // s throttle.
            dirty = true;
        }

        void ClearResults()
        {
            nodeStatus = "";
            nodeWarning = "";
            nodeRows.Clear();
        }

        /// <summary>
        /// Resets every tab's timestamp so the newly chosen tab computes on its next Update, and
        /// closes any open dropdown so it does not carry over.
        /// </summary>
        void SwitchMode(int m)
        {
            mode = m;
            dirty = true;
            lastOrbitCalc = -10f;
            lastRendezvousCalc = -10f;
            lastWarpToCalc = -10f;
            wtStatus = "";
            openDrop = "";
            ClearResults();
        }

        void Update()
        {
            // The queue is copied and cleared before running, so an action that calls Defer adds
            // to the next frame's queue instead of the list being iterated.
            if (pending.Count > 0)
            {
                Action[] actions = pending.ToArray();
                pending.Clear();
                foreach (Action action in actions)
                    action();
            }

            if (!show) return;

            inFlightCached = InFlight;
            // The other tabs depend on the active vessel, so outside flight only the planet tab is
            // computed and drawn.
            if (!inFlightCached) mode = 0;
            nowUT = Planetarium.GetUniversalTime();

            if (mode == 0)
            {
                // Recomputed when the selection changed or every 0.5 s of real time; with no
                // target nothing is computed.
                if (Target != null && (dirty || Time.realtimeSinceStartup - lastCalc > 0.5f))
                    Recalculate();
                UpdatePlanetCache();
            }
            else if (mode == 1)
            {
                if (Time.realtimeSinceStartup - lastOrbitCalc > 0.5f)
                    RecalculateOrbitMode();
            }
            else if (mode == 2)
            {
                if (Time.realtimeSinceStartup - lastRendezvousCalc > 0.5f)
                    RecalculateRendezvous();
            }
            else if (Time.realtimeSinceStartup - lastWarpToCalc > 0.25f)
                RecalculateWarpTo();
        }

        void UpdatePlanetCache()
        {
            // A warp target exists if either the early-stop time or the departure itself is more
            // than 30 s ahead.
            bool okPlanetRoute = haveResult && (departUT - LeadSeconds > nowUT + 30 || departUT > nowUT + 30);
            isWarping = TimeWarp.CurrentRateIndex > 0;
            if (!inFlightCached || !okPlanetRoute)
                planetWarpWhy = null;
            else if (Time.realtimeSinceStartup - lastWarpCheck > 0.4f)
            {
                lastWarpCheck = Time.realtimeSinceStartup;
                double when = departUT - LeadSeconds;
                // A lead that puts the stop within 30 s falls back to the departure. Example:
                // departure 1 h ahead with a 2 h lead gives a stop 1 h ago, so the departure time
                // is used instead.
                if (when <= nowUT + 30) when = departUT;
                planetWarpWhy = WarpProblem(FlightGlobals.ActiveVessel, when);
            }
            canWarp = okPlanetRoute && planetWarpWhy == null;

            // Cleared every frame so vessel values from a previous flight scene or selection do
            // not linger.
            planetWhy = null;
            vesselInc = 0;
            vesselEcc = 0;
            if (inFlightCached && Origin != null && Target != null)
            {
                Vessel v = FlightGlobals.ActiveVessel;
                planetWhy = PlanetPlanUnavailable(v);
                if (v.orbit != null)
                {
                    vesselInc = v.orbit.inclination;
                    vesselEcc = v.orbit.eccentricity;
                }
            }
        }

        // Why a planet-to-planet plan cannot be made from here, or null when it can.
        string PlanetPlanUnavailable(Vessel v)
        {
            // Checked in order: both bodies chosen, then the vessel at the origin, then a closed
            // orbit; the first failure is the reason shown.
            CelestialBody from = Origin;
            if (from == null || Target == null)
                return "Pick two bodies.";
            if (v.mainBody != from)
                return "Orbit " + from.bodyName + " first (now: " + v.mainBody.bodyName + ").";
            // An eccentricity of 1 or more means an escape trajectory, which cannot start a plan.
            if (v.situation != Vessel.Situations.ORBITING || v.orbit == null || v.orbit.eccentricity >= 1)
                return "Needs a stable orbit around " + from.bodyName + ".";
            return null;
        }

        void OnGUI()
        {
            if (!show)
            {
                // A hidden window must not keep the text lock.
                SetTextLock(false);
                return;
            }
            GUI.skin = HighLogic.Skin;
            Ui.Build();

            // Autosizing never shrinks a window, so a row that wraps would stay wide forever.
            if (Event.current.type == EventType.Layout) win.height = 0;
            // The instance ID keeps this window's ID distinct from other IMGUI windows.
            win = GUILayout.Window(GetInstanceID(), win, DrawWindow, "", Ui.Window,
                GUILayout.Width(WindowWidth));
            // Keeps at least 60 px of the window on screen sideways and 50 px from the bottom.
            // Example: width 740 on a 1920 px screen limits x to between -680 and 1860.
            win.x = Mathf.Clamp(win.x, 60 - win.width, Screen.width - 60);
            win.y = Mathf.Clamp(win.y, 0, Screen.height - 50);

            string focus = GUI.GetNameOfFocusedControl();
            // Only controls named with the tw_ prefix, such as the lead-time fields, count toward
            // the text lock.
            SetTextLock(!string.IsNullOrEmpty(focus) && focus.StartsWith("tw_"));
        }

        void DrawWindow(int id)
        {
            GUILayout.Label("TRANSFER WARP", Ui.Title);
            Ui.Rule();
            if (inFlightCached)
            {
                GUILayout.BeginHorizontal();
                // Tab clicks are deferred so the tab does not change between IMGUI's layout and
                // input passes.
                if (GUILayout.Button("PLANET TO PLANET", mode == 0 ? Ui.TabOn : Ui.Tab)) Defer(() => SwitchMode(0));
                if (GUILayout.Button("MY ORBIT", mode == 1 ? Ui.TabOn : Ui.Tab)) Defer(() => SwitchMode(1));
                if (GUILayout.Button("RENDEZVOUS", mode == 2 ? Ui.TabOn : Ui.Tab)) Defer(() => SwitchMode(2));
                if (GUILayout.Button("WARP TO", mode == 3 ? Ui.TabOn : Ui.Tab)) Defer(() => SwitchMode(3));
                GUILayout.EndHorizontal();
            }

            // Checking inFlightCached here as well makes a stale nonzero mode fall back to the
            // planet tab for this frame.
            if (mode == 1 && inFlightCached)
                DrawOrbitMode();
            else if (mode == 2 && inFlightCached)
                DrawRendezvousMode();
            else if (mode == 3 && inFlightCached)
                DrawWarpToMode();
            else
                DrawPlanetMode();

            GUILayout.Space(6);
            GUILayout.Label("Bodies in save: " + (FlightGlobals.Bodies != null ? FlightGlobals.Bodies.Count : 0), Ui.DimLabel);
            // Called last so the controls above get their clicks first, and any remaining drag on
            // the window moves it.
            GUI.DragWindow();
        }

        static void Row(string label, string value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Ui.DimLabel, GUILayout.Width(150));
            GUILayout.Label(value, Ui.Value);
            GUILayout.EndHorizontal();
        }

        // Choosing from a list, rendered in place rather than as a window of its own.
        void DropdownRow(string label, string id, string current,
                         List<string> items, int selected, Action<int> pick)
        {
            // Open state is stored as one id string, so at most one dropdown is open at a time.
            bool open = openDrop == id;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Ui.DimLabel, GUILayout.Width(150));
            // The arrow shows whether the list is open, and clicking toggles it based on the state
            // captured at draw time.
            if (GUILayout.Button(current + (open ? "     ^" : "     v"), Ui.Button,
                                 GUILayout.ExpandWidth(true)))
            {
                Defer(() =>
                {
                    openDrop = open ? "" : id;
                    dropScroll = Vector2.zero;
                });
            }
            GUILayout.EndHorizontal();

            if (!open) return;
            // Indented past the label rather than stretched across the whole window.
            int visible = Math.Min(items.Count, 7);
            GUILayout.BeginHorizontal();
            // Matches the 150-pixel label column plus a small gap.
            GUILayout.Space(154);
            GUILayout.BeginVertical(Ui.Panel);
            dropScroll = GUILayout.BeginScrollView(dropScroll, false, false,
                GUILayout.Height(visible * 33f + 6f));
            for (int i = 0; i < items.Count; i++)
            {
                // A copy of the loop index is needed because a C# for-loop variable is shared by
                // every closure, which would otherwise all see items.Count.
                int row = i;
                if (GUILayout.Button(items[i], i == selected ? Ui.ButtonOn : Ui.Button))
                {
                    Defer(() =>
                    {
                        openDrop = "";
                        pick(row);
                    });
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        void DrawStatus()
        {
            if (searching)
            {
                GUILayout.Space(4);
                // Progress is scaled to a whole percent, so 0.42 reads as 42%.
                GUILayout.Label("SEARCHING " + searchBody.ToUpperInvariant() + "   "
                                + (searchProgress * 100).ToString("0") + "%", Ui.Section);
            }
            else
            {
                if (nodeStatus.Length > 0)
                {
                    GUILayout.Space(4);
                    GUILayout.Label(nodeStatus, Ui.Note);
                }
                if (nodeRows.Count > 0)
                {
                    GUILayout.Space(4);
                    foreach (string[] nodeRow in nodeRows)
                        Row(nodeRow[0], nodeRow[1]);
                }
            }
            // The warning is shown even while a search is running.
            if (nodeWarning.Length > 0)
            {
                GUILayout.Space(2);
                GUILayout.Label(nodeWarning, Ui.Warn);
            }
        }

        void DrawPlanetMode()
        {
            if (Origin == null)
            {
                GUILayout.Label("No bodies found.", Ui.Note);
                return;
            }

            Ui.Header("ROUTE");
            // Changing the origin rebuilds the targets, which resets TO to the innermost sibling
            // and marks the window for recalculation.
            DropdownRow("FROM", "from", fromNames[fromIdx], fromNames, fromIdx, i =>
            {
                fromIdx = i;
                RebuildTargets();
            });
            if (toList.Count > 0)
            {
                DropdownRow("TO", "to", toNames[toIdx], toNames, toIdx, i =>
                {
                    toIdx = i;
                    dirty = true;
                });
            }
            else
            {
                // With no sibling there is no window to compute, so the rest of the tab is
                // skipped.
                Row("TO", "nothing else orbits " + Origin.referenceBody.bodyName);
                return;
            }

            Ui.Header("NEXT WINDOW");
            if (haveResult)
            {
                Row("WINDOW IN", FormatDuration(departUT - nowUT));
                Row("IDEAL ANGLE", idealPhaseDeg.ToString("0.0") + "°");
                Row("ANGLE NOW", nowPhaseDeg.ToString("0.0") + "°");
                Row("TRAVEL TIME", FormatDuration(travelTime));

                Ui.Header("WARP");
                GUILayout.BeginHorizontal();
                GUILayout.Label("STOP EARLY BY", Ui.DimLabel, GUILayout.Width(150));
                GUI.SetNextControlName("tw_days");
                // Each field accepts at most six characters; the text is kept as typed.
                leadDays = GUILayout.TextField(leadDays, 6, Ui.Field, GUILayout.Width(58));
                GUILayout.Label("d", Ui.DimLabel, GUILayout.Width(14));
                GUI.SetNextControlName("tw_hours");
                leadHours = GUILayout.TextField(leadHours, 6, Ui.Field, GUILayout.Width(58));
                GUILayout.Label("h", Ui.DimLabel, GUILayout.Width(14));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                GUI.enabled = canWarp;
                // The label explains a disabled button: a blocking reason, or otherwise a
                // departure 30 s away or less.
                if (GUILayout.Button(canWarp ? "WARP TO WINDOW" : planetWarpWhy != null ? "WARP BLOCKED" : "WINDOW NOW", Ui.Button))
                {
                    Defer(() =>
                    {
                        // Time and warp checks are redone at click time because the cached check
                        // can be up to 0.4 s old and the lead may have changed.
                        double now = Planetarium.GetUniversalTime();
                        double when = departUT - LeadSeconds;
                        if (when <= now + 30) when = departUT;
                        if (inFlightCached)
                        {
                            string why = WarpProblem(FlightGlobals.ActiveVessel, when);
                            if (why != null)
                            {
                                planetWarpWhy = why;
                                return;
                            }
                        }
                        if (when > now + 30)
                            TimeWarp.fetch.WarpTo(when, 8, 2.5);
                    });
                }
                GUI.enabled = isWarping;
                // Enabled only while the warp rate index is above zero; it cancels any automatic
                // warp and drops the rate to normal at once.
                if (GUILayout.Button("STOP WARP", Ui.Button))
                {
                    Defer(() =>
                    {
                        TimeWarp.fetch.CancelAutoWarp(-1, false);
                        TimeWarp.SetRate(0, true, true);
                    });
                }
                GUI.enabled = true;
                GUILayout.EndHorizontal();
                if (planetWarpWhy != null)
                    GUILayout.Label("WARNING  " + planetWarpWhy, Ui.Warn);
            }
            else
                GUILayout.Label(message, Ui.Note);

            if (inFlightCached)
            {
                Ui.Header("MANEUVER");
                // Disabled while a plan cannot be made from the current orbit or a search is
                // already running.
                GUI.enabled = planetWhy == null && !searching;
                if (GUILayout.Button("CREATE NODES TOWARD " + Target.bodyName.ToUpperInvariant(), Ui.Button))
                {
                    // Bodies are captured now so a selection change before the next Update does
                    // not redirect the plan.
                    CelestialBody from = Origin;
                    CelestialBody to = Target;
                    Defer(() => StartPlanetPlan(from, to, true));
                }
                GUI.enabled = true;
                if (planetWhy != null)
                    GUILayout.Label(planetWhy, Ui.Note);
                else
                {
                    if (vesselInc > PlanetIncWarn)
                        GUILayout.Label("WARNING  inclination " + vesselInc.ToString("0.0") + "° (above "
                                        + PlanetIncWarn.ToString("0") + "°)", Ui.Warn);
                    if (vesselEcc > PlanetEccWarn)
                        GUILayout.Label("WARNING  eccentricity " + vesselEcc.ToString("0.00") + " (above "
                                        + PlanetEccWarn.ToString("0.0") + ")", Ui.Warn);
                }
                DrawStatus();
            }
        }

        void Recalculate()
        {
            // The flag and timestamp are reset first, so a failed search is retried after 0.5 s
            // rather than every frame.
            dirty = false;
            lastCalc = Time.realtimeSinceStartup;
            haveResult = false;
            CelestialBody from = Origin;
            CelestialBody to = Target;
            if (from == null || to == null)
            {
                message = "Pick two bodies.";
                return;
            }
            // Both bodies orbit the same parent, so its gravitational parameter governs the
            // transfer.
            double mu = from.referenceBody.gravParameter;
            double now = Planetarium.GetUniversalTime();
            // FindWindow writes straight into the result fields; on failure only the message
            // changes and haveResult stays false.
            if (FindWindow(from.orbit, to.orbit, mu, now, out departUT, out travelTime, out idealPhaseDeg, out nowPhaseDeg))
                haveResult = true;
            else
                message = "No window found for these two orbits.";
        }

        int PageCount
        {
            // Ceiling division with a minimum of one page: 17 rows give (17 + 7) / 8 = 3 pages,
            // and 0 rows still give 1.
            get { return Math.Max(1, (rows.Count + BodiesPerPage - 1) / BodiesPerPage); }
        }

        void DrawOrbitMode()
        {
            // When the vessel's orbit cannot be listed, the message replaces the whole table.
            if (orbitMessage != null)
            {
                GUILayout.Space(6);
                GUILayout.Label(orbitMessage, Ui.Note);
                return;
            }

            Ui.Header("YOUR ORBIT");
            Row("ORBITING", yourMain);
            Row("INCLINATION", yourInc.ToString("0.0") + "°");
            Row("ECCENTRICITY", yourEcc.ToString("0.00"));

            int pages = PageCount;
            // The stored page can exceed the last page after the rows shrink, so the shown page is
            // clamped without changing the stored one.
            int shown = Mathf.Clamp(page, 0, pages - 1);
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label("BODIES", Ui.Section, GUILayout.Width(80));
            GUILayout.FlexibleSpace();
            GUI.enabled = shown > 0;
            if (GUILayout.Button("<", Ui.Button, GUILayout.Width(34)))
            {
                Defer(() =>
                {
                    // Page turns force the table to recompute on the next Update.
                    page = Math.Max(0, page - 1);
                    lastOrbitCalc = -10f;
                });
            }
            GUI.enabled = true;
            GUILayout.Label("PAGE " + (shown + 1) + " / " + pages, Ui.Center, GUILayout.Width(112));
            GUI.enabled = shown < pages - 1;
            if (GUILayout.Button(">", Ui.Button, GUILayout.Width(34)))
            {
                Defer(() =>
                {
                    // PageCount is read when the action runs, so the limit reflects the rows at
                    // that moment.
                    page = Math.Min(PageCount - 1, page + 1);
                    lastOrbitCalc = -10f;
                });
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            Ui.Rule();

            GUILayout.BeginHorizontal();
            GUILayout.Label("BODY", Ui.DimLabel, GUILayout.Width(150));
            GUILayout.Label("IDEAL", Ui.DimLabel, GUILayout.Width(78));
            GUILayout.Label("NOW", Ui.DimLabel, GUILayout.Width(78));
            GUILayout.Label("WINDOW IN", Ui.DimLabel, GUILayout.Width(92));
            GUILayout.Label("DELTA-V (M/S)", Ui.DimLabel, GUILayout.Width(124));
            GUILayout.EndHorizontal();

            int first = shown * BodiesPerPage;
            int end = Math.Min(rows.Count, first + BodiesPerPage);
            for (int i = first; i < end; i++)
                DrawRow(rows[i]);

            // Warnings cover all rows, not just the visible page, so a flagged body on another
            // page is still named.
            string incNames = "";
            string eccNames = "";
            foreach (BodyRow r in rows)
            {
                if (r.incWarn) incNames = incNames + (incNames.Length > 0 ? ", " : "") + r.body.bodyName;
                if (r.eccWarn) eccNames = eccNames + (eccNames.Length > 0 ? ", " : "") + r.body.bodyName;
            }
            if (incNames.Length > 0 || eccNames.Length > 0)
                GUILayout.Space(4);
            if (incNames.Length > 0)
                GUILayout.Label("WARNING  inclination differs by more than " + IncWarnDiff.ToString("0") + "°: " + incNames, Ui.Warn);
            if (eccNames.Length > 0)
                GUILayout.Label("WARNING  eccentricity above target by more than " + EccWarnThreshold.ToString("0.00") + ": " + eccNames, Ui.Warn);
            DrawStatus();
        }

        void DrawRow(BodyRow r)
        {
            bool warn = r.incWarn || r.eccWarn;
            GUILayout.BeginHorizontal();
            // The inclination shown is the body's own orbital inclination; the cell is highlighted
            // when either flag is set.
            GUILayout.Label(r.body.bodyName + "  " + r.body.orbit.inclination.ToString("0.0") + "°",
                warn ? Ui.WarnCell : Ui.Value, GUILayout.Width(150));
            if (r.available)
            {
                GUILayout.Label(r.idealDeg.ToString("0.0") + "°", Ui.Label, GUILayout.Width(78));
                GUILayout.Label(r.nowDeg.ToString("0.0") + "°", Ui.Label, GUILayout.Width(78));
                GUILayout.Label(FormatDuration(r.windowIn), Ui.Label, GUILayout.Width(92));
                // The delta-v cell shows a minimum-to-maximum range in m/s, with " R" appended
                // when the row's dvRetro is set.
                GUILayout.Label(r.dvMin.ToString("0") + " - " + r.dvMax.ToString("0") + (r.dvRetro ? " R" : ""),
                    Ui.Label, GUILayout.Width(124));
            }
            else
            {
                GUILayout.Label("-", Ui.Label, GUILayout.Width(78));
                GUILayout.Label("-", Ui.Label, GUILayout.Width(78));
                GUILayout.Label("-", Ui.Label, GUILayout.Width(92));
                GUILayout.Label("-", Ui.Label, GUILayout.Width(124));
            }
            // Maneuver buttons are disabled while a search runs, so only one plan is built at a
            // time.
            GUI.enabled = !searching;
            if (GUILayout.Button("MANEUVER", Ui.Button, GUILayout.Width(112)))
            {
                // The body is captured in a local so the deferred action plans for this row.
                CelestialBody body = r.body;
                Defer(() => StartChildPlan(body, true));
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }
    }
}
