namespace CraftingHub.Adapters;

/// <summary>
/// the hub's settings as the config entries hold them.
/// </summary>
internal sealed record HubSettings(int MaxDepth, bool ShowMarks, bool KeepStocked,
    bool AutoStartTopUps, bool ResumeOnReopen, bool ResumeAtOtherBenches);
