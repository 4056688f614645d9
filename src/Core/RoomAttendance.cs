using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraNex.Core;

/// <summary>
/// Rules for the room's attendance events and the live attendance LANNETEC reports back.
/// </summary>
public static class RoomAttendance
{
    public static readonly string[] Kinds = ["checkIn", "start", "done", "signOut", "noShow"];

    /// <summary>
    /// An attendance operation not yet accepted means the person's local state is newer than
    /// LANNETEC's.
    /// </summary>
    public static bool HasUnsent(Workspace workspace, string production, string audition) =>
        workspace.Operations.Any(o => o.ProductionId == production && o.AuditionId == audition && o.State != "accepted" && Kinds.Contains(o.Kind));

    /// <summary>
    /// A confirmation goes only to talent still on the saved roster and not checked out.
    /// </summary>
    public static bool ShouldConfirm(Operation op, Workspace workspace) =>
        op.Kind == "checkIn" && op.ConfirmCheckIn == true && workspace.Days.Where(d => d.ProductionId == op.ProductionId)
            .SelectMany(d => d.People).Any(p => p.Id == op.AuditionId && p.IsOnRoster && p.CheckoutTime.Length == 0);

    public static void ApplyAttendance(Workspace workspace, string production, string date, IEnumerable<Person> rows)
    {
        var live = rows.Where(r => r.Id.Length > 0).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var person in workspace.Days.Where(d => d.ProductionId == production && d.Date == date).SelectMany(d => d.People))
        {
            // A person the live roster no longer lists keeps the saved work but leaves the room flow.
            if (!live.TryGetValue(person.Id, out var row) || row.Status is "CANCELLED" or "WITHDRAWN" or "RESCHEDULED") { person.RosterAbsent = true; continue; }
            person.RosterAbsent = null;
            // Local changes win until LANNETEC has accepted them.
            if (HasUnsent(workspace, production, person.Id)) continue;
            person.Status = row.Status; person.CheckinTime = row.CheckinTime; person.CheckoutTime = row.CheckoutTime;
        }
    }
}
