using System;
using System.Reflection;
using BepInEx.Logging;

namespace NoSharedMoney
{
    /// <summary>
    /// Optional hookup to the SaveBackups mod so wallets are included in save backups and restores.
    ///
    /// SaveBackups backs up files by exact name and each game mod defines where its files live. We register a
    /// discovery rule that finds any wallet file belonging to a save being backed up, whatever its exact name.
    /// This is delegate based so there is no hard dependency: nobody needs SaveBackups to use NoSharedMoney.
    /// </summary>
    public static class BackupLink
    {
        /// <summary>
        /// The id and display name are passed to Register, and registration is repeated on each
        /// call to TryRegister.
        /// </summary>
        private const string CompanionId = "nosharedmoney";
        private const string CompanionName = "NoSharedMoney";

        private static MethodInfo _sanitise;

        /// True once SaveBackups has accepted our discovery rule.
        public static bool Linked { get; private set; }

        /// Try to register. Safe to call more than once, and safe when SaveBackups is not installed.
        public static void TryRegister()
        {
            try
            {
                Type companions = FindCompanionsType();
                if (companions == null)
                {
                    Plugin.Log.LogInfo("SaveBackups is not installed, so wallets will not be included in save backups. Installing it is recommended, since a lost wallet file cannot be recovered any other way.");
                    return;
                }

                // Reuse the name cleaning SaveBackups itself applies so the two always agree on which files belong
                // to which save.
                _sanitise = companions.GetMethod("SanitiseSaveName", BindingFlags.Public | BindingFlags.Static);

                MethodInfo register = companions.GetMethod("Register", BindingFlags.Public | BindingFlags.Static);
                if (register == null)
                {
                    Plugin.Log.LogWarning("SaveBackups is installed but its companion API looks different than expected, so wallets will not be backed up.");
                    return;
                }

                ParameterInfo[] parameters = register.GetParameters();
                // Only the number of parameters is checked. A changed parameter type surfaces as
                // an exception from CreateDelegate or Invoke and lands in the catch below.
                if (parameters.Length != 3)
                {
                    Plugin.Log.LogWarning("SaveBackups is installed but its companion API takes different arguments, so wallets will not be backed up.");
                    return;
                }

                // The delegate is built as whatever type SaveBackups declares for its third
                // parameter, so this assembly needs no compile-time reference to SaveBackups.
                Delegate pathForSave = Delegate.CreateDelegate(
                    parameters[2].ParameterType,
                    typeof(BackupLink).GetMethod(nameof(PathForSave), BindingFlags.NonPublic | BindingFlags.Static));

                register.Invoke(null, new object[] { CompanionId, CompanionName, pathForSave });
                // This is set only after Invoke returns without throwing, so any failure above
                // leaves Linked false.
                Linked = true;
                Plugin.Log.LogInfo("Registered with SaveBackups. Wallets are now captured and restored alongside the save.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not register with SaveBackups, wallets will not be backed up: " + e.Message);
            }
        }

        private static Type FindCompanionsType()
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only the first loaded assembly named SaveBackups is looked at. If it lacks the
                // Companions type, the result is null.
                if (asm.GetName().Name != "SaveBackups") continue;
                return asm.GetType("SaveBackups.Companions");
            }
            return null;
        }

        /// SaveBackups wants the directory that holds wallet files for a given save.
        private static string PathForSave(string saveName)
        {
            // A null or empty save name gives null instead of a directory.
            if (string.IsNullOrEmpty(saveName)) return null;

            try
            {
                if (_sanitise != null)
                {
                    string sanitised = _sanitise.Invoke(null, new object[] { saveName }) as string;
                    // An empty result from SaveBackups is treated like a missing method and falls
                    // through to our own rule.
                    if (!string.IsNullOrEmpty(sanitised)) return WalletStore.PathForSanitised(sanitised);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("SaveBackups could not clean up the save name, falling back to our own rule: " + e.Message);
            }

            return WalletStore.PublicPathFor(saveName);
        }
    }
}
