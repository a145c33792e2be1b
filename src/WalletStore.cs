using System.IO;
using BepInEx;

namespace NoSharedMoney
{
    /// <summary>
    /// Where wallet files live: one folder per save, under the game's folder.
    /// </summary>
    public static class WalletStore
    {
        /// The folder for a save, cleaned by our own rule.
        public static string PublicPathFor(string saveName)
        {
            return PathForSanitised(Sanitise(saveName));
        }

        /// The folder for a save whose name SaveBackups has already cleaned.
        public static string PathForSanitised(string name)
        {
            return Path.Combine(Paths.GameRootPath, "NoSharedMoney", name);
        }

        private static string Sanitise(string saveName)
        {
            // Characters no file system allows become '_', and trailing dots go, so ".." cannot climb out.
            char[] chars = (saveName ?? "").Trim().TrimEnd('.').ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] < ' ' || "<>:\"/\\|?*".IndexOf(chars[i]) >= 0)
                    chars[i] = '_';
            }
            return chars.Length == 0 ? "_" : new string(chars);
        }
    }
}
