/*
 * Turns screenshots of hauling contracts into an ordered pick-up-then-deliver route and keeps that
 * route on disk. ExtractAndOptimizeAsync sends the captures in batches to a vision LLM,
 * ParseExtractionJson turns each JSON reply into contract legs, and the legs are deduplicated
 * across batches. BuildOptimalRoute then resolves each leg's endpoints through StarmapCatalog,
 * orders the stops with SolvePickupDeliveryRoute, and derives distance, quantum travel time, and
 * total and peak SCU. MergeIntoActive rebuilds the outstanding legs of a running plan, adds new
 * legs and re-solves, while RecalculatePlanMetrics only recomputes metrics for the stop order it
 * is given. LoadSavedRoute and SaveRoute read and write the plan as a single JSON file.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// AI + deterministic planner for cargo hauling LOAD CONTRACTS (Multi-Hop).
/// 1) Vision LLM extracts each AVAILABLE contract (from PRIMARY OBJECTIVES + PICK UP LOCATIONS)
///    into strict pickup→dropoff legs (pickup X, commodity, SCU, box size, dropoff Y).
/// 2) Deterministic solver builds PICK-UP → DELIVER stops (collect BEFORE you deliver),
///    with quantum travel distance and time estimates for each leg.
/// </summary>
public sealed class CargoRouteService
{
    /// <summary>
    /// Extraction batch size: number of screenshots sent per vision request.
    /// </summary>
    private const int BatchSize = 6;

    /// <summary>
    /// Added to the cost of every stop in GreedyOrder, TryScore and the exact search, so an order
    /// with fewer stops wins when travel distances are close.
    /// </summary>
    private const double StopVisitPenaltyGm = 45d;
    /// <summary>
    /// Extra cost, on top of StopVisitPenaltyGm, whenever an order returns to a location it has
    /// already visited.
    /// </summary>
    private const double RevisitPenaltyGm = 45d;
    /// <summary>
    /// Added to every cross-system distance the solver uses (forSolver true), so a gateway crossing
    /// weighs more when stops are ordered than it does in the displayed distance.
    /// </summary>
    private const double JumpGatewaySolverPenaltyGm = 75d;
    /// <summary>
    /// Added to cross-system distances shown to the user. It is also used as the length of either
    /// side of a crossing when the catalog has no jump point for that side.
    /// </summary>
    private const double JumpGatewayDisplayPenaltyGm = 35d;

    /// <summary>
    /// Only read to create the LLM provider for each extraction run.
    /// </summary>
    private readonly AiSettings _settings;

    public CargoRouteService(AiSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Extract every capture in batches (with status progress), optionally detect the
    /// pilot's current location from a Starmap screenshot, then solve for the fastest pickup→deliver
    /// route. Accepts any number of screenshots.
    /// </summary>
    public async Task<CargoRoutePlan> ExtractAndOptimizeAsync(
        IReadOnlyList<CargoMissionCapture> captures,
        string currentRawLocation,
        string ownerCallsign,
        IProgress<string>? statusProgress,
        CancellationToken cancellationToken)
    {
        // An empty capture list is rejected before any provider is created.
        if (captures.Count == 0)
            throw new InvalidOperationException("Capture at least one mission screenshot first.");

        var provider = AiProviderFactory.CreateLlm(_settings);
        // Extraction needs image input, so a provider without it fails here rather than during the
        // first batch.
        if (provider is not IVisionLlmProvider visionProvider)
            throw new InvalidOperationException("Current LLM provider does not support vision image input.");

        // These values accumulate across all batches. The two key sets are only consulted when
        // there is more than one batch.
        var allLegs = new List<CargoContractLeg>();
        var seenLegKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenMissionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalPayout = 0;
        int missionCount = 0;
        // Counts legs the parser dropped as already delivered. The count chooses the error message
        // below and is stored on the plan.
        int skippedDeliveredCount = 0;
        // Stays blank unless some batch reports a location; see the replacement rule below.
        string detectedCurrentLocation = "";

        // Ceiling division: 13 captures give (13 + 5) / 6 = 3 batches, holding 6, 6 and 1 images.
        var totalBatches = (captures.Count + BatchSize - 1) / BatchSize;
        for (int b = 0; b < totalBatches; b++)
        {
            // Cancellation is checked before each batch, and the same token is also passed to the
            // provider call.
            cancellationToken.ThrowIfCancellationRequested();
            var batch = captures.Skip(b * BatchSize).Take(BatchSize).ToList();
            statusProgress?.Report(totalBatches == 1
                ? $"READING {batch.Count} MISSION IMAGE(S) WITH AI..."
                : $"READING BATCH {b + 1}/{totalBatches} ({batch.Count} IMAGES)...");

            // Every capture is sent with its label and declared as JPEG.
            var images = batch.Select(c => new VisionImage(c.Label, "image/jpeg", c.JpegBytes)).ToList();
            var userPrompt =
                $"Extract all remaining Star Citizen cargo/hauling contract details from these {batch.Count} screenshot(s). " +
                "If any screenshot is a Starmap or shows the pilot's current location (e.g. bottom-left of the map display), also fill \"current_location\". " +
                "Check carefully for already-delivered or partially-delivered objectives (progress like X/Y SCU, strikethrough, dimmed/greyed text, checkmarks, or filled objective icons) so already-delivered cargo is excluded and only remaining undelivered SCU is routed. " +
                "Check multi-pickup, multi-dropoff, and overlapping commodities so every location gets its exact individual remaining SCU. " +
                "Return ONLY the raw JSON object.";

            // Each batch is a separate request. A mission whose screenshots fall into two batches
            // therefore comes back in two replies and is merged by the keys below.
            var json = await visionProvider.CompleteWithImagesAsync(
                ExtractionSystemPrompt, userPrompt, images, cancellationToken, maxTokens: 2600).ConfigureAwait(false);

            var (legs, missions, payout, skippedDelivered, batchLocation) = ParseExtractionJson(json);
            skippedDeliveredCount += skippedDelivered;
            // The first non-blank location read from any batch is kept. A later one replaces it
            // only when the kept name does not resolve in the catalog but the new one does, so an
            // unresolvable name from batch 1 gives way to a catalog name from batch 3.
            if (!string.IsNullOrWhiteSpace(batchLocation) &&
                (string.IsNullOrWhiteSpace(detectedCurrentLocation) ||
                 (StarmapCatalog.Resolve(detectedCurrentLocation) == null && StarmapCatalog.Resolve(batchLocation) != null)))
            {
                detectedCurrentLocation = batchLocation;
            }

            // With a single batch the parser's legs and counts are used as they are. With several
            // batches, overlapping screenshots can repeat legs, so a leg is kept only once per
            // title, commodity, SCU, endpoints and on-board flag.
            if (totalBatches == 1)
            {
                allLegs.AddRange(legs);
                missionCount += missions;
                totalPayout += payout;
            }
            else
            {
                foreach (var leg in legs)
                {
                    var legKey = $"{leg.MissionTitle.Trim()}|{leg.Commodity.Trim()}|{leg.Scu}|{leg.PickupRaw.Trim()}|{leg.DropoffRaw.Trim()}|{leg.AlreadyPickedUp}";
                    if (!seenLegKeys.Add(legKey)) continue;
                    allLegs.Add(leg);
                    // A mission is counted, and its payout added, the first time a title and
                    // payout pair appears, so a mission read in two batches is paid only once.
                    var missionKey = $"{leg.MissionTitle.Trim()}|{leg.PayoutAuec}";
                    if (seenMissionKeys.Add(missionKey))
                    {
                        missionCount++;
                        totalPayout += leg.PayoutAuec;
                    }
                }
            }
        }

        if (allLegs.Count == 0)
        {
            // Distinguishes "everything was already delivered" from "nothing could be read",
            // because the two cases need different messages.
            if (skippedDeliveredCount > 0)
                throw new InvalidOperationException(
                    "All cargo deliveries visible in the captured screenshots are already completed — nothing remaining to route.");
            throw new InvalidOperationException("AI could not find any cargo pickup/delivery legs in the captured screenshots. Make sure the contract details are visible and your selected LLM model supports vision.");
        }

        // Current location: trust a correctly named current location command first. Otherwise, use
        // what the AI read from a Starmap screenshot.
        var manualOk = StarmapCatalog.Resolve(currentRawLocation) != null;
        // A typed location is used only when the catalog resolves it. Otherwise the location read
        // from the Starmap, which may be blank, becomes the start.
        var startingLocation = manualOk ? currentRawLocation : detectedCurrentLocation;

        statusProgress?.Report($"OPTIMIZING FASTEST ROUTE FOR {allLegs.Count} CARGO LEGS...");
        var plan = BuildOptimalRoute(allLegs, missionCount, totalPayout, startingLocation, ownerCallsign);
        // BuildOptimalRoute does not receive the parser's skip count, so the count is copied onto
        // the plan afterwards.
        plan.SkippedDeliveredCount = skippedDeliveredCount;

        // The detected start is reported only when it was actually used. It is shown as the
        // catalog name when it resolves and as upper-cased raw text when it does not.
        if (!manualOk && !string.IsNullOrWhiteSpace(detectedCurrentLocation))
        {
            var resolved = StarmapCatalog.Resolve(detectedCurrentLocation);
            plan.DetectedStartLocation = resolved?.Node.Name ?? detectedCurrentLocation.Trim().ToUpperInvariant();
        }

        statusProgress?.Report("SCORING BEST-SUITED SHIPS FOR ROUTE...");
        // Replaces the offline recommendation that BuildOptimalRoute already set with the
        // asynchronous one.
        plan.RecommendedShips = await CargoShipAdvisorService.RecommendAsync(plan, cancellationToken).ConfigureAwait(false);
        return plan;
    }

    /// <summary>
    /// Build the final route from already-extracted legs (legs parsed from screenshots, plus
    /// optionally the surviving legs of an already-active route from a previous pass).
    /// </summary>
    public static CargoRoutePlan BuildOptimalRoute(
        IReadOnlyList<CargoContractLeg> legs,
        int missionCount,
        long totalPayout,
        string? currentRawLocation,
        string? ownerCallsign)
    {
        // Keeps only legs that are still owed. Known legs need positive SCU; unknown-pickup legs,
        // which carry Scu 0 from the parser, need a positive group total instead.
        var routable = legs.Where(l => !l.AlreadyDelivered && (l.Scu > 0 || (l.PickupScuUnknown && l.GroupTotalScu > 0))).ToList();
        var unresolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var leg in routable)
        {
            // Resolution writes node ids and display names onto the leg objects themselves, so the
            // plan's Legs carry them afterwards. An unresolvable pickup is reported only if that
            // pickup still has to be visited, because on-board legs never stop at their pickup.
            var (pickupId, pickupName, pickupUnknown) = ResolveStopEndpoint(leg.PickupRaw);
            leg.PickupNodeId = pickupId;
            leg.PickupName = pickupName;
            if (pickupUnknown && !leg.AlreadyPickedUp)
                unresolved.Add(pickupName);

            var (dropId, dropName, dropUnknown) = ResolveStopEndpoint(leg.DropoffRaw);
            leg.DropoffNodeId = dropId;
            leg.DropoffName = dropName;
            if (dropUnknown)
                unresolved.Add(dropName);
        }

        var startNodeInfo = StarmapCatalog.Resolve(currentRawLocation);
        var startNode = startNodeInfo?.Node;

        // Each pending pickup and each dropoff that resolves to a catalog node votes for its
        // system. The system with the most votes becomes the default for stops that have no
        // catalog node. With no votes, the default falls back to the start node's system and then
        // to "STANTON".
        var systemVotes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var leg in routable)
        {
            if (!leg.AlreadyPickedUp)
            {
                var pNode = StarmapCatalog.GetNodeById(leg.PickupNodeId);
                if (pNode is not null)
                    systemVotes[pNode.SystemId] = systemVotes.GetValueOrDefault(pNode.SystemId) + 1;
            }
            var dNode = StarmapCatalog.GetNodeById(leg.DropoffNodeId);
            if (dNode is not null)
                systemVotes[dNode.SystemId] = systemVotes.GetValueOrDefault(dNode.SystemId) + 1;
        }
        var defaultSystem = systemVotes.Count > 0
            ? systemVotes.OrderByDescending(kv => kv.Value).First().Key
            : (startNode?.SystemId ?? "STANTON");

        // No routable legs gives an empty stop list, which SaveRoute treats as nothing to save.
        var sequence = routable.Count > 0
            ? SolvePickupDeliveryRoute(routable, startNode, defaultSystem)
            : new List<CargoRouteStop>();

        // Every time estimate uses one quantum drive profile, picked by id, with the first profile
        // as the fallback.
        var profile = StarmapCatalog.QtDriveProfiles.FirstOrDefault(p => p.Id == "s2-mil")
                      ?? StarmapCatalog.QtDriveProfiles[0];
        double totalDistance = 0;
        int totalQt = 0;
        // walker holds the last stop that has a catalog node. Distance and time are filled only
        // between two different known nodes. A stop without a catalog node gets neither, and the
        // next known stop is measured from the last known one. With no start node, the first stop
        // has no leg distance.
        StarmapNode? walker = startNode;

        for (int i = 0; i < sequence.Count; i++)
        {
            var stop = sequence[i];
            stop.StopNumber = i + 1;
            var node = StarmapCatalog.GetNodeById(stop.NodeId);
            // Stops without a catalog node take the default system, so they still count toward the
            // cross-system check below.
            if (node is not null) stop.SystemId = node.SystemId;
            else stop.SystemId = defaultSystem;

            if (walker is not null && node is not null && !string.Equals(walker.Id, node.Id, StringComparison.OrdinalIgnoreCase))
            {
                var gm = DistanceBetweenNodesGm(walker, node);
                var qt = StarmapCatalog.EstimateQtSeconds(gm, profile);
                stop.LegDistanceGm = Math.Round(gm, 2);
                stop.LegQtSeconds = qt;
                totalDistance += gm;
                totalQt += qt;
            }
            if (node is not null) walker = node;
        }

        // Peak concurrent SCU from the capacity-feasible leg sequence (solver trusts
        // leg SCU from screenshots; the planner does not adjust SCU amounts).
        var runningSeed = routable.Where(l => l.AlreadyPickedUp && !l.PickupScuUnknown)
            .Sum(l => Math.Max(0, l.Scu));
        var runningScu = runningSeed;
        var peakScu = runningSeed;
        var crossingSystems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var hasUnknownPickup = false;
        foreach (var s in sequence)
        {
            // Collects the systems of all stops. More than one system marks the plan as
            // cross-system.
            crossingSystems.Add(s.SystemId);
            if (s.Pickups.Any(p => p.IsUnknownScu)) hasUnknownPickup = true;
            runningScu = Math.Max(0, runningScu - s.TotalDeliveryScu);
            runningScu += s.TotalPickupScu;
            if (runningScu > peakScu) peakScu = runningScu;
        }

        // Total haul: sum of unknown-per-location group totals (each group counted once) + known legs.
        int totalScu = 0;
        // Unknown-pickup legs share one group total, so each group is added only once. Four
        // stations listed for one 200 SCU delivery add 200, not 800. When the parser gave no key,
        // the key falls back to title, commodity and dropoff node.
        var countedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var leg in routable)
        {
            if (leg.PickupScuUnknown && leg.GroupTotalScu > 0)
            {
                var groupKey = string.IsNullOrWhiteSpace(leg.ScuGroupKey)
                    ? $"{leg.MissionTitle}|{leg.Commodity}|{leg.DropoffNodeId}"
                    : leg.ScuGroupKey;
                if (countedGroups.Add(groupKey))
                    totalScu += leg.GroupTotalScu;
            }
            else
            {
                totalScu += Math.Max(0, leg.Scu);
            }
        }

        if (hasUnknownPickup)
        {
            // Concurrency when total is split across unknown pickup stations can reach the
            // full contract total — never let it appear less than the aggregated amount.
            var totalFromStops = sequence.Sum(s => s.TotalDeliveryScu);
            // The delivery sum includes each unknown group's full total, because AddDeliveryItem
            // lists such a group with its group total.
            if (totalFromStops > peakScu) peakScu = totalFromStops;
        }

        // A plan with no measured load shows its total haul as the peak.
        if (peakScu <= 0) peakScu = totalScu;

        // A fresh RouteId is created here; MergeIntoActive overwrites it with the existing route's
        // id. MissionCount is never reported below 1.
        var plan = new CargoRoutePlan
        {
            RouteId = Guid.NewGuid(),
            OwnerCallsign = (ownerCallsign ?? "").Trim(),
            SystemId = defaultSystem,
            UpdatedUtc = DateTime.UtcNow,
            TotalDistanceGm = Math.Round(totalDistance, 1),
            TotalQtSeconds = totalQt,
            TotalScu = totalScu,
            PeakConcurrentScu = peakScu,
            CrossSystem = crossingSystems.Count > 1,
            TotalPayoutAuec = totalPayout,
            MissionCount = Math.Max(1, missionCount),
            CurrentStopIndex = 0,
            Legs = routable,
            Stops = sequence,
            UnresolvedLocations = unresolved.ToList()
        };

        // The offline recommendation lets this static method run without awaiting.
        // ExtractAndOptimizeAsync then replaces it with the online result.
        plan.RecommendedShips = CargoShipAdvisorService.RecommendOffline(plan);
        return plan;
    }

    /// <summary>
    /// Live-updating multi-hauler route math: merge a newly captured screenshot batch into the
    /// currently active route. Remaining undelivered legs (pickups the hauler already collected
    /// are kept as "already picked up") are combined with the new legs, then the route is
    /// re-solved and the global SCU concurrency recalculated. Legs whose dropoff already happened
    /// are never resurrected. Route id and owner are preserved.
    /// </summary>
    public static CargoRoutePlan MergeIntoActive(
        CargoRoutePlan existing, CargoRoutePlan incoming, string? currentRawLocation)
    {
        // Legs are rebuilt from the existing plan, the incoming legs are appended, and the whole
        // list is solved again from scratch.
        var legs = new List<CargoContractLeg>();

        if (existing.Legs is { Count: > 0 })
        {
            // Completed stops never resurrect their legs: a leg whose dropoff location was
            // already completed (and is not still pending) stays out.
            var completedStops = existing.Stops.Where(s => s.IsCompleted)
                .Select(s => s.NodeId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A node id can land in both sets when the route visits it twice. Such a dropoff still
            // has a pending visit, so its legs are kept.
            var pendingStops = existing.Stops.Where(s => !s.IsCompleted)
                .Select(s => s.NodeId).ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var leg in existing.Legs)
            {
                // Drops delivered legs and known legs with no SCU. Unknown-pickup legs pass here
                // whatever their SCU.
                if (leg.AlreadyDelivered) continue;
                if (!(leg.PickupScuUnknown || leg.Scu > 0)) continue;
                if (completedStops.Contains(leg.DropoffNodeId) && !pendingStops.Contains(leg.DropoffNodeId)) continue;

                // A pickup counts as done when a completed stop at its location loaded its commodity.
                bool pickedUp = leg.AlreadyPickedUp
                                || existing.Stops.Any(s => s.IsCompleted
                                    && string.Equals(s.NodeId, leg.PickupNodeId, StringComparison.OrdinalIgnoreCase)
                                    && s.Pickups.Any(p => string.Equals(p.Commodity, leg.Commodity, StringComparison.OrdinalIgnoreCase)));
                // New leg objects are built so that re-resolution in BuildOptimalRoute leaves the
                // existing plan's legs unchanged. Blank raw names fall back to the resolved names,
                // so ResolveStopEndpoint still has text to resolve.
                legs.Add(new CargoContractLeg
                {
                    MissionTitle = leg.MissionTitle,
                    Commodity = leg.Commodity,
                    Scu = leg.Scu,
                    BoxSize = leg.BoxSize,
                    PickupRaw = string.IsNullOrWhiteSpace(leg.PickupRaw) ? leg.PickupName : leg.PickupRaw,
                    PickupNodeId = leg.PickupNodeId,
                    PickupName = leg.PickupName,
                    DropoffRaw = string.IsNullOrWhiteSpace(leg.DropoffRaw) ? leg.DropoffName : leg.DropoffRaw,
                    DropoffNodeId = leg.DropoffNodeId,
                    DropoffName = leg.DropoffName,
                    PayoutAuec = leg.PayoutAuec,
                    AlreadyPickedUp = pickedUp,
                    PickupScuUnknown = leg.PickupScuUnknown,
                    GroupTotalScu = leg.GroupTotalScu,
                    ScuGroupKey = leg.ScuGroupKey
                });
            }
        }
        else
        {
            // Transition from a legacy plan that stored only per-stop items: synthesize
            // remaining legs from what each stop still owes.
            foreach (var stop in existing.Stops.Where(s => !s.IsCompleted))
            {
                // In these synthesized legs, pickup and dropoff are the same stop. Each still-owed
                // delivery becomes an on-board leg. Each still-owed pickup becomes a leg that is
                // collected and delivered at that same location.
                foreach (var d in stop.Deliveries)
                {
                    legs.Add(new CargoContractLeg
                    {
                        MissionTitle = d.MissionTitle, Commodity = d.Commodity, Scu = d.Scu,
                        BoxSize = d.BoxSize,
                        PickupRaw = stop.LocationName, PickupNodeId = stop.NodeId, PickupName = stop.LocationName,
                        DropoffRaw = stop.LocationName, DropoffNodeId = stop.NodeId, DropoffName = stop.LocationName,
                        AlreadyPickedUp = true
                    });
                }
                foreach (var p in stop.Pickups)
                {
                    legs.Add(new CargoContractLeg
                    {
                        MissionTitle = p.MissionTitle, Commodity = p.Commodity, Scu = p.Scu,
                        BoxSize = p.BoxSize,
                        PickupRaw = stop.LocationName, PickupNodeId = stop.NodeId, PickupName = stop.LocationName,
                        DropoffRaw = stop.LocationName, DropoffNodeId = stop.NodeId, DropoffName = stop.LocationName,
                        AlreadyPickedUp = false
                    });
                }
            }
        }

        if (incoming.Legs is { Count: > 0 })
        {
            // Uses the same routable filter as BuildOptimalRoute. The incoming legs are added as
            // they are and get resolved again from PickupRaw and DropoffRaw.
            legs.AddRange(incoming.Legs.Where(l => !l.AlreadyDelivered && (l.Scu > 0 || (l.PickupScuUnknown && l.GroupTotalScu > 0))));
        }

        // The existing owner is kept unless it is blank.
        var ownerCallsign = string.IsNullOrWhiteSpace(existing.OwnerCallsign)
            ? incoming.OwnerCallsign
            : existing.OwnerCallsign;

        // Mission counts and payouts of the two plans are simply added together.
        var merged = BuildOptimalRoute(
            legs,
            existing.MissionCount + incoming.MissionCount,
            existing.TotalPayoutAuec + incoming.TotalPayoutAuec,
            currentRawLocation,
            ownerCallsign);

        merged.RouteId = existing.RouteId;
        // Only the incoming extraction's skip count is reported on the merged plan.
        merged.SkippedDeliveredCount = incoming.SkippedDeliveredCount;
        return merged;
    }

    /// <summary>
    /// Cheap recalculation of a plan's derived metrics (per-stop QT legs, cumulative distance,
    /// total and peak SCU, cross-system flag, recommended ships) WITHOUT re-solving the stop order.
    /// Used to commit live pickup/deliver SCU edits without the cost (and ordering churn) of a full vision re-solve.
    /// </summary>
    public static void RecalculatePlanMetrics(CargoRoutePlan plan, string? currentRawLocation)
    {
        // Uses the same profile choice as BuildOptimalRoute, so recalculated times match those of
        // a full solve.
        var profile = StarmapCatalog.QtDriveProfiles.FirstOrDefault(p => p.Id == "s2-mil")
                      ?? StarmapCatalog.QtDriveProfiles[0];
        var startNode = StarmapCatalog.Resolve(currentRawLocation)?.Node;

        double totalDistance = 0;
        int totalQt = 0;
        StarmapNode? walker = startNode;
        // Starts with the SCU of legs already on board, which have no pickup stop. Deliveries
        // beyond the running load are clamped at 0.
        int runningScu = plan.Legs?.Where(l => l.AlreadyPickedUp && !l.AlreadyDelivered && !l.PickupScuUnknown)
            .Sum(l => Math.Max(0, l.Scu)) ?? 0;
        int peakScu = runningScu;
        // The total haul here comes from the stops: it starts from the on-board SCU and adds every
        // pickup. BuildOptimalRoute instead counts legs and group totals.
        int totalScu = runningScu;
        var crossingSystems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < plan.Stops.Count; i++)
        {
            var stop = plan.Stops[i];
            stop.StopNumber = i + 1;
            var node = StarmapCatalog.GetNodeById(stop.NodeId);
            // A stop whose node is not in the catalog keeps the SystemId it already had.
            if (node is not null) stop.SystemId = node.SystemId;
            crossingSystems.Add(stop.SystemId);

            // Resetting first means a stop whose node, or whose predecessor's node, is now unknown
            // does not keep an old distance.
            stop.LegDistanceGm = 0;
            stop.LegQtSeconds = 0;
            if (walker is not null && node is not null && !string.Equals(walker.Id, node.Id, StringComparison.OrdinalIgnoreCase))
            {
                var gm = DistanceBetweenNodesGm(walker, node);
                var qt = StarmapCatalog.EstimateQtSeconds(gm, profile);
                stop.LegDistanceGm = Math.Round(gm, 2);
                stop.LegQtSeconds = qt;
                totalDistance += gm;
                totalQt += qt;
            }
            if (node is not null) walker = node;

            totalScu += stop.TotalPickupScu;
            runningScu = Math.Max(0, runningScu - stop.TotalDeliveryScu);
            runningScu += stop.TotalPickupScu;
            if (runningScu > peakScu) peakScu = runningScu;
        }

        // When nothing was counted, for example when every pickup is an unknown-SCU item with Scu
        // 0, the sum of deliveries is used as the total.
        if (totalScu == 0) totalScu = plan.Stops.Sum(s => s.TotalDeliveryScu);
        if (peakScu <= 0) peakScu = totalScu;

        plan.TotalDistanceGm = Math.Round(totalDistance, 1);
        plan.TotalQtSeconds = totalQt;
        plan.TotalScu = totalScu;
        plan.PeakConcurrentScu = peakScu;
        plan.CrossSystem = crossingSystems.Count > 1;
        plan.RecommendedShips = CargoShipAdvisorService.RecommendOffline(plan);
    }

    // ═══════════════════════ SOLVER ═══════════════════════

    /// <summary>
    /// Builds the ordered stop list: every leg is collected before it is delivered, and each
    /// stop holds the deliveries and pickups made there. Starts from a greedy nearest-stop
    /// order, then refines it with an exact branch-and-bound search on small inputs or a
    /// remove/reinsert local search on larger ones (never worse than the greedy order).
    /// </summary>
    private static List<CargoRouteStop> SolvePickupDeliveryRoute(
        IReadOnlyList<CargoContractLeg> legs,
        StarmapNode? startNode,
        string defaultSystem)
    {
        // Only locations the route must visit become solver nodes: pickups of legs not yet on
        // board, and every dropoff. When several legs share a node id, the last leg's name becomes
        // the stop's name.
        var uniqueLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var locationNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var leg in legs)
        {
            if (!leg.AlreadyPickedUp) uniqueLocations.Add(leg.PickupNodeId);
            uniqueLocations.Add(leg.DropoffNodeId);

            if (!leg.AlreadyPickedUp) locationNames[leg.PickupNodeId] = leg.PickupName;
            locationNames[leg.DropoffNodeId] = leg.DropoffName;
        }

        var distinctNodes = uniqueLocations.ToList();
        int nNodes = distinctNodes.Count;

        var nodeIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < nNodes; i++) nodeIndex[distinctNodes[i]] = i;

        // Holds solver-weighted distances between every pair of nodes. A pair where either node is
        // missing from the catalog gets a fixed 25 Gm. globalMinEdge is the shortest such edge; it
        // feeds the search bound and becomes 0 when there is only one node.
        var distMatrix = new double[nNodes, nNodes];
        double globalMinEdge = double.PositiveInfinity;
        for (int a = 0; a < nNodes; a++)
        {
            var na = StarmapCatalog.GetNodeById(distinctNodes[a]);
            for (int b = 0; b < nNodes; b++)
            {
                if (a == b) continue;
                var nb = StarmapCatalog.GetNodeById(distinctNodes[b]);
                var d = na is not null && nb is not null ? DistanceBetweenNodesGm(na, nb, forSolver: true) : 25d;
                distMatrix[a, b] = d;
                if (d < globalMinEdge) { globalMinEdge = d; }
            }
        }
        if (double.IsPositiveInfinity(globalMinEdge)) globalMinEdge = 0;

        // Distance from the starting location to each location (0 when the start is unknown).
        var startDist = new double[nNodes];
        for (int b = 0; b < nNodes; b++)
        {
            var nb = StarmapCatalog.GetNodeById(distinctNodes[b]);
            startDist[b] = startNode is not null && nb is not null
                ? DistanceBetweenNodesGm(startNode, nb, forSolver: true) : 0d;
        }

        // Parallel arrays indexed by leg. The pickup index is -1 for on-board legs, and the
        // lookups always succeed because every id they need was added above.
        var legPickupIdx = legs.Select(l => l.AlreadyPickedUp ? -1 : nodeIndex[l.PickupNodeId]).ToArray();
        var legDropIdx = legs.Select(l => nodeIndex[l.DropoffNodeId]).ToArray();
        var legAlreadyPicked = legs.Select(l => l.AlreadyPickedUp).ToArray();
        var legCount = legs.Count;

        // Greedy order: repeatedly visit the cheapest useful location, penalizing locations
        // that would have to be revisited later for a dropoff not yet collected.
        (List<int> order, double orderCost) GreedyOrder(int forcedFirstLoc)
        {
            // Each call works on its own copies of the state, so greedy runs from different first
            // locations do not affect one another.
            var order = new List<int>();
            double orderCost = 0;
            var picked = (bool[])legAlreadyPicked.Clone();
            var delivered = new bool[legCount];
            var visits = new int[nNodes];
            int remaining = legCount;
            int last = -1;

            while (remaining > 0)
            {
                int bestLoc = -1;
                double bestScore = double.PositiveInfinity;
                double bestTravel = 0;

                // With a forced first location, the first choice is fixed and costs the start
                // distance plus the visit penalty. When the start is unknown, startDist is 0, so
                // this cost is just the penalty.
                if (last < 0 && forcedFirstLoc >= 0)
                {
                    bestLoc = forcedFirstLoc;
                    bestTravel = startDist[forcedFirstLoc] + StopVisitPenaltyGm;
                    bestScore = bestTravel;
                }
                else
                {
                    for (int loc = 0; loc < nNodes; loc++)
                    {
                        // A location qualifies if a pending pickup is there or an on-board leg
                        // drops off there. dropBeforePickup marks a location that is also the
                        // dropoff of a leg still waiting elsewhere, so visiting it now means
                        // coming back later.
                        bool hasPickup = false, hasDelivery = false, dropBeforePickup = false;
                        for (int L = 0; L < legCount; L++)
                        {
                            if (delivered[L]) continue;
                            if (!picked[L] && legPickupIdx[L] == loc) hasPickup = true;
                            if (picked[L] && legDropIdx[L] == loc) hasDelivery = true;
                            if (!picked[L] && legDropIdx[L] == loc && legPickupIdx[L] != loc) dropBeforePickup = true;
                        }
                        if (!hasPickup && !hasDelivery) continue;

                        var dist = last < 0 ? startDist[loc] : distMatrix[last, loc];
                        // Example: last stop A, candidate B 10 Gm away and not yet visited, and B
                        // is also the dropoff of a leg still waiting at C. Travel is 10 + 45 = 55
                        // and the score is 145 with the 90 risk, but only the 55 is added to
                        // orderCost. The risk is waived for a first stop that lies at the start
                        // (under 0.5 Gm) and has a pickup.
                        var travel = dist + StopVisitPenaltyGm + (visits[loc] > 0 ? RevisitPenaltyGm : 0d);
                        var startsHere = last < 0 && dist < 0.5 && hasPickup;
                        var revisitRisk = dropBeforePickup && !startsHere ? 90d : 0d;
                        var score = travel + revisitRisk;
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestTravel = travel;
                            bestLoc = loc;
                        }
                    }
                }

                // Ends the loop if no location qualifies, so it cannot spin while legs remain.
                if (bestLoc < 0) break;

                orderCost += bestTravel;
                visits[bestLoc]++;
                order.Add(bestLoc);

                // Deliveries are applied before pickups at the same stop, so a leg is never
                // delivered on the visit where it is collected unless its pickup and dropoff are
                // this location; such a leg is collected and delivered in one visit.
                for (int L = 0; L < legCount; L++)
                    if (picked[L] && !delivered[L] && legDropIdx[L] == bestLoc)
                    { delivered[L] = true; remaining--; }
                for (int L = 0; L < legCount; L++)
                {
                    if (!picked[L] && legPickupIdx[L] == bestLoc)
                    {
                        picked[L] = true;
                        if (!delivered[L] && legDropIdx[L] == bestLoc)
                        { delivered[L] = true; remaining--; }
                    }
                }
                last = bestLoc;
            }

            return (order, orderCost);
        }

        // Scores a candidate order, dropping visits that do nothing; true when every leg gets delivered.
        bool TryScore(IReadOnlyList<int> seq, out double seqCost, out List<int> compacted)
        {
            // Uses GreedyOrder's cost formula without the 90 risk term, which only steers the
            // greedy choice. A repeat of the previous location, or a visit that neither picks up
            // nor delivers anything, is skipped at no cost. The sequence is cut as soon as every
            // leg is delivered.
            seqCost = 0;
            compacted = new List<int>(seq.Count);
            var picked = (bool[])legAlreadyPicked.Clone();
            var delivered = new bool[legCount];
            var visits = new int[nNodes];
            int remaining = legCount;
            int last = -1;

            for (int i = 0; i < seq.Count; i++)
            {
                var loc = seq[i];
                if (loc == last) continue;

                bool useful = false;
                for (int L = 0; L < legCount; L++)
                {
                    if (picked[L] && !delivered[L] && legDropIdx[L] == loc)
                    { delivered[L] = true; remaining--; useful = true; }
                }
                for (int L = 0; L < legCount; L++)
                {
                    if (!picked[L] && legPickupIdx[L] == loc)
                    {
                        picked[L] = true;
                        useful = true;
                        if (!delivered[L] && legDropIdx[L] == loc)
                        { delivered[L] = true; remaining--; }
                    }
                }
                if (!useful) continue;

                seqCost += (last < 0 ? startDist[loc] : distMatrix[last, loc])
                           + StopVisitPenaltyGm + (visits[loc] > 0 ? RevisitPenaltyGm : 0d);
                visits[loc]++;
                compacted.Add(loc);
                last = loc;
                if (remaining == 0) return true;
            }

            return remaining == 0;
        }

        List<int> bestSequence;
        double bestCost;
        // A known start gives a single greedy run.
        if (startNode is not null)
        {
            (bestSequence, bestCost) = GreedyOrder(-1);
        }
        else
        {
            // Unknown start: try every useful first location and keep the cheapest greedy order.
            bestSequence = new List<int>();
            bestCost = double.PositiveInfinity;
            // With an unknown start every start distance is 0, so the first choice is arbitrary.
            // Instead, each location with a pending pickup or an on-board delivery is tried as the
            // first stop, and the cheapest resulting order is kept.
            for (int first = 0; first < nNodes; first++)
            {
                bool usable = false;
                for (int L = 0; L < legCount; L++)
                {
                    if ((!legAlreadyPicked[L] && legPickupIdx[L] == first) || (legAlreadyPicked[L] && legDropIdx[L] == first))
                    {
                        usable = true;
                        break;
                    }
                }
                if (!usable) continue;

                var (firstSeq, firstCost) = GreedyOrder(first);
                if (firstCost < bestCost)
                {
                    bestSequence = firstSeq;
                    bestCost = firstCost;
                }
            }
            // Fallback when no location qualifies as a first stop.
            if (bestSequence.Count == 0)
                (bestSequence, bestCost) = GreedyOrder(-1);
        }

        // Exact search over small inputs; for larger ones the 2-opt
        // refinement below provides the delivery-order optimization.
        if (nNodes <= 10 && legCount <= 32)
        {
            // The search shares these arrays across all branches. Each step marks a visit,
            // recurses, then restores the arrays from snapshots, so every branch starts from its
            // parent's state.
            var currentSeq = new List<int>();
            var branchPicked = (bool[])legAlreadyPicked.Clone();
            var branchDelivered = new bool[legCount];
            var visitedCount = new int[nNodes];
            int statesExplored = 0;

            void Branch(int lastLoc, double currentCost, int remainingDropoffs)
            {
                // After 200,000 calls every further call returns at once, leaving the best order
                // found so far. That order starts out as the greedy one.
                if (++statesExplored > 200_000) return;

                if (remainingDropoffs == 0)
                {
                    // A complete order is copied because currentSeq keeps changing during
                    // backtracking.
                    if (currentCost < bestCost) { bestCost = currentCost; bestSequence = new List<int>(currentSeq); }
                    return;
                }

                // Prune: cost at this node + optimistic remainder per undelivered leg, with each
                // dropoff location counted once.
                var admissible = currentCost;
                // For each undelivered leg, the bound adds the distance to its dropoff from the
                // current location (or from the start), counting each dropoff location once
                // together with its visit penalty. A leg not yet collected also adds its
                // start-to-pickup distance minus the dropoff distance, never below 0, plus the
                // shortest edge. The branch is abandoned when this total reaches bestCost.
                var countedDrops = new HashSet<int>();
                for (int L = 0; L < legCount; L++)
                {
                    if (branchDelivered[L]) continue;
                    var last = lastLoc >= 0 ? distMatrix[lastLoc, legDropIdx[L]] : startDist[legDropIdx[L]];
                    if (!branchPicked[L])
                        admissible += Math.Max(0, startDist[legPickupIdx[L]] - (lastLoc >= 0 ? last : 0)) + globalMinEdge;
                    // Uses the same StopVisitPenaltyGm and RevisitPenaltyGm as GreedyOrder and TryScore, so
                    // exact-search costs stay comparable with the greedy seed that bestCost starts from.
                    if (countedDrops.Add(legDropIdx[L]))
                        admissible += last + StopVisitPenaltyGm + (visitedCount[legDropIdx[L]] > 0 ? RevisitPenaltyGm : 0d);
                }
                if (admissible >= bestCost) return;

                // Candidates follow GreedyOrder's rule without the revisit risk. A branch is cut
                // as soon as this single step brings the cost to bestCost.
                for (int dest = 0; dest < nNodes; dest++)
                {
                    bool hasPickup = false, hasDelivery = false;
                    for (int L = 0; L < legCount; L++)
                    {
                        if (branchDelivered[L]) continue;
                        if (!branchPicked[L] && legPickupIdx[L] == dest) hasPickup = true;
                        if (branchPicked[L] && legDropIdx[L] == dest) hasDelivery = true;
                    }
                    if (!hasPickup && !hasDelivery) continue;

                    double travel = lastLoc >= 0
                        ? distMatrix[lastLoc, dest] + StopVisitPenaltyGm + (visitedCount[dest] > 0 ? RevisitPenaltyGm : 0d)
                        : startDist[dest] + StopVisitPenaltyGm;
                    if (currentCost + travel >= bestCost) continue;

                    var pickedSnapshot = (bool[])branchPicked.Clone();
                    var deliveredSnapshot = (bool[])branchDelivered.Clone();
                    var remainingSnapshot = remainingDropoffs;

                    currentCost += travel;
                    visitedCount[dest]++;
                    currentSeq.Add(dest);

                    for (int L = 0; L < legCount; L++)
                        if (branchPicked[L] && !branchDelivered[L] && legDropIdx[L] == dest)
                        { branchDelivered[L] = true; remainingDropoffs--; }
                    for (int L = 0; L < legCount; L++)
                    {
                        if (!branchPicked[L] && legPickupIdx[L] == dest)
                        {
                            branchPicked[L] = true;
                            if (!branchDelivered[L] && legDropIdx[L] == dest)
                            { branchDelivered[L] = true; remainingDropoffs--; }
                        }
                    }

                    Branch(dest, currentCost, remainingDropoffs);

                    // Revert (use snapshot arrays to be safe)
                    Array.Copy(pickedSnapshot, branchPicked, legCount);
                    Array.Copy(deliveredSnapshot, branchDelivered, legCount);
                    remainingDropoffs = remainingSnapshot;
                    currentSeq.RemoveAt(currentSeq.Count - 1);
                    visitedCount[dest]--;
                    currentCost -= travel;
                }
            }

            // Begins at the start location with every leg counted as outstanding; legs already on
            // board still need a delivery.
            Branch(-1, 0, legCount);
        }
        else
        {
            // 2-opt + reorder refinement (never worse than greedy seed).
            if (bestSequence.Count >= 3 && TryScore(bestSequence, out var curC, out var curCompacted))
            {
                bestSequence = curCompacted;
                bool improved = true;
                // Runs up to six passes. Each pass first tries dropping one stop and takes the
                // first drop that lowers the cost. Only if no drop helps does it try moving each
                // stop to every other position, taking any move that improves the cost by more
                // than 0.05 Gm. A pass with no improvement ends the search.
                for (int pass = 0; pass < 6 && improved; pass++)
                {
                    improved = false;
                    for (int i = 0; i < bestSequence.Count; i++)
                    {
                        var cand = new List<int>(bestSequence); cand.RemoveAt(i);
                        if (TryScore(cand, out var cc, out var cseq) && cc + 0.05 < curC) { bestSequence = cseq; curC = cc; improved = true; break; }
                    }
                    if (!improved)
                    {
                        for (int i = 0; i < bestSequence.Count; i++)
                            for (int j = 0; j < bestSequence.Count; j++)
                                if (i != j)
                                {
                                    var cand = new List<int>(bestSequence);
                                    var tmp = cand[i]; cand.RemoveAt(i); cand.Insert(j, tmp);
                                    if (TryScore(cand, out var cc, out var cseq) && cc + 0.05 < curC) { bestSequence = cseq; curC = cc; improved = true; }
                                }
                    }
                }
            }
        }

        // Build stops from the final compacted sequence
        var finalSequence = new List<CargoRouteStop>(bestSequence.Count);
        // The final order is replayed with the same deliver-before-pickup rule to fill each stop's
        // items. delGroupsEmitted is shared by all stops, so an unknown-SCU group is listed only
        // once in the whole route. Stops that end up with no items are left out.
        var finalPicked = (bool[])legAlreadyPicked.Clone();
        var finalDelivered = new bool[legCount];
        var delGroupsEmitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var locIdx in bestSequence)
        {
            var nodeId = distinctNodes[locIdx];
            var stop = new CargoRouteStop
            {
                NodeId = nodeId,
                LocationName = locationNames[nodeId],
                SystemId = StarmapCatalog.GetNodeById(nodeId)?.SystemId ?? defaultSystem
            };

            for (int L = 0; L < legCount; L++)
                if (finalPicked[L] && !finalDelivered[L] && legDropIdx[L] == locIdx)
                { finalDelivered[L] = true; AddDeliveryItem(stop.Deliveries, legs[L], delGroupsEmitted); }
            for (int L = 0; L < legCount; L++)
            {
                if (finalPicked[L] || legPickupIdx[L] != locIdx) continue;
                finalPicked[L] = true;
                AddPickupItem(stop.Pickups, legs[L]);
                if (!finalDelivered[L] && legDropIdx[L] == locIdx)
                { finalDelivered[L] = true; AddDeliveryItem(stop.Deliveries, legs[L], delGroupsEmitted); }
            }

            if (stop.Pickups.Count > 0 || stop.Deliveries.Count > 0)
                finalSequence.Add(stop);
        }

        return finalSequence;
    }

    /// <summary>
    /// Unknown-SCU pickups of the same commodity and box size at one stop merge into a single item
    /// with SCU 0, which keeps the largest group total among them. Known pickups merge through
    /// AddOrMergeItem.
    /// </summary>
    private static void AddPickupItem(List<CargoStopItem> list, CargoContractLeg leg)
    {
        if (leg.PickupScuUnknown)
        {
            // Physical cargo whereabouts unknown (same commodity available at several
            // stations): never claim a specific SCU — show "some of the N SCU total".
            var existing = list.FirstOrDefault(i => i.IsUnknownScu
                && string.Equals(i.Commodity, leg.Commodity, StringComparison.OrdinalIgnoreCase)
                && string.Equals(i.BoxSize, leg.BoxSize, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.GroupTotalScu = Math.Max(existing.GroupTotalScu, leg.GroupTotalScu);
                return;
            }
            list.Add(new CargoStopItem
            {
                Commodity = string.IsNullOrWhiteSpace(leg.Commodity) ? "CARGO" : leg.Commodity.Trim(),
                Scu = 0,
                IsUnknownScu = true,
                GroupTotalScu = Math.Max(0, leg.GroupTotalScu),
                BoxSize = (leg.BoxSize ?? "").Trim(),
                MissionTitle = (leg.MissionTitle ?? "").Trim()
            });
            return;
        }

        AddOrMergeItem(list, leg.Commodity, leg.Scu, leg.BoxSize, leg.MissionTitle);
    }

    /// <summary>
    /// Example: four unknown-pickup legs of one 200 SCU group, all going to the same place, produce
    /// one 200 SCU item at the first stop that delivers any of them, and no item for the rest.
    /// </summary>
    private static void AddDeliveryItem(List<CargoStopItem> list, CargoContractLeg leg, HashSet<string> emittedGroups)
    {
        // An unknown-SCU group delivered at one destination is shown once, with its group total.
        if (leg.PickupScuUnknown && leg.GroupTotalScu > 0)
        {
            var groupKey = string.IsNullOrWhiteSpace(leg.ScuGroupKey)
                ? $"{leg.MissionTitle}|{leg.Commodity}|{leg.DropoffNodeId}"
                : leg.ScuGroupKey;
            if (!emittedGroups.Add(groupKey)) return;
            AddOrMergeItem(list, leg.Commodity, leg.GroupTotalScu, leg.BoxSize, leg.MissionTitle);
            return;
        }
        AddOrMergeItem(list, leg.Commodity, leg.Scu, leg.BoxSize, leg.MissionTitle);
    }

    /// <summary>
    /// Merges only with known-SCU items of the same commodity and box size, compared ignoring case,
    /// and the merged item keeps the first mission title. Negative SCU counts as 0, and a blank
    /// commodity is shown as "CARGO".
    /// </summary>
    private static void AddOrMergeItem(List<CargoStopItem> list, string commodity, int scu, string boxSize, string missionTitle)
    {
        var existing = list.FirstOrDefault(i =>
            !i.IsUnknownScu
            && string.Equals(i.Commodity, commodity, StringComparison.OrdinalIgnoreCase)
            && string.Equals(i.BoxSize, boxSize, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.Scu += Math.Max(0, scu);
        }
        else
        {
            list.Add(new CargoStopItem
            {
                Commodity = string.IsNullOrWhiteSpace(commodity) ? "CARGO" : commodity.Trim(),
                Scu = Math.Max(0, scu),
                BoxSize = (boxSize ?? "").Trim(),
                MissionTitle = (missionTitle ?? "").Trim()
            });
        }
    }

    /// <summary>
    /// Distance between two catalog nodes: Euclidean when both are in the same system;
    /// when crossing systems, goes through the jump points and adds a jump penalty.
    /// </summary>
    private static double DistanceBetweenNodesGm(StarmapNode a, StarmapNode b, bool forSolver = false)
    {
        double EuclideanGm(StarmapNode n1, StarmapNode n2)
        {
            var (x1, y1, z1) = StarmapCatalog.GetWorldCoordsGm(n1);
            var (x2, y2, z2) = StarmapCatalog.GetWorldCoordsGm(n2);
            var dx = x2 - x1;
            var dy = y2 - y1;
            var dz = z2 - z1;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // Within one system, the distance is the straight line between world coordinates, in Gm.
        if (string.Equals(a.SystemId, b.SystemId, StringComparison.OrdinalIgnoreCase))
            return EuclideanGm(a, b);

        // Cross-system example: 20 Gm from a to its outbound gate and 30 Gm from the inbound gate
        // to b give 20 + 75 + 30 = 125 Gm for the solver and 20 + 35 + 30 = 85 Gm for display.
        var outGate = StarmapCatalog.GetJumpPointForTargetSystem(a.SystemId, b.SystemId);
        var inGate = StarmapCatalog.GetJumpPointForTargetSystem(b.SystemId, a.SystemId);

        var legDist1 = outGate != null ? EuclideanGm(a, outGate) : JumpGatewayDisplayPenaltyGm;
        var legDist2 = inGate != null ? EuclideanGm(inGate, b) : JumpGatewayDisplayPenaltyGm;

        // The solver weighs a jump gateway crossing more heavily than the displayed distance.
        var jumpPenalty = forSolver ? JumpGatewaySolverPenaltyGm : JumpGatewayDisplayPenaltyGm;
        return legDist1 + jumpPenalty + legDist2;
    }

    // ═══════════════════════ EXTRACTION JSON ═══════════════════════

    private const string ExtractionSystemPrompt =
        "You are a precision Star Citizen hauling contract OCR & logistics extractor. " +
        "You will be given one or more screenshots of Star Citizen mobiGlas cargo/hauling contracts (some " +
        "contracts may span 2 scrolled screenshots), and optionally a Star Citizen Starmap screenshot showing " +
        "the pilot's current location (usually in the bottom-left corner of the Starmap display). Extract EVERY " +
        "remaining cargo pickup-to-dropoff task visible across the screenshots, EXCLUDING anything already delivered, plus the pilot's current location if shown. " +
        "Return ONLY valid raw JSON (no markdown fences, no commentary) matching this exact schema:\n" +
        "{\"current_location\":\"string\",\"missions\":[{\"title\":\"string\",\"payout_auec\":0,\"legs\":[{\"commodity\":\"string\",\"scu\":0,\"total_scu\":0,\"delivered_scu\":0,\"pickup_scu_unknown\":false,\"box_size\":\"string\",\"pickup\":\"string\",\"dropoff\":\"string\",\"already_picked_up\":false,\"already_delivered\":false}]}]}\n" +
        "CRITICAL RULES:\n" +
        "0. CURRENT LOCATION FROM STARMAP: If any screenshot shows the Star Citizen Starmap (or HUD/mobiGlas current location readout, typically on the bottom-left of the Starmap display), extract the exact station/planet/moon/outpost name into \"current_location\" (e.g. 'Ruin Station', 'Everus Harbor', 'Checkmate', 'Orbituary', 'Seraphim Station'). If not visible, return \"\". A Starmap-only screenshot has no missions — just use it for \"current_location\" while extracting contracts from the other screenshots.\n" +
        "1. Read BOTH the DETAILS panel ('PICK UP LOCATIONS') AND PRIMARY OBJECTIVES so NO pickup or dropoff station is missed. Preserve exact Star Citizen location names (e.g. 'Everus Harbor', 'Port Tressler', 'Baijini Point', 'Megumi Refueling', 'Rat\\'s Nest', 'Rod\\'s Fuel \\'N Supplies', 'Gaslight', 'Ruin Station', 'Checkmate', 'Orbituary', 'HDMS-Edmond').\n" +
        "2. SINGLE PICKUP -> MULTIPLE DROPOFFS: If a contract says 'Collect 30 SCU Quartz from A' and 'Deliver " +
        "10 SCU to B, 10 SCU to C, 10 SCU to D', create 3 legs of scu=10 each (A->B:10, A->C:10, A->D:10). " +
        "NEVER put 30 SCU on each dropoff!\n" +
        "3. MULTIPLE PICKUPS WITH KNOWN PER-PICKUP SCU: If each pickup specifies its own SCU (e.g. 'Collect 5 SCU " +
        "from A, 5 SCU from B, 5 SCU from C; Deliver 15 SCU to D'), create 3 legs with scu=5 each and " +
        "pickup_scu_unknown=false.\n" +
        "4. MULTIPLE PICKUPS WITH UNKNOWN PER-PICKUP SCU (ONLY TOTAL SHOWN): Very common in Star Citizen! If a " +
        "contract shows ONLY the delivery total (e.g. 'Deliver 0/200 SCU of Potassium to Ruin Station') and lists " +
        "multiple pickup stations WITHOUT per-station SCU counts (e.g. 'Collect Potassium from Megumi Refueling', " +
        "'Rat\\'s Nest', 'Rod\\'s Fuel \\'N Supplies', 'Gaslight'), create ONE leg per distinct pickup station with " +
        "scu=0, pickup_scu_unknown=true, total_scu=200, and delivered_scu=0 (or the delivered count if partially " +
        "delivered, e.g. '60/200 SCU' -> total_scu=200, delivered_scu=60). NEVER invent/guess a split and NEVER " +
        "put 200 in scu on every leg!\n" +
        "5. ALREADY DELIVERED & PARTIAL DELIVERY DETECTION (VERY IMPORTANT): Carefully inspect EVERY Deliver " +
        "objective for completion state — BOTH progress counters (e.g. '10/10 SCU', '4/10 SCU', '0/10 SCU') AND " +
        "Star Citizen mobiGlas visual cues (strikethrough text, dimmed/faded/greyed-out lines, checkmarks, " +
        "filled/solid objective diamond or checkbox vs hollow/unfilled outline, or 'Complete'/'Delivered' " +
        "badges).\n" +
        "   - For every leg, set total_scu to the original required SCU, delivered_scu to the SCU already " +
        "delivered (0 if none), and scu to the REMAINING undelivered SCU (total_scu - delivered_scu, e.g. " +
        "'8/24 SCU' -> total_scu=24, delivered_scu=8, scu=16; or scu=0 when pickup_scu_unknown=true).\n" +
        "   - If a Deliver objective is 100% done ('24/24 SCU', struck through, dimmed/greyed out, or " +
        "checked/filled icon), set \"already_delivered\": true and \"scu\": 0 (or omit it). NEVER route or factor " +
        "already-delivered SCU into any pickup or other dropoff!\n" +
        "   - Subtract already-delivered SCU from the contract's Collect total so already-delivered cargo is " +
        "NEVER counted as still needing pickup or delivery.\n" +
        "   - If a Collect objective is already 100% done ('24/24 SCU', struck through, dimmed, or checked/" +
        "filled icon) while its Deliver objective still has remaining SCU, set \"already_picked_up\": true on " +
        "the remaining undelivered legs.\n" +
        "   - If a Collect objective is partially collected beyond what was already delivered (e.g. Collect " +
        "20/30, 10 already delivered to B -> 10 is currently on board and 10 still needs pickup), split into " +
        "legs with already_picked_up=true for the on-board SCU and already_picked_up=false for the uncollected SCU.\n" +
        "6. SCROLLED / DUPLICATE SCREENSHOTS: If two screenshots show the same contract (same title/payout, " +
        "scrolled), merge their unique objectives under ONE mission object without duplicating overlapping lines " +
        "or double-counting payout_auec.\n" +
        "7. box_size is optional (e.g. 'Max 8 SCU', '4 SCU') or empty string if not shown. payout_auec is an " +
        "integer (e.g. 958250) or 0 if not shown. Never invent locations not visible in the images.";

    /// <summary>
    /// Returns the legs, the number of missions that produced at least one leg, the sum of their
    /// payouts, the count of legs skipped as delivered or empty, and the current location read from
    /// the reply.
    /// </summary>
    private static (List<CargoContractLeg> legs, int missionCount, long payout, int skippedDeliveredCount, string currentLocation) ParseExtractionJson(string raw)
    {
        var json = raw.Trim();
        // Strips a Markdown code fence by dropping its first line and everything from the last
        // fence onward. It then keeps only the span from the first '{' to the last '}', so any
        // text around the object is ignored.
        if (json.StartsWith("```", StringComparison.Ordinal))
        {
            var firstNewLine = json.IndexOf('\n');
            if (firstNewLine >= 0) json = json.Substring(firstNewLine + 1);
            var lastFence = json.LastIndexOf("```", StringComparison.Ordinal);
            if (lastFence >= 0) json = json.Substring(0, lastFence);
            json = json.Trim();
        }
        var start = json.IndexOf('{');
        var end = json.LastIndexOf('}');
        if (start >= 0 && end > start) json = json.Substring(start, end - start + 1);

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json);
        }
        catch (Exception ex)
        {
            // Any parse failure surfaces as InvalidOperationException. The caller does not catch
            // it, so one unreadable reply ends the whole extraction.
            throw new InvalidOperationException("AI returned invalid JSON while reading mission screenshots: " + ex.Message);
        }

        var legs = new List<CargoContractLeg>();
        int missionCount = 0;
        long totalPayout = 0;
        int skippedDeliveredCount = 0;

        // A missing current_location becomes blank, which the caller treats as "not detected".
        var currentLocation = (root?["current_location"]?.GetValue<string>() ?? "").Trim();

        if (root?["missions"] is JsonArray missions)
        {
            foreach (var mNode in missions)
            {
                if (mNode is not JsonObject m) continue;
                var title = (m["title"]?.GetValue<string>() ?? "HAULING CONTRACT").Trim();
                var payout = ReadLong(m["payout_auec"]);
                bool missionAdded = false;

                if (m["legs"] is JsonArray legArr)
                {
                    foreach (var lNode in legArr)
                    {
                        if (lNode is not JsonObject l) continue;
                        var pickup = (l["pickup"]?.GetValue<string>() ?? "").Trim();
                        var dropoff = (l["dropoff"]?.GetValue<string>() ?? "").Trim();
                        // A leg with neither endpoint is dropped without being counted as
                        // delivered.
                        if (string.IsNullOrWhiteSpace(pickup) && string.IsNullOrWhiteSpace(dropoff)) continue;

                        var commodity = (l["commodity"]?.GetValue<string>() ?? "CARGO").Trim();
                        // SCU values are clamped to 0..100000, which keeps the int sums built from
                        // them later within range.
                        var scu = (int)Math.Clamp(ReadLong(l["scu"]), 0, 100000);
                        var total = (int)Math.Clamp(ReadLong(l["total_scu"]), 0, 100000);
                        var delivered = (int)Math.Clamp(ReadLong(l["delivered_scu"]), 0, 100000);
                        var unknownPickup = ReadBool(l["pickup_scu_unknown"]);
                        var boxSize = (l["box_size"]?.GetValue<string>() ?? "").Trim();
                        var alreadyPickedUp = ReadBool(l["already_picked_up"]);
                        // Any of these four flags marks a delivered leg. The leg is counted and
                        // skipped before its SCU is examined.
                        if (ReadBool(l["already_delivered"]) || ReadBool(l["delivered"]) ||
                            ReadBool(l["is_delivered"]) || ReadBool(l["completed"]))
                        {
                            skippedDeliveredCount++;
                            continue;
                        }

                        int legScu = scu;
                        if (unknownPickup)
                        {
                            // Per-location SCU genuinely unknown (e.g. "Collect Potassium from
                            // Megumi / Rat's Nest / ... then Deliver 0/200 SCU to Ruin Station"):
                            // hold the leg's SCU as a group total and NEVER invent a per-stop split.
                            if (total <= 0 && scu > 0) total = scu;
                            // Example: "60/200 SCU" gives total 200 and delivered 60, so the group
                            // keeps 140. 200/200 leaves nothing and the leg is skipped. The leg's
                            // own Scu is always 0 for these legs.
                            if (total > 0 && delivered > 0)
                            {
                                var remaining = Math.Max(0, total - delivered);
                                if (remaining <= 0) { skippedDeliveredCount++; continue; }
                                total = remaining;
                            }
                            if (total <= 0) { skippedDeliveredCount++; continue; }
                            legScu = 0;
                        }
                        else
                        {
                            // Example for a known leg: total 24 and delivered 8 give 16, whatever
                            // the scu field says. With a delivered count but no total, a positive
                            // reported scu is kept as it is.
                            if (delivered > 0)
                            {
                                if (total > 0)
                                {
                                    var remaining = Math.Max(0, total - delivered);
                                    if (remaining <= 0) { skippedDeliveredCount++; continue; }
                                    legScu = remaining;
                                }
                                else if (scu <= 0)
                                {
                                    skippedDeliveredCount++;
                                    continue;
                                }
                            }
                            else if (scu == 0 && total > 0)
                            {
                                // Only the total is known: treat the leg as an unknown-per-location group.
                                unknownPickup = true;
                            }
                            else if (scu <= 0)
                            {
                                skippedDeliveredCount++;
                                continue;
                            }
                        }

                        // A blank endpoint takes the value of the other one, so that leg starts
                        // and ends at the same place.
                        var resolvedPickup = string.IsNullOrWhiteSpace(pickup) ? dropoff : pickup;
                        var resolvedDropoff = string.IsNullOrWhiteSpace(dropoff) ? pickup : dropoff;
                        // For unknown-pickup legs, the group key includes the number of missions
                        // already counted in this reply. Two missions with the same title,
                        // commodity and dropoff therefore keep separate groups. Known legs get an
                        // empty key.
                        var scuGroupKey = unknownPickup ? $"m{missionCount}|{title}|{commodity}|{resolvedDropoff}" : "";
                        legs.Add(new CargoContractLeg
                        {
                            MissionTitle = title,
                            Commodity = commodity,
                            Scu = legScu,
                            BoxSize = boxSize,
                            PickupRaw = resolvedPickup,
                            DropoffRaw = resolvedDropoff,
                            PayoutAuec = payout,
                            AlreadyPickedUp = alreadyPickedUp,
                            AlreadyDelivered = false,
                            PickupScuUnknown = unknownPickup,
                            GroupTotalScu = total,
                            ScuGroupKey = scuGroupKey
                        });
                        missionAdded = true;
                    }
                }

                // A mission with no kept legs adds neither a count nor a payout.
                if (missionAdded)
                {
                    missionCount++;
                    totalPayout += payout;
                }
            }
        }

        return (legs, missionCount, totalPayout, skippedDeliveredCount, currentLocation);
    }

    /// <summary>
    /// Accepts integers, rounded decimals, or strings reduced to their digits, so "958,250" gives
    /// 958250; every other character, including a minus sign, is dropped. Anything unreadable, or
    /// too long to fit in a long, gives 0.
    /// </summary>
    private static long ReadLong(JsonNode? node)
    {
        if (node is null) return 0;
        try
        {
            if (node is JsonValue v)
            {
                if (v.TryGetValue<long>(out var l)) return l;
                if (v.TryGetValue<double>(out var d)) return (long)Math.Round(d);
                if (v.TryGetValue<string>(out var s))
                {
                    var digits = new string(s.Where(char.IsDigit).ToArray());
                    if (long.TryParse(digits, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                        return parsed;
                }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// True only for a JSON true or the strings "true" (in any case) and "1"; a missing node or any
    /// other value gives false.
    /// </summary>
    private static bool ReadBool(JsonNode? node)
    {
        if (node is not JsonValue v) return false;
        try
        {
            if (v.TryGetValue<bool>(out var b)) return b;
            if (v.TryGetValue<string>(out var s))
                return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
        }
        catch { }
        return false;
    }

    /// <summary>
    /// AI / screenshot location names are frequently approximate: 'Phoenix' when the
    /// catalog node is 'Phoenix Verdant Pylon', or 'Deep Space' when the pickup is a
    /// salvage/derelict site rather than a stellar body. Never collapse such stops onto
    /// an unrelated body's id — derive a stable per-location custom id so each real
    /// location stays its own route stop.
    /// </summary>
    private static (string nodeId, string displayName, bool unknown) ResolveStopEndpoint(string raw)
    {
        // The catalog lookup uses the raw text, while cleanName is the display name for stops that
        // do not take the catalog's name.
        var cleanName = CleanLocationName(raw);
        var match = StarmapCatalog.Resolve(raw);

        // A blank name still gets an id but is not reported as unresolved.
        if (match is null)
        {
            // e.g. "Deep Space": keep it as its own custom stop and report it as unresolved.
            return (MakeFallbackNodeId(raw), cleanName, !string.IsNullOrWhiteSpace(raw));
        }

        var node = match.Node;
        // A planet or moon matched by a name that is not the body's own name keeps its own custom location.
        bool looksLikeNamedSite = node.Kind == StarmapBodyKind.Planet || node.Kind == StarmapBodyKind.Moon;
        // Example: a raw name that resolves to a moon but names a site on it gets the id "<moon
        // id>@<slug>" and its own display name. Two sites on one moon therefore stay separate
        // stops instead of merging.
        if (looksLikeNamedSite && !IsSameLocationName(raw, node.Name))
        {
            var slug = MakeSlug(raw);
            if (!string.IsNullOrEmpty(slug))
                return ($"{node.Id}@{slug}", cleanName, false);
        }

        // Otherwise the stop uses the catalog's own id and name.
        return (node.Id, node.Name, false);
    }

    /// <summary>True when the screenshot name is essentially the same node the catalog resolved to.</summary>
    private static bool IsSameLocationName(string raw, string catalogName)
    {
        static string Strip(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s.ToUpperInvariant())
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            }
            return sb.ToString();
        }
        // The comparison uses only upper-case letters and digits. It also accepts the raw name
        // followed by one of the three system names, so "Alpha (Pyro)" matches a catalog "Alpha".
        var a = Strip(raw);
        var b = Strip(catalogName);

        // Names without any letters or digits are treated as matching.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return true;
        return a == b || a == b + "STANTON" || a == b + "PYRO" || a == b + "NYX";
    }

    /// <summary>
    /// Keeps lower-case letters and digits and turns each run of other characters into one hyphen,
    /// with none at the start or end, so "Port 7, Ring B" becomes "port-7-ring-b".
    /// </summary>
    private static string MakeSlug(string raw)
    {
        var sb = new StringBuilder();
        foreach (var ch in (raw ?? "").ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().TrimEnd('-');
    }

    private static string MakeFallbackNodeId(string raw)
    {
        var slug = MakeSlug(raw);
        // Every name with no letters or digits shares the id "custom-unknown" and so ends up as a
        // single stop.
        return string.IsNullOrEmpty(slug) ? "custom-unknown" : $"custom-{slug}";
    }

    /// <summary>
    /// Blank names become "UNKNOWN STOP"; all other names are trimmed and upper-cased for display.
    /// </summary>
    private static string CleanLocationName(string raw)
    {
        return string.IsNullOrWhiteSpace(raw) ? "UNKNOWN STOP" : raw.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Shared by load and save so both use the same serializer settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string RouteFilePath => Path.Combine(AppPaths.DataDirectory, "cargo-route.json");

    public static CargoRoutePlan? LoadSavedRoute()
    {
        try
        {
            // A missing file means no saved route. Read or parse failures are logged and also give
            // null.
            if (!File.Exists(RouteFilePath)) return null;
            return JsonSerializer.Deserialize<CargoRoutePlan>(File.ReadAllText(RouteFilePath), JsonOptions);
        }
        catch (Exception ex)
        {
            App.Log("CARGO ROUTE LOAD", ex);
            return null;
        }
    }

    public static void SaveRoute(CargoRoutePlan? plan)
    {
        try
        {
            // A null plan, or one with no stops, removes the saved file instead of writing an
            // empty route.
            if (plan is null || plan.Stops.Count == 0)
            {
                if (File.Exists(RouteFilePath)) File.Delete(RouteFilePath);
                return;
            }
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // The plan is written to a temporary file and then moved over the target, so a failed
            // write leaves the previous file in place. Errors are logged rather than thrown.
            var tempPath = RouteFilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(plan, JsonOptions));
            File.Move(tempPath, RouteFilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            App.Log("CARGO ROUTE SAVE", ex);
        }
    }
}
