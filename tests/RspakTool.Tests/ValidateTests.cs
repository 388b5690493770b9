using System.IO;
using Xunit;

namespace RspakTool.Tests
{
    public class ValidateTests
    {
        /// <summary>
        /// Writes a LibraryComponents folder whose references all resolve: a model in the folder,
        /// one two levels down, two only generated through LibraryTemplates.xml (one of them from
        /// a file it includes), a mechunit library, and controller templates naming both models.
        /// LibraryTypes.xml has the namespace; the other files go without.
        /// </summary>
        internal static void WriteLibraryComponents(string dir)
        {
            Tool.Write(dir,
                ("LibraryTypes.xml", "<LibraryTypes xmlns=\"urn:dravevio-robotics-robotstudio-librarytypes\"><Group name=\"Robots\"><LibraryType preview=\"Robots\\Small\\*.rslib\" title=\"R\"><Variant>R1.rslib;Robots\\Small\\R2.rslib</Variant><Variant>Gen\\Gripper_10.rslib;Gen\\Tool_5.rslib</Variant></LibraryType></Group></LibraryTypes>"),
                ("MechunitLibraryMap.xml", "<MechunitLibraryMap><Mechunit name=\"M\" library=\"Robots\\Small\\R2.rslib\"/></MechunitLibraryMap>"),
                ("ControllerTemplates.xml", "<ControllerTemplates><BaseTemplate name=\"B\"><ModelName>IRB1</ModelName></BaseTemplate><ControllerTemplate name=\"C\"><Inherits baseTemplate=\"B\"/><ModelName>IRB2</ModelName></ControllerTemplate></ControllerTemplates>"),
                ("Gen/LibraryTemplates.xml", "<LibraryCompiler><Include source=\"More.xml\"/><Library fileName=\"Gripper_{Size}.rslib\"><Part>any content</Part></Library></LibraryCompiler>"),
                ("Gen/More.xml", "<LibraryCompiler><Library fileName=\"Tool_{Size}.rslib\"/></LibraryCompiler>"));
            Tool.WriteRslib(Path.Combine(dir, "R1.rslib"), "IRB1");
            Tool.WriteRslib(Path.Combine(dir, "Robots", "Small", "R2.rslib"), "IRB2");
        }

        [Fact]
        public void ValidFolderHasNoErrors()
        {
            string dir = Tool.NewDir();
            WriteLibraryComponents(dir);

            var (code, output) = Tool.Run("-v", dir);

            Assert.Equal(0, code);
            Assert.Contains("No errors found in " + dir, output);
        }

        [Theory]
        [InlineData("LibraryTypes.xml", "<Variant>R1", "<Model/><Variant>R1", "LibraryTypes.xml: The element 'LibraryType'")]
        [InlineData("ControllerTemplates.xml", "<Inherits baseTemplate=\"B\"/>", "<Inherits/>", "ControllerTemplates.xml: The required attribute 'baseTemplate' is missing")]
        [InlineData("Gen/More.xml", "fileName", "name", "More.xml: The required attribute 'fileName' is missing")]
        [InlineData("LibraryTypes.xml", "Gen\\Tool_5", "Gen\\Clamp_5", "Gen\\Clamp_5.rslib referenced in LibraryTypes.xml not found")]
        [InlineData("MechunitLibraryMap.xml", "R2.rslib", "R3.rslib", "Robots\\Small\\R3.rslib referenced in MechunitLibraryMap.xml not found")]
        [InlineData("ControllerTemplates.xml", "<ModelName>IRB2", "<ModelName>IRB3", "Model names in ControllerTemplates.xml but not in rslibs: IRB3")]
        [InlineData("ControllerTemplates.xml", "<ModelName>IRB2</ModelName>", "", "Model names in rslibs but not in ControllerTemplates.xml: IRB2")]
        [InlineData("ControllerTemplates.xml", "baseTemplate=\"B\"", "baseTemplate=\"Z\"", "BaseTemplate Z not found")]
        public void EachFaultIsReported(string file, string oldText, string newText, string message)
        {
            string dir = Tool.NewDir();
            WriteLibraryComponents(dir);
            string path = Path.Combine(dir, file);
            File.WriteAllText(path, File.ReadAllText(path).Replace(oldText, newText));

            var (code, output) = Tool.Run("-v", dir);

            Assert.NotEqual(0, code);
            Assert.Contains(message, output);
        }

        [Fact]
        public void MissingFolderOrLibraryTypesIsReported()
        {
            string dir = Tool.NewDir();

            Assert.Contains("LibraryTypes.xml not found in " + dir, Tool.Run("-v", dir).Output);
            var (code, output) = Tool.Run("-v", Path.Combine(dir, "none"));
            Assert.NotEqual(0, code);
            Assert.Contains("none is not a directory", output);
        }
    }
}
