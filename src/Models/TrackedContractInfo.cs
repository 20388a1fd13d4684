/*
 * Tracked contract record with objective counts, an optional UTC end time, the current objective
 * text and a revision number.
 */
using System;

namespace dorvonix.Models;

public sealed record class TrackedContractInfo(
    string ContractId,
    string Title,
    string GiverName,
    int ObjectivesCompleted,
    int ObjectivesTotal,
    DateTime? EndsAtUtc,
    string CurrentObjectiveText,
    uint Revision);
