using System;
using System.Linq;

namespace EvraNex.Core;

public static class SessionRefresh
{
    /// <summary>
    /// Replaces the saved day of the prepared production and date, keeping local work, and returns
    /// the document ids the merged day no longer references.
    /// </summary>
    public static string[] MergePreparedDay(Workspace workspace, SessionDay day)
    {
        var merged = Json.Clone(day);
        var old = workspace.Days.FirstOrDefault(d => d.ProductionId == day.ProductionId && d.Date == day.Date);
        if (old is null) { workspace.Days.Add(merged); return []; }
        foreach (var person in merged.People)
        {
            // Unsent attendance is newer than the prepared roster, so the local arrival stays.
            if (old.People.FirstOrDefault(p => p.Id == person.Id) is not { } previous || !RoomAttendance.HasUnsent(workspace, day.ProductionId, person.Id)) continue;
            person.CheckinTime = previous.CheckinTime; person.Status = previous.Status; person.CheckoutTime = previous.CheckoutTime;
        }
        foreach (var dropped in old.People.Where(p => merged.People.All(n => n.Id != p.Id)))
        {
            // Someone the roster dropped stays, off the roster, while local work refers to them.
            bool work = workspace.Evaluations.Any(e => e.ProductionId == day.ProductionId && e.AuditionId == dropped.Id)
                || workspace.Takes.Any(t => t.ProductionId == day.ProductionId && t.AuditionId == dropped.Id)
                || workspace.Operations.Any(o => o.ProductionId == day.ProductionId && o.AuditionId == dropped.Id);
            if (work) { dropped.RosterAbsent = true; merged.People.Add(dropped); }
        }
        workspace.Days[workspace.Days.IndexOf(old)] = merged;
        var kept = merged.People.SelectMany(p => p.Documents).Select(d => d.Id).ToHashSet();
        return old.People.SelectMany(p => p.Documents).Select(d => d.Id).Where(id => !kept.Contains(id)).Distinct().ToArray();
    }
}
