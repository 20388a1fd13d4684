/*
 * Builds a guided walkthrough for whichever part of the main window is showing, returned as a pair
 * of an area label and an ordered list of steps. Each step pairs a delegate that returns the UI
 * element to highlight with a title and a description. The Comms builder picks its step list from
 * which pane is visible. The HUD builder reads the selected tab headers and either hands off to
 * the Telemetry builder or adds steps for the selected sub-tab. Tab headers are trimmed and
 * upper-cased before comparison. Settings and data tabs pass their content root, the step list and
 * a case-insensitive header-to-description map to AddHeaderedControlSteps.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using dorvonix.Controls;

namespace dorvonix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks the panes in a fixed order: starmap, then compact, then statistics. It returns the
    /// steps for the first visible one, or the default Comms steps when none is visible. If two
    /// panes were visible at once, the earlier check would win.
    /// </summary>
    private (string Area, List<WalkthroughStep> Steps) BuildCommsAreaWalkthrough()
    {
        // IsVisible is the WPF computed visibility, so it is false when the pane or any of its
        // ancestors is hidden or collapsed, not only when the pane's own Visibility is changed.
        if (CommsStarmapPane.IsVisible)
        {
            // Each target is a lambda, so the StarmapElement call for its name runs only when the
            // step's delegate is invoked, not while this list is built. An element that changes
            // between building and showing is resolved at the later moment.
            return ("STARMAP", new List<WalkthroughStep>
            {
                new WalkthroughStep(() => StarmapElement("SidebarToggleBtn"), "SIDEBAR TOGGLE (◀ FLEET)", "Collapse or expand the left Commander sidebar whenever you want extra room for the 3D Starmap."),
                new WalkthroughStep(() => StarmapElement("StarmapSystemGroup"), "STAR SYSTEM SWITCHER", "Switch between Stanton, Pyro, and Nyx (keys 1, 2, 3). The numbers show how many located DORNETIA units are in each system."),
                new WalkthroughStep(() => StarmapElement("QuickFindHost"), "QUICK FIND SEARCH", "Type any planet, moon, station, ship, or player callsign to pan the camera straight to them."),
                new WalkthroughStep(() => StarmapElement("ViewMode3DBtn"), "3D HOLO / 2D FLAT TOGGLE", "Switch anytime (or press V) between true hardware-accelerated 3D holographic planets, stations, and gateways (right-drag or Q/E to orbit) and the flat 2D tactical chart."),
                new WalkthroughStep(() => StarmapElement("LayersMenuBtn"), "MAP LAYERS MENU", "Open this menu to show or hide orbital rings, moons, stations, Lagrange hubs, and Quantum Travel lines."),
                new WalkthroughStep(() => StarmapElement("StarmapCameraPod"), "CAMERA & ROUTE RULER", "Zoom (+/−), fit the system (FIT), frame the fleet (FLT), jump to yourself (ME), or measure exact Star Citizen Gm distances and QT ETAs with the Route Ruler (RTR)."),
                new WalkthroughStep(() => StarmapElement("MapViewport"), "3D HOLOGRAPHIC STARMAP & QUICK PINS", "Monochrome MobiGlas holomap scaled to real Star Citizen Gm positions so live fleet units (green), hostiles (red), neutral contacts (orange), cargo routes, and QT vectors stand out immediately. Left-drag to pan, right-drag to orbit, scroll to zoom, or right-click any hub to open the Floating Drop Pin box and send high-contrast tactical pins to your squad's HUD and Compact View."),
                new WalkthroughStep(() => StarmapElement("StarmapFleetViewToggle"), "USERS | SHIPS ROSTER TOGGLE", "Switch the Fleet in System list between individual players (USERS) and grouped ships with everyone on board (SHIPS). Click any ship to inspect its hull, shields, and crew manifest."),
                new WalkthroughStep(() => StarmapElement("MapBottomNetsBar"), "VOICE NET MAP FILTERS", "Click any Net chip along the bottom bar to show or hide that voice net's ships and players on the Starmap."),
                new WalkthroughStep(() => StarmapElement("CargoCardBorder"), "CARGO ROUTES // SHARED", "Capture, optimize, and share multi-stop cargo routes across your shard (includes sample routes in Demo Mode). Click the top banner anytime to collapse or expand this card."),
                new WalkthroughStep(() => StarmapElement("ContactsCardBorder"), "NON-NET CONTACTS & HOSTILES", "Lists nearby players not on your DORNETIA nets (filtered by SAME SHARD). Neutral contacts show in orange; hostiles show in red. Click the top banner to collapse or expand."),
                new WalkthroughStep(() => StarmapElement("ContactsSearchBox"), "CONTACT FILTER SEARCH", "Quickly filter the Non-Net Contacts list by player name, ship, or hub to check if a specific pilot is nearby or marked hostile."),
                new WalkthroughStep(() => StarmapElement("BattleLogCardBorder"), "TACTICAL BATTLE LOG", "Live feed of combat hits, ship destructions, hostile sightings, and QT arrivals. Click any entry to snap the map camera to that event, or click the top banner to collapse/expand."),
                new WalkthroughStep(() => StarmapElement("MapLegendBorder"), "MAP LEGEND & CONTROLS", "Quick reference for map icons and mouse/keyboard controls (hover ? CONTROLS for all shortcuts including V for 2D/3D and Q/E to spin).")
            });
        }
        // Reached only when the starmap pane is not visible, so compact view steps never mix with
        // starmap steps.
        if (CommsCompactPane.IsVisible)
        {
            // Mixes direct field references, such as the view switcher and the pop-out button,
            // with CompactElement lookups. The lambdas defer both kinds of target until
            // invocation.
            return ("COMPACT VIEW", new List<WalkthroughStep>
            {
                new WalkthroughStep(() => CommsViewTogglePanel, "NETS / MAP / COMPACT / STATS SWITCHER", "Switch anytime between Voice Nets, the 3D Starmap, Compact View, and Fleet Statistics."),
                new WalkthroughStep(() => CompactElement("CompactTopBar"), "COMPACT STATUS & QUICK AUDIO BAR", "Shows live Relay/Game link status, FPS & performance readout, and quick one-tap MIC and AUDIO mute toggles."),
                new WalkthroughStep(() => CompactElement("TileCommsNets"), "FLEET COMMS // NET GROUPS", "Mirrors your Comms HUD net groups with live talking highlights, callsigns, ships, crew roles, and Quantum Travel status."),
                new WalkthroughStep(() => CompactElement("TileCommanderPins"), "COMMANDER PINS", "Displays high-contrast tactical pins dropped from the Starmap (rally points, hostiles, targets) filtered to your active voice nets."),
                new WalkthroughStep(() => CompactElement("TileCargoRoute"), "CARGO ROUTE & TOUCH CONTROLS", "Tracks your active multi-stop hauling route with large touch-friendly ◀ PREV, ✓ DONE, and NEXT ▶ buttons (includes a 4-stop sample route in Demo Mode)."),
                new WalkthroughStep(() => CompactElement("TileQtVicinity"), "QT VICINITY RADAR", "Shows nearby friendly and non-net Quantum Travel arrivals in real time."),
                new WalkthroughStep(() => CompactElement("TileCombatVicinity"), "COMBAT VICINITY FEED", "Lists live nearby combat hits, ship destructions, and hostile sightings."),
                new WalkthroughStep(() => CommsPopOutBtn, "UNDOCK FOR 2ND SCREEN / TOUCHSCREEN", "Click UNDOCK to move Compact View (along with NETS, MAP, and STATS) onto a secondary display like the Corsair Xeneon Edge, complete with an independent 70%–400% UI zoom bar (Ctrl+/−/0).")
            });
        }
        // Reached only when neither the starmap nor the compact pane is visible.
        if (CommsStatisticsPane.IsVisible)
        {
            // The first step reuses the same CommsViewTogglePanel target as the compact list but
            // gives it a different description.
            return ("STATISTICS", new List<WalkthroughStep>
            {
                new WalkthroughStep(() => CommsViewTogglePanel, "NETS / MAP / COMPACT / STATS SWITCHER", "Switch instantly between Voice Comms, the live 3D Fleet Starmap, Compact View, and Fleet Statistics."),
                new WalkthroughStep(() => StatisticsElement("StatsPlayerSearch"), "OPERATOR SEARCH", "Type a callsign to quickly filter the operator list."),
                new WalkthroughStep(() => StatisticsElement("StatsPlayerList"), "OPERATORS ROSTER", "Click any operator in this list to load their full combat and flight statistics on the right."),
                new WalkthroughStep(() => StatisticsElement("StatsDossierPanel"), "OPERATOR DOSSIER & PVP KILL LEDGER", "Displays detailed kills, losses, ship performance, active time, and the PvP Kill Ledger showing each victim, the victim's ship, and the killer's ship.")
            });
        }

        // This is the fallback when none of the three panes above is visible. The last step's
        // description is an interpolated string, so the current toggle-key texts from the view
        // model are copied in when this list is built. A key rebound afterwards appears only after
        // the walkthrough is built again.
        return ("COMMS", new List<WalkthroughStep>
        {
            new WalkthroughStep(() => RelayFieldCallsign, "YOUR CALLSIGN", "Enter the callsign you want squadmates to see in Voice Comms, the Starmap, and the in-game overlay."),
            new WalkthroughStep(() => RelayFieldHost, "RELAY HOST ADDRESS", "Enter your DORNETIA Relay server IP or hostname to connect to your platoon's encrypted voice and telemetry room."),
            new WalkthroughStep(() => RelayFieldPort, "RELAY PORT", "The network port used to connect to your DORNETIA Relay server."),
            new WalkthroughStep(() => RelayFieldRoom, "ROOM KEY", "Shared secret key for your platoon's encrypted room — everyone flying together enters the same Room Key."),
            new WalkthroughStep(() => CommsViewBtn, "COMMS VIEW", "Opens your Tactical Voice Nets, connected squad roster, audio devices, and overlay controls."),
            new WalkthroughStep(() => StarmapViewBtn, "STARMAP VIEW", "Switches to the live 3D holographic Fleet Starmap with ships, QT routes, cargo, quick drop pins, and hostile tracking."),
            new WalkthroughStep(() => CompactViewBtn, "COMPACT VIEW", "Opens a holographic, responsive dashboard mirroring your active Comms HUD modules — designed to fill secondary monitors and ultra-wide touchscreens like the Corsair Xeneon Edge."),
            new WalkthroughStep(() => StatsViewBtn, "STATISTICS VIEW", "Opens operator combat dossiers, kill/death records, PvP Kill Ledger, and platoon activity metrics."),
            new WalkthroughStep(() => AdminAccessButton, "COMMANDER / ADMIN ACCESS", "Unlocks Commander tools including creating or editing voice nets, placing Starmap tactical pins, and marking hostiles."),
            new WalkthroughStep(() => HostLocalToggleBtn, "HOST LOCAL RELAY", "Start your own local Relay server right from this PC for private squad ops without needing an external server."),
            new WalkthroughStep(() => CommsPopOutBtn, "UNDOCK / DOCK BACK CONSOLE", "Pops NETS, MAP, COMPACT VIEW, and STATISTICS out into an independent second-monitor window with its own 70%–400% UI zoom control (Ctrl+/−/0). Click DOCK BACK anytime to return it."),
            new WalkthroughStep(() => ConnectedPlayersPanel, "CONNECTED PLAYERS ROSTER", "Shows everyone connected to your Relay server with their ship, role, location, health, and live SAME SERVER / DIFF SERVER shard badge. Click the top banner to collapse or expand."),
            new WalkthroughStep(() => VoiceNetsPanel, "TACTICAL VOICE NETS & PTT", "Join, monitor, or transmit on platoon voice channels. Assign Push-to-Talk keys and adjust individual net volumes here."),
            new WalkthroughStep(() => AudioDevicesPanel, "AUDIO DEVICES", "Select your microphone and headset output, test audio levels, and tune voice clarity before entering combat."),
            new WalkthroughStep(() => StatusOverlayQuickBar, "IN-GAME OVERLAY QUICK BAR", $"Press {_viewModel.Comms.NameplateToggleKey} anytime inside Star Citizen to toggle the Comms HUD overlay (or {_viewModel.TelemetryOverlayKeyText} for the Flight HUD), or click these keycaps to test right now. Next, let's look at your Comms HUD layout and settings!")
        });
    }

    /// <summary>
    /// Starts with a HudTabs step, then narrows by the selected top-level tab header and, for
    /// Flight and Comms, by the selected sub-tab header. The area label grows one level at a time,
    /// e.g. "HUD", then "HUD · FLIGHT", then "HUD · FLIGHT · HUD SETTINGS".
    /// </summary>
    private (string Area, List<WalkthroughStep> Steps) BuildHudWalkthrough()
    {
        // The list is seeded with the tab switcher, so every return from this method except the
        // Telemetry hand-off includes it as the first step.
        List<WalkthroughStep> list = new List<WalkthroughStep>
        {
            new WalkthroughStep(() => HudTabs, "HUD MODE TABS", "Switch between the Comms HUD preview, the Flight HUD & Settings pane, and live Telemetry.")
        };

        // With no selection, or a selection that is not a TabItem, the result is only the switcher
        // step under the area "HUD".
        if (HudTabs.SelectedItem is not TabItem tabItem)
        {
            return ("HUD", list);
        }

        // A header of " Flight " becomes "FLIGHT". A null header falls back to "HUD", which
        // matches none of the cases below and ends as the area "HUD · HUD". A non-text header
        // compares by whatever its ToString returns.
        string text = tabItem.Header?.ToString()?.Trim().ToUpperInvariant() ?? "HUD";
        if (text == "TELEMETRY")
        {
            // The Telemetry result replaces this one entirely, so the HudTabs step built above is
            // dropped and the area label starts with "TELEMETRY" instead of "HUD".
            return BuildTelemetryWalkthrough();
        }

        if (text == "FLIGHT")
        {
            // The sub-tab switcher is added before the sub-selection is inspected, so it is
            // present even when no Flight sub-tab is selected.
            list.Add(new WalkthroughStep(() => FlightHudTabs, "FLIGHT SUB-TABS", "Switch between the Flight HUD live preview and HUD Settings (overlay keys, display tuning, calculated values, and audio coverage)."));
            if (FlightHudTabs.SelectedItem is TabItem tabItem2)
            {
                // A null sub-tab header falls back to "FLIGHT", which gives the label "HUD ·
                // FLIGHT · FLIGHT" and takes the preview path if the content is an element.
                string text2 = tabItem2.Header?.ToString()?.Trim().ToUpperInvariant() ?? "FLIGHT";
                // The settings path needs the tab content as a DependencyObject root. Every
                // FrameworkElement is a DependencyObject, so a "HUD SETTINGS" tab whose content
                // fails this test also fails the preview test below, and no step is added.
                if (text2 == "HUD SETTINGS" && tabItem2.Content is DependencyObject root)
                {
                    // The OrdinalIgnoreCase comparer makes key lookups in this map ignore case, so
                    // a header written "Flight Hud Overlay" matches the upper-case key.
                    AddHeaderedControlSteps(root, list, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["FLIGHT HUD OVERLAY"] = "Toggle the transparent in-game Flight HUD overlay on or off, adjust its opacity, and customize which flight instruments appear on screen.",
                        ["CALCULATED VALUES"] = "Configure derived flight metrics such as turn rates, descent profile, and G-force limits used by the Flight HUD.",
                        ["HUD DISPLAY TUNING"] = "Fine-tune HUD brightness, line weight, and visibility behavior when you open Star Citizen menus.",
                        ["AUDIO COVERAGE"] = "Choose which tactical audio warnings and callouts play automatically while you fly."
                    });
                }
                else if (tabItem2.Content is FrameworkElement flightContent)
                {
                    // The key texts are read once here and baked into the description when the
                    // step is created, not when it is displayed.
                    string flightOverlayKey = _viewModel.TelemetryOverlayKeyText;
                    string mouseHoldKey = _viewModel.MouseHoldKeyText;
                    // Any Flight sub-tab other than HUD SETTINGS whose content is an element is
                    // treated as the live preview. The lambda captures flightContent, so the step
                    // always targets that particular content object.
                    list.Add(new WalkthroughStep(() => flightContent, "FLIGHT HUD LIVE PREVIEW", $"Press {flightOverlayKey} anytime in Star Citizen to toggle this transparent Flight HUD overlay on or off (hold {mouseHoldKey} to drag instruments). Shows speed, pitch ladder, shields, fuel, G-load, advisories, and Active/Tracked Contracts."));
                }

                // For example, a selected sub-tab headed "Hud Settings" gives the area "HUD ·
                // FLIGHT · HUD SETTINGS".
                return ("HUD · FLIGHT · " + text2, list);
            }

            // With no Flight sub-tab selected, the result holds only the HudTabs and FlightHudTabs
            // steps.
            return ("HUD · FLIGHT", list);
        }

        if (text == "COMMS")
        {
            // The Comms branch follows the same shape as Flight, with its own sub-tab control, its
            // own header fallback and its own description map.
            list.Add(new WalkthroughStep(() => CommsHudTabs, "COMMS SUB-TABS", "Switch between the Comms HUD live preview and Comms HUD Settings (overlay keys, video feed keys, toast durations, and appearance)."));
            if (CommsHudTabs.SelectedItem is TabItem tabItem3)
            {
                // A null sub-tab header falls back to "COMMS HUD", giving the label "HUD · COMMS ·
                // COMMS HUD".
                string text3 = tabItem3.Header?.ToString()?.Trim().ToUpperInvariant() ?? "COMMS HUD";
                if (text3 == "HUD SETTINGS" && tabItem3.Content is DependencyObject root2)
                {
                    // Keys are matched case-insensitively here too, because of the
                    // OrdinalIgnoreCase comparer.
                    AddHeaderedControlSteps(root2, list, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["COMMS HUD OVERLAY"] = "Bind your Comms HUD / nameplate toggle key, mouse-hold interaction key, nameplate size keys, and menu auto-hide.",
                        ["VIDEO FEED OVERLAY"] = "Opt in to squad video feed sharing and set hotkeys to toggle or cycle between teammate video feeds.",
                        ["COMMS HUD TIMING & LIMITS"] = "Tune Combat Vicinity and QT Vicinity toast hold/fade durations, max visible items, and teammate alert toggles.",
                        ["COMMS HUD APPEARANCE"] = "Adjust nameplate and Comms HUD panel/line opacity, or restore any hidden Comms HUD modules."
                    });
                }
                else if (tabItem3.Content is FrameworkElement commsContent)
                {
                    // The nameplate key comes from the Comms view model, while the mouse-hold key
                    // comes from the top-level view model. Both are fixed into the text at build
                    // time.
                    string nameplateToggleKey = _viewModel.Comms.NameplateToggleKey;
                    string mouseHoldKey = _viewModel.MouseHoldKeyText;
                    list.Add(new WalkthroughStep(() => commsContent, "COMMS HUD LIVE PREVIEW", $"Press {nameplateToggleKey} anytime in Star Citizen to toggle this transparent Comms HUD overlay on or off (hold {mouseHoldKey} to click or drag modules). Shows Net Groups, high-contrast Commander Pins, Cargo Route, QT & Combat Vicinity, and Perf Status."));
                }

                // For example, a sub-tab headed "hud settings" gives the area "HUD · COMMS · HUD
                // SETTINGS".
                return ("HUD · COMMS · " + text3, list);
            }

            // With no Comms sub-tab selected, only the HudTabs and CommsHudTabs steps are
            // returned.
            return ("HUD · COMMS", list);
        }

        // Any other top-level tab whose content is an element gets a single preview step. Its
        // normalized header still goes into the label even if it matches none of the names above.
        if (tabItem.Content is FrameworkElement content)
        {
            // This description has no interpolated key text, so it does not depend on current view
            // model values.
            list.Add(new WalkthroughStep(() => content, "COMMS HUD LIVE PREVIEW", "Shows a live preview of the squad Comms HUD (Net Groups, high-contrast Commander Pins, Cargo Route, QT & Combat Vicinity, and Perf Status) that renders over Star Citizen and drives which modules appear in Compact View."));
        }

        // For example, a top-level tab headed "Preview" returns "HUD · PREVIEW" with the switcher
        // step and, if it has element content, the preview step.
        return ("HUD · " + text, list);
    }

    /// <summary>
    /// Called directly or from the HUD builder when the Telemetry tab is selected. It starts with
    /// the sub-view switcher step, then adds steps according to the selected telemetry tab's
    /// header.
    /// </summary>
    private (string Area, List<WalkthroughStep> Steps) BuildTelemetryWalkthrough()
    {
        List<WalkthroughStep> list = new List<WalkthroughStep>
        {
            new WalkthroughStep(() => TelemetryTabs, "TELEMETRY SUB-VIEWS", "Switch between structured Flight Data, System & Game Event Logs, the Raw gRPC Inspector, and the Star Citizen Game.log Tracker.")
        };

        // With no TabItem selected, the result is only the switcher step under the area
        // "TELEMETRY".
        if (TelemetryTabs.SelectedItem is not TabItem tabItem)
        {
            return ("TELEMETRY", list);
        }

        // A null header falls back to "TELEMETRY", giving the label "TELEMETRY · TELEMETRY" with
        // only the switcher step.
        string text = tabItem.Header?.ToString()?.Trim().ToUpperInvariant() ?? "TELEMETRY";
        if (text == "FLIGHT DATA")
        {
            // The categories step is added even when no category tab is selected, so this view
            // always yields at least two steps.
            list.Add(new WalkthroughStep(() => FlightDataTabs, "FLIGHT DATA CATEGORIES", "Browse live ship telemetry organized into Calculated Values, Power, Defense, Weapons, Pilot vitals, and Ship Systems."));
            // Only the selected category's content is passed as the root. The same description map
            // is passed no matter which category tab is open.
            if (FlightDataTabs.SelectedItem is TabItem tabItem2 && tabItem2.Content is DependencyObject root)
            {
                AddHeaderedControlSteps(root, list, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["FLIGHT KINEMATICS & TURNING"] = "Live horizontal speed, acceleration, flight path angle, and turn rates calculated from Star Citizen's telemetry feed.",
                    ["ENERGY, DESCENT & AERO"] = "Tracks aerodynamic drag, descent rate, and energy state during atmospheric entry and landings.",
                    ["PROPULSION, COMBAT & G-LOAD"] = "Monitors thrust output, combat readiness, and G-force loads acting on your pilot.",
                    ["TOUCHDOWN ANALYSIS"] = "Evaluates your landing approach speed and vertical sink rate to help you stick smooth touchdowns.",
                    ["ACTIVE ADVISORIES"] = "Lists live flight warnings and tactical advisories triggered by your current ship state.",
                    ["FUEL & DRIVE"] = "Shows hydrogen and quantum fuel reserves, burn rates, and jump drive readiness.",
                    ["BOOST"] = "Displays afterburner capacitor charge and regeneration state.",
                    ["POWER DISTRIBUTION"] = "Tracks how your ship's power triangle is balanced across weapons, shields, and engines.",
                    ["HULL & SHIELDS"] = "Displays overall hull integrity and shield health percentages in real time.",
                    ["SHIELD FACES"] = "Breaks down shield strength across individual directional faces so you can rotate damaged sides away from fire.",
                    ["ANNUNCIATORS"] = "Highlights active ship warning lights such as low shields, overheat, or hull damage.",
                    ["WEAPON CONTROL & TARGETING"] = "Shows weapon capacitor state, firing mode, and current locked target telemetry.",
                    ["COUNTERMEASURES"] = "Tracks remaining decoys and noise canisters for missile defense.",
                    ["WEAPON STATIONS"] = "Lists equipped ship weapons, ammo counts, and heat status.",
                    ["VITALS"] = "Monitors your pilot's health, stamina, oxygen, hydration, and nutrition.",
                    ["BIOMETRICS"] = "Tracks heart rate and physical stress levels during high-G maneuvers or FPS combat.",
                    ["ENVIRONMENT"] = "Shows external temperature, pressure, and breathability around your character.",
                    ["IDENTITY & POSTURE"] = "Displays your Star Citizen handle, stance, and current vehicle or seat status.",
                    ["SHIP IDENTITY"] = "Shows the active ship model, class, and telemetry connection details.",
                    ["FLIGHT INSTRUMENTS"] = "Displays core attitude, heading, altitude, and velocity instrument readouts.",
                    ["HULL, DOORS & OPTICS"] = "Tracks landing gear, ship doors/ramps, exterior lights, and gimbal/optics state.",
                    ["IFCS & FLIGHT AIDS"] = "Shows Coupled/Decoupled mode, Cruise Control, ESP, and G-Safe toggles."
                });
            }
        }
        else if (text == "GAME LOG")
        {
            // Re-reads TelemetryTabs.SelectedItem, which is the tab already matched above, to get
            // its content as the root. Unlike Flight Data, this view adds no extra switcher step.
            if (TelemetryTabs.SelectedItem is TabItem tabItem3 && tabItem3.Content is DependencyObject root2)
            {
                AddHeaderedControlSteps(root2, list, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["SESSION & SHARD"] = "Shows your active Star Citizen character, game branch, and server shard ID (used to detect if squadmates are on a different server).",
                    ["LOCATION & TACTICAL STATUS"] = "Tracks your current planet/station, jurisdiction, armistice or combat space status, and active ship.",
                    ["YOUR QUANTUM ROUTE & ARRIVALS"] = "Displays plotted Quantum Travel routes, fuel estimates, and nearby friendly or hostile QT arrivals.",
                    ["EQUIPPED FPS LOADOUT"] = "Automatically detects your equipped helmet, undersuit, armor, backpack, and weapons from Star Citizen's log.",
                    ["STATE CHANGES & NOTIFICATIONS"] = "Chronological log of zone changes, boarding events, and in-game HUD notifications.",
                    ["COMBAT & DESTRUCTION FEED"] = "Records kills, deaths, ship soft-deaths, and hostile attacks — automatically flagging aggressors on the Starmap."
                });
            }
        }
        else if (text == "LOG")
        {
            // Same pattern as the game log branch: the selected tab's own content is the root,
            // paired with a two-entry case-insensitive map.
            if (TelemetryTabs.SelectedItem is TabItem tabItem4 && tabItem4.Content is DependencyObject root3)
            {
                AddHeaderedControlSteps(root3, list, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["SYSTEM LOG"] = "Shows SelreBex connection messages, Relay status, and diagnostic info if you ever need to troubleshoot.",
                    ["GAME EVENTS"] = "Displays real-time telemetry state transitions received from Star Citizen."
                });
            }
        }
        else if (text == "RAW" && TelemetryTabs.SelectedItem is TabItem tabItem5 && tabItem5.Content is FrameworkElement rawContent)
        {
            // The RAW header test and the content test are combined in one condition. A RAW tab
            // whose content is not an element adds no step, but the label is still "TELEMETRY ·
            // RAW".
            list.Add(new WalkthroughStep(() => rawContent, "RAW TELEMETRY INSPECTOR", "Shows the raw live key-value data stream coming directly from Star Citizen's local gRPC server — useful for verifying fields or debugging."));
        }

        // The label always carries the normalized header. An unrecognized tab headed "Misc"
        // returns "TELEMETRY · MISC" with only the switcher step.
        return ("TELEMETRY · " + text, list);
    }
}
