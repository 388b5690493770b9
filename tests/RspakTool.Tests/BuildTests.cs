using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace RspakTool.Tests
{
    public class BuildTests
    {
        const string Spec =
            "<DistributionPackageSpec xmlns=\"urn:dravevio-robotics-robotstudio-distributionpackagespec\">" +
            "<DistributionPackage><Title>$(Name) tools</Title></DistributionPackage>" +
            "<RootDir>$(Name)-$(Version)</RootDir><Files>" +
            "<File src=\"readme.txt\" target=\"\"/>" +
            "<File src=\"bin/*.dll\" target=\"RobotStudio\"/>" +
            "<File src=\"docs/**\" target=\"Docs\"/>" +
            "<File src=\"missing.txt\" target=\"\" required=\"false\"/>" +
            "<File src=\"info.txt\" target=\"\" replaceParameters=\"true\"/>" +
            "<File src=\"LibraryComponents/**\" target=\"LibraryComponents\"/>" +
            "</Files></DistributionPackageSpec>";

        static string WriteSources(string dir)
        {
            Tool.Write(dir, ("readme.txt", "read me"), ("bin/a.dll", "a"), ("bin/a.pdb", "pdb"), ("docs/sub/b.md", "b"), ("info.txt", "Version $(Version)"));
            ValidateTests.WriteLibraryComponents(Path.Combine(dir, "LibraryComponents"));
            return Path.Combine(dir, "pak.rspakspec");
        }

        [Fact]
        public void BuildsPackageFromSpec()
        {
            string dir = Tool.NewDir();
            string spec = WriteSources(dir);
            File.WriteAllText(spec, Spec);
            string output = Path.Combine(dir, "out");
            Directory.CreateDirectory(output);

            var (code, printed) = Tool.Run("-i", spec, "-p", "Name=Demo", "-p", "Version=1.2.3", "-o", output);

            Assert.True(code == 0, printed);
            var entries = Tool.Entries(Path.Combine(output, "Demo-1.2.3.rspak"));
            Assert.Contains("<Title>Demo tools</Title>", entries["Demo-1.2.3/manifest.xml"]);
            Assert.Contains("<Date>" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "</Date>", entries["Demo-1.2.3/manifest.xml"]);
            Assert.Equal("read me", entries["Demo-1.2.3/readme.txt"]);
            Assert.Equal("a", entries["Demo-1.2.3/RobotStudio/a.dll"]);
            Assert.Equal("b", entries["Demo-1.2.3/Docs/sub/b.md"]);
            Assert.Equal("Version 1.2.3", entries["Demo-1.2.3/info.txt"]);
            Assert.True(entries.ContainsKey("Demo-1.2.3/LibraryComponents/Robots/Small/R2.rslib"));
            Assert.Equal("preview of IRB2", entries["Demo-1.2.3/Thumbnail.png"]);
            Assert.Equal(13, entries.Count);
        }

        [Fact]
        public void SourcesFromOtherFolderWithoutDateGoNextToSpecAndExplicitThumbnailWins()
        {
            string dir = Tool.NewDir();
            string sources = Path.Combine(dir, "src");
            WriteSources(sources);
            Tool.Write(sources, ("Thumbnail.png", "own thumbnail"));
            string spec = Path.Combine(dir, "pak.rspakspec");
            File.WriteAllText(spec, Spec.Replace("</Files>", "<File src=\"Thumbnail.png\" target=\"\"/></Files>"));

            var (code, printed) = Tool.Run("-i", spec, "-p", "Name=Demo", "-p", "Version=2.0", "-s", sources, "-nd");

            Assert.True(code == 0, printed);
            var entries = Tool.Entries(Path.Combine(dir, "Demo-2.0.rspak"));
            Assert.DoesNotContain("<Date>", entries["Demo-2.0/manifest.xml"]);
            Assert.Equal("own thumbnail", entries["Demo-2.0/Thumbnail.png"]);
        }

        [Theory]
        [InlineData("src=\"readme.txt\"", "src=\"gone.txt\"", "gone.txt not found")]
        [InlineData("$(Name)-$(Version)", "$(Name)", "RootDir is malformed, should be <name>-<version>")]
        [InlineData("<Files>", "<Extra/><Files>", "pak.rspakspec: The element 'DistributionPackageSpec'")]
        [InlineData("target=\"RobotStudio\"", "target=\"RobotStudio\" required=\"no\"", "pak.rspakspec: The 'required' attribute is invalid")]
        public void SpecFaultsAreReported(string oldText, string newText, string message)
        {
            string dir = Tool.NewDir();
            string spec = WriteSources(dir);
            File.WriteAllText(spec, Spec.Replace(oldText, newText));

            var (code, output) = Tool.Run("-i", spec, "-p", "Name=Demo", "-p", "Version=1.0");

            Assert.NotEqual(0, code);
            Assert.Contains(message, output);
        }

        [Fact]
        public void PackedLibraryTypesIsValidated()
        {
            string dir = Tool.NewDir();
            string spec = WriteSources(dir);
            File.WriteAllText(spec, Spec);
            string libraryTypes = Path.Combine(dir, "LibraryComponents", "LibraryTypes.xml");
            File.WriteAllText(libraryTypes, File.ReadAllText(libraryTypes).Replace("<Variant>R1", "<Model/><Variant>R1"));

            var (code, output) = Tool.Run("-i", spec, "-p", "Name=Demo", "-p", "Version=1.0");

            Assert.NotEqual(0, code);
            Assert.Contains("LibraryTypes.xml: The element 'LibraryType'", output);
        }
    }
}
