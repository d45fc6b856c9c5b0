/*
 * Offers autocomplete suggestions and thesaurus expansions for a search box. GetItems uses
 * TabState to pick one of the settings' stored search-term collections and returns the terms that
 * start with the typed text. For tab 5 it also fills an output list with synonym groups built by
 * GetTheSaurusList. GetTheSaurusList looks the word up in a user thesaurus XML file and a built-in
 * one, each made of WL elements with an id attribute holding v entries, and returns the entries of
 * the matching lists, optionally bracketed and prefixed with a minus. initXMLDocument must run
 * before any lookup that uses the built-in list, since only it loads that document; the user
 * document is also loaded lazily on lookup.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;


namespace ElveZo
{
    /// <summary>
    /// One instance serves one tab: TabState, fixed in the constructor, selects the stored term
    /// list and whether thesaurus expansion runs.
    /// </summary>
    public class SearchBoxSuggestionProvider : IAutoCompleteDataProvider
    {
        /// <summary>
        /// Source of the stored search terms, the autocomplete and thesaurus switches, and the
        /// comma-separated disabled user list ids.
        /// </summary>
        private SettingsProgram settings;
        /// <summary>
        /// Tab number from 1 to 5 that GetItems switches on; any other value yields no suggestions
        /// and no thesaurus entries.
        /// </summary>
        public int TabState;
        /// <summary>
        /// mydoc and fileName are rebuilt by both initXMLDocument and GetTheSaurusList; fileName
        /// ends up as the full path of the user thesaurus file.
        /// </summary>
        public String mydoc = "";
        public String fileName = "";
        /// <summary>
        /// Built-in thesaurus, loaded only by initXMLDocument; GetTheSaurusList reads it without a
        /// null check whenever built-in lists are enabled.
        /// </summary>
        private XDocument xdoc;
        /// <summary>
        /// User thesaurus; it stays null while the file does not exist, so each GetTheSaurusList
        /// call checks the disk again.
        /// </summary>
        private XDocument xUserdoc;

        /// <summary>
        /// Loads no XML; initXMLDocument has to be called before the first lookup.
        /// </summary>
        public SearchBoxSuggestionProvider(SettingsProgram setting, int n)
        {
            settings = setting;
            TabState = n;
        }
        /// <summary>
        /// Blocks the calling thread in a spin loop that keeps the CPU busy for howLong plus one
        /// seconds.
        /// </summary>
        private void DelayBySec(int howLong)
        {
            var dtEnd = DateTime.Now.AddSeconds(1);
            dtEnd = DateTime.Now;
            dtEnd = dtEnd.AddSeconds(1);

            // The end time is one second plus howLong after now, so howLong = 2 waits about 3
            // seconds, and zero still waits one second.
            dtEnd = dtEnd.AddSeconds(howLong);
            while (DateTime.Now < dtEnd)

            {
            }

        }


        /// <summary>
        /// Loads both thesaurus documents and returns true whenever it returns; a missing or
        /// malformed Thesaurus.xml throws out of this method instead.
        /// </summary>
        public bool initXMLDocument()
        {
            // The path is relative, so the file is looked up in the process's current working
            // directory.
            xdoc = XDocument.Load(@"Thesaurus.xml");
            // The user folder is the Personal folder plus the "ElveZo 5.x" subfolder, with a
            // backslash ensured before and after the folder name.
            mydoc = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

            if (!mydoc.EndsWith("\\"))
                mydoc += "\\";
            mydoc += "ElveZo 5.x";
            if (!mydoc.EndsWith("\\"))
                mydoc += "\\";
            // mydoc already ends with a backslash, so the path gets a doubled separator, for
            // example "...\ElveZo 5.x\\ThesaurusUser.xml"; Windows accepts it. When the file is
            // absent, xUserdoc stays null and only the built-in list is used.
            fileName = mydoc + @"\" + @"ThesaurusUser.xml";
            if (File.Exists(fileName))
            {
                xUserdoc = XDocument.Load(fileName);
            }


            return true;
        }

        /// <summary>
        /// Returns the stored search terms that start with textPattern, ignoring case, from the
        /// list TabState selects; thesaurus expansions come back separately in theSaurus. On an
        /// exception the error is shown and null is returned, while theSaurus keeps whatever it
        /// held so far.
        /// </summary>
        public IEnumerable<string> GetItems(string textPattern, out List<string> theSaurus)
        {
            // Assigned first so the out value is set on every path, including the catch blocks.
            theSaurus = new List<string>();
            // Words to be emitted as their own bracketed group after expansion: words with no
            // thesaurus entries, and excluded words whose plain form is already in the result.
            List<string> removeSaurus = new List<string>();


            try
            {
                string typedString = textPattern;

                List<string> cl = new List<string>();
                cl.Clear();
                // Cases 1 and 5 both read Search1Values; case 1 offers terms only while the
                // thesaurus is off, and case 5 offers them and also expands through the thesaurus.
                switch (TabState)
                {
                    case 1:
                        {
                            if (settings.autocomplete)
                            {
                                if (!settings.bThesaurus)
                                {

                                    for (int i = 0; i < settings.Search1Values.Count; i++)
                                    {
                                        // A null or empty pattern matches nothing, so an empty box
                                        // gives no suggestions rather than every term.
                                        if (!String.IsNullOrEmpty(textPattern))
                                        {
                                            // Both sides are lowered before StartsWith, so "Mar"
                                            // matches "market" and "MARS"; the stored term is
                                            // added in its original case.
                                            string s = settings.Search1Values[i].SearchTerms.ToLower();
                                            string cnty = typedString.ToLower();
                                            if (s.StartsWith(cnty))
                                                cl.Add(settings.Search1Values[i].SearchTerms.ToString());
                                        }
                                    }

                                }

                            }
                        }
                        break;

                    case 2:
                        {
                            if (settings.autocomplete)
                            {
                                for (int i = 0; i < settings.Search2Values.Count; i++)
                                {
                                    if (!String.IsNullOrEmpty(textPattern))
                                    {
                                        string s = settings.Search2Values[i].SearchTerms.ToLower();
                                        string cnty = typedString.ToLower();
                                        if (s.StartsWith(cnty))
                                            cl.Add(settings.Search2Values[i].SearchTerms.ToString());
                                    }
                                }

                            }
                        }


                        break;
                    case 3:
                        {
                            if (settings.autocomplete)
                            {
                                for (int i = 0; i < settings.Search3Values.Count; i++)
                                {
                                    if (!String.IsNullOrEmpty(textPattern))
                                    {
                                        string s = settings.Search3Values[i].SearchTerms.ToLower();
                                        string cnty = typedString.ToLower();
                                        if (s.StartsWith(cnty))
                                            cl.Add(settings.Search3Values[i].SearchTerms.ToString());
                                    }
                                }
                            }
                        }

                        break;

                    case 4:
                        {
                            if (settings.autocomplete)
                            {
                                for (int i = 0; i < settings.Search4Values.Count; i++)
                                {
                                    if (!String.IsNullOrEmpty(textPattern))
                                    {
                                        string s = settings.Search4Values[i].SearchTerms.ToLower();
                                        string cnty = typedString.ToLower();
                                        if (s.StartsWith(cnty))
                                            cl.Add(settings.Search4Values[i].SearchTerms.ToString());
                                    }
                                }
                            }
                        }


                        break;
                    case 5:
                        {
                            if (settings.autocomplete)
                            {
                                for (int i = 0; i < settings.Search1Values.Count; i++)
                                {
                                    if (!String.IsNullOrEmpty(textPattern))
                                    {
                                        string s = settings.Search1Values[i].SearchTerms.ToLower();
                                        string cnty = (typedString.ToLower());
                                        if (s.StartsWith(cnty))
                                            cl.Add(settings.Search1Values[i].SearchTerms.ToString());
                                    }
                                }
                            }


                            if (settings.bThesaurus)
                            {

                                // A query of several words is expanded word by word with bracketed
                                // groups (single = false), so each word's synonyms stay grouped; a
                                // single word gets one group too, so its synonyms are alternatives,
                                // but an excluded one ("-rain") a flat list, each word excluded.
                                if (typedString.Trim().Contains(" "))
                                {
                                    string[] words;
                                    // Splitting on single spaces leaves empty strings where spaces
                                    // repeat; the check below skips them.
                                    words = typedString.Trim().Split(' ');

                                    foreach (string s in words)
                                    {
                                        if (s.Trim() != "")
                                        {
                                            // Bracketed groups are requested so each word's
                                            // entries stay together in the combined list.
                                            List<string> theList = GetTheSaurusList(s, false);
                                            if (theList.Count > 0)
                                            {
                                                // An excluded word's list is added only if its plain
                                                // form is not already present as a whole item or as
                                                // the first or last item of a group. For "sun -sun",
                                                // the first word yields "(sun", so "-sun" is queued
                                                // and ends up as its own group.
                                                if (s[0] == '-')
                                                {
                                                    if (!theSaurus.Contains("(" + s.Replace("-", "")) && !theSaurus.Contains(s.Replace("-", "") + ")") && !theSaurus.Contains(s.Replace("-", "")))
                                                        theSaurus.AddRange(theList);
                                                    else
                                                        removeSaurus.Add(s);
                                                }
                                                else
                                                    theSaurus.AddRange(theList);
                                            }
                                            else if (theList.Count == 0)
                                            {
                                                // A word with no synonyms, such as "xyz", is queued
                                                // and comes back as the group "(xyz)" in the final
                                                // step.
                                                removeSaurus.Add(s);
                                            }
                                        }
                                    }
                                }

                                else
                                {
                                    // No words are queued on this path, so the list is returned
                                    // exactly as GetTheSaurusList builds it.
                                    theSaurus = GetTheSaurusList(typedString.Trim(), typedString.Trim().StartsWith("-"));

                                }
                            }
                        }

                        break;
                }

                // Queued words are merged only when some expansion was found; if no word had
                // synonyms, theSaurus stays empty and the queued words are not added.
                if (theSaurus != null)
                {
                    if (theSaurus.Count > 0)
                    {
                        if (removeSaurus != null)
                        {
                            if (removeSaurus.Count > 0)
                            {
                                foreach (string s in removeSaurus)
                                {
                                    // If the plain word opens a group, its "(" is moved onto the
                                    // next item before removal: "(sun", "star)" becomes "(star)".
                                    if (theSaurus.Contains("(" + s.Replace("-", "")))
                                    {
                                        int idx = theSaurus.IndexOf("(" + s.Replace("-", ""));
                                        theSaurus[idx + 1] = "(" + theSaurus[idx + 1];
                                        theSaurus.Remove("(" + s.Replace("-", ""));
                                    }
                                    // Likewise, a word closing a group hands its ")" to the item
                                    // before it: "(star", "sun)" becomes "(star)".
                                    if (theSaurus.Contains(s.Replace("-", "") + ")"))
                                    {
                                        int idx = theSaurus.IndexOf(s.Replace("-", "") + ")");
                                        theSaurus[idx - 1] = theSaurus[idx - 1] + ")";
                                        theSaurus.Remove(s.Replace("-", "") + ")");
                                    }
                                    // List.Remove drops only the first unbracketed occurrence.
                                    if (theSaurus.Contains(s.Replace("-", "")))
                                    {
                                        theSaurus.Remove(s.Replace("-", ""));
                                    }
                                    // The queued word is then appended in its original form, minus
                                    // sign kept, as one group such as "(-sun)".
                                    theSaurus.Add(("(" + s + ")").ToString());
                                }
                            }
                        }
                    }
                }
                // Only the prefix matches are returned; the thesaurus result travels through the
                // out parameter.
                return cl;
            }
            catch (System.Threading.ThreadAbortException)
            {
                // A thread abort while suggestions are computed yields null without showing an
                // error.
                return null;
            }
            catch (Exception err)
            {
                WindowMain.ShowError("BingSuggestionProvider.GetItems", err.Message);
                return null;
            }

        }

        /// <summary>
        /// Collects every entry of the thesaurus lists that contain typedString, user lists before
        /// built-in ones. With single false each list becomes one bracketed group, and with single
        /// true the entries are flat. A leading "-" on the input is stripped for matching and put
        /// in front of each returned entry.
        /// </summary>
        public List<string> GetTheSaurusList(string typedString, bool single)
        {
            bool isMinus = false;

            string strStart = "";
            string strEnd = "";

            // Retries loading the user file on each call until it exists, building the same path
            // as initXMLDocument.
            if (xUserdoc == null)
            {
                mydoc = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                if (!mydoc.EndsWith("\\"))
                    mydoc += "\\";
                mydoc += "ElveZo 5.x";
                if (!mydoc.EndsWith("\\"))
                    mydoc += "\\";
                fileName = mydoc + @"\" + @"ThesaurusUser.xml";
                if (File.Exists(fileName))
                {
                    xUserdoc = XDocument.Load(fileName);
                }
            }


            // The minus is detected only as the very first character, so " -rain" with a leading
            // space is not treated as an exclusion.
            if (typedString.Trim() != "")
            {
                if (typedString[0] == '-')
                {
                    isMinus = true;
                    // Drops just the first character, so "--rain" is looked up as "-rain".
                    typedString = typedString.Substring(1, typedString.Length - 1);
                }
            }
            // emptyList becomes the result: user-list values first, then built-in values.
            List<string> emptyList = new List<string>();
            List<string> neighbourValues = new List<string>();
            List<string> neighbourValuesInt = new List<string>();
            int wherePos = -1;
            bool isUserLists = false;

            if (xUserdoc != null)
            {
                // Ids of the user lists with an entry equal to the word, compared after ToUpper,
                // so "Rain" matches "RAIN".
                var neighbourIdsUser = from seg in xUserdoc.Descendants("v")
                                       where (seg.Value.ToUpper() == typedString.ToUpper())
                                       select seg.Parent.Attribute("id").Value.ToString();


                List<string> MyIds = neighbourIdsUser.ToList();
                string uids = settings.disabledUserIDs;
                // Pass ccnt checks whether the word sits at position ccnt of each matching list,
                // for positions 0 to 8; a list where the word only appears further down is never
                // added.
                if (MyIds.Count > 0)
                {
                    IEnumerable<XElement> allNeighbours = null;
                    int ccnt = 0;
                    do
                    {
                        foreach (string id in MyIds)
                        {
                            allNeighbours = from p in xUserdoc.Descendants("WL")
                                            where (p.Attribute("id").Value == (id.ToString()))
                                            select p;
                            allNeighbours = allNeighbours.Descendants("v");
                            // The count guard keeps ElementAt in range for lists with fewer than
                            // ccnt + 1 entries; lists whose exact id appears in the
                            // comma-separated disabledUserIDs setting are skipped.
                            if (ccnt < allNeighbours.Count())
                                if ((allNeighbours.ElementAt(ccnt).Value.ToString().ToUpper() == typedString.ToUpper()) && !settings.disabledUserIDs.Split(',').Contains(id))
                                {
                                    int kk = 0;
                                    bool islast = false;
                                    foreach (XElement neib in allNeighbours)
                                    {
                                        // Empty entries are skipped and do not advance kk, so the
                                        // "(" goes on the first non-empty entry.
                                        if (!String.IsNullOrEmpty(neib.Value))
                                        {
                                            if (!single)
                                            {
                                                if (kk == 0)
                                                    strStart = "(";
                                                else
                                                    strStart = "";
                                                // This compares against the list's last element. If
                                                // that element is empty it is skipped and islast
                                                // stays false, and the fix-up below closes the group
                                                // on the last added entry: "sun", "star", "" gives
                                                // "(sun", "star)".
                                                if (neib == allNeighbours.Last())
                                                {
                                                    strEnd = ")";
                                                    islast = true;
                                                }
                                                else
                                                    strEnd = "";
                                            }
                                            else
                                            {
                                                strStart = "";
                                                strEnd = "";
                                            }


                                            // An excluded word turns every entry into an
                                            // exclusion, so the list sun, star gives "(-sun",
                                            // "-star)".
                                            if (isMinus)
                                            {
                                                neighbourValues.Add(strStart + "-" + neib.Value + strEnd);
                                            }
                                            else
                                            {
                                                neighbourValues.Add(strStart + neib.Value + strEnd);
                                            }
                                            kk++;
                                        }
                                    }
                                    if (!islast && !single)
                                        if (neighbourValues.Count() > 0)
                                            neighbourValues[neighbourValues.Count() - 1] = neighbourValues[neighbourValues.Count() - 1] + ")";

                                    // A match at position 0 ends the search after this pass, so
                                    // every list that starts with the word is used but lists
                                    // holding it further down are not checked. Without a head
                                    // match, positions up to 8 are all tried and each matching
                                    // list is added.
                                    if (ccnt == 0)
                                        isUserLists = true;
                                }


                        }
                        ccnt++;
                    } while (ccnt < 9 && !(isUserLists));


                }


            }




            // The switch is read from WindowMain.settings, not from the settings passed to the
            // constructor.
            if (!WindowMain.settings.isInternalDisabled)
            {

                var neighbourIds = from seg in xdoc.Descendants("v")
                                   where (seg.Value.ToUpper() == typedString.ToUpper())
                                   select seg.Parent.Attribute("id").Value.ToString();

                // As with the user list, this match uses whole ids split on commas. Only the first
                // built-in list found, by the lowest position, is used.
                string[] inds = settings.disabledIDs.Split(',');
                List<string> MyIds1 = neighbourIds.ToList();

                if (MyIds1.Count > 0)
                {
                    IEnumerable<XElement> allNeighbours = null;
                    bool fnd = false;
                    int ccnt = 0;
                    // Within one position, lists are tried in the order their ids were found in
                    // the document. The break leaves the foreach, and the fnd test then ends the
                    // do loop.
                    do
                    {
                        foreach (string id in MyIds1)
                        {
                            allNeighbours = from p in xdoc.Descendants("WL")
                                            where (p.Attribute("id").Value == (id.ToString()))
                                            select p;
                            allNeighbours = allNeighbours.Descendants("v");
                            if (ccnt < allNeighbours.Count())
                                if ((allNeighbours.ElementAt(ccnt).Value.ToString().ToUpper() == typedString.ToUpper()) && !inds.Contains(id))
                                {

                                    wherePos = ccnt;
                                    fnd = true;
                                    break;
                                }
                        }
                        ccnt++;
                    } while (!(fnd) && ccnt < 9);

                    // Without this, allNeighbours would still hold the entries of the last list
                    // checked, which did not match, and they would be emitted.
                    if (!fnd)
                    {
                        allNeighbours = null;
                    }
                    if (allNeighbours != null)
                    {
                        int kk = 0;
                        bool islast = false;
                        // Unlike the user pass, empty entries are emitted here and take the "(" if
                        // they come first.
                        foreach (XElement neib in allNeighbours)
                        {
                            if (!single)
                            {
                                if (kk == 0)
                                    strStart = "(";
                                else
                                    strStart = "";
                                if (neib == allNeighbours.Last())
                                {
                                    strEnd = ")";
                                    islast = true;
                                }
                                else
                                    strEnd = "";
                            }
                            else
                            {
                                strStart = "";
                                strEnd = "";
                            }
                            if (isMinus)
                            {
                                neighbourValuesInt.Add(strStart + "-" + neib.Value + strEnd);
                            }
                            else
                            {
                                neighbourValuesInt.Add(strStart + neib.Value + strEnd);
                            }
                            kk++;
                        }
                        if (!islast && !single)
                            if (neighbourValuesInt.Count() > 0)
                                neighbourValuesInt[neighbourValuesInt.Count() - 1] = neighbourValuesInt[neighbourValuesInt.Count() - 1] + ")";
                    }
                }
            }

            // No duplicates are removed, so a word listed in both thesauri can appear twice.
            emptyList.AddRange(neighbourValues);
            emptyList.AddRange(neighbourValuesInt);

            return emptyList;
        }
    }
}
