using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using ElveZo;
using Xunit;

// Jobs whose first-commit code names no WPF type and no WindowMain member: UCS categories, the
// cloud licence certificate and the grid layouts kept in the preferences.
public class JobTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "hjobt-" + Guid.NewGuid().ToString("N"));

    public JobTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    static readonly Assembly elvezo = typeof(SettingsProgram).Assembly;

    [Fact]
    public void UcsListIsReadByItsHeaderAndGroupedByCategory()
    {
        // As ReadCategories loads UCS\<identifier>.csv: tab-separated, columns found by header name.
        string path = Path.Combine(dir, "EN.csv");
        File.WriteAllLines(path, new[]
        {
            "CatID\tCategory_EN\tSubCategory_EN\tCatShort\tExplanations\tSynonyms_EN",
            "DOORWood\tDOORS\tWOOD\tDOOR\tWooden doors\tgate",
            "too\tshort",
            "DOORMetl\tDOORS\tMETAL\tDOOR\tMetal doors\tiron",
            "RAINHvy\tRAIN\tHEAVY\tRAIN\tDownpour\tstorm",
        });
        var models = new List<CategoryModel>();
        bool completed = false;

        CategoryManager.CreateData(path, "EN".ToLower()).Subscribe(models.Add, () => completed = true);

        Assert.True(completed);
        Assert.Equal(new[] { "WOOD", "METAL", "HEAVY" }, models.Select(m => m.SubCategory));
        Assert.Equal(new[] { "DOORWood", "gate", "Wooden doors", "DOOR" },
            new[] { models[0].CatID, models[0].Synonyms, models[0].Explanations, models[0].CatShort });
        Assert.Equal(new[] { "DOORS", "RAIN" }, CategoryManager.Categories.Keys);
        Assert.Equal(2, CategoryManager.Categories["DOORS"].Count);
    }

    static CloudOfflineKeyManager KeyManager(string mac)
    {
        // The constructor asks WindowMain for the MAC address; everything else is file work.
        var m = (CloudOfflineKeyManager)FormatterServices.GetUninitializedObject(typeof(CloudOfflineKeyManager));
        typeof(CloudOfflineKeyManager).GetField("cur_system_id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(m, mac);
        return m;
    }

    [Fact]
    public void CloudKeyBecomesAnEncryptedCertificateThatReadsBackWithItsGracePeriod()
    {
        string key = Path.Combine(dir, "Cloud_TEST.key");
        File.WriteAllText(key, "<User><Version>520</Version><MachineName>studio &amp; co</MachineName>" +
            "<LicenseName>ElveZo 5.x Ultra</LicenseName><DeviceType>Cloud</DeviceType><Serial>TEST-SERIAL</Serial>" +
            "<Key>none</Key><UserID>7</UserID><LicenseID>9</LicenseID><SubscriptionType>Annual</SubscriptionType>" +
            "<SubscriptionEnd>2030-06-30</SubscriptionEnd><Notes></Notes></User>");

        KeyManager("TEST-MAC").convertKey2Cert(key);

        string cert = Path.Combine(dir, "Certificates", "Cloud_TEST.cert");
        string text = File.ReadAllText(cert);
        Assert.StartsWith("Encrypted - ", text);
        Assert.DoesNotContain("TEST-SERIAL", text);

        var back = KeyManager("OTHER-MAC");
        back.readFile(cert);
        Assert.True(back.IsReady);
        Assert.Equal("TEST-MAC", back.system_id);       // the machine the certificate was made on
        Assert.Equal("studio & co", back.machine_name);
        Assert.Equal(new DateTime(2030, 6, 30), back.subscription_end);
        Assert.False(back.server_addon);
        Assert.Equal("520", back.getVersionFromLicenseName(back.license_name));
        Assert.Equal("", back.grace_period_started);

        // No licence server: the scan starts the grace period once and reads it from then on.
        back.getCertFilePathFromKeyPath(key);
        back.updateCertFile(new DateTime(2030, 1, 2, 3, 4, 5));
        var again = KeyManager("OTHER-MAC");
        again.readFile(cert);
        Assert.Equal("2030-01-02 03:04:05", again.grace_period_started);

        // A certificate that does not decrypt to one is not taken, nor one written by hand in plain XML.
        File.WriteAllText(cert, "Encrypted - " + text.Substring(20));
        var broken = KeyManager("TEST-MAC");
        broken.readFile(cert);
        Assert.False(broken.IsReady);
        Assert.Null(broken.system_id);
        File.Copy(key, cert, true);
        var plain = KeyManager("TEST-MAC");
        plain.readFile(cert);
        Assert.False(plain.IsReady);
        Assert.Null(plain.serial);
    }

    [Fact]
    public void SavedGridLayoutsReadBackAndBrowserHeadersFindTheirs()
    {
        string path = Path.Combine(dir, "Preferences.config");
        string layout = "Visilibity=False\tDisplayName=Desc\tDisplayOrder=3\tDisplayWidth=" + 120.5.ToString("f2") + "\tSortDir=desc";
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
            "<add key=\"ElveZo.resultColumns\" value=\"description&#9;filename\" />" +
            "<add key=\"ElveZo.resultColumns.filename\" value=\"Visilibity=perhaps&#9;DisplayOrder=1\" />" +
            "<add key=\"ElveZo.resultColumns.description\" value=\"" + layout.Replace("\t", "&#9;") + "\" />" +
            "<add key=\"ElveZo.browserColumns\" value=\"Name\" />" +
            "<add key=\"ElveZo.browserColumns.Name\" value=\"Visilibity=True&#9;DisplayName=&#9;DisplayOrder=0&#9;DisplayWidth=80&#9;SortDir=\" />" +
            "</appSettings></configuration>");

        var s = new SettingsProgram(path);

        SettingsDataGridColumn c = s.resultColumns["description"];
        Assert.False(c.Visilibity);
        Assert.Equal(3, c.DisplayOrder);
        Assert.Equal(120.5, c.DisplayWidth);
        Assert.Equal(Xceed.Wpf.DataGrid.SortDirection.Descending, c.SortDir);
        Assert.Equal(layout, c.ToString());     // what the next save writes
        Assert.Equal(Xceed.Wpf.DataGrid.SortDirection.None, s.browserColumns["Name"].SortDir);
        // A layout that does not parse leaves the column as it was by default.
        Assert.Equal(new SettingsProgram(Path.Combine(dir, "none")).resultColumns["filename"].ToString(), s.resultColumns["filename"].ToString());

        // The file browser keys its layouts by the header MixedCaseToSpace makes of the property name.
        MethodInfo header = elvezo.GetType("ElveZo.Extensions").GetMethod("MixedCaseToSpace");
        Assert.True(s.browserColumns.ContainsKey((string)header.Invoke(null, new object[] { "Name" })));
        Assert.Equal("Last Write Time", header.Invoke(null, new object[] { "LastWriteTime" }));
    }
}
