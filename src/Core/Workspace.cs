/*
 * Holds one account's locally saved casting workspace and gates the changes made through its
 * methods. ApplyAction checks access, roster membership, public-display limits and the arrival
 * stage, then queues an operation through Enqueue before it changes the person in place.
 * SaveEvaluation likewise queues a feedback operation before it stores the evaluation. Authorize
 * is the shared check for access freshness and production rights. RecoverQueue and
 * HasUnresolvedPredecessor manage queued operations, and RehearsalDay builds a fictional offline
 * workspace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace EvraNex.Core;
public sealed class Workspace
{
    public int Version { get; set; } = 1;
    public bool Rehearsal { get; set; }
    public string OwnerId { get; set; } = "";
    public double VerifiedAt { get; set; } = Now;
    public double LastOpenedAt { get; set; } = Now;
    public bool? AccessRevoked { get; set; }
    public Profile Profile { get; set; } = new();
    public List<Production> Productions { get; set; } = [];
    public List<SessionDay> Days { get; set; } = [];
    public List<Evaluation> Evaluations { get; set; } = [];
    public List<Take> Takes { get; set; } = [];
    public List<Operation> Operations { get; set; } = [];
    public PublicDisplay? PublicDisplay { get; set; }
    public Profile? ProfileDraft { get; set; }
    /// <summary>
    /// Unix time in seconds with a millisecond fraction, the same unit used by VerifiedAt and
    /// LastOpenedAt.
    /// </summary>
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()/1000.0;
    /// <summary>
    /// Uses the local calendar date, which matches how RehearsalDay fills SessionDay.Date.
    /// </summary>
    public static string DateKey => DateTime.Today.ToString("yyyy-MM-dd");
    public void Authorize(string production, bool edit = false, double? at = null)
    {
        var now = at ?? Now;
        // A null AccessRevoked counts as not revoked. Outside rehearsal, access fails when the
        // clock is over 120 seconds behind VerifiedAt or LastOpenedAt, or when verification is
        // more than 259,200 seconds (three days) old. For example, verified at 1,000,000 and
        // checked at 1,259,201 throws.
        if (AccessRevoked == true || (!Rehearsal && (now < VerifiedAt-120 || now < LastOpenedAt-120 || now-VerifiedAt>3*24*3600)))
            throw new InvalidOperationException("Connect and sign in again to unlock this workspace. Saved work remains on this device.");
        // When edit is true, the production must also allow editing.
        if (!Productions.Any(p => p.Id == production && (!edit || p.CanEdit)))
            throw new InvalidOperationException("This item is outside the current account or production.");
    }
    public void Enqueue(Operation op)
    {
        // A public display allows only kiosk check-ins for its own production, and this is refused
        // before any account checks.
        if (PublicDisplay is { } display && (display.Mode != "kiosk" || op.Kind != "checkIn" || op.ProductionId != display.ProductionId))
            throw new InvalidOperationException("This action is not available in a public display.");
        Authorize(op.ProductionId, true);
        // The audition must be on the current roster of some day of that production.
        if (op.OwnerId != OwnerId || !Days.Any(d => d.ProductionId == op.ProductionId && d.People.Any(p => p.Id == op.AuditionId && p.IsOnRoster)))
            throw new InvalidOperationException("This audition is outside the current account or current roster.");
        // An operation whose Id is already queued is not added again.
        if (Operations.All(x => x.Id != op.Id)) Operations.Add(op);
    }
    public void ApplyAction(string kind, string production, string audition, string? date=null)
    {
        Authorize(production, true);
        // With no date given, the first matching person across all of the production's days is
        // used.
        var person = Days.Where(d=>d.ProductionId==production && (date==null || d.Date==date)).SelectMany(d=>d.People).FirstOrDefault(p=>p.Id==audition)
            ?? throw new InvalidOperationException("Audition not in the saved roster.");
        if (!person.IsOnRoster) throw new InvalidOperationException("This audition is no longer on the current roster. Its saved work is available for review.");
        if (PublicDisplay is { } display)
        {
            if (!Days.Any(d=>d.ProductionId==display.ProductionId&&d.Date==display.Date&&d.People.Any(p=>p.Id==audition))) throw new InvalidOperationException("This audition is outside the public session.");
            // Outside rehearsal, a public check-in must fall within one hour on either side of the
            // scheduled time. A scheduled time that cannot be parsed is refused.
            if(!Rehearsal&&(!DateTimeOffset.TryParse(person.ScheduledTime,out var s)||Math.Abs((DateTimeOffset.UtcNow-s).TotalSeconds)>3600)) throw new InvalidOperationException("Please ask the casting team to check you in outside the scheduled check-in window.");
        }
        // Allowed moves for each arrival stage; any other stage allows nothing.
        string[] expected = person.Arrival switch { "Scheduled"=>["checkIn","noShow"], "Checked in"=>["start","signOut"], "In room"=>["done"], _=>[] };
        if (!expected.Contains(kind))
            throw new InvalidOperationException("This arrival has already moved on. Refresh before changing it.");
        // The operation is queued before the person is changed, so a refused Enqueue leaves the
        // roster untouched.
        Enqueue(new(){OwnerId=OwnerId,ProductionId=production,AuditionId=audition,Kind=kind,ConfirmCheckIn=kind=="checkIn",AutoSync=true});
        var at=DateTimeOffset.UtcNow.ToString("o");
        // signOut sets only the checkout time and leaves the status unchanged.
        switch(kind){case "checkIn":person.CheckinTime=at;break;case "start":person.Status="IN_PROGRESS";break;case "done":person.Status="COMPLETED";person.CheckoutTime=at;break;case "signOut":person.CheckoutTime=at;break;case "noShow":person.Status="NO_SHOW";break;}
    }
    public void SaveEvaluation(Evaluation e)
    {
        // The rating must be from 1 to 5 inclusive, and notes may be up to 5,000 characters.
        if (e.Rating<1||e.Rating>5||e.Notes.Length>5000) throw new InvalidOperationException("Choose 1–5 stars and keep notes under 5,000 characters.");
        // Enqueue runs the authorization and roster checks, so an evaluation that fails them is
        // never stored.
        Enqueue(new(){OwnerId=OwnerId,ProductionId=e.ProductionId,AuditionId=e.AuditionId,Kind="feedback",EntityId=e.Id});
        Evaluations.Add(e);
    }
    public void RecoverQueue()
    {
        // Operations stopped mid-send are put back to pending with a message, because whether they
        // were delivered is unknown.
        foreach (var o in Operations.Where(o=>o.State=="sending")) { o.State="pending"; o.Message="Interrupted · verify with LANNETEC before retrying"; }
    }
    /// <summary>
    /// Another operation blocks this one if it is unaccepted, belongs to the same production and
    /// audition, and was created earlier; equal CreatedAt is decided by list position. For a
    /// room-attendance kind, only other room-attendance operations count.
    /// </summary>
    public bool HasUnresolvedPredecessor(Operation op)=>Operations.Any(other=>other.Id!=op.Id&&other.ProductionId==op.ProductionId&&other.AuditionId==op.AuditionId&&other.State!="accepted"&&(!RoomAttendance.Kinds.Contains(op.Kind)||RoomAttendance.Kinds.Contains(other.Kind))&&(other.CreatedAt<op.CreatedAt||(other.CreatedAt==op.CreatedAt&&Operations.IndexOf(other)<Operations.FindIndex(item=>item.Id==op.Id))));
    public static Workspace RehearsalDay()
    {
        var ws=new Workspace{OwnerId="local-rehearsal",Rehearsal=true,
            Profile=new(){FirstName="Alex",LastName="Morgan",Email="alex@example.test",Position="Casting director",Department="Casting"},
            Productions=[new("rehearsal-production","The Last Light","Local rehearsal · fictional production",true)]};
        // Each tuple holds a first name, a last name and a role.
        var names=new[]{("Maya","Bennett","Evelyn"),("Jordan","Hayes","Daniel"),("Sofia","Reyes","Evelyn"),("Ethan","Clarke","Daniel"),("Amara","Brooks","Nora"),("Leo","Park","Daniel"),("Isabel","Chen","Nora"),("Noah","Williams","Daniel")};
        var day=new SessionDay{ProductionId=ws.Productions[0].Id,Date=DateKey,PreparedAt=Now,ExpectedCount=names.Length};
        for(int i=0;i<names.Length;i++)
        {
            // Slots start at 10:00 local and are spaced ten minutes apart, so i=3 is 10:30. The
            // first three people are checked in now, person 0 is in progress, person 7 is
            // completed, and the rest are scheduled.
            var (first,last,role)=names[i];day.People.Add(new(){Id=$"rehearsal-{i}",FirstName=first,LastName=last,Role=role,CastingId="rehearsal-role",Location="Studio A",ScheduledTime=new DateTimeOffset(DateTime.Today.AddHours(10).AddMinutes(i*10)).ToString("o"),CheckinTime=i<3?DateTimeOffset.UtcNow.ToString("o"):"",CheckoutTime=i==7?DateTimeOffset.UtcNow.ToString("o"):"",Status=i==7?"COMPLETED":i==0?"IN_PROGRESS":"SCHEDULED",DetailsSaved=true,Bio="Fictional talent for trying the complete room workflow. Changes stay on this device.",Sides="THE LAST LIGHT\nScene 12 · Interior / Kitchen / Evening\n\nEVELYN\nI left the light on. I thought you might still come home.\n\nDANIEL\nI saw it from the road.\n\nShe sets a second cup on the table. A long silence.\n\nEVELYN\nThen sit down. We have time.\n\nOriginal sample sides for local rehearsal."});
        }
        ws.Days.Add(day);return ws;
    }
}
