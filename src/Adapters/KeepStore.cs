/*
 * Keeps the keep-stocked targets for every save in one shared text file. Load and Save both start
 * from ReadText, and TargetFile either reads one save's targets out of the whole text or rewrites
 * the text with that save's targets. A null from ReadText marks an unreadable file, which Load
 * reports as Unreadable and Save refuses to overwrite.
 */
using CraftingHub.Core;
using System;
using System.IO;

namespace CraftingHub.Adapters
{
    // Keeps the keep-stocked targets in one file, read and written per save. A save is written to a
    // temporary file first and then moved over the old one; a file that can't be read is neither loaded
    // nor overwritten.
    internal sealed class KeepStore : ITargetStore
    {
        private readonly string _path;
        private readonly Action<string> _log;

        public KeepStore(string path, Action<string> log)
        {
            _path = path;
            _log = log;
        }

        public TargetLoad Load(string save)
        {
            FileText text = ReadText();
            return text == null ? new TargetLoad.Unreadable() : new TargetLoad.Loaded(TargetFile.Read(text.Contents, save));
        }

        public bool Save(string save, KeepTargets targets)
        {
            FileText text = ReadText();
            if (text == null) return false;

            // The temporary file sits beside the real one, so the move replaces it whole, and a
            // failed write leaves the old file as it was.
            string temporary = _path + ".tmp";
            try
            {
                File.WriteAllText(temporary, TargetFile.Write(text.Contents, save, targets));
                File.Move(temporary, _path, true);
                return true;
            }
            catch (Exception ex)
            {
                _log($"could not save the keep-stocked targets to {_path}: {ex.Message}");
                return false;
            }
        }

        private FileText ReadText()
        {
            // A missing file counts as empty text, not as unreadable.
            try { return new FileText(File.Exists(_path) ? File.ReadAllText(_path) : ""); }
            catch (Exception ex)
            {
                _log($"could not read the keep-stocked targets from {_path}: {ex.Message}");
                return null;
            }
        }

        private sealed record FileText(string Contents);
    }
}
