/*
 * Checks whether the main window's cloud tree holds any item whose SKU is one of a fixed set of
 * keys, and reports how many such keys exist. The dictionary maps each SKU key to a display name,
 * and both methods read it. IsAddedFreeDB needs WindowMain.self and its treeCloud to exist before
 * it is called.
 */
using ElveZo.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ElveZo
{
    public static class FreeCPDBService
    {
        private static List<string> _freeDBList = new List<string>();
        public static bool IsWorking = false;

        /// <summary>
        /// Keys are the SKU codes that IsAddedFreeDB matches against; ContainsKey uses the default
        /// comparer, so matching is case-sensitive and exact.
        /// </summary>
        private static Dictionary<string, string> _freeDBDispName = new Dictionary<string, string>
        {
            {"BBC-000", "BBC Archive" },
            {"LSWR-000", "LSWR Sounds" },
            {"FTUS-000", "FreeToUseSounds" },
            {"SSKS-000", "Sonik Sound Library" },
            {"AQS-000", "Aquarian Sounds" },
            {"ANTI-000", "AntiSample" },
            {"SG-000", "Sound Gorilla" },
            {"TRB-000", "Thomas Rex Beverly" },
            {"SEM-000", "Sound Effects Monkey" },
            {"BONS-000", "Bonson" },
            {"MA-000", "Mindful Audio" },
            {"PSE-000", "Pro Sound Effects" },
            {"PPP-000", "Pole Position Production" },
            {"BOOM-000", "BOOM Library" },
            {"ABS-000", "Airborne Sound" },
            {"SM-000", "SoundMorph" },
            {"SRNG-000", "Soundrangers" },
            {"2496-000", "2496 Sound Effects" },
            {"SB-000", "SoundBits" },
            {"TSC-000", "The Sound Catcher" },
            {"GT-000", "Glitchedtones" },
            {"UBDU-000", "UberDuo" },
            {"HSFX-000", "HerronSFX" },
    };
        public static bool IsAddedFreeDB()
        {
            int count = 0;
            // The foreach casts every tree item to TreeItemCloud, so an item of another type
            // throws InvalidCastException; a null SKU makes ContainsKey throw
            // ArgumentNullException.
            foreach (TreeItemCloud item in WindowMain.self.treeCloud.Items)
            {
                if (_freeDBDispName.ContainsKey(item.SKU))
                    count++;
            }

            // The result is true as soon as at least one item matched; an empty tree gives false.
            if (count == 0)
                return false;

            return true;
        }

        public static int GetFreeDBCount()
        {
            // Returns the number of key entries, 23 with the table above, not the number found in
            // the tree.
            return _freeDBDispName.Count();
        }
    }
}
