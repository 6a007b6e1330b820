/*
 * Deactivates the local license: it deletes the application's local data folder, clears the saved
 * license key from settings and writes a derived deactivation key to a text file under the user's
 * documents folder. The derived key is the original key, a hyphen, and a scrambled copy of that
 * key. The scrambled copy is made by substituting each character through one table, then
 * reordering the characters through a second table. Deactivate reads the key before clearing the
 * setting, because the scrambling needs it.
 */
using System;
using WelviRel.Properties;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using System.Windows.Controls;

namespace WelviRel.GUI
{
    class LicenseManager
    {
        #region Fields
        /// <summary>
        /// Lookup for each key character; any character outside digits, uppercase letters and
        /// hyphen makes the indexer throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<char, char> _substitutionTable = new Dictionary
             <char, char>
             {
                    { '0', 'P' },
                    { '1', 'S' },
                    { '2', '2' },
                    { '3', 'X' },
                    { '4', '7' },
                    { '5', 'Z' },
                    { '6', 'L' },
                    { '7', 'A' },
                    { '8', 'G' },
                    { '9', '4' },
                    { 'A', 'H' },
                    { 'B', 'B' },
                    { 'C', 'V' },
                    { 'D', '3' },
                    { 'E', 'Q' },
                    { 'F', 'R' },
                    { 'G', 'C' },
                    { 'H', 'J' },
                    { 'I', 'N' },
                    { 'J', '5' },
                    { 'K', 'Y' },
                    { 'L', 'M' },
                    { 'M', '1' },
                    { 'N', 'D' },
                    { 'O', 'E' },
                    { 'P', 'F' },
                    { 'Q', 'W' },
                    { 'R', '6' },
                    { 'S', '8' },
                    { 'T', '0' },
                    { 'U', '9' },
                    { 'V', 'K' },
                    { 'W', 'U' },
                    { 'X', 'T' },
                    { 'Y', 'I' },
                    { 'Z', 'O' },
                    { '-', '-' },
             }; // Substitution Table for key
       
        /// <summary>
        /// Maps each 1-based output position to the 1-based position it copies from in the
        /// substituted string; only positions 1 to 29 exist, so a longer key throws.
        /// </summary>
        private readonly Dictionary<int, int> _positionTable = new Dictionary
             <int, int>
             {
                    { 1, 25 },
                    { 2, 9 },
                    { 3, 4 },
                    { 4, 13 },
                    { 5, 25 },
                    { 6, 6 },
                    { 7, 3 },
                    { 8, 19 },
                    { 9, 11 },
                    { 10, 8 },
                    { 11, 27 },
                    { 12, 12 },
                    { 13, 26 },
                    { 14, 20 },
                    { 15, 21 },
                    { 16, 1 },
                    { 17, 2 },
                    { 18, 18 },
                    { 19, 19 },
                    { 20, 23 },
                    { 21, 21 },
                    { 22, 17 },
                    { 23, 3 },
                    { 24, 24 },
                    { 25, 7 },
                    { 26, 5 },
                    { 27, 15 },
                    { 28, 10 },
                    { 29, 2 },
             }; // Position Table for key
        #endregion
       
        /// <summary>
        /// Deactivate
        /// </summary>
        public string Deactivate()
        {
           string strLocalPath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            strLocalPath = Path.Combine(strLocalPath, @"synevanCE/WelviRel");

            if (Directory.Exists(strLocalPath))
            {
                // The recursive flag removes everything inside the folder, not just an empty
                // directory.
                Directory.Delete(strLocalPath, true);
            }

            // The key is read before the setting is cleared, so it is still available for
            // BuildDeactivateKey.
            var key = Properties.Settings.Default.LicenseKey;
            Properties.Settings.Default.LicenseKey = null;
            // Persists the cleared key so the next start sees no license.
            Properties.Settings.Default.Save();
            var strPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            strPath = Path.Combine(strPath, "WelviRel");
            if (!Directory.Exists(strPath))
            {
                // Creates the folder so WriteAllText has somewhere to write.
                Directory.CreateDirectory(strPath);
            }
            
            // With no stored key, the foreach over null throws, and by then the folder is already
            // deleted and the setting already cleared.
            var deactivatekey =  BuildDeactivateKey(key);
            
            // Overwrites any deactivation key file left by an earlier run.
            File.WriteAllText(Path.Combine(strPath, "DeactivationKey.txt"), deactivatekey);
            
            return deactivatekey;
        }

        /// <summary>
        /// BuildDeactivateKey
        /// </summary>
        private string BuildDeactivateKey(string key)
        {
            string strSubstituted = "";
            foreach (char inputChar in key)
            {
                // Each character is replaced in order; for example, "A1" becomes "HS".
                strSubstituted += this._substitutionTable[inputChar].ToString();
            }
            char[] arrKeychar = new char[strSubstituted.ToCharArray().Length];
            for (int i = 0; i < strSubstituted.Length; i++)
            {
                // Output slot i takes the character at the mapped position; for example, slot 0
                // reads index 24, so a key shorter than 25 characters throws
                // IndexOutOfRangeException.
                arrKeychar[i] = strSubstituted[this._positionTable[i + 1] - 1];
            }
            string strScrambled = new string(arrKeychar);
            // The result keeps the unmodified key in front of its scrambled form.
            return string.Format("{0}-{1}", key, strScrambled);
        }       
    }
}
