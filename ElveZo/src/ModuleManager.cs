using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ElveZo
{
    /// <summary>
    /// One module of a module file: its name and the file loaded in each of its slots.
    /// ActiveSlot is 1-based (0: none).
    /// </summary>
    public class ModuleData
    {
        public string SlotName { get; set; }
        public List<string> Paths { get; set; }
        public int ActiveSlot { get; set; }

        public ModuleData()
        {
            SlotName = "";
            Paths = new List<string>();
            ActiveSlot = 0;
        }
    }

    /// <summary>
    /// A module file in &lt;MyDocs&gt;\Modules, read on construction:
    /// &lt;Modules&gt;&lt;Module SlotName="…" ActiveSlot="1"&gt;&lt;Path&gt;…&lt;/Path&gt;…&lt;/Module&gt;…&lt;/Modules&gt;.
    /// A missing or unreadable file throws.
    /// </summary>
    public class ModuleManager
    {
        private readonly string filePath;

        public List<ModuleData> ModuleDatas { get; private set; }

        public ModuleManager(string xmlFile)
        {
            filePath = Path.Combine(Path.Combine(WindowMain.self.GetMyDocPath(), "Modules"), xmlFile);
            XDocument doc = XDocument.Load(filePath);
            ModuleDatas = doc.Root.Elements("Module").Select(m => new ModuleData
            {
                SlotName = (string)m.Attribute("SlotName") ?? "",
                ActiveSlot = (int?)m.Attribute("ActiveSlot") ?? 0,
                Paths = m.Elements("Path").Select(p => p.Value).ToList()
            }).ToList();
        }

        /// <summary>
        /// Writes the modules back to the file they were read from.
        /// </summary>
        public void saveModuleFile()
        {
            XDocument doc = new XDocument(new XElement("Modules",
                ModuleDatas.Select(m => new XElement("Module",
                    new XAttribute("SlotName", m.SlotName ?? ""),
                    new XAttribute("ActiveSlot", m.ActiveSlot),
                    m.Paths.Select(p => new XElement("Path", p ?? ""))))));
            doc.Save(filePath);
        }
    }
}
