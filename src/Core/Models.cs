using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvraNex.Core;

public sealed class EditorDrafts
{
    /// <summary>
    /// Holds unsaved editor drafts for one account at a time, with one evaluation draft per
    /// production/audition pair and a single profile draft; any call that names a different account
    /// throws away every draft first.
    /// </summary>
    private readonly Dictionary<(string production, string audition), Evaluation> evaluations = [];
    private string? owner;
    private Profile? profile;

    /// <summary>
    /// Called at the start of each getter: when the account differs from the current owner
    /// (including the initial null owner), all drafts are cleared before the owner is replaced. For
    /// example, drafts held for "a" followed by a call for "b" leave no evaluations and no profile,
    /// with "b" as owner.
    /// </summary>
    private void Admit(string account)
    {
        if (owner != account)
        {
            Clear();
            owner = account;
        }
    }

    /// <summary>
    /// Returns the same mutable instance on every call for the pair until SavedEvaluation drops it,
    /// so callers edit the draft in place rather than storing a copy.
    /// </summary>
    public Evaluation Evaluation(string account, string production, string audition)
    {
        Admit(account);
        var key = (production, audition);
        if (!evaluations.TryGetValue(key, out var value))
        {
            value = new Evaluation { ProductionId = production, AuditionId = audition };
            evaluations[key] = value;
        }
        return value;
    }

    /// <summary>
    /// The seed is cloned only when no profile draft exists, so later seeds are ignored until
    /// SavedProfile or Clear; cloning keeps edits from reaching the caller's seed object.
    /// </summary>
    public Profile Profile(string account, Profile seed)
    {
        Admit(account);
        return profile ??= Json.Clone(seed);
    }

    /// <summary>
    /// Removes by pair alone without checking the owner, so the next Evaluation call starts a blank
    /// draft.
    /// </summary>
    public void SavedEvaluation(string production, string audition)
        => evaluations.Remove((production, audition));

    public void SavedProfile() => profile = null;

    public void Clear()
    {
        owner = null;
        evaluations.Clear();
        profile = null;
    }
}

public static class Json
{
    /// <summary>
    /// Camel-case naming yields keys such as "firstName", which Profile.Changes relies on to match
    /// its editable field names.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    /// <summary>
    /// Deep copy by a JSON round trip: only serializable public members are copied, and JsonIgnore
    /// members are recomputed from the copied fields.
    /// </summary>
    public static T Clone<T>(T value)
        => JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options), Options)!;
}

public sealed record Production(string Id, string Name, string Organization, bool CanEdit)
{
    public byte[]? OrganizationLogo { get; init; }
}

public sealed record RecordingSlate(string Production, string Organization, string Location, string Date, byte[]? OrganizationLogo);

public sealed class Person
{
    public string Id { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Role { get; set; } = "";
    public string CastingId { get; set; } = "";
    public string Location { get; set; } = "";
    public string ScheduledTime { get; set; } = "";
    public string CheckinTime { get; set; } = "";
    public string CheckoutTime { get; set; } = "";
    public string Status { get; set; } = "SCHEDULED";
    public bool DetailsSaved { get; set; }
    public string Bio { get; set; } = "";
    public string Sides { get; set; } = "";
    public List<SavedDocument> Documents { get; set; } = [];
    public byte[]? PhotoData { get; set; }
    /// <summary>
    /// Trim removes the joining space when either name part is empty.
    /// </summary>
    [JsonIgnore] public string Name => $"{FirstName} {LastName}".Trim();
    [JsonIgnore] public string Initials => $"{FirstName.FirstOrDefault()}{LastName.FirstOrDefault()}".ToUpperInvariant();
    [JsonIgnore] public string PublicName => $"{FirstName} {LastName.FirstOrDefault()}.";
    /// <summary>
    /// Checks run in order, so the earlier ones win: a checkout time means "Done"; COMPLETED with a
    /// check-in time is "In room" before COMPLETED can count as done; the listed outcome statuses
    /// mean "Done"; IN_PROGRESS is "In room"; any check-in time is "Checked in". For example,
    /// NO_SHOW with CheckinTime "09:00" gives "Checked in", because the NO_SHOW test comes after
    /// the check-in test.
    /// </summary>
    [JsonIgnore] public string Arrival => CheckoutTime.Length > 0 ? "Done" : Status == "COMPLETED" && CheckinTime.Length > 0 ? "In room" : Status is "COMPLETED" or "PENDING_FEEDBACK" or "CALLBACK" or "FIRST_CHOICE"
        or "SECOND_CHOICE" or "SELECTED" or "SELECTED_FOR_OFFER" or "NOT_SELECTED" or "HELD" or "RELEASED" or "OFFER_EXTENDED" or "CONTRACT_GENERATED" or "REJECTED_AFTER_REVIEW"
        ? "Done" : Status is "IN_PROGRESS" ? "In room" : CheckinTime.Length > 0 ? "Checked in" : Status is "NO_SHOW" ? "No-show" : "Scheduled";
    /// <summary>
    /// "Done" and "No-show" map to null, so they offer no next step; ActionLabel below follows the
    /// same three cases.
    /// </summary>
    [JsonIgnore] public string? Next => Arrival switch { "Scheduled" => "checkIn", "Checked in" => "start", "In room" => "done", _ => null };
    [JsonIgnore] public string? ActionLabel => Arrival switch { "Scheduled" => "Check in", "Checked in" => "Call into room", "In room" => "Finish audition", _ => null };
    public bool? RosterAbsent { get; set; }
    public string? CheckinToken { get; set; }
    /// <summary>
    /// A null value counts as on the roster; only an explicit true excludes the person.
    /// </summary>
    [JsonIgnore] public bool IsOnRoster => RosterAbsent != true;
}

public sealed class SessionDay
{
    public string ProductionId { get; set; } = "";
    public string Date { get; set; } = "";
    public double? PreparedAt { get; set; }
    public int ExpectedCount { get; set; }
    public List<Person> People { get; set; } = [];
}

public sealed record PublicDisplay(string Mode, string ProductionId, string Date);

public sealed record SavedDocument(string Id, string Title, string FileName);

public sealed class Evaluation
{
    /// <summary>
    /// Each new instance gets a fresh GUID, which is replaced when deserialized data carries an id.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string ProductionId { get; set; } = "";
    public string AuditionId { get; set; } = "";
    public List<string> Strengths { get; set; } = [];
    public string Notes { get; set; } = "";
    public int Rating { get; set; }
    public string Recommendation { get; set; } = "Consider";
    public string? ServerId { get; set; }
}

public sealed class Take
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string ProductionId { get; set; } = "";
    public string AuditionId { get; set; } = "";
    public string TalentName { get; set; } = "";
    public string Role { get; set; } = "";
    public int Number { get; set; }
    public double Duration { get; set; }
    public double CapturedAt { get; set; } = Workspace.Now;
    public bool Favorite { get; set; }
    public string FileName { get; set; } = "";
    public string EncryptedName { get; set; } = "";
    public bool Recovered { get; set; }
    public string? DownloadReference { get; set; }
    public string? ServerId { get; set; }
    public RecordingSlate? Slate { get; set; }
}

