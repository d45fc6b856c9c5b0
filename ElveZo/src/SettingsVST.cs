/*
 * Saves and restores the application's VST effect chain as tab-separated text entries in config
 * files, which are read through SetReader. Reading happens in two phases. A rack file at sPath
 * fills the numbered rack slots, and a monitor file at sPath_Mon fills the two slots that follow
 * them. Each slot is pushed into WindowMain.self._SoundPlayer and the matching window controls.
 * Saving goes the other way: it clears old .fxp program files in sFolderPath, writes one key per
 * slot built from WindowMain.settings.VSTPlugins, and stores each plugin's program beside it.
 * Callers must set the path fields before reading or saving, because every method takes its file
 * and folder from them.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;

namespace ElveZo
{
    /// <summary>
    /// Holds the file and folder paths shared by the read and save methods, plus the token table
    /// used to parse boolean keys.
    /// </summary>
    public class SettingsVST : IDisposable
    {
        #region including a presets of Effecs

        public string     sPath;        //path to the application's settings file (*.cfg)
        /// <summary>
        /// Folder that receives the .fxp program files on save, and that is handed to the sound
        /// player as FolderPath while rack slots load; its last name segment is compared with
        /// "_default" when saving.
        /// </summary>
        public string     sFolderPath;
        public string     sPath_Mon;        //path to the application's settings file (*.cfg)
        /// <summary>
        /// Handed to the sound player as FolderPath while the two monitor slots load.
        /// </summary>
        public string     sFolderPath_Mon;
        /// <summary>
        /// When true, loaded slot paths get a "\tfxp" suffix and the per-slot parameter keys are
        /// not read.
        /// </summary>
        public bool      fxpSetting;

        /// <summary>
        /// Index order matters: ReadValue takes a default index, so 0 selects "False" and 1 selects
        /// "True".
        /// </summary>
        private string[] sBoolTokens;

        //-------------------------------------------------------------
        private string ReadValue(ref SetReader cfgAppSettings, string Name, ref string[] Tokens, 
                                 int DefaultValue, bool bLog)
        {
            // Maps a config value onto one entry of Tokens and returns that entry's text, falling
            // back to Tokens[DefaultValue] when the value matches nothing or the lookup throws.
            int ret     = DefaultValue;
            string buff;
            int Set     = -1;
            try
            {

                // Any exception from the lookup or from ToString goes to the catch below, which
                // keeps the default.
                buff    = cfgAppSettings.GetValue(Name).ToString();

                Set     = -1;
                for (int i = 0; i < Tokens.Length; i++)
                {
                    // The match ignores case and surrounding spaces, and the first matching token
                    // wins; with sBoolTokens a stored " true" gives index 1 and returns "True".
                    if (buff.Trim().ToUpper() == Tokens[i].Trim().ToUpper())
                    {
                        Set = i;
                        break;
                    }
                }
                // No token matched, so Set stays -1 and the default is returned; this case is
                // logged as an error, unlike a failed lookup, which is logged as a warning.
                if (Set == -1)
                {
                    buff = string.Format("  {0} = {1} (default) because {2} incorrect", Name, Tokens[DefaultValue], buff);
                    if (bLog)
                    {
                        Utils.LogWrite(LogEventType.Error, "ReadValue3: "+ buff);
                    }
                }
                else
                {
                    buff = string.Format("  {0} = {1}", Name, Tokens[Set]);
                    if (bLog)
                        {
                        Utils.LogWrite(LogEventType.Information, "ReadValue4: "+buff);
                        }
                }

            }
            catch (Exception)
            {
                buff    = string.Format("  {0} = {1} (default)", Name, Tokens[DefaultValue]);
                if (bLog)
                {
                    Utils.LogWrite(LogEventType.Warning, buff);
                }
                // Any value below zero leaves ret at DefaultValue; only a real match at Set >= 0
                // replaces it.
                Set     = -2;
            }
            if (Set >= 0)
            {
                ret = Set;
            }

            // DefaultValue must be a valid index into Tokens, or this line and the log formatting
            // above throw.
            return Tokens[ret];
        }

        /// <summary>
        /// Returns the raw text stored under Name, or DefaultValue when the stored text is empty or
        /// the lookup throws.
        /// </summary>
        public static string ReadString(ref SetReader cfgAppSettings, string Name, string DefaultValue, bool bLog)
        {
            string ret;

            string buff;
            try
            {

                buff = cfgAppSettings.GetValue(Name);
                // An empty value counts as absent, so ReadString(..., "ElveZo.VSTPlugins", "0",
                // ...) gives "0" when the key holds nothing.
                if (buff == string.Empty)
                {
                    buff = DefaultValue;
                }
                ret = buff;
                buff = string.Format("  {0} = {1}", Name, buff);
                if (bLog)
                {
                    Utils.LogWrite(LogEventType.Warning, buff);
                }


            }
            catch (Exception)
            {
                buff = DefaultValue;
                ret = buff;
                // An empty default is written to the log as the words "Empty string" so the log
                // line is not blank.
                if (DefaultValue.Length > 0)
                {
                    buff = string.Format("  {0} = {1} (default)", Name, DefaultValue);
                }
                else
                {
                    buff = string.Format("  {0} = {1} (default)", Name, "Empty string");
                }
                if (bLog)
                {
                    Utils.LogWrite(LogEventType.Warning, buff);
                }
            }

            return ret;
        }
        //-------------------------------------------------------------
        #endregion including a settings
        public SettingsVST()
        {
            // Two tokens, in the order Convert.ToBoolean can parse, so ReadValue results can be
            // converted directly.
            this.sBoolTokens = new string[2];
            this.sBoolTokens[0] = "False";
            this.sBoolTokens[1] = "True";
            this.fxpSetting = false;
            this.sPath = "";
            this.sFolderPath = "";
            // SetDefaultsValues has an empty body, so this call changes no state.
            this.SetDefaultsValues(true);
        }

        public void SetDefaultsValues(bool init)
        {
        }

        /// <summary>
        /// Replaces only sPath; sPath_Mon and both folder paths keep whatever the caller set
        /// earlier.
        /// </summary>
        public bool ReadPresetSettings(string filePath)
        {
            bool bSetSettongs = false;
            this.sPath = filePath;
            bSetSettongs = ReadPresetSettings();
            return bSetSettongs;
        }
        public bool ReadPresetSettings()
        {
            bool bSetOK = false;
            SetReader cfgAppSettings = new SetReader();
            char[] delimiters = new char[] { '\t' };
            // Starts true, so if the rack file is not read, the VST enable checkbox is still
            // checked at the end.
            bool CheckVstEnable = true;
            // Nothing to read when neither the rack path nor the monitor path is set.
            if (sPath.Length == 0 && sPath_Mon.Length == 0)
            {
                return bSetOK;
            }
            int ivalue = 0;
            bool result;
            // If the rack file is missing, the rack phase is skipped without a log entry and
            // reading goes straight on to the monitor file.
            if (File.Exists(this.sPath))
            {
                cfgAppSettings.loadFromConfig(this.sPath);
                int nCountVstPlugins = 0;
                // Default index 0 means a missing or unrecognised value reads as "False".
                CheckVstEnable = Convert.ToBoolean(ReadValue(ref cfgAppSettings, "ElveZo.VSTPluginsEnabled", ref this.sBoolTokens, 0, false));
                bool CheckVstBypass = Convert.ToBoolean(ReadValue(ref cfgAppSettings, "ElveZo.VSTPluginsBypass", ref this.sBoolTokens, 0, false));
                string sCountVstPlugins = ReadString(ref cfgAppSettings, "ElveZo.VSTPlugins", "0", false).ToString();
                // A non-numeric count becomes 0, which the next check rejects.
                result = int.TryParse(sCountVstPlugins.ToString(), out ivalue);
                if (result) nCountVstPlugins = ivalue; else nCountVstPlugins = 0;
                // A zero or negative count ends the whole read here, so the monitor file is not
                // loaded either.
                if (nCountVstPlugins <= 0)
                {
                    Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.ReadPresetSettings(): {0} - wrong VST presets count = {1}", sPath, sCountVstPlugins));
                    return bSetOK;
                }
                // The old slot count is kept and passed to FillVstControls after m_nVstCnt takes
                // the new count from the file.
                if (WindowMain.self.tabRack.IsSelected)
                {
                    int nziVstCnt = WindowMain.self.m_nVstCnt;
                    WindowMain.self.m_nVstCnt = nCountVstPlugins;
                    WindowMain.self.FillVstControls(false, nziVstCnt);
                }
                // Slots are applied only while the rack tab is selected; otherwise the rack file
                // has been opened but no slot is set up.
                if (WindowMain.self.tabRack.IsSelected)
                {
                    for (int i = 0; i < nCountVstPlugins; i++)
                    {
                        // Slot keys are one-based with two digits: i = 0 reads
                        // "ElveZo.VSTPlugin01" and i = 11 reads "ElveZo.VSTPlugin12".
                        string txtName = "ElveZo.VSTPlugin" + (i + 1).ToString("d2");
                        string txtValue = ReadString(ref cfgAppSettings, txtName, "", false).ToString();
                        // An empty entry clears the slot by passing an empty path with no
                        // parameters.
                        if (txtValue == "")
                        {
                            WindowMain.self._SoundPlayer.VSTSetupPluginForPreset(i, txtValue, false, null);
                            continue;
                        }
                        // Entries are split on tab characters only.
                        string[] paths = txtValue.Split(delimiters);
                        // Fewer than four fields: the raw text goes to the player unparsed with
                        // the flag false, and the error is logged only while no processing is
                        // running.
                        if (paths.Length < 4)
                        {
                            WindowMain.self._SoundPlayer.VSTSetupPluginForPreset(i, txtValue, false, null);
                            if (!WindowMain.self.IsProcessing)
                            {
                                Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.ReadPresetSettings(): wrong VST plugin path {0}", txtValue));
                            }
                            continue;
                        }
                        // The third field is treated as a file path, and the slot is labelled
                        // missing when that file does not exist.
                        if (!File.Exists(paths[2]))
                        {
                            WindowMain.self.vstSlots[i].Content = "!! Missing !!";
                            WindowMain.self._SoundPlayer.VSTSetupPluginForPreset(i, txtValue, false, null);
                            WindowMain.self.vstSlots[i].Content = "!! Missing !!";
                            Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.ReadPresetSettings(): VST plugin missed {0}", paths[2]));
                            continue;
                        }
                        string path = "";
                        // Rejoins the first three fields with tabs and drops the rest:
                        // "A\tB\tC\ttrue" becomes "A\tB\tC".
                        for (int i2 = 0; i2 < 3; i2++)
                        {
                            path += i2 > 1 ? paths[i2] : paths[i2] + "\t";
                        }
                        bool CB = false;
                        // The fourth field is written on save from the plugin's availability; text
                        // that does not parse counts as false.
                        result = bool.TryParse(paths[3], out CB);
                        if (!result) CB = false;
                        List<float> vstPlugParam = null;
                        // In fxp mode no parameter list is built and the path gets an "\tfxp"
                        // suffix; both branches set the same FolderPath.
                        if (fxpSetting)
                        {
                            path += "\tfxp";
                            WindowMain.self._SoundPlayer.FolderPath = this.sFolderPath;
                        }
                        else
                        {
                            WindowMain.self._SoundPlayer.FolderPath = this.sFolderPath;

                            // Parameter keys follow the slot key, such as
                            // "ElveZo.VSTPlugin03Parameters" for the count and
                            // "ElveZo.VSTPlugin03Parameter01" for the first value.
                            string txtParamName = "ElveZo.VSTPlugin" + (i + 1).ToString("d2") + "Parameters";
                            string sParamCnt = ReadString(ref cfgAppSettings, txtParamName, "0", false).ToString();
                            int iParamCnt = 0;
                            result = int.TryParse(sParamCnt.ToString(), out ivalue);
                            if (result) iParamCnt = ivalue; else iParamCnt = 0;
                            // With a missing or non-numeric count the list stays null and the
                            // player gets no parameters.
                            if (iParamCnt > 0)
                            {
                                vstPlugParam = new List<float>();
                                for (int ii = 0; ii < iParamCnt; ii++)
                                {
                                    string txtVSTParamName = "ElveZo.VSTPlugin" + (i + 1).ToString("d2") + "Parameter" + (ii + 1).ToString("d2");
                                    string txtVSTParamValue = ReadString(ref cfgAppSettings, txtVSTParamName, "0", false).ToString();
                                    float fParamValue = 0;
                                    float plugParam = 0;
                                    // A value that fails to parse is stored as 0, so the list
                                    // length always equals the stored count.
                                    result = float.TryParse(txtVSTParamValue, out fParamValue);
                                    if (result) plugParam = fParamValue; else plugParam = 0;
                                    vstPlugParam.Add(plugParam);
                                }
                            }
                        }
                        // A failed restore is logged and the loop moves on to the next slot.
                        if (!WindowMain.self._SoundPlayer.VSTSetupPluginForPreset(i, path, CB, vstPlugParam))
                        {
                            Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.ReadPresetSettings(): VST plugin not restored: {0}", path));
                        }
                    }
                }
            }
            // Monitor phase: uses the same reader object, reloaded from the monitor file.
            if (string.IsNullOrEmpty(sPath_Mon))
            {
                return bSetOK;
            }
            cfgAppSettings.loadFromConfig(this.sPath_Mon);
            // Both monitor control sets, 0 and 1, are reset before any monitor entry is read, so
            // slots whose entries are empty or rejected keep this reset state.
            WindowMain.self.SetMonCheckCtrlsState(false, false, 0);
            WindowMain.self.ChangeMonCheckCtrlsOpacity(true, 0);
            WindowMain.self.SetMonCheckCtrlsState(false, false, 1);
            WindowMain.self.ChangeMonCheckCtrlsOpacity(true, 1);
            // The two monitor slots sit right after the rack slots; with m_nVstCnt = 8, j runs 8
            // and 9 and reads keys "ElveZo.VSTPlugin01" and "ElveZo.VSTPlugin02".
            for (int j = WindowMain.self.m_nVstCnt; j < WindowMain.self.m_nVstCnt + 2; j++)
            {
                string txtName = "ElveZo.VSTPlugin" + (j - WindowMain.self.m_nVstCnt + 1).ToString("d2");
                string txtValue = ReadString(ref cfgAppSettings, txtName, "", false).ToString();
                if (txtValue == "")
                {
                    WindowMain.self._SoundPlayer.VSTSetupPluginForPreset(j, txtValue, false, null);
                }
                else
                {
                    string[] paths = txtValue.Split(delimiters);
                    // Monitor entries need six fields, because fields 4 and 5 carry the monitor
                    // checkbox states read below.
                    if (paths.Length < 6)
                    {
                        WindowMain.self._SoundPlayer.VSTSetupPluginForPreset(j, txtValue, false, null);
                        if (!WindowMain.self.IsProcessing)
                        {
                            Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.ReadPresetSettings(): wrong VST plugin path {0}", txtValue));
                        }
                        continue;
                    }
                    if (!File.Exists(paths[2]))
                    {
                        WindowMain.self.vstSlots[j].Content = "!! Missing !!";
                        WindowMain.self._SoundPlayer.VSTSetupPluginForPreset(j, txtValue, false, null);
                        WindowMain.self.vstSlots[j].Content = "!! Missing !!";
                        Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.ReadPresetSettings(): VST plugin missed {0}", paths[2]));
                        continue;
                    }
                    string path = "";
                    for (int i2 = 0; i2 < 3; i2++)
                    {
                        path += i2 > 1 ? paths[i2] : paths[i2] + "\t";
                    }
                    bool CB = false;
                    result = bool.TryParse(paths[3], out CB);
                    if (!result) CB = false;
                    List<float> vstPlugParam = null;
                    if (fxpSetting)
                    {
                        path += "\tfxp";
                        WindowMain.self._SoundPlayer.FolderPath = this.sFolderPath_Mon;
                    }
                    else
                    {
                        WindowMain.self._SoundPlayer.FolderPath = this.sFolderPath_Mon;

                        string txtParamName = "ElveZo.VSTPlugin" + (j - WindowMain.self.m_nVstCnt + 1).ToString("d2") + "Parameters";
                        string sParamCnt = ReadString(ref cfgAppSettings, txtParamName, "0", false).ToString();
                        int iParamCnt = 0;
                        result = int.TryParse(sParamCnt.ToString(), out ivalue);
                        if (result) iParamCnt = ivalue; else iParamCnt = 0;
                        if (iParamCnt > 0)
                        {
                            vstPlugParam = new List<float>();
                            for (int ii = 0; ii < iParamCnt; ii++)
                            {
                                // This parameter key uses the monitor-relative number
                                // (j - m_nVstCnt + 1), like the plugin key and the parameter
                                // count key. With a rack of 8, the second monitor slot reads
                                // "VSTPlugin02Parameters" and "VSTPlugin02ParameterNN".
                                string txtVSTParamName = "ElveZo.VSTPlugin" + (j - WindowMain.self.m_nVstCnt + 1).ToString("d2") + "Parameter" + (ii + 1).ToString("d2");
                                string txtVSTParamValue = ReadString(ref cfgAppSettings, txtVSTParamName, "0", false).ToString();
                                float fParamValue = 0;
                                float plugParam = 0;
                                result = float.TryParse(txtVSTParamValue, out fParamValue);
                                if (result) plugParam = fParamValue; else plugParam = 0;
                                vstPlugParam.Add(plugParam);
                            }
                        }
                    }
                    if (!WindowMain.self._SoundPlayer.VSTSetupPluginForPreset(j, path, CB, vstPlugParam))
                    {
                        Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.ReadPresetSettings(): VST plugin not restored: {0}", path));
                    }
                    // After setup, the slot label decides the opacity call: true when the label is
                    // empty, false otherwise.
                    if (WindowMain.self.vstSlots[j].Content.ToString() == "")
                    {
                        WindowMain.self.ChangeMonCheckCtrlsOpacity(true, j - WindowMain.self.m_nVstCnt);
                    }
                    else
                    {
                        WindowMain.self.ChangeMonCheckCtrlsOpacity(false, j - WindowMain.self.m_nVstCnt);
                    }
                    // CB is reused as the out variable here; it has already been passed to the
                    // player above. Fields 4 and 5 that do not parse leave both flags false.
                    bool chkPfl = false, chkPst = false;
                    result = bool.TryParse(paths[4], out CB);
                    if (result) chkPfl = CB;
                    result = bool.TryParse(paths[5], out CB);
                    if (result) chkPst = CB;
                    WindowMain.self.SetMonCheckCtrlsState(chkPfl, chkPst, j - WindowMain.self.m_nVstCnt);

                }
            }
            // The enable checkbox is touched only while no processing is running.
            if (!WindowMain.self.IsProcessing)
            {
                WindowMain.self.chkVSTEnable.IsChecked = CheckVstEnable;
            }
            return bSetOK;
        }
        //---

        public void SavePresetSettings()
        {
            // Any exception ends the save at that point and is only logged; keys updated before it
            // are not written to disk.
            try
            {
                // The last two player slots are the monitor slots and are left out; with 10
                // plugins, slots 0 to 7 are saved here.
                int snCountVstPlugins = WindowMain.self._SoundPlayer.VSTPlugins.Count - 2;
                // A folder whose last name segment is "_default", in any case, loses its .fxp
                // files only if at least one rack slot holds a known, loaded plugin; any other
                // folder always loses them.
                if (Path.GetFileNameWithoutExtension(this.sFolderPath).ToLower().CompareTo("_default") == 0)
                {
                    int nVstPluginCnt = 0;
                    for (int i = 0; i < snCountVstPlugins; i++)
                    {
                        string pluginName = WindowMain.self._SoundPlayer.VSTPluginName(i);
                        if (pluginName != "")
                        {
                            int nset = -1;
                            // The first settings entry whose text starts with the plugin name is
                            // taken as that plugin's entry.
                            for (int j = 0; j < WindowMain.settings.VSTPlugins.Count; j++)
                            {
                                if (WindowMain.settings.VSTPlugins[j].StartsWith(pluginName))
                                {
                                    nset = j;
                                    break;
                                }
                            }
                            // Only plugins with a stored entry and a non-zero Stream count; a name
                            // with no entry is logged, and an entry with Stream 0 is skipped
                            // without a log.
                            if (nset != -1 && WindowMain.self._SoundPlayer.VSTPlugins[i].Stream != 0)
                            {
                                nVstPluginCnt++;
                            }
                            else if (nset == -1)
                            {
                                Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.SavePresetSettings(): Not found {0} VST Plugin in stored settings", pluginName));
                            }
                        }
                    }
                    if (nVstPluginCnt > 0)
                    {
                        // delete all the preset's fx prgram files
                        string path = sFolderPath;

                        // Old program files are removed before new ones are stored, so files of
                        // slots that are now empty or hold another plugin do not stay in the
                        // folder.
                        DirectoryInfo dir = new DirectoryInfo(path);
                        foreach (var file in dir.GetFiles("*.fxp"))
                        {
                            // The path is built with a backslash separator and the bare file name.
                            File.Delete(path + @"\" + file.Name);
                        }
                    }
                }
                else
                {
                    // delete all the preset's fx prgram files
                    string path = sFolderPath;

                    // Same deletion as above, done without the loaded-plugin check.
                    DirectoryInfo dir = new DirectoryInfo(path);
                    foreach (var file in dir.GetFiles("*.fxp"))
                    {
                        File.Delete(path + @"\" + file.Name);
                    }
                }
                // The existing rack file is loaded so that keys not touched here keep their
                // values; everything is written back in one saveToConfig call at the end.
                SetReader cfgAppSettings = new SetReader();
                cfgAppSettings.loadFromConfig(this.sPath);
                cfgAppSettings.UpdateKey("ElveZo.VSTPluginsEnabled", (WindowMain.self.chkVSTEnable.IsChecked == true).ToString());
                cfgAppSettings.UpdateKey("ElveZo.VSTPluginsBypass", (WindowMain.self.chkBypassVSTALL.IsChecked == true).ToString());
                // Stores the count that ReadPresetSettings later requires to be above zero.
                cfgAppSettings.UpdateKey("ElveZo.VSTPlugins", snCountVstPlugins.ToString());
                for (int i = 0; i < snCountVstPlugins; i++)
                {
                    string pluginName = WindowMain.self._SoundPlayer.VSTPluginName(i);
                    if (pluginName == "")
                    {
                        // Empty slots are written as empty strings, which the reader turns back
                        // into a cleared slot.
                        cfgAppSettings.UpdateKey("ElveZo.VSTPlugin" + (i + 1).ToString("d2"), "");
                        continue;
                    }
                    int nset = -1;
                    for (int j = 0; j < WindowMain.settings.VSTPlugins.Count; j++)
                    {
                        if (WindowMain.settings.VSTPlugins[j].StartsWith(pluginName))
                        {
                            nset = j;
                            break;
                        }
                    }
                    if (nset == -1)
                    {
                        cfgAppSettings.UpdateKey("ElveZo.VSTPlugin" + (i + 1).ToString("d2"), "");
                        Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.SavePresetSettings(): Not found {0} VST Plugin in stored settings", pluginName));
                        continue;
                    }
                    string txtValue = WindowMain.settings.VSTPlugins[nset];
                    // Adds the availability flag as the next tab-separated field, which the reader
                    // parses as its fourth field.
                    txtValue += (WindowMain.self._SoundPlayer.IsVSTPluginAvailable(i)) ? "\ttrue" : "\tfalse";
                    cfgAppSettings.UpdateKey("ElveZo.VSTPlugin" + (i + 1).ToString("d2"), txtValue);
                    // Program file name is the one-based slot number plus the plugin name: slot i
                    // = 2 holding "Reverb" gives "03-Reverb.fxp".
                    WindowMain.self._SoundPlayer.VSTPlugins[i].FxpPresetPath = this.sFolderPath + @"\" + (i + 1).ToString("d2") + "-" + WindowMain.self._SoundPlayer.VSTPlugins[i].Name + ".fxp";
                    // A failed store is logged and the key written just above is kept.
                    if (!WindowMain.self._SoundPlayer.VSTPlugins[i].FxpStore())
                    {
                        Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.SavePresetSettings(): Saving of {0} Failed.", pluginName));
                    }
                }
                cfgAppSettings.saveToConfig();
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "SavePresetSettings ERROR: " + e.ToString());
            }
        }
        /// <summary>
        /// Same flow as SavePresetSettings, applied to the two monitor slots that follow the rack
        /// slots.
        /// </summary>
        public void SavePresetMonSettings()
        {
            try
            {
                int snCountVstPlugins = WindowMain.self._SoundPlayer.VSTPlugins.Count - 2;
                if (Path.GetFileNameWithoutExtension(this.sFolderPath).ToLower().CompareTo("_default") == 0)
                {
                    int nVstPluginCnt = 0;
                    // Covers only the two monitor slots, indices snCountVstPlugins and
                    // snCountVstPlugins + 1.
                    for (int i = snCountVstPlugins; i < (snCountVstPlugins + 2); i++)
                    {
                        string pluginName = WindowMain.self._SoundPlayer.VSTPluginName(i);
                        if (pluginName != "")
                        {
                            int nset = -1;
                            for (int j = snCountVstPlugins; j < WindowMain.settings.VSTPlugins.Count; j++)
                            {
                                if (WindowMain.settings.VSTPlugins[j].StartsWith(pluginName))
                                {
                                    nset = j;
                                    break;
                                }
                            }
                            if (nset != -1 && WindowMain.self._SoundPlayer.VSTPlugins[i].Stream != 0)
                            {
                                nVstPluginCnt++;
                            }
                            else if (nset == -1)
                            {
                                Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.SavePresetSettings(): Not found {0} VST Plugin in stored settings", pluginName));
                            }
                        }
                    }
                    if (nVstPluginCnt > 0)
                    {
                        // delete all the preset's fx prgram files
                        string path = sFolderPath;

                        DirectoryInfo dir = new DirectoryInfo(path);
                        foreach (var file in dir.GetFiles("*.fxp"))
                        {
                            File.Delete(path + @"\" + file.Name);
                        }
                    }
                }
                else
                {
                    // delete all the preset's fx prgram files
                    string path = sFolderPath;

                    DirectoryInfo dir = new DirectoryInfo(path);
                    foreach (var file in dir.GetFiles("*.fxp"))
                    {
                        File.Delete(path + @"\" + file.Name);
                    }
                }
                SetReader cfgAppSettings = new SetReader();
                cfgAppSettings.loadFromConfig(this.sPath);
                cfgAppSettings.UpdateKey("ElveZo.VSTPluginsEnabled", (WindowMain.self.chkVSTEnable.IsChecked == true).ToString());
                cfgAppSettings.UpdateKey("ElveZo.VSTPluginsBypass", (WindowMain.self.chkBypassVSTALL.IsChecked == true).ToString());
                // The count key is fixed at 2, one for each monitor slot.
                cfgAppSettings.UpdateKey("ElveZo.VSTPlugins", "2");
                for (int i = snCountVstPlugins; i < (snCountVstPlugins + 2); i++)
                {
                    string pluginName = WindowMain.self._SoundPlayer.VSTPluginName(i);
                    if (pluginName == "")
                    {
                        // Keys are numbered relative to the monitor slots, 01 and 02, which
                        // matches the keys the reader builds from m_nVstCnt.
                        cfgAppSettings.UpdateKey("ElveZo.VSTPlugin" + (i - snCountVstPlugins + 1).ToString("d2"), "");
                        continue;
                    }
                    int nset = -1;
                    for (int j = 0; j < WindowMain.settings.VSTPlugins.Count; j++)
                    {
                        if (WindowMain.settings.VSTPlugins[j].StartsWith(pluginName))
                        {
                            nset = j;
                            break;
                        }
                    }
                    if (nset == -1)
                    {
                        cfgAppSettings.UpdateKey("ElveZo.VSTPlugin" + (i - snCountVstPlugins + 1).ToString("d2"), "");
                        Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.SavePresetSettings(): Not found {0} VST Plugin in stored settings", pluginName));
                        continue;
                    }
                    string txtValue = WindowMain.settings.VSTPlugins[nset];
                    txtValue += (WindowMain.self._SoundPlayer.IsVSTPluginAvailable(i)) ? "\ttrue" : "\tfalse";
                    // The monitor control state text is appended after the availability flag; the
                    // reader takes fields 4 and 5 of this entry as the two monitor flags.
                    txtValue += WindowMain.self.GetMonCheckCtrlState(i - snCountVstPlugins);
                    cfgAppSettings.UpdateKey("ElveZo.VSTPlugin" + (i - snCountVstPlugins + 1).ToString("d2"), txtValue);
                    // The program file is stored here under the absolute slot number before the
                    // rename below.
                    WindowMain.self._SoundPlayer.VSTPlugins[i].FxpPresetPath = this.sFolderPath + @"\" + (i + 1).ToString("d2") + "-" + WindowMain.self._SoundPlayer.VSTPlugins[i].Name + ".fxp";
                    if (!WindowMain.self._SoundPlayer.VSTPlugins[i].FxpStore())
                    {
                        Utils.LogWrite(LogEventType.Error, string.Format("SettingsVST.SavePresetSettings(): Saving of {0} Failed.", pluginName));
                    }
                    string snPath = WindowMain.self._SoundPlayer.VSTPlugins[i].FxpPresetPath;
                    int nIndex = 0;
                    // The program file is first stored under its absolute slot number. It is then
                    // renamed to the monitor-relative number, so with 8 rack slots "09-Name.fxp"
                    // becomes "01-Name.fxp". An existing file with the target name is replaced by
                    // the stored one.
                    nIndex = Path.GetFileName(snPath).IndexOf("-") + 1;
                    // nIndex is one past the first hyphen: for "09-Name.fxp" the hyphen is at 2,
                    // so nIndex is 3 and "Name.fxp" is kept. A name without a hyphen gives 0 and
                    // is not renamed.
                    if (nIndex > 1)
                    {
                        string snPathNew = Path.GetDirectoryName(snPath) + @"\" + (i - snCountVstPlugins + 1).ToString("d2") + "-" + Path.GetFileName(snPath).Substring(nIndex);
                        if (File.Exists(snPath) && !string.Equals(snPath, snPathNew, StringComparison.OrdinalIgnoreCase) && File.Exists(snPathNew))
                        {
                            File.Delete(snPathNew);
                        }
                        // If the stored file does not exist, File.Move throws and the catch below
                        // ends the save before saveToConfig.
                        File.Move(snPath, snPathNew);
                        WindowMain.self._SoundPlayer.VSTPlugins[i].FxpPresetPath = snPathNew;
                    }
                }
                // Writes the monitor keys back in a single save.
                cfgAppSettings.saveToConfig();
            }
            catch (Exception e)
            {
                Utils.LogWrite(LogEventType.Error, "SavePresetSettings ERROR: " + e.ToString());
            }
        }
        public void Close()
        {
        }

        /// <summary>
        /// Close has an empty body, so disposing releases nothing beyond the call itself.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }
    }
}
