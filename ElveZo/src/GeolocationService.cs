/*
 * Looks up the machine's location as XML from a configurable URL, parses it into a GeoPlugin, and
 * then downloads a colon-separated switch list whose values are kept in static fields.
 * GetGeoLocation is the entry point: it checks connectivity, fetches and parses the location, and
 * only after that calls GetKillSwitches. IsNetworkAvailable records the outcome of the last fetch,
 * and a failure in either request sets it to false. IsAvailableCountry combines the GeoLocationOk
 * switch with the parsed country code, so it gives a useful answer only after GetGeoLocation has
 * run.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Web;
using System.Net.Http.Headers;
using System.Net.Http;

namespace ElveZo
{
    public static class GeoLocationService
    {
        /// <summary>
        /// Null until a location response has been parsed; each successful fetch replaces it.
        /// </summary>
        public static GeoPlugin GeoPlugin;
        /// <summary>
        /// Holds the text after the first colon of the "geook" line, untrimmed; IsAvailableCountry
        /// interprets it.
        /// </summary>
        public static string GeoLocationOk = "";
        public static string MasterDBOk = "";
        public static string MasterDBMsg = "";
        public static string BBCOk = "";
        public static string StreamingOk = "";
        public static int StreamingLength = 0;
        public static string MPStreaming = "";
        public static string CPMOk = "";
        public static bool IsNetworkAvailable = false;

        public static void GetGeoLocation()
        {
            Utils.FileLogWrite(LogEventType.Information, "geoLocation Start >>> ");
            try
            {
                // When the connectivity check fails, the method returns early, so GeoPlugin and
                // the switch fields keep any values from an earlier run.
                if (WindowMain.self.CheckForInternetConnection("bing.com") == false)
                {
                    IsNetworkAvailable = false;
                    return;
                }
                string targetURL = @"https://freegeoip.app/xml/";
                // A "freegeoip" entry in the settings overrides the default URL.
                if (WindowMain.settings.baseURLs.ContainsKey("freegeoip"))
                {
                    targetURL = WindowMain.settings.baseURLs["freegeoip"];
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetURL);
                // GetResponse throws WebException on a non-success status, which sends control to
                // the catch below.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 01 ");

                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string xmlString = reader.ReadToEnd();
                Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 02 ");

                // Malformed XML makes LoadXml throw, so control goes to the catch and
                // IsNetworkAvailable ends up false even though the download succeeded.
                GeoPlugin = DoParseXml(xmlString);

                // Release connection
                reader.Close();
                response.Close();
                Utils.FileLogWrite(LogEventType.Information, "geoLocation Finished >>> ");

                IsNetworkAvailable = true;
                // GetKillSwitches sets IsNetworkAvailable itself, so a failure there overrides the
                // true just assigned.
                GetKillSwitches();
            }
            catch (Exception ex)
            {
                Utils.FileLogWrite(LogEventType.Error, "GetGeoLocation Error >> " + ex.Message);
                IsNetworkAvailable = false;
            }
        }

        private static GeoPlugin DoParseXml(string xml)
        {
            Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 03 ");
            GeoPlugin geo = new GeoPlugin();
            // The raw text is kept even when no Response element is found.
            geo.ReceivedResponse = xml;

            // Retrieve data from xml    
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 04 ");

            // Only the first Response element is read, and its child nodes are taken as the
            // fields.
            var responseNode = doc.GetElementsByTagName("Response");
            if (responseNode.Count == 0)
            {
                Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 04a: " + xml);
                return geo;
            }
            // Children are walked through NextSibling; element names are compared case-sensitively
            // and unknown names are skipped.
            XmlNode root = responseNode.Item(0).FirstChild;
            try
            {
                while (root != null)
                {
                    if (root.Name == "IP")
                    {
                        geo.IP = root.InnerText.ToString();
                    }
                    else if (root.Name == "CountryCode")
                    {
                        geo.CountryCode = root.InnerText.ToString();
                        Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 06 Country Code: " + geo.CountryCode);
                    }
                    else if (root.Name == "CountryName")
                    {
                        geo.CountryName = root.InnerText.ToString();
                        Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 07 Country Name: " + geo.CountryName);
                    }
                    else if (root.Name == "RegionCode")
                    {
                        // Empty text becomes "0". Non-numeric text throws FormatException, which
                        // ends the loop in the catch, so later siblings are not read but fields
                        // already set are kept.
                        geo.RegionCode = Convert.ToInt32(root.InnerText.ToString() == string.Empty ? "0" : root.InnerText.ToString());
                    }
                    else if (root.Name == "RegionName")
                    {
                        geo.RegionName = root.InnerText.ToString();
                        Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 09 Region Name: " + geo.RegionName);
                    }
                    else if (root.Name == "City")
                    {
                        geo.City = root.InnerText.ToString();
                        Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 10 City: " + geo.City);
                    }
                    else if (root.Name == "ZipCode")
                    {
                        geo.ZipCode = root.InnerText.ToString();
                    }
                    else if (root.Name == "TimeZone")
                    {
                        geo.TimeZone = root.InnerText.ToString();
                        Utils.FileLogWrite(LogEventType.Information, "geoLocation >>> 12 TimeZone: " + geo.TimeZone);
                    }
                    else if (root.Name == "Latitude")
                    {
                        // Empty latitude and longitude text become 0.0 rather than failing.
                        geo.Lattitude = Convert.ToDouble(root.InnerText.ToString() == string.Empty ? "0" : root.InnerText.ToString());
                    }
                    else if (root.Name == "Longitude")
                    {
                        geo.Longitude = Convert.ToDouble(root.InnerText.ToString() == string.Empty ? "0" : root.InnerText.ToString());
                    }
                    else if (root.Name == "MetroCode")
                    {
                        geo.MetroCode = Convert.ToInt32(root.InnerText.ToString() == string.Empty ? "0" : root.InnerText.ToString());
                    }
                    root = root.NextSibling;
                }
                Utils.FileLogWrite(LogEventType.Information, "geoLocation Success >>> ");
            }
            catch
            {
                // The exception is swallowed and the partly filled object is still returned.
                Utils.FileLogWrite(LogEventType.Information, "geoLocation Failure >>> ");
            }

            return geo;
        }

        public static bool IsAvailableCountry()
        {
            // Without a successful fetch, no country is allowed, whatever the switches say.
            if (IsNetworkAvailable == false)
                return false;

            // An empty switch or one starting with "all" in any case allows every country.
            if (GeoLocationOk == string.Empty || GeoLocationOk.ToLower().StartsWith("all"))
                return true;

            // A leading "--" makes the list a deny list. For example, "--cn,ru" with CountryCode
            // "RU" finds "ru" and returns false. An unknown country is also denied.
            if(GeoLocationOk.StartsWith("--"))
            {
                if (GeoPlugin == null || GeoPlugin.CountryCode == null || GeoLocationOk.Contains(GeoPlugin.CountryCode.ToLower()))
                    return false;
                else
                    return true;
            }

            // GeoPlugin or CountryCode is null when the lookup or parse failed; the country
            // then matches no entry.
            if (GeoPlugin != null && GeoPlugin.CountryCode != null && GeoLocationOk.Contains(GeoPlugin.CountryCode.ToLower()))
                return true;

            return false;
        }

        public static void GetKillSwitches()
        { 
            try
            {
                // A "kill-switches" entry in the settings overrides this default URL.
                string targetURL = @"https://downloads.example/RSS/KillSwitches.txt";
                if (WindowMain.settings.baseURLs.ContainsKey("kill-switches"))
                {
                    targetURL = WindowMain.settings.baseURLs["kill-switches"];
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetURL);
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Utils.FileLogWrite(LogEventType.Information, "GetKillSwitches >>> 01 ");

                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string killSwitchText = reader.ReadToEnd();
                Utils.FileLogWrite(LogEventType.Information, "GetKillSwitches >>> 02 ");
                // Lines are split only on CRLF, so a file with LF-only line endings arrives as one
                // line; blank lines are dropped.
                string[] lines = killSwitchText.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    // Each line has the form name:value[:value], split at every colon, so a value
                    // cannot itself contain a colon. A line with too few parts throws
                    // IndexOutOfRangeException, and the catch then skips all remaining lines. For
                    // example, "streaming:on:30" gives StreamingOk "on" and StreamingLength 30.
                    string[] tokens = line.Split(new char[] { ':' });
                    // Lowercasing the name makes switch names case-insensitive; unknown names are
                    // ignored.
                    string funcName = tokens[0].ToLower();
                    if(funcName == "geook")
                    {
                        // Unlike the other values, this one is not trimmed, so surrounding spaces
                        // stay part of the list text.
                        GeoLocationOk = tokens[1];
                    }
                    else if(funcName == "masterdb")
                    {
                        MasterDBOk = tokens[1].Trim();
                        // A "masterdb" line needs a third part for the message.
                        MasterDBMsg = tokens[2].Trim();
                    }
                    else if(funcName == "bbc")
                    {
                        BBCOk = tokens[1].Trim();
                    }
                    else if(funcName == "streaming")
                    {
                        StreamingOk = tokens[1].Trim();
                        // Non-numeric length text throws FormatException here and ends the
                        // parsing.
                        StreamingLength = Convert.ToInt32(tokens[2].Trim());
                    }
                    else if (funcName == "mpstreaming")
                    {
                        MPStreaming = tokens[1].Trim();
                    }
                    else if (funcName == "cpm")
                    {
                        CPMOk = tokens[1].Trim();
                    }
                }

                // Release connection
                reader.Close();
                response.Close();
                Utils.FileLogWrite(LogEventType.Information, "GetKillSwitches Finished >>> ");

                IsNetworkAvailable = true;
            }
            catch (Exception ex)
            {
                Utils.FileLogWrite(LogEventType.Error, "GetKillSwitches Error >> " + ex.Message);
                // Any failure here also makes IsAvailableCountry return false until a later fetch
                // succeeds.
                IsNetworkAvailable = false;
            }
        }
    }

    /// <summary>
    /// String fields stay null when their element is absent from the response, and numeric fields
    /// stay 0.
    /// </summary>
    public class GeoPlugin
    {
        public string IP;
        public string City;
        public string CountryCode;
        public string CountryName;
        public string ZipCode;
        public string TimeZone;
        public int MetroCode;
        public double Lattitude;
        public double Longitude;
        public int RegionCode;
        public string RegionName;
        /// <summary>
        /// The unparsed response body, stored before any parsing is attempted.
        /// </summary>
        public string ReceivedResponse;

    }
}
