using System;
using System.IO;
using System.Linq;
using ElveZo;
using Xunit;

public class SettingsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "hinfra-" + Guid.NewGuid().ToString("N"));

    public SettingsTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    [Fact]
    public void PreferencesFileIsReadWithDefaultsForMissingKeys()
    {
        string path = Path.Combine(dir, "Preferences.config");
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
            "<add key=\"ElveZo.iMaxRecords\" value=\"500\" />" +
            "<add key=\"ElveZo.strDatabase\" value=\"C:\\libs\\fx.db\" />" +
            "<add key=\"ElveZo.bThesaurus\" value=\"True\" />" +
            "<add key=\"ElveZo.VolumeSlider\" value=\"not a number\" />" +
            "</appSettings></configuration>");

        var s = new SettingsProgram(path);

        Assert.Equal(500, s.iMaxRecords);
        Assert.Equal(@"C:\libs\fx.db", s.strDatabase);
        Assert.True(s.bThesaurus);
        Assert.Equal(0.8, s.VolumeSlider);          // unreadable value: default
        Assert.Equal(50, s.iPeekTreeMaxHistory);    // missing key: default
        Assert.Equal(1, s.firstRun);
    }

    [Fact]
    public void MissingFileGivesDefaultsAndSavedListsReloadNewestFirstWithinLimit()
    {
        string path = Path.Combine(dir, "sub", "Preferences.config");
        var s = new SettingsProgram(path);
        Assert.Equal(-1, s.isValidKey);
        Assert.Empty(s.RecentSearches);
        Assert.True(s.IsDisableInMemoryDB);     // the program's connection writes to the file itself

        s.iPeekTreeMaxHistory = 2;
        s.strTransferPath = @"D:\xfer";
        s.SaveWindowSettings();
        s = new SettingsProgram(path);          // the history limit now comes from the file
        foreach (string f in new[] { "a.wav", "b.wav", "c.wav" })
            s.HistoryItems.Add(@"C:\fx\" + f, new storedHistoryItem { sFolder = @"C:\fx", sFilename = f });
        var search = new storedSearchTermItem { Fields = "description\t\t\t", Values = "door\t\t\t" };
        s.RecentSearches.Add(search.Key, search);
        s.SaveTreeNodes();

        var back = new SettingsProgram(path);
        Assert.Equal(0, back.firstRun);
        Assert.Equal(@"D:\xfer", back.strTransferPath);
        Assert.Equal(new[] { "c.wav", "b.wav" }, back.HistoryItems.Values.Select(x => x.sFilename));
        Assert.Equal("door\t\t\t", back.RecentSearches[search.Key].Values);
    }

    [Fact]
    public void NewKeyIsAddedWhenAppSettingsIsEmptyOrStartsWithAComment()
    {
        foreach (string settings in new[] { "<appSettings />", "<appSettings><!-- saved --><add key=\"a\" value=\"1\" /></appSettings>" })
        {
            string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration>" + settings + "</configuration>");
            var cfg = new SetReader();
            cfg.loadFromConfig(path);

            cfg.UpdateKey("ElveZo.strTransferPath", @"D:\xfer");

            var back = new SetReader();
            back.loadFromConfig(path);
            Assert.Equal(@"D:\xfer", back.GetValue("ElveZo.strTransferPath"));
        }
    }

    [Fact]
    public void IxmlDeleteKeyRemovesTheKeyUnderTheRoot()
    {
        foreach (string bext in new[] { "", "<BEXT><BWF_DESCRIPTION>Rain</BWF_DESCRIPTION></BEXT>" })
        {
            var xml = new iXML();
            xml.loadFromMemory(System.Text.Encoding.UTF8.GetBytes("<BWFXML><NOTE>take 2</NOTE>" + bext + "</BWFXML>"));

            xml.DeleteKey("NOTE");

            Assert.False(xml.KeyExists("NOTE"));
            Assert.Equal(bext.Length > 0 ? "Rain" : "", xml.GetValue("BWF_DESCRIPTION", "BWFXML/BEXT"));
        }
    }
}

public class LicenseAndEncryptionTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "hinfra-" + Guid.NewGuid().ToString("N"));

    public LicenseAndEncryptionTests() { Directory.CreateDirectory(dir); }
    public void Dispose() { Directory.Delete(dir, true); }

    [Fact]
    public void KeyFilesThatDoNotOpenLicenseNothing()
    {
        File.WriteAllText(Path.Combine(dir, "USB_Ultra_-X1.key"),
            "<User><DeviceType>USB</DeviceType><Serial>X1</Serial><Key>QUJDREVGR0g=</Key></User>");
        File.WriteAllText(Path.Combine(dir, "junk.key"), "not xml");
        File.WriteAllText(Path.Combine(dir, "Cloud.key"),
            "<User><DeviceType>Cloud</DeviceType><Serial>ABCDE-FGHIJ-KLMNO-PQRST-UVWXY</Serial><Version>520</Version></User>");
        var m = new LicenseManager { LicenseFolder = dir };

        m.RescanAllKeyFile();

        // Only the cloud key is listed, unchecked: the licence server decides it.
        var l = Assert.Single(m.Licenses);
        Assert.Equal(LICENSE_TYPE.Cloud, l.LicenseType);
        Assert.Equal(LICENSE_STATUS.UnKnown, l.LicenseStatus);
    }

    [Fact]
    public void EncryptedTextReadsBackAndPlainTextPassesThrough()
    {
        string xml = "<User>\r\n\t<Serial>S-1</Serial>\r\n</User>";
        string file = "Encrypted - " + Encryption.Encrypt(xml, "ENCRYPTION_PASSWORD");

        Assert.Equal(xml, Encryption.Decrypt(file, "ENCRYPTION_PASSWORD"));
        Assert.Null(Encryption.Decrypt(file, "other password"));
        Assert.Equal(@"C:\fx\door.wav", Encryption.Decrypt(@"C:\fx\door.wav"));
        string stored = Encryption.EncryptWithEncryptedString("https://host/packs/a.wav");
        Assert.True(Encryption.IsEncrypt(stored));
        Assert.Equal("https://host/packs/a.wav", Encryption.Decrypt(stored));
    }
}
