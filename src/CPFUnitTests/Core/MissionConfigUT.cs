/*
 * Checks XML parsing of a mission configuration, first from in-memory strings and then from a file
 * on the SD card, and prints what the reader sees. Each test walks an XmlReader node by node in a
 * loop that runs until Read returns false. The later tests pull the key and value attributes from
 * item elements, and one of them maps lowercased keys onto MissionConfig members. The last test
 * passes the same file path to MissionConfig.LoadConfig and prints the result.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;

using HWModules;

namespace CPFUnitTests.Core
{
    /// <summary>
    /// None of these tests calls Assert, so a test fails only when an exception is thrown outside
    /// the try blocks, for example when the file cannot be opened.
    /// </summary>
    [TestClass]
    public class MissionConfigUT
    {
        [TestMethod]
        public void TestStringParse()
        {
            // The keys are long descriptive names under a config root. This test prints only node
            // names, so the key spelling does not matter here. Quotes are doubled because the
            // string is verbatim.
            string XML_Config = @"<?xml version=""1.0"" encoding=""utf-8""?>
<config>
    <item key=""platformName"" value=""cpf003"" />
    <item key=""logVerbosity"" value=""4"" />
    <item key=""debugVerbosity"" value=""4"" />
    <item key=""systemDataSamplePeriod"" value=""30"" />
    <item key=""preMissionDelayPeriod"" value=""30"" />
    <!--buoyancy control-->
    <item key=""stringPotDirection"" value=""down"" />
    <item key=""bellowsLowerLimit"" value=""85.0"" />
    <item key=""bellowsUpperLimit"" value=""250.0"" />
    <item key=""surfaceOpsSetBellowsPostiion"" value=""155.0"" />
    <item key=""surfaceOpsSetBellowsJogVelocity"" value=""200000"" />
    <item key=""recoveryModeSetBellowsPosition"" value=""105.0"" />
    <item key=""abRetractFastJogVelocity"" value=""200000"" />
    <item key=""abRetractSlowJogVelocity"" value=""200000"" />
    <item key=""abPressureThreshold"" value=""0.3"" />
    <!--anchoring-->
    <item key=""deanchorVelocityThreshold"" value=""0.007"" />
    <item key=""deanchorJogVelocity"" value=""200000"" />
    <item key=""deanchorVelocityLimit"" value=""0.02"" />
    <item key=""anchorPressureCountThreshold"" value=""3"" />
    <item key=""anchorPressureMinimum"" value=""4.0"" />
    <item key=""anchorVelocityLimit"" value=""0.025"" />
    <item key=""exitAnchorPressureThreshold"" value=""5.0"" />
    <item key=""approachVelocity"" value=""0.01"" />
    <!--SBE41 CTD-->
    <item key=""cpPressureCutoff"" value=""1"" />
    <item key=""cpRunPumpTime"" value=""2"" />
    <item key=""cpMode"" value=""1"" />
    <item key=""sbe41CommandModeSamplePeriod"" value=""3000"" />
    <item key=""sbe41CpSamplePeriod"" value=""1000"" />
</config>
";
            // The text is encoded to UTF-8 bytes and wrapped in a MemoryStream, so XmlReader reads
            // a stream just as it does in the file tests; this matches the utf-8 declaration.
            byte[] XML_ConfigBytes = System.Text.Encoding.UTF8.GetBytes(XML_Config);
            MemoryStream XML_ConfigStream = new MemoryStream(XML_ConfigBytes);
            // the Using code structure trigger the combination of the Dispose and "Close" methods
            // this should close the file at the end of the operation.
            using (XmlReader MissionConfigXMLFileReader = XmlReader.Create(XML_ConfigStream))
            {
                // Only a false return from Read at the end of input clears this flag. An exception
                // caught below leaves it true, so the loop goes on to the next Read.
                bool readingConfigFile = true;
                while (readingConfigFile)
                    try
                    {
                        readingConfigFile = MissionConfigXMLFileReader.Read();
                        // Every node is printed, not only elements, so end tags, comments and
                        // whitespace nodes also produce lines.
                        Debug.Print(MissionConfigXMLFileReader.Name);
                    }
                    catch (Exception exception)
                    {
                        // Identify and report invalid items
                        // And catch errors in the <cpf> section
                        Debug.Print(exception.ToString());
                    }
            }
        }

        [TestMethod]
        public void TestStringParseWithAttributes()
        {
            // These short keys lowercase to the case labels in TestFileParseToMissionConfig. For
            // example, engrLogVerb becomes engrlogverb.
            string XML_Config =
            @"<?xml version=""1.0"" encoding=""utf-8""?>
<cpf>
<item key=""name"" value=""cpf003""/>
<item key=""engrLogVerb"" value=""4""/>
<item key=""debugLogVerb"" value=""4""/>
<item key=""sysDataSampPeriod"" value=""30""/>
<item key=""preMissDelayPeriod"" value=""30""/>
<item key=""stringPotDir"" value=""1""/>
<item key=""bellowsLower"" value=""2""/>
<item key=""bellowsUpper"" value=""98""/>
<item key=""soBellowsPos"" value=""75""/>
<item key=""soBellowsJV"" value=""200000""/>
<item key=""rmBellowsPos"" value=""50""/>
<item key=""abRetFastJV"" value=""200000""/>
<item key=""abRetSlowJV"" value=""200000""/>
<item key=""abPressThres"" value=""0.3""/>
<item key=""deAnchorVelLim"" value=""0.007""/>
<item key=""deAnchorJV"" value=""200000""/>
<item key=""deAnchorVelocityLimit"" value=""0.025""/>
<item key=""deAnchorPressMin"" value=""5""/>
<item key=""anchorCount"" value=""3""/>
<item key=""anchorPressMin"" value=""4""/>
<item key=""anchorVelLim"" value=""0.025""/>
<item key=""exitAnchorPressThres"" value=""5.0""/>
<item key=""approachVel"" value=""0.01""/>
<item key=""cpPressCutoff"" value=""1""/>
<item key=""cpRunPumpTime"" value=""2""/>
<item key=""cpMode"" value=""1""/>
<item key=""sbeComSampPeriod"" value=""3000""/>
<item key=""sbeCpSamplePeriod"" value=""1000""/>
</cpf>
";
            byte[] XML_ConfigBytes = System.Text.Encoding.UTF8.GetBytes(XML_Config);
            MemoryStream XML_ConfigStream = new MemoryStream(XML_ConfigBytes);
            // the Using code structure trigger the combination of the Dispose and "Close" methods
            // this should close the file at the end of the operation.
            using (XmlReader MissionConfigXMLFileReader = XmlReader.Create(XML_ConfigStream))
            {
                bool readingConfigFile = true;
                while (readingConfigFile)
                    try
                    {
                        readingConfigFile = MissionConfigXMLFileReader.Read();
                        Debug.Print(MissionConfigXMLFileReader.Name);
                        
                        // Each item is self-closing, so the reader yields no separate end node for
                        // it and each pair prints once. With an <item></item> form the end tag
                        // would also match, and there GetAttribute returns null.
                        if (MissionConfigXMLFileReader.Name == "item")
                        {
                            // GetAttribute returns null when the attribute is absent, and the
                            // concatenation below then prints empty text for it.
                            string key = MissionConfigXMLFileReader.GetAttribute("key");
                            string value = MissionConfigXMLFileReader.GetAttribute("value");
                            Debug.Print("Key: " + key + "\t Value: " + value);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Identify and report invalid items
                        // And catch errors in the <cpf> section
                        Debug.Print(exception.ToString());
                    }
            }
        }

        [TestMethod]
        public void TestFileParseWithAttributes()
        {
            SDStorage sdStorage = SDStorage.Instance;

            // The escaped backslashes give the path \SD\config\cpf.xml on the volume rooted at
            // \SD.
            string SD_XMLConfigFileAbspath = "\\SD\\config\\cpf.xml";
            // FileMode.Open throws if the file does not exist. That happens outside the try, so
            // the test fails instead of printing. The nested using blocks dispose the reader first
            // and then the stream.
            using (FileStream fileStream = new FileStream(SD_XMLConfigFileAbspath, FileMode.Open))
            using (XmlReader MissionConfigXMLFileReader = XmlReader.Create(fileStream))
            {
                bool readingConfigFile = true;
                while (readingConfigFile)
                    try
                    {
                        readingConfigFile = MissionConfigXMLFileReader.Read();
                        Debug.Print(MissionConfigXMLFileReader.Name);
                        
                        if (MissionConfigXMLFileReader.Name == "item")
                        {
                            // ToLower makes the key match regardless of case. A missing key
                            // attribute gives null, so ToLower throws; the outer catch prints that
                            // exception and reading continues.
                            string key = MissionConfigXMLFileReader.GetAttribute("key").ToLower(); //ignore field case
                            string value = MissionConfigXMLFileReader.GetAttribute("value");
                            Debug.Print("Key: " + key + "\t Value: " + value);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Identify and report invalid items
                        // And catch errors in the <cpf> section
                        Debug.Print(exception.ToString());
                    }
            }
        }

        /// <summary>
        /// read cpf.xml 
        /// </summary>
        [TestMethod]
        public void TestFileParseToMissionConfig()
        {
            SDStorage sdStorage = SDStorage.Instance;

            string SD_XMLConfigFileAbspath = "\\SD\\config\\cpf.xml";
            using (FileStream fileStream = new FileStream(SD_XMLConfigFileAbspath, FileMode.Open))
            using (XmlReader MissionConfigXMLFileReader = XmlReader.Create(fileStream))
            {
                bool readingConfigFile = true;
                while (readingConfigFile)
                    try
                    {
                        readingConfigFile = MissionConfigXMLFileReader.Read();
                        Debug.Print(MissionConfigXMLFileReader.Name);

                        if (MissionConfigXMLFileReader.Name == "item")
                        {
                            // The value is read before the inner try. Parse failures on it are
                            // raised inside that try, so they are logged per item.
                            string value = MissionConfigXMLFileReader.GetAttribute("value");
                            // catch invalid values
                            try
                            {
                                // Lowering the key inside the inner try means that an item with no
                                // key is logged through EngrLogger like any other bad item.
                                string key = MissionConfigXMLFileReader.GetAttribute("key").ToLower(); //ignore field case
                                // Trace for key engrLogVerb with value 4: the key becomes
                                // engrlogverb and int.Parse gives 4 for EngrLoggerVerbosityLevel.
                                // A value of 4.0 makes int.Parse throw FormatException; the catch
                                // below logs it and the member is not assigned.
                                switch (key)
                                {
                                    case "name":
                                        MissionConfig.PlatformName = value;
                                        break;
                                    case "engrlogverb":
                                        MissionConfig.EngrLoggerVerbosityLevel = int.Parse(value);
                                        break;
                                    case "debuglogverb":
                                        MissionConfig.DebuggerVerbosityLevel = int.Parse(value);
                                        break;
                                    case "sysdatasampperiod":
                                        // These two periods go through setter methods instead of
                                        // plain assignment, so any handling they apply happens
                                        // there.
                                        MissionConfig.SetSystemDataSamplePeriod(int.Parse(value));
                                        break;
                                    case "premissdelayperiod":
                                        MissionConfig.SetPreMissionDelayPeriod(int.Parse(value));
                                        break;
                                    case "bellowslower":
                                        MissionConfig.IBFillLowerLimit = double.Parse(value);
                                        break;
                                    case "bellowsupper":
                                        MissionConfig.IBFillUpperLimit = double.Parse(value);
                                        break;
                                    case "sobellowspos":
                                        MissionConfig.SOSetBellowsPosition = double.Parse(value);
                                        break;
                                    case "sobellowsjv":
                                        MissionConfig.SOSetBellowsJV = int.Parse(value);
                                        break;

                                    case "rmbellowspos":
                                        MissionConfig.RMSetBellowsPosition = double.Parse(value);
                                        break;

                                    case "abretfastjv":
                                        MissionConfig.ABRetractFastJV = int.Parse(value);
                                        break;
                                    case "abretslowjv":
                                        MissionConfig.ABRetractSlowJV = int.Parse(value);
                                        break;
                                    case "abpressthres":
                                        MissionConfig.ABPressureThreshold = double.Parse(value);
                                        break;

                                    // Both deanchorpresmin and deanchorpressmin set
                                    // DeanchorPressureMinimum, and both deanchorcountthres and
                                    // deanchorcount set DeanchorPressureCountThreshold. When a
                                    // file contains both spellings, the one that appears later
                                    // wins.
                                    case "deanchorpresmin":
                                        MissionConfig.DeanchorPressureMinimum = double.Parse(value);
                                        break;
                                    case "deanchorcountthres":
                                        MissionConfig.DeanchorPressureCountThreshold = int.Parse(value);
                                        break;
                                    case "deanchorjv":
                                        MissionConfig.DeanchorJV = int.Parse(value);
                                        break;
                                    case "deanchorvellim":
                                        MissionConfig.DeanchorVelocityLimit = double.Parse(value);
                                        break;
                                    case "deanchorpressmin":
                                        MissionConfig.DeanchorPressureMinimum = double.Parse(value);
                                        break;
                                    case "deanchorcount":
                                        MissionConfig.DeanchorPressureCountThreshold = int.Parse(value);
                                        break;
                                    case "anchorcount":
                                        MissionConfig.AnchorPressureCountThreshold = int.Parse(value);
                                        break;
                                    case "anchorpressmin":
                                        MissionConfig.AnchorPressureMinimum = double.Parse(value);
                                        break;
                                    case "anchorvellim":
                                        MissionConfig.AnchorVelocityLimit = double.Parse(value);
                                        break;
                                    case "exitanchorpressthres":
                                        MissionConfig.ExitAnchorPressureThreshold = double.Parse(value);
                                        break;
                                    case "approachvel":
                                        MissionConfig.ApproachVelocity = double.Parse(value);
                                        break;

                                    case "cppresscutoff":
                                        MissionConfig.CpPressureCutoff = double.Parse(value);
                                        break;
                                    case "cprunpumptime":
                                        MissionConfig.CpRunPumpTime = int.Parse(value);
                                        break;
                                    case "cpmode":
                                        // CPMode is true only when the value parses to exactly 1.
                                        // Values such as 0 or 2 give false, and non-numeric text
                                        // throws.
                                        MissionConfig.CPMode = int.Parse(value) == 1;
                                        break;
                                    case "sbecomsampperiod":
                                        MissionConfig.SBE41CommandModeSamplePeriod = int.Parse(value);
                                        break;
                                    case "sbecpsampperiod":
                                        MissionConfig.SBE41CPSamplePeriod = int.Parse(value);
                                        break;

                                    case "stringpotinverseslope":
                                        MissionConfig.StringPotInverseSlope = double.Parse(value);
                                        break;
                                    case "stringpotint":
                                        MissionConfig.StringPotIntercept = double.Parse(value);
                                        break;
                                    // An unmatched key throws, for example stringPotDir, which
                                    // lowercases to stringpotdir and has no case. The catch below
                                    // logs it and the next item is still read.
                                    default:
                                        throw new ArgumentException("Unknown item present in xml file: " + key);
                                }
                            }
                            catch (Exception exception)
                            {
                                // Item-level errors go to EngrLogger, while reader-level errors in
                                // the outer catch go to Debug.Print.
                                EngrLogger.Comment(exception.ToString());
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Identify and report invalid items
                        // And catch errors in the <cpf> section
                        Debug.Print(exception.ToString());
                    }
            }
        }

        [TestMethod]
        public void TestFileParseUsingMethod()
        {
            string SD_XMLConfigFileAbspath = "\\SD\\config\\cpf.xml";
            // Loads the same file through MissionConfig.LoadConfig instead of the hand-written
            // loop above, then prints the resulting configuration.
            MissionConfig.LoadConfig(SD_XMLConfigFileAbspath);
            Debug.Print(MissionConfig.ToString());
        }
    }
}
