/*
 * Holds application settings as static properties. They are loaded from and saved to the Global
 * section of an INI file in the application base directory, named after the application string.
 * GetConfig must run first: it sets CALRATRO, which names the file for SetConfig, and it fills
 * MimicAETS from the AETS string. SetConfig rebuilds AETS from MimicAETS before writing, so edits
 * made to the binding list are what get persisted. A missing file or section is created empty, and
 * every setting then takes its default.
 */
using Nini;
using Nini.Config;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace Fendavia
{
    public class Config
    {
     
        public static string MyAET { get; set; }

        public static string MyAET_WL { get; set; }

        public static int StoreSCPPort { get; set; }

        public static int WorklistPort { get; set; }

        public static string RemoteAET
        { get; set; }

        public static string RemoteHost { get; set; }

        public static int RemotePort { get; set; }

        public static string RemoteAET_WL { get; set; }

        public static string RemoteHost_WL { get; set; }

        public static int RemotePort_WL { get; set; }

        public static string USBDriveLabel { get; set; }

        public static string DateFormat { get; set; }

        public static string TimeFormat { get; set; }

        public static string Temp { get; set; }

        public static bool IsAutoSend { get; set; }

        public static bool IsAutoSave { get; set; }

        public static bool IsAutoDeleteImages { get; set; }

        public static bool IsSkipPR { get; set; }

        public static bool IsShowDelWLButton { get; set; }

        public static bool IsShowDelImageButton { get; set; }

        public static bool IsOverwrite { get; set; }
        public static bool IsEncrypt { get; set; }

        public static bool IsUseStudyDate { get; set; }

        public static bool IsSendImagesOnImport { get; set; }

        /// <summary>
        /// A pipe-separated list of pairs, each written as AET&amp;Alias. For example,
        /// "A&amp;B|C&amp;D" becomes two AETNode entries.
        /// </summary>
        public static string AETS { get; set; }
        /// <summary>
        /// Set only by GetConfig and stays null until then. SetConfig builds the file name from it,
        /// so calling SetConfig first would target a file named just ".ini".
        /// </summary>
        public static string CALRATRO { get; private set; }
        public static string GDTFolder { get; set; }
        public static string DCMFolder { get; set; }
        public static string VarioGDTFolder { get; set; }
        /// <summary>
        /// GetConfig replaces this with a new BindingList each time, so anything bound to the
        /// previous instance keeps the old list.
        /// </summary>
        public static BindingList<AETNode> MimicAETS { get; set; }
        private static void GetAets()
        {

            MimicAETS = new BindingList<AETNode>();
            // GetConfig defaults AETS to "". Splitting "" yields one empty entry with a single
            // part, which is skipped, so an empty AETS gives an empty list.
            foreach (var aet in AETS.Split('|'))
            {
                var parts = aet.Split('&');
                // Entries without exactly two parts, such as "A" or "A&B&C", are skipped. Because
                // SetConfig rebuilds AETS from the list, they are gone from the file after the
                // next save.
                if (parts.Length == 2)
                {
                    MimicAETS.Add(new AETNode()
                    {
                        AET = parts[0],
                        AliasAET = parts[1]
                    });

                }
            }
        }
        private static void SetAets()
        {
            // An AET or alias that itself contains & or | would split differently when read back.
            AETS = string.Join("|",MimicAETS.Select(x => x.AET + "&" + x.AliasAET).ToArray());
        }
        public static void GetConfig(string application = "CALRATRO")
        {
            CALRATRO = application;
            var configFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CALRATRO + ".ini");
            if (!File.Exists(configFile))
            {
                // Creates an empty file and closes it at once, so the INI source can open it.
                using (File.Create(configFile)) { }
            }
            var source = new IniConfigSource(configFile);

            var g = source.Configs["Global"];
            if (g == null)
                g = source.AddConfig("Global");
            MyAET_WL = g.GetString("MyAET_WL", "CALRATRO");
            MyAET = g.GetString("MyAET", "CALRATRO");
            RemoteAET = g.GetString("RemoteAET", "AET");
            RemoteHost = g.GetString("RemoteHost", "127.0.0.1");
            // RemotePort defaults to 0, unlike RemotePort_WL, which defaults to 3320.
            RemotePort = g.GetInt("RemotePort", 0);
            RemoteAET_WL = g.GetString("RemoteAET_WL", "WORKLIST");
            RemoteHost_WL = g.GetString("RemoteHost_WL", "127.0.0.1");
            RemotePort_WL = g.GetInt("RemotePort_WL", 3320);
            USBDriveLabel = g.GetString("USBDriveLabel", "DIMEXDATA");
            DateFormat = g.GetString("DateFormat", "yyyyMMdd");
            TimeFormat = g.GetString("TimeFormat", "HHmm");
            // Read by DicomStoreSCP when it creates the listener.
            StoreSCPPort = g.GetInt("StoreSCPPort", 121);

            Temp = g.GetString("Temp", Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Temp"));

            AETS = g.GetString("AETS", "");
            IsAutoSend = g.GetBoolean("IsAutoSend", false);
            IsAutoSave = g.GetBoolean("IsAutoSave", false);
            IsAutoDeleteImages = g.GetBoolean("IsAutoDeleteImages", false);

            IsSkipPR = g.GetBoolean("IsSkipPR", true);
            IsShowDelWLButton = g.GetBoolean("IsShowDelWLButton", true);
            IsShowDelImageButton = g.GetBoolean("IsShowDelImageButton", true);
            IsOverwrite = g.GetBoolean("IsOverwrite", true);
            IsEncrypt = g.GetBoolean("IsEncrypt", true);

            // The INI key is IsUeStudyDate rather than the property name. SetConfig writes the
            // same key, so the value round-trips; renaming only one side would lose the stored
            // value.
            IsUseStudyDate = g.GetBoolean("IsUeStudyDate", true);
            WorklistPort = g.GetInt("WorklistPort", 0);
            GDTFolder = g.GetString("GDTFolder", Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "GDT"));
            DCMFolder = g.GetString("DCMFolder", Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "DCM"));
            IsSendImagesOnImport = g.GetBoolean("IsSendImagesOnImport", true);
            VarioGDTFolder = g.GetString("VarioGDTFolder", "C:\\Programs\\VARIOSTORAGE\\GDT");
            // Must come after AETS is read, since the node list is parsed from it.
            GetAets();
        }

        /// <summary>
        /// Writes back every key GetConfig reads, into the same file and section.
        /// </summary>
        public static void SetConfig()
        {

            var configFile = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, CALRATRO + ".ini");
            if (!File.Exists(configFile))
            {
                using (File.Create(configFile)) { }
            }

            var source = new IniConfigSource(configFile);
            var g = source.Configs["Global"];
            if (g == null)
                g = source.AddConfig("Global");
            g.Set("MyAET", MyAET);
            g.Set("MyAET_WL", MyAET_WL);
            g.Set("RemoteAET", RemoteAET);
            g.Set("RemoteHost", RemoteHost);
            g.Set("RemotePort", RemotePort);
            g.Set("RemoteAET_WL", RemoteAET_WL);
            g.Set("RemoteHost_WL", RemoteHost_WL);
            g.Set("RemotePort_WL", RemotePort_WL);
            g.Set("USBDriveLabel", USBDriveLabel);
            g.Set("DateFormat", DateFormat);
            g.Set("TimeFormat", TimeFormat);
            g.Set("StoreSCPPort", StoreSCPPort);
            g.Set("Temp", Temp);
            // Must run before AETS is written so the file reflects the current MimicAETS.
            SetAets();
            g.Set("AETS", AETS);
            g.Set("IsAutoSend", IsAutoSend);
            g.Set("IsAutoSave", IsAutoSave);
            g.Set("IsAutoDeleteImages", IsAutoDeleteImages);
            g.Set("IsSkipPR", IsSkipPR);
            g.Set("IsOverwrite", IsOverwrite);
            g.Set("IsShowDelWLButton", IsShowDelWLButton);
            g.Set("IsShowDelImageButton", IsShowDelImageButton);
            g.Set("IsUeStudyDate", IsUseStudyDate);
            g.Set("IsEncrypt", IsEncrypt);
            g.Set("WorklistPort", WorklistPort);
            g.Set("DCMFolder", DCMFolder);
            g.Set("GDTFolder", GDTFolder);
            g.Set("IsSendImagesOnImport", IsSendImagesOnImport);
            g.Set("VarioGDTFolder", VarioGDTFolder);
            source.Save();
        }

    }

    /// <summary>
    /// One AE title paired with its alias, stored in Config.AETS as AET&amp;Alias.
    /// </summary>
    public class AETNode
    {
        public string AET { get; set; }

        public string AliasAET { get; set; }
    }
}
