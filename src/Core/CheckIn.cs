using System;
using System.Collections.Generic;
using System.Linq;

namespace EvraNex.Core;

/// <summary>
/// The codes talent show at the desk: their personal phone link, or a desk code staff scan
/// offline.
/// </summary>
public static class CheckInCode
{
    public static string? Phone(Person person) =>
        string.IsNullOrEmpty(person.CheckinToken) ? null : $"{CastingEnvironment.WebOrigin}/check-in/{Uri.EscapeDataString(person.CheckinToken)}";

    public static string Desk(string production, string person) =>
        $"{CastingEnvironment.CallbackScheme}://check-in?production={Uri.EscapeDataString(production)}&audition={Uri.EscapeDataString(person)}";

    /// <summary>
    /// The person on the saved roster whose desk code or phone link this is, or null.
    /// </summary>
    public static Person? Find(string code, string production, IEnumerable<Person> people) =>
        people.FirstOrDefault(p => p.IsOnRoster && (code == Desk(production, p.Id) || code == Phone(p)));
}

/// <summary>
/// The account, production and date a check-in dialog was opened for.
/// </summary>
public sealed record CheckInContext(string OwnerId, string ProductionId, string Date)
{
    public static CheckInContext Capture(Workspace workspace, string production, string date) => new(workspace.OwnerId, production, date);

    public void Validate(Workspace? workspace, string production, string date)
    {
        if (workspace is null || workspace.OwnerId != OwnerId) throw new InvalidOperationException("The signed-in account changed. Open check-in again.");
        if (production != ProductionId || date != Date) throw new InvalidOperationException("The open session changed. Open check-in again for this session.");
        if (!workspace.Days.Any(d => d.ProductionId == production && d.Date == date && d.PreparedAt is not null)) throw new InvalidOperationException("Save this session on this device before checking talent in.");
        workspace.Authorize(production);
    }
}

public static class CheckInReminder
{
    /// <summary>
    /// Reminders go only to talent still expected, who can check in with their own link.
    /// </summary>
    public static Person[] Candidates(IEnumerable<Person> people) =>
        people.Where(p => p.IsOnRoster && p.Arrival == "Scheduled" && !string.IsNullOrEmpty(p.CheckinToken)).ToArray();
}
