using System.IO;
using Xunit;

namespace RspakTool.Tests
{
    public class CommandLineTests
    {
        [Theory]
        [InlineData()]
        [InlineData("-x")]
        [InlineData("-i")]
        [InlineData("-p", "name")]
        public void BadArgumentsPrintUsage(params string[] args)
        {
            var (code, output) = Tool.Run(args);

            Assert.NotEqual(0, code);
            Assert.Contains("Usage: RspakTool -i input.rspakspec", output);
        }

        [Fact]
        public void ZipsFolderUnderItsName()
        {
            string dir = Tool.NewDir();
            Tool.Write(dir, ("MyPak/a.txt", "a"), ("MyPak/sub/b.txt", "b"), ("MyPak.rspak", "old"));

            var (code, output) = Tool.Run("-d", Path.Combine(dir, "MyPak"), "-o", dir);

            Assert.Equal(0, code);
            Assert.Contains("Created " + Path.Combine(dir, "MyPak.rspak"), output);
            var entries = Tool.Entries(Path.Combine(dir, "MyPak.rspak"));
            Assert.Equal(2, entries.Count);
            Assert.Equal("b", entries["MyPak/sub/b.txt"]);
            var missing = Tool.Run("-d", Path.Combine(dir, "none"), "-o", dir);
            Assert.NotEqual(0, missing.Code);
            Assert.Contains("Could not find a part of the path '" + Path.Combine(dir, "none"), missing.Output);
        }

        [Fact]
        public void TemplateIsWrittenAndBuilds()
        {
            string dir = Tool.NewDir();
            string spec = Path.Combine(dir, "template.rspakspec");
            File.WriteAllText(spec, "old");

            Assert.Equal(0, Tool.Run("-t", dir).Code);
            Assert.Equal(0, Tool.Run("-t", Path.Combine(dir, "copy.rspakspec")).Code);
            Assert.Equal(File.ReadAllText(Path.Combine(dir, "copy.rspakspec")), File.ReadAllText(spec));
            var (code, output) = Tool.Run("-i", spec, "-p", "Name=MyAddin", "-p", "Version=1.0.2");
            Assert.True(code == 0, output);
            Assert.Contains("<Title>MyAddin</Title>", Tool.Entries(Path.Combine(dir, "MyAddin-1.0.2.rspak"))["MyAddin-1.0.2/manifest.xml"]);

            var missing = Tool.Run("-t", Path.Combine(dir, "none", "t.rspakspec"));
            Assert.NotEqual(0, missing.Code);
            Assert.Contains(Path.Combine(dir, "none", "t.rspakspec"), missing.Output);
        }
    }
}
