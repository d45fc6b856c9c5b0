/*
 * Loads category tables from delimited text files and groups their rows by category, and holds a
 * plain set of browse options and results. CategoryManager offers two paths.
 * ConvertFiletoDataTable uses detectTextEncoding to pick an encoding, builds a DataTable from the
 * header and the rows that match it, and Analyzer turns that table into CategoryModel lists keyed
 * by Category. CreateData reads the file directly and pushes each parsed model to an observer as
 * it goes. Analyzer and CreateData both replace the shared static Categories dictionary, so the
 * last one run decides its contents.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Runtime.Remoting.Messaging;
using Microsoft.Shell;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reactive.Disposables;

namespace ElveZo
{
    /// <summary>
    /// Callers fill and read the public fields directly; the constructor and Dispose both set the
    /// flags to false and the table and record to null.
    /// </summary>
    public class BrowseResults : IDisposable
    {
        public bool includeSubFolder_Checked;
        public DataTable dataTable;
        public ExplorerView.DirectoryRecord directoryRecord;
        public bool browseShowAll_Checked;
        public WindowPleaseWait waitWindow;

        public BrowseResults()
        {
            includeSubFolder_Checked = false;
            dataTable = null;
            directoryRecord = null;
            browseShowAll_Checked = false;
        }

        /// <summary>
        /// Releases nothing itself: it only drops the references and resets the flags, and
        /// waitWindow keeps its value.
        /// </summary>
        public void Dispose()
        {
            dataTable = null;
            directoryRecord = null;
            includeSubFolder_Checked = false;
            browseShowAll_Checked = false;
        }
    }

    /// <summary>
    /// One row of a category file; Synonyms is set only by CreateData, while Analyzer leaves it
    /// null.
    /// </summary>
    public class CategoryModel
    {
        public string Category;
        public string SubCategory;
        public string CatID;
        public string CatShort;
        public string Explanations;
        public string Synonyms;

    }
    public class CategoryManager
    {
        /// <summary>
        /// Result of the last Analyzer or CreateData call, keyed by Category with each list in file
        /// order; every call makes a new dictionary, so a reference taken earlier keeps the old
        /// contents.
        /// </summary>
        public static Dictionary<string, List<CategoryModel>> Categories;

        // Function to Detect Text Encoding
        public static Encoding detectTextEncoding(string filename)
        {
            // Returned unchanged when the file holds fewer than four bytes, because then none of
            // the checks below runs.
            Encoding enc = Encoding.Default;

            using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(stream, new ASCIIEncoding()))
                {
                    // ReadBytes returns fewer than 40 bytes for a short file, so the checks go by
                    // data.Count() rather than assume a full buffer.
                    byte[] data = reader.ReadBytes(40);
                    if (data.Count() >= 4 )
                    {
                        // Order matters: the UTF-32 little-endian mark FF FE 00 00 begins with the
                        // UTF-16 little-endian mark FF FE, so it must be tested first or a UTF-32
                        // file would be read as UTF-16; a file with no recognised mark falls
                        // through to UTF-8.
                        if (data.Count() >= 4 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0xFE && data[3] == 0xFF)
                        {
                            // utf-32BE w/BOM
                            enc = Encoding.GetEncoding("utf-32BE"); //4
                        }
                        else if (data.Count() >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0x00 && data[3] == 0x00)
                        {
                            // utf-32 w/BOM
                            enc = Encoding.UTF32; //4
                        }
                        else if (data.Count() >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                        {
                            //utf-16BE aka utf-16 w/Bom
                            enc = Encoding.BigEndianUnicode; //2
                        }
                        else if (data.Count() >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                        {
                            //utf-16LE
                            enc = Encoding.Unicode; //2
                        }
                        else if (data.Count() >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                        {
                            //UTF-8
                            enc = Encoding.UTF8; //3
                        }
                        else if (data.Count() >= 3 && data[0] == 0x2b && data[1] == 0x2f && data[2] == 0x76)
                        {
                            //utf-7
                            return Encoding.UTF7; ;//3
                        }
                        else
                        {
                            //UTF-8
                            enc = Encoding.UTF8; //
                        }
                    }
                    // Reached for every case but UTF-7, which returns directly; both ways leave
                    // the using blocks and close the file.
                    return enc;
                }
            }
        }

        // Convert Csv file to DataTable
        public static DataTable ConvertFiletoDataTable(string strFilePath, string seperator)
        {
            // Returned even when reading fails, so a caller gets an empty or partly filled table
            // rather than an exception.
            DataTable dt = new DataTable();

            try
            {
                Encoding currentEncoding = detectTextEncoding(strFilePath);
                // Passing the encoding found from the byte order mark keeps that mark out of the
                // first column name.
                var lines = System.IO.File.ReadAllLines(strFilePath, currentEncoding);

                int count = 0;
                string[] keys = null;
                string[] data = null;
                foreach (string line in lines)
                {
                    if (count == 0)
                    { //Columns
                        // Every character of seperator is a delimiter of its own, so ",;" splits
                        // on commas and on semicolons. A repeated header name makes Columns.Add
                        // throw, and the outer catch then returns a table with no rows.
                        keys = line.Split(seperator.ToArray());

                        foreach (var key in keys)
                        {
                            dt.Columns.Add(key.ToString());
                        }
                    }
                    else
                    { //Rows
                        try
                        {
                            data = line.Split(seperator.ToArray()); //L‰ngengleich

                            if (keys.Length == data.Length)
                            {
                                dt.Rows.Add(data);
                            }
                        }
                        catch (Exception)
                        {
                            // A row that the table rejects is skipped and reading goes on with the
                            // next line.
                            continue;
                        }
                    }
                    // count only tells the header (0) from data lines, and it also rises for
                    // skipped rows.
                    count++;
                }
            }
            catch (Exception)
            {
            }
            return dt;
        }

        // Covert Csv file to Dictionary<string, List<CategoryModel>> using input table
        public static Dictionary<string, List<CategoryModel>> Analyzer(DataTable dt)
        {
            // Replaced before reading, so an exception partway through leaves the new dictionary
            // partly filled.
            Categories = new Dictionary<string, List<CategoryModel>>();

            // Each row needs columns named Category, SubCategory, CatID, CatShort and
            // Explanations, or the indexer throws, and nothing here catches it.
            foreach (DataRow row in dt.Rows)
            {
                CategoryModel model = new CategoryModel
                {
                    Category = Convert.ToString(row["Category"]),
                    SubCategory = Convert.ToString(row["SubCategory"]),
                    CatID = Convert.ToString(row["CatID"]),
                    CatShort = Convert.ToString(row["CatShort"]),
                    Explanations = Convert.ToString(row["Explanations"])
                };

                List<CategoryModel> productList = null;
                // The first row of a category creates its list and later rows append to it,
                // keeping table order.
                if (!Categories.TryGetValue(model.Category, out productList))
                {
                    productList = new List<CategoryModel>();
                    Categories.Add(model.Category, productList);
                }
                productList.Add(model);
            }
            return Categories;
        }

        public static IObservable<CategoryModel> CreateData(string path, string identifier, string seperator = "\t")
        {
            // The body runs synchronously inside each Subscribe call, so every subscriber rereads
            // the file and resets Categories, and Subscribe returns only after OnCompleted or
            // OnError.
            return Observable.Create<CategoryModel>(obs =>
            {
                Categories = new Dictionary<string, List<CategoryModel>>();

                try
                {
                    // Starts as UTF-8 but switches to UTF-16 or UTF-32 when the file begins with
                    // such a byte order mark; reads through a 64 KB buffer.
                    using (var sr = new StreamReader(path, Encoding.UTF8, true, 1024 * 64))
                    {
                        int count = 0;
                        // Default positions, used when the header names no matching column:
                        // category 0, subcategory 1, catid 2, catshort 3, explanations 4, synonyms
                        // 5.
                        int catidindex = 2;
                        int categoryindex = 0;
                        int subcategoryindex = 1;
                        int catshortindex = 3;
                        int explanationsindex = 4;
                        int synonymsindex = 5;
                        // The category, subcategory and synonyms columns are chosen per
                        // identifier, so "en" selects category_en; header names are lower-cased
                        // before comparing but the identifier is not, so only a lower-case
                        // identifier can match.
                        string f_category = "category_" + identifier;
                        string f_subcategory = "subcategory_" + identifier;

                        string f_synonyms = "synonyms_" + identifier;

                        while (!sr.EndOfStream)
                        {

                            string line = sr.ReadLine();

                            if (count > 0)
                            {
                                try
                                {
                                    var properties = line.Split(seperator.ToArray()); //L‰ngengleich

                                    // A row shorter than the largest index in use throws
                                    // IndexOutOfRangeException in the initializer and the catch
                                    // below skips it, so with default indexes a five-field row is
                                    // neither stored nor published.
                                    if (properties.Length >= 4)
                                    {
                                        CategoryModel model = new CategoryModel
                                        {
                                            Category = properties[categoryindex],
                                            SubCategory = properties[subcategoryindex],
                                            CatID = properties[catidindex],
                                            CatShort = properties[catshortindex],
                                            Explanations = properties[explanationsindex],
                                            Synonyms = properties[synonymsindex]
                                        };

                                        List<CategoryModel> productList = null;
                                        if (!Categories.TryGetValue(model.Category, out productList))
                                        {
                                            productList = new List<CategoryModel>();
                                            Categories.Add(model.Category, productList);
                                        }
                                        // The model is stored before it is published, so an
                                        // observer already finds it in Categories.
                                        productList.Add(model);


                                        // Publish
                                        obs.OnNext(model);
                                    }

                                }
                                catch (Exception)
                                {
                                    // Also catches an exception thrown by the observer's OnNext,
                                    // so reading continues with the next line.
                                    continue;
                                }
                            }
                            else
                            { //Reading First Row to adapt Columns Order
                                // Each recognised header name moves its index to that column;
                                // unknown names are ignored, and a name that appears twice keeps
                                // its last position.
                                var Keys = line.Split(seperator.ToArray());

                                for (int i = 0; i < Keys.Length; i++)
                                {
                                    if (Keys[i].ToLower().Equals(f_category))
                                    {
                                        categoryindex = i;
                                    }
                                    else if (Keys[i].ToLower().Equals(f_subcategory))
                                    {
                                        subcategoryindex = i;
                                    }
                                    else if (Keys[i].ToLower().Equals("catshort"))
                                    {
                                        catshortindex = i;
                                    }
                                    else if (Keys[i].ToLower().Equals("catid"))
                                    {
                                        catidindex = i;
                                    }
                                    else if (Keys[i].ToLower().Equals("explanations"))
                                    {
                                        explanationsindex = i;
                                    }
                                    else if (Keys[i].ToLower().Equals(f_synonyms))
                                    {
                                        synonymsindex = i;
                                    }
                                }
                            }

                            // Counts the header line too, so only the first line is treated as
                            // column names.
                            count++;
                        }
                    }

                    // Completed
                    obs.OnCompleted();



                }
                catch (Exception ex)
                {
                    // A failure to open or read the file ends the sequence with OnError; models
                    // already pushed stay pushed, and Categories keeps what was added.
                    obs.OnError(ex);
                }

                // Disposing the subscription has no effect, since reading has already finished by
                // the time Subscribe returns.
                return Disposable.Empty;
            });
        }
    }
}
