using System;
using System.Collections;
using System.IO;
using System.Text;
using HWModules;
using SWModules;

namespace CPF
{
    public static partial class Mission
    {
        /// <summary>
        /// Science package the mission was built for; written in the mission document so the
        /// files of a profile can be matched to the instruments that made them.
        /// </summary>
        public static int SciencePackage;

        /// <summary>
        /// The standard messages a profile sends from the surface, each the names of its fields in
        /// the order SurfaceOps writes them.
        /// </summary>
        public static ArrayList messages = new ArrayList();

        /// <summary>
        /// Name of the last mission document written on the SD card.
        /// </summary>
        public static string DocumentFileName;

        /// <summary>
        /// Builds the standard mission: the float parks at parkPressure (dbar) for parkHours and
        /// parkMinutes, then profiles to the surface; the remaining descend entries are unused
        /// (pressure 0, no park). The standard surface messages are set up with it.
        /// </summary>
        public static void createStandardMission(float parkPressure, int parkHours, int parkMinutes, int sciencePackage)
        {
            for (int i = 0; i < descendTable.Length; i++)
            {
                descendTable[i].pressure = 0f;
                descendTable[i].parkTime = TimeSpan.Zero;
            }
            descendTable[0].pressure = parkPressure;
            descendTable[0].parkTime = new TimeSpan(parkHours, parkMinutes, 0);
            SciencePackage = sciencePackage;

            messages.Clear();
            messages.Add("STATUS,Time,Lat,Lon,Park Time,Park P,Prof Num,Max Prof,P,Mission TO,RecMode");
            messages.Add("UPLOAD,Time,Files,Result");
            EngrLogger.Comment("Standard mission: park " + parkPressure + " dbar for " + descendTable[0].parkTime + ", science package " + sciencePackage);
        }

        /// <summary>
        /// Writes the mission (descend table, messages, limits) as a text file on the SD card, for
        /// later copy, compare and sanity checks ashore.
        /// </summary>
        public static void documentMission()
        {
            StringBuilder sb = new StringBuilder(512);
            sb.Append("Mission documented ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
            sb.Append("Science package,").Append(SciencePackage).Append("\r\n");
            sb.Append("Max profiles,").Append(SV.MaxProfiles).Append("\r\n");
            sb.Append("Mission timeout,").Append(SV.MissionTimeoutTS).Append("\r\n");
            sb.Append("Descend table,entry,pressure,park time\r\n");
            for (int i = 0; i < descendTable.Length; i++)
                sb.Append("Descend,").Append(i).Append(',').Append(descendTable[i].pressure).Append(',').Append(descendTable[i].parkTime).Append("\r\n");
            for (int i = 0; i < messages.Count; i++)
                sb.Append("Message,").Append((string)messages[i]).Append("\r\n");

            DocumentFileName = SDStorage.RootDirectory + "\\mission." + EngrLogger.fileTime(DateTime.Now) + ".txt";
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            using (FileStream fs = new FileStream(DocumentFileName, FileMode.Create))
                fs.Write(bytes, 0, bytes.Length);
            EngrLogger.Comment("Mission documented in " + DocumentFileName);
        }
    }
}
