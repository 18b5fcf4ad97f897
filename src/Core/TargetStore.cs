/*
 * Declares how kept targets are loaded and saved per save, and the outcomes of reading a save slot
 * or editing kept targets.
 */
namespace CraftingHub.Core;

public interface ITargetStore
{
    TargetLoad Load(string save);
    bool Save(string save, KeepTargets targets);
}

public enum SlotLoad
{
    /// <summary>No save is loaded, so there is no place to read or write.</summary>
    NoSave,
    AlreadyRead,
    Read,
    Unreadable,
}

/// <summary>What an edit means for data already written to a save.</summary>
public enum KeepEdit
{
    Saved,
    NotSaved,
    NoSave,
    Unreadable,
}
