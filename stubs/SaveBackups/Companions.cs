// Stand-in for the SaveBackups mod, which can't be had here: other mods register the folder that holds their
// files for a save, and a backup of that save copies each such folder beside the save's own files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SaveBackups
{
    public static class Companions
    {
        private static readonly Dictionary<string, Func<string, string>> _pathForSave = new Dictionary<string, Func<string, string>>();

        public static void Register(string id, string name, Func<string, string> pathForSave)
        {
            _pathForSave[id] = pathForSave;
            Console.WriteLine($"[Info   :SaveBackups] {name} will be backed up with each save.");
        }

        /// A save name made safe to use as a folder name.
        public static string SanitiseSaveName(string saveName)
        {
            char[] bad = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();
            return new string(saveName.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        }

        /// Copies the save's files, then each companion's folder for that save, into the backup folder.
        public static void Backup(string saveName, string toFolder)
        {
            var copied = new List<string>();
            Copy(SaveManager.FolderFor(saveName), toFolder, copied);
            foreach (KeyValuePair<string, Func<string, string>> companion in _pathForSave)
            {
                string folder = companion.Value(saveName);
                if (folder != null && Directory.Exists(folder))
                    Copy(folder, Path.Combine(toFolder, companion.Key), copied);
            }
            Console.WriteLine($"[Info   :SaveBackups] Backed up '{saveName}' to {toFolder}: {string.Join(", ", copied)}");
        }

        private static void Copy(string from, string to, List<string> copied)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                string target = Path.Combine(to, Path.GetFileName(file));
                File.Copy(file, target, true);
                copied.Add(target);
            }
        }
    }
}
