/*
 * Tracks which save is current and holds that save's keep targets, loading them from the store
 * once per visit and writing every edit back. Follow must see each save change first, because it
 * drops the targets and the read flag. Load then fills the targets, and Set and Remove both go
 * through Edit, which refuses to act until a load has succeeded.
 */
namespace CraftingHub.Core;

/// <summary>
/// The keep panel's one model: the current save's kept targets, read from the
/// keeps source at most once per visit. Nothing is cached across saves, so a
/// switch never carries the wrong save's targets over.
/// </summary>
public sealed class KeepSlot
{
    private readonly ITargetStore _store;
    private string? _save;
    private string? _lastSave;
    private bool _isRead;

    public KeepSlot(ITargetStore store) =>
        _store = store;

    public KeepTargets Targets { get; private set; } = new();

    /// <summary>The save the knobs act on, null when none is current.</summary>
    public string? Save => _save;

    /// <summary>
    /// Follow the current save. A change empties the targets until the next
    /// `Load`, so a save with no keeps never inherits the last save's targets.
    /// True when this is a switch from one save to a different one.
    /// </summary>
    public bool Follow(string? save)
    {
        if (save == _save)
            return false;
        // A switch needs two distinct non-null saves: A, then null, then A is not one, while A,
        // then null, then B is.
        var switched = save != null && _lastSave != null && save != _lastSave;
        _save = save;
        _isRead = false; // the read-once invariant is per save
        Targets = new KeepTargets();
        // _lastSave skips nulls, so leaving one save and entering another still counts as a
        // switch.
        if (save != null)
            _lastSave = save;
        return switched;
    }

    /// <summary>Read the current save's file once per visit. Knobs act on the
    /// loaded set only -- a visit that never saw real state would save empty
    /// over the file.</summary>
    public SlotLoad Load()
    {
        var save = _save;
        if (save == null)
            return SlotLoad.NoSave;
        if (_isRead)
            return SlotLoad.AlreadyRead;
        // An unreadable file leaves _isRead false, so the next Load retries and edits stay
        // refused.
        if (_store.Load(save) is not TargetLoad.Loaded loaded)
            return SlotLoad.Unreadable;
        Targets = loaded.Targets;
        _isRead = true;
        return SlotLoad.Read;
    }

    /// <summary>Replace (or, when `Count` is zero, remove) a target and write
    /// the set back. Refused when no save is current or the file was never
    /// read; a failed write leaves the change in place for this session.</summary>
    public KeepEdit Set(KeepTarget target) =>
        Edit(targets => targets.Set(target));

    /// <summary>Drop the target for this product -- no-op when absent.</summary>
    public KeepEdit Remove(int itemId) =>
        Edit(targets => targets.Remove(itemId));

    private KeepEdit Edit(Action<KeepTargets> change)
    {
        var save = _save;
        if (save == null)
            return KeepEdit.NoSave;
        if (!_isRead)
            return KeepEdit.Unreadable;
        // The change lands in memory before the write, so a failed Save returns NotSaved but keeps
        // the edit.
        change(Targets);
        return _store.Save(save, Targets) ? KeepEdit.Saved : KeepEdit.NotSaved;
    }
}
