using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace ElveZo
{
    /// <summary>
    /// The members of DatabaseController that reach the program's current database
    /// (clsGetConnection), the server's classes and the main window.
    /// </summary>
    public partial class DatabaseController
    {
        partial void GetCurrentConnection(ref DbConnection con)
        {
            con = clsGetConnection.GetConnection();
        }

        partial void ExecuteServerReader(DbCommand cmd, ref DbDataReader reader)
        {
            // The server command's DbCommand.ExecuteReader is blocked; it has a reader of its own.
            if (cmd is CubeSqlCommand cube)
                reader = cube.ExecuteReader();
        }

        /// <summary>
        /// The server runs in restricted mode because its evaluation time is over
        /// (CubeSqlConnection._serverState 1).
        /// </summary>
        public bool isTimeOut
        {
            get { return _dbConnection is CubeSqlConnection cube && cube._serverState == 1; }
        }

        /// <summary>
        /// True when the SQLite file that clsGetConnection names exists but is damaged or is not a
        /// database at all. A server database or a missing file gives false.
        /// </summary>
        public bool IsDBCorrupted()
        {
            if (clsGetConnection.whichCon != "sqlite")
                return false;
            string dbFile = clsGetConnection.dbName;
            if (dbFile.StartsWith("\\"))
                dbFile = @"\" + dbFile;
            if (!File.Exists(dbFile))
                return false;
            try
            {
                using (var con = new SQLiteConnection(string.Format("Data Source={0}; Version=3; New=False; FailIfMissing=True;pooling = false;", dbFile), true))
                {
                    con.Open();
                    using (var cmd = con.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA quick_check";
                        return Convert.ToString(cmd.ExecuteScalar()) != "ok";
                    }
                }
            }
            catch (SQLiteException)
            {
                return true;
            }
        }

        /// <summary>
        /// True when the server refuses more connections (CubeSqlConnection._serverState 2).
        /// </summary>
        public bool checkNumberOfConnections()
        {
            return _dbConnection is CubeSqlConnection cube && cube._serverState == 2;
        }

        /// <summary>
        /// The records of an import by full file path (the folder as the drive map shows it, a
        /// drive-id folder first turned into its volume's drive as the search does, plus the file
        /// name), for the rescan to compare with the files on disk.
        /// </summary>
        public Dictionary<string, RescanItem> getImportedFileIDsByidimports(string idImport)
        {
            var result = new Dictionary<string, RescanItem>();
            DataTable rows = Select("SELECT id, folder, filename, [group] FROM sound WHERE id IN (SELECT idSound FROM imports_sound WHERE idImport=?)",
                Convert.ToInt32(idImport));
            var drives = new Dictionary<string, string>();
            lock (WindowMain.volumes)
                foreach (MountedVolume volume in WindowMain.volumes)
                    drives["<-" + volume.Serial + ">::\\"] = volume.Drive;
            foreach (DataRow row in rows.Rows)
            {
                string folder = WindowMain.self.substPath(WindowMain.self.GetFolderName(Encryption.Decrypt(Convert.ToString(row["folder"])), drives));
                string key = Path.Combine(folder, Convert.ToString(row["filename"]));
                if (!result.ContainsKey(key))
                    result.Add(key, new RescanItem { dbid = Convert.ToInt32(row["id"]), group = Convert.ToString(row["group"]) });
            }
            return result;
        }

        /// <summary>
        /// Imports a text file read into parms.data (one record per row, columns named as the sound
        /// columns). With shouldCreateImport each row becomes a new record of a new import named
        /// after the file; otherwise each row updates the record with the same folder and filename
        /// (only filename with linkOnlyFileName), and a row without one counts as a failure.
        /// Reports progress with parms as user state; a cancel stops at the next row.
        /// </summary>
        public object insertDataFromDataTable(ExportImportParams parms, BackgroundWorker worker, DoWorkEventArgs e)
        {
            DataTable data = parms.data;
            parms.totalCount = data.Rows.Count;
            string Column(DataColumn c) => c.ColumnName.Trim().ToLower().Replace(' ', '_');
            List<DataColumn> valueColumns = data.Columns.Cast<DataColumn>()
                .Where(c => SoundColumns.Contains(Column(c)) && Column(c) != "id" && Column(c) != "folder" && Column(c) != "filename" && Column(c) != "path")
                .ToList();
            DataColumn folderColumn = data.Columns.Cast<DataColumn>().FirstOrDefault(c => Column(c) == "folder");
            DataColumn filenameColumn = data.Columns.Cast<DataColumn>().FirstOrDefault(c => Column(c) == "filename");

            if (parms.shouldCreateImport)
                parms.importId = insertIntoImports(Path.GetFileNameWithoutExtension(parms.filePath), new List<string>(), "0", 0, true);

            DbTransaction tr = Connection().BeginTransaction();
            try
            {
                for (int i = 0; i < data.Rows.Count; i++)
                {
                    if (worker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }
                    DataRow row = data.Rows[i];
                    string folder = folderColumn == null ? "" : Convert.ToString(row[folderColumn]);
                    string filename = filenameColumn == null ? "" : Convert.ToString(row[filenameColumn]);
                    object[] values = valueColumns.Select(c => (object)Convert.ToString(row[c])).ToArray();
                    try
                    {
                        if (parms.shouldCreateImport)
                        {
                            var names = new List<string> { "folder", "filename", "path" };
                            names.AddRange(valueColumns.Select(Column));
                            var all = new List<object> { folder, filename, folder.Length > 0 ? Path.Combine(folder, filename) : filename };
                            all.AddRange(values);
                            // The rating AddFile gives, which the results list reads as a number.
                            if (!names.Contains("rating")) { names.Add("rating"); all.Add(3); }
                            Execute("INSERT INTO sound (" + string.Join(", ", names.Select(Quote)) + ") VALUES (" + string.Join(", ", names.Select(n => "?")) + ")", tr, all.ToArray());
                            int id = insertedID(false);
                            Execute("INSERT INTO imports_sound (idImport, idSound) VALUES (?, ?)", tr, parms.importId, id);
                            parms.updatedFileIds.Add(id.ToString());
                            parms.successCount++;
                        }
                        else
                        {
                            DataTable found = parms.linkOnlyFileName
                                ? Select("SELECT id FROM sound WHERE lower(filename)=lower(?)", tr, new object[] { filename })
                                : Select("SELECT id FROM sound WHERE lower(folder)=lower(?) AND lower(filename)=lower(?)", tr, new object[] { folder, filename });
                            if (found.Rows.Count == 0 || filename.Length == 0)
                            {
                                parms.failureCount++;
                            }
                            else
                            {
                                foreach (DataRow record in found.Rows)
                                {
                                    if (valueColumns.Count > 0)
                                    {
                                        var args = new List<object>(values) { Convert.ToInt32(record["id"]) };
                                        Execute("UPDATE sound SET " + string.Join(", ", valueColumns.Select(c => Quote(Column(c)) + "=?")) + " WHERE id=?", tr, args.ToArray());
                                    }
                                    parms.updatedFileIds.Add(Convert.ToString(record["id"]));
                                }
                                parms.successCount++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        parms.failureCount++;
                        Log("insertDataFromDataTable", ex);
                    }
                    if (i % 100 == 99 || i == data.Rows.Count - 1)
                        worker.ReportProgress(data.Rows.Count == 0 ? 100 : (int)(100.0 * (i + 1) / data.Rows.Count), parms);
                }
                tr.Commit();
            }
            catch (Exception ex)
            {
                Log("insertDataFromDataTable", ex);
                tr.Rollback();
            }
            finally
            {
                tr.Dispose();
            }
            return parms;
        }

        /// <summary>
        /// The records to export: "search" takes the records of the results list, "all" every
        /// record. fields "all" exports every column, "results" the visible columns of the results
        /// list, "details" those the details panel shows; both add folder and filename when the
        /// mandatory columns are asked for.
        /// </summary>
        public DataTable SelectDataForExport(string records, string fields)
        {
            try
            {
                List<string> columns;
                if (fields == "results")
                    columns = WindowMain.settings.resultColumns.Where(c => c.Value.Visilibity).Select(c => c.Key.Replace("[", "").Replace("]", "").ToLower()).ToList();
                else if (fields == "details" && WindowMain.settings.detailsFieldsViewType.Equals("defined"))
                {
                    string defined = WindowMain.settings.detailsUserDefinedFields.Trim() == "" ? WindowMain.settings.defaultDetailsFieldsForUserDefined : WindowMain.settings.detailsUserDefinedFields;
                    columns = defined.Split(',').Select(c => c.Trim().ToLower().Replace(' ', '_')).ToList();
                }
                else
                    columns = SoundColumns.ToList();
                columns = columns.Where(c => SoundColumns.Contains(c)).ToList();
                if (fields != "all" && WindowMain.settings.IsIncludeMandatoryColumnForExport)
                {
                    foreach (string mandatory in new[] { "filename", "folder" })
                        if (!columns.Contains(mandatory))
                            columns.Insert(0, mandatory);
                }
                if (columns.Count == 0)
                    return new DataTable();
                string sql = "SELECT " + string.Join(", ", columns.Select(Quote)) + " FROM sound";
                if (records == "search")
                {
                    string ids = string.Join(",", WindowMain.self._SoundDataTable.Rows.Cast<DataRow>().Select(r => ToInt(Convert.ToString(r["id"]))));
                    if (ids.Length == 0)
                        return new DataTable();
                    sql += " WHERE id IN (" + ids + ")";
                }
                return Select(sql + " ORDER BY id");
            }
            catch (Exception ex)
            {
                Log("SelectDataForExport", ex);
                return new DataTable();
            }
        }

        private static SelectedRow ToSelectedRow(DataRow row)
        {
            var result = new SelectedRow();
            result.id = ToInt(Convert.ToString(row["id"]));
            result.sFolder = WindowMain.self.substPath(Encryption.Decrypt(Convert.ToString(row["folder"])));
            result.sSourceFilename = Convert.ToString(row["filename"]);
            result.sDescription = Convert.ToString(row["description"]);
            result.sOriginator = Convert.ToString(row["originator"]);
            result.sTrackTitle = Convert.ToString(row["track_title"]);
            result.sComments = Convert.ToString(row["comments"]);
            result.index = ToInt(Convert.ToString(row["index"]));
            result.bits = ToInt(Convert.ToString(row["bit_depth"]));
            // A bit depth of 0 is taken as 16 bits, as the results list does.
            result.bits = result.bits == 0 ? 16 : result.bits;
            result.samplerate = ToInt(Convert.ToString(row["sample_rate"]));
            result.channels = ToInt(Convert.ToString(row["channels"]));
            long syncPoint;
            result.syncpoint = long.TryParse(Convert.ToString(row["sync_point"]), out syncPoint) ? syncPoint : 0;
            result.has_region = ToInt(Convert.ToString(row["has_region"]));
            return result;
        }

        /// <summary>
        /// Every record of the database as a selected row (for burning metadata into all files).
        /// </summary>
        public List<SelectedRow> GetEntireDatabaseFileInfo()
        {
            try
            {
                return Select("SELECT " + SelectedRowColumns + " FROM sound ORDER BY id").Rows.Cast<DataRow>().Select(ToSelectedRow).ToList();
            }
            catch (Exception ex)
            {
                Log("GetEntireDatabaseFileInfo", ex);
                return new List<SelectedRow>();
            }
        }

        private const string SelectedRowColumns = "id, folder, filename, description, originator, track_title, comments, [index], bit_depth, sample_rate, channels, sync_point, has_region";

        /// <summary>
        /// The records of the given files (folder and file name, case ignored); files without a
        /// record are left out.
        /// </summary>
        public List<SelectedRow> GetSplitItemsByPath(List<SelectedRow> list)
        {
            var result = new List<SelectedRow>();
            try
            {
                foreach (SelectedRow item in list)
                {
                    DataTable table = Select("SELECT " + SelectedRowColumns + " FROM sound WHERE lower(filename)=lower(?) ORDER BY id", item.sSourceFilename);
                    DataRow match = table.Rows.Cast<DataRow>().FirstOrDefault(r =>
                        string.Equals(WindowMain.self.substPath(Encryption.Decrypt(Convert.ToString(r["folder"]))).TrimEnd('\\'), (item.sFolder ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                        result.Add(ToSelectedRow(match));
                }
            }
            catch (Exception ex)
            {
                Log("GetSplitItemsByPath", ex);
            }
            return result;
        }

        /// <summary>
        /// The result rows (as the search returns them) of another SQLite database, at most max
        /// (all when max is 0 or less), e.g. the CloudPack master database.
        /// </summary>
        public DataTable FillDataForCPM(string dbPath, int max)
        {
            var other = new DatabaseController();
            try
            {
                DbConnection con = clsGetConnection.GetConnection(dbPath);
                con.Open();
                other._dbConnection = con;
                other._ownsConnection = true;
                return other.Select("SELECT " + ResultSelect + " FROM sound nolock ORDER BY id" + (max > 0 ? " LIMIT " + max : ""));
            }
            catch (Exception ex)
            {
                Log("FillDataForCPM", ex);
                return new DataTable();
            }
            finally
            {
                other.Close(2);
            }
        }

        /// <summary>
        /// The local folder that the CloudPack manager's database names for localized packs, ""
        /// when the database or the setting is missing.
        /// </summary>
        public string GetDefaultPathForLocalize(string cpmDatabasePath)
        {
            if (string.IsNullOrEmpty(cpmDatabasePath) || !File.Exists(cpmDatabasePath))
                return "";
            var other = new DatabaseController();
            try
            {
                DbConnection con = clsGetConnection.GetConnection(cpmDatabasePath);
                con.Open();
                other._dbConnection = con;
                other._ownsConnection = true;
                return Convert.ToString(other.Scalar("SELECT value FROM settings WHERE name=?", "DefaultPathForLocalize"));
            }
            catch (Exception ex)
            {
                Log("GetDefaultPathForLocalize", ex);
                return "";
            }
            finally
            {
                other.Close(2);
            }
        }
    }
}