public sealed class Operation
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string OwnerId { get; set; } = "";
    public string ProductionId { get; set; } = "";
    public string AuditionId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string EntityId { get; set; } = "";
    public double CreatedAt { get; set; } = Workspace.Now;
    public string State { get; set; } = "pending";
    public int Attempts { get; set; }
    public string Message { get; set; } = "Saved on this device";
    public bool? WriteStarted { get; set; }
    public string? ServerId { get; set; }
    public bool? ConfirmCheckIn { get; set; }
    public bool? AutoSync { get; set; }
}
public sealed class Profile
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string AlternatePhone { get; set; } = "";
    public string Department { get; set; } = "";
    public string Position { get; set; } = "";
    public string EmergencyContactName { get; set; } = "";
    public string EmergencyContactPhone { get; set; } = "";
    public string EmergencyContactEmail { get; set; } = "";
    public string EmergencyContactRelation { get; set; } = "";
    public byte[]? PhotoData { get; set; }

    [JsonIgnore] public string Name => $"{FirstName} {LastName}".Trim();

    /// <summary>
    /// Both profiles are serialized with the shared camel-case options into string dictionaries.
    /// Only the whitelisted keys are trimmed, checked and compared, so email and photo data never
    /// appear in the result. The method returns just the fields that differ from the original and
    /// throws on the first invalid field.
    /// </summary>
    public Dictionary<string, string> Changes(Profile original)
    {
        if (string.IsNullOrWhiteSpace(FirstName) || string.IsNullOrWhiteSpace(LastName)) throw new InvalidOperationException("Enter your first and last name.");
        var current = JsonSerializer.Deserialize<Dictionary<string, string>>(JsonSerializer.Serialize(this, Json.Options))!;
        var before = JsonSerializer.Deserialize<Dictionary<string, string>>(JsonSerializer.Serialize(original, Json.Options))!;
        var values = new Dictionary<string, string>();
        var editable = new HashSet<string> { "firstName", "lastName", "phone", "alternatePhone", "department", "position", "emergencyContactName", "emergencyContactPhone", "emergencyContactEmail", "emergencyContactRelation" };
        foreach (var (key, raw) in current.Where(x => editable.Contains(x.Key)))
        {
            var value = raw.Trim();
            // Contains("Email") is case-sensitive, so among the editable keys only
            // emergencyContactEmail gets the 320-character limit; every other field allows 200.
            if (value.Length > (key.Contains("Email") ? 320 : 200)) throw new InvalidOperationException("A profile field is too long.");
            // Matches phone, alternatePhone and emergencyContactPhone regardless of case. An empty
            // value is allowed; otherwise the value must be an optional "+" followed by 7 to 25
            // digits, spaces, parentheses, dots or hyphens.
            if (key.Contains("phone", StringComparison.OrdinalIgnoreCase) && value.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(value, @"^\+?[0-9 ().-]{7,25}$")) throw new InvalidOperationException("Enter a valid phone number.");
            if (key == "emergencyContactEmail" && value.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(value, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) throw new InvalidOperationException("Enter a valid emergency contact email.");
            // The original value is compared untrimmed, so an original "Ann " against a current
            // "Ann" is reported as a change.
            if (before[key] != value) values[key] = value;
        }
        return values;
    }
}
