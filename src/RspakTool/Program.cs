/*
 * Builds zip-based .rspak package archives from an XML spec, zips a plain folder, writes a
 * template spec from an embedded resource, or checks a LibraryComponents folder. Main reads the
 * flags and then runs one mode, in this priority: spec input, directory, output only, verify. In
 * spec mode the text gets parameter substitution and schema validation, the manifest is written
 * first, and each File element is resolved to paths, wildcards included, and added through a local
 * AddFile. AddFile validates known LibraryComponents XML and can take a preview image from a
 * library file to make Thumbnail.png. LoadAndValidate serves both the build and the verify paths.
 * Failures surface as exceptions that Main prints before setting the exit code to -1.
 */
using RobotStudio.API.Internal.ExtensionManagement;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace RspakTool
{
    /// <summary>
    /// Keeps no instance state: each mode passes its data through parameters and locals only.
    /// </summary>
    class Program
    {

        /// <summary>
        /// A help class for dealing with things that fails.
        /// </summary>
        class RspakException : Exception
        {
            /// <summary>
            /// innerEx is optional. When it is given, ToString adds its message after the file name
            /// or other context passed as msg.
            /// </summary>
            internal RspakException(string msg, Exception innerEx = null)
                : base(msg, innerEx)
            {
            }

            /// <summary>
            /// Main prints exceptions through ToString, so failures of this type show as "context:
            /// inner message" without a stack trace.
            /// </summary>
            public override string ToString()
            {
                if (InnerException == null)
                {
                    return Message;
                }
                return Message + ": " + InnerException.Message;
            }
        }

        static void Main(string[] args)
        {
            string input = null; // input .rspakspec file or directory
            string directory = null; // directory to zip into a rspak
            string output = null; // output rspak file or directory
            string srcdir = null; // root directory for source files
            // Holds the folder path for -v. It is checked only when no -i, -d or output flag was
            // given.
            string verify = null; // verify LibraryComponents
            // Defaults to true, so the manifest date is overwritten unless -nd is passed.
            bool setDate = true;

            // Filled by -p. A repeated key keeps its last value.
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            try
            {
                // Each "args[++i]" consumes the next token as the flag's value. A flag with no
                // value reads past the end, and the IndexOutOfRangeException is caught below.
                for (int i = 0; i < args.Length; i++)
                {
                    // Flags match without regard to case, so "-I" works like "-i".
                    switch (args[i].ToLowerInvariant())
                    {
                        case "-i":
                            input = args[++i];
                            break;
                        case "-d":
                            directory = args[++i];
                            break;
                        case "-o":
                            output = args[++i];
                            break;
                        case "-p":
                            // Only the first two pieces are used: "a=b=c" stores "b" under "a".
                            // "a" with no '=' gives a single-element array, so kv[1] throws and
                            // usage is printed.
                            string[] kv = args[++i].Split(new char[] { '=' });
                            parameters[kv[0]] = kv[1];
                            break;
                        // Stores into the same variable as -o. The template is written only when
                        // neither -i nor -d is present; with -i, "-t x" just names the rspak
                        // output.
                        case "-t":
                            output = args[++i];
                            break;
                        case "-s":
                            srcdir = args[++i];
                            break;
                        case "-nd":
                            setDate = false;
                            break;

                        case "-debug":
                            // Asks to attach a debugger, and parsing then goes on.
                            System.Diagnostics.Debugger.Launch();
                            break;

                        case "-v":
                            verify = args[++i];
                            break;

                        // Any unknown token, stray positional values included, ends parsing with
                        // usage, which also sets exit code -1.
                        default:
                            {
                                PrintUsage();
                                return;
                            }
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Reached when the last flag lacks its value.
                PrintUsage();
                return;
            }

            try
            {
                // Only the first matching mode runs. For example "-i spec -d dir" builds from the
                // spec and ignores the directory.
                if(input != null)
                {
                    CreateRsPak(input, output, srcdir, parameters, setDate);
                }
                else if (directory != null)
                {
                    CreateFromFolder(directory, output);
                }
                else if (output != null)
                {
                    CreateRsPakSpec(output);
                }
                else if (verify != null)
                {
                    // The command line always requests the model-existence checks, not just schema
                    // validation.
                    ValidateLibraryComponents(verify, true);
                }
                else
                {
                    PrintUsage();
                }
            }
            catch(Exception ex)
            {
                // Any failure in the chosen mode gives exit code -1.
                Environment.ExitCode = -1;
                // The console colour is saved so the red error text does not carry over into later
                // output.
                ConsoleColor cc = Console.ForegroundColor;
                Console.ForegroundColor = ConsoleColor.Red;
                // Prints only message and inner message for RspakException, but the full exception
                // text, stack trace included, for any other type.
                Console.WriteLine(ex.ToString());
                Console.ForegroundColor = cc;
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: RspakTool -i input.rspakspec [-o output] [-p param=value] [-s srcdir] [-nd]");
            Console.WriteLine("        Create rspak from a spec file.");
            Console.WriteLine("        If output is empty or a directory, the file name is generated automatically.");
            Console.WriteLine("   -p   Replace $(param) with value in the spec.");
            Console.WriteLine("   -s   Root directory for source files (otherwise spec directory is used).");
            Console.WriteLine("   -nd  Do not set todays date in manifest.");
            Console.WriteLine("Usage: RspakTool -d path -o output");
            Console.WriteLine("        Zip a directory to an rspak file.");
            Console.WriteLine("        If output is a directory, the file name is generated automatically.");
            Console.WriteLine("Usage: RspakTool -t output.rspakspec");
            Console.WriteLine("        Create a template rspakspec with support for RobotStudio and RobotWare add-ins.");
            Console.WriteLine("Usage: RspakTool -v LibraryComponents");
            Console.WriteLine("        Validate the LibraryComponents XML files of a package containing RobotStudio models.");

            // Even a bare call with no arguments ends with exit code -1.
            Environment.ExitCode = -1;
        }

        /// <summary>
        /// Simply zip the files in a folder.
        /// </summary>
        /// <param name="src"></param>
        /// <param name="target"></param>
        private static void CreateFromFolder(string src, string target)
        {
            // An existing directory as target gets a name derived from the source folder. For
            // example, src "C:\pkgs\Foo-1.0" with target "out" gives "out\Foo-1.0.rspak".
            if (Directory.Exists(target))
            {
                target = Path.Combine(target, Path.GetFileName(src) + ".rspak");
            }

            // ZipFile.CreateFromDirectory fails if the destination file already exists, so an old
            // archive is removed first.
            if (File.Exists(target))
            {
                File.Delete(target);
            }

            // includeBaseDirectory is true, so entries are prefixed with the folder name, such as
            // "Foo-1.0/manifest.xml". This gives the same top-level folder layout that spec-built
            // packages get from RootDir.
            ZipFile.CreateFromDirectory(src, target, CompressionLevel.Optimal, true);
            Console.WriteLine("Created " + target);
        }

        /// <summary>
        /// Create a rspak from the specification in a rspakspec spec file.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <param name="srcdir"></param>
        /// <param name="pars"></param>
        /// <param name="setDate"></param>
        private static void CreateRsPak(string input, string output, string srcdir, Dictionary<string, string> pars, bool setDate)
        {
            // The raw text is read so substitution happens before parsing. Values are inserted
            // unescaped and become part of the XML.
            string txt = File.ReadAllText(input);
            
            // Replace parameters
            foreach (KeyValuePair<string,string> par in pars)
            {
                // For example, "-p Version=1.2" turns every "$(Version)" into "1.2". Placeholders
                // with no matching parameter stay as written.
                txt = txt.Replace("$(" + par.Key + ")", par.Value);
            }
            
            // Create manifest XML from DistributionPackageSpec
            XElement spec = LoadAndValidate(input, "urn:dravevio-robotics-robotstudio-distributionpackagespec", "DistributionPackageSpec.xsd", txt).Element("DistributionPackageSpec");
            // This element becomes the whole manifest document. Everything else in the spec only
            // drives packaging.
            XElement element = spec.Element("DistributionPackage");
            if (setDate)
            {
                XElement e = element.Element("Date");
                if (e == null)
                {
                    element.Add(e = new XElement("Date"));
                }
                // Uses the invariant culture, so the date is always "yyyy-MM-dd" whatever the
                // machine locale. Any date already in the spec is replaced.
                e.Value = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            XDocument manifest = new XDocument(element);

            // Trimmed because the value becomes the archive's top folder and the default file
            // name, where stray whitespace would carry into paths.
            string rootDir = spec.Element("RootDir").Value.Trim();

            // Validate mandatory elements
            if (string.IsNullOrWhiteSpace(rootDir))
            {
                throw new RspakException(input + ": XML element RootDir is empty");
            }

            // The message expects "<name>-<version>" such as "Foo-1.0". A null result from Parse
            // rejects the spec before any file is touched.
            if (DistributionPackageIdentity.Parse(rootDir) == null)
            {
                throw new RspakException(input + ": RootDir is malformed, should be <name>-<version>");
            }

            // Create output rspak file name if not given or output path is a directory.
            if (output?.EndsWith(".rspak", StringComparison.OrdinalIgnoreCase) != true)
            {
                output = Path.Combine(output ?? Path.GetDirectoryName(input), rootDir + ".rspak");
            }

            if (string.IsNullOrEmpty(srcdir))
            {
                // Made absolute so relative src attributes resolve against the spec's folder, not
                // the current directory.
                srcdir = Path.GetDirectoryName(Path.GetFullPath(input));
            }

            // Opening a zip in Create mode fails on an existing file, so a previous build is
            // removed.
            if (File.Exists(output))
            {
                File.Delete(output);
            }

            // A bare file name has an empty directory part. That case is skipped, and the archive
            // goes to the current directory.
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(output)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output));
            }

            // Cleared once the spec adds its own Thumbnail.png. extractedThumbnail then stays
            // unused, so an explicit thumbnail wins whether it comes before or after
            // LibraryTypes.xml.
            bool extractThumbnail = true;
            byte[] extractedThumbnail = null;

            // Create the rspak which is a zip archive
            using (ZipArchive zf = ZipFile.Open(output, ZipArchiveMode.Create))
            {
                // Create and write the manifest file
                using (Stream s = zf.CreateEntry(Path.Combine(rootDir, "manifest.xml")).Open())
                { 
                    // The manifest is the first entry, written under the RootDir folder.
                    manifest.Save(s);
                }

                // Add all files

                foreach (XElement xf in spec.Element("Files").Elements("File"))
                {
                    // The src attribute may carry a directory part and a wildcard final segment.
                    // The target attribute is a folder under RootDir.
                    string src = xf.Attribute("src").Value;
                    string target = xf.Attribute("target").Value;
                    // Files are required unless the attribute reads "false" in any case.
                    // Substitution runs only when replaceParameters reads "true".
                    bool required = !string.Equals(xf.Attribute("required")?.Value, "false", StringComparison.OrdinalIgnoreCase);
                    bool replaceParams = string.Equals(xf.Attribute("replaceParameters")?.Value, "true", StringComparison.OrdinalIgnoreCase);

                    // Called once for each resolved file. It uses the loop's required and
                    // replaceParams flags, the zip, and the thumbnail state from the enclosing
                    // method; its target parameter hides the outer one.
                    void AddFile(string source, string target)
                    {
                        // A missing optional file is skipped. A missing required one throws, which
                        // aborts the whole build.
                        if (!File.Exists(source))
                        {
                            if (required)
                            {
                                throw new RspakException(input + ": File " + source + " not found");
                            }
                            // skip silently
                            return;
                        }
                        Console.WriteLine("Adding " + source);
                        // A preview is looked for beside the source, not beside a temp file.
                        string sourceDir = Path.GetDirectoryName(source);

                        if (replaceParams)
                        {
                            // use temp file and replace parameters
                            string tmp = File.ReadAllText(source);
                            // Same textual replacement as for the spec itself.
                            foreach (KeyValuePair<string, string> par in pars)
                            {
                                tmp = tmp.Replace("$(" + par.Key + ")", par.Value);
                            }
                            // Substituted content goes to a temp file, so the schema checks and
                            // the zip entry use the replaced text. The temp file is deleted once
                            // the entry is created or a check fails.
                            source = Path.GetTempFileName();
                            File.WriteAllText(source, tmp);
                        }

                        // The try/finally removes the temp copy even when validation throws.
                        try
                        {
                            // Matching uses backslashes. A '/' in the target, from Path.Combine
                            // outside Windows or from the spec, counts as one.
                            if (target.Replace('/', '\\').EndsWith(@"LibraryComponents\LibraryTypes.xml", StringComparison.OrdinalIgnoreCase))
                            {
                                // Check XML format
                                LoadAndValidate(source, "urn:dravevio-robotics-robotstudio-librarytypes", "LibraryTypes.xsd");

                                // Try to extract the thumbnail image from the preview file defined in .LibraryTypes.xml
                                if (extractThumbnail)
                                {
                                    // Each LibraryTypes.xml added while extraction is on replaces
                                    // the stored bytes. The last one wins, even when
                                    // ExtractPreview returns null.
                                    extractedThumbnail = ExtractPreview(source, sourceDir);
                                }
                            }
                            else if (target.Replace('/', '\\').EndsWith(@"LibraryComponents\MechunitLibraryMap.xml", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only validation is done here. The parsed document is discarded,
                                // and a schema error throws.
                                LoadAndValidate(source, "urn:dravevio-robotics-robotstudio-mechunitlibrarymap", "MechunitLibraryMap.xsd");
                            }
                            else if (target.Replace('/', '\\').EndsWith(@"LibraryComponents\ControllerTemplates.xml", StringComparison.OrdinalIgnoreCase))
                            {
                                LoadAndValidate(source, "urn:dravevio-robotics-robotstudio-controllertemplates", "ControllerTemplates.xsd");
                            }

                            // Compared with the full entry name. A File element with src
                            // "Thumbnail.png" and an empty target gives Path.Combine(rootDir, "",
                            // "Thumbnail.png"), which matches.
                            if (string.Equals(target, Path.Combine(rootDir, "Thumbnail.png"), StringComparison.OrdinalIgnoreCase))
                            {
                                extractThumbnail = false;
                            }
                            // The entry name is the computed target. Its content may come from the
                            // temp file holding substituted text.
                            zf.CreateEntryFromFile(source, target);
                        }
                        finally
                        {
                            if (replaceParams)
                            {
                                // Only the temp copy is removed. Original sources are never
                                // deleted.
                                File.Delete(source);
                            }
                        }
                    }

                    string srcPath = null;
                    string pattern = src;
                    {
                        // Split wildcards from path
                        int idx = src.LastIndexOfAny(new char[] { '\\', '/'});
                        // -1 means src has no directory part, so srcPath stays null.
                        if(idx != -1)
                        {
                            // Everything before the last separator counts as the directory, so
                            // only the final segment can hold a wildcard.
                            srcPath = src.Substring(0, idx);
                        }

                        // A src with no directory, or one starting with its separator such as
                        // "\*.dll", is read from srcdir.
                        if (string.IsNullOrEmpty(srcPath))
                        {
                            srcPath = srcdir;
                        }
                        else if (!Path.IsPathRooted(srcPath))
                        {
                            // Relative directories resolve under srcdir, and rooted ones are used
                            // as given.
                            srcPath = Path.Combine(srcdir, srcPath);
                        }

                        // idx + 1 is 0 when there is no separator, which keeps the whole string.
                        // For example, "bin\Release\*.dll" gives directory srcdir\bin\Release and
                        // pattern "*.dll".
                        pattern = src.Substring(idx + 1);
                    }

                    // Only '*' selects the wildcard path. Any other pattern is taken as a literal
                    // file name.
                    if (pattern.Contains("*"))
                    {
                        // Add all files matching pattern
                        string[] matchingFiles;
                        // "**" alone means every file in all subfolders. Any other pattern
                        // searches only the top folder, so "*.dll" does not recurse.
                        if(pattern == "**")
                        {
                            matchingFiles = Directory.GetFiles(srcPath, "*", SearchOption.AllDirectories);
                        }
                        else
                        {
                            matchingFiles = Directory.GetFiles(srcPath, pattern);
                        }

                        // An empty match throws only for required entries. Optional ones add
                        // nothing.
                        if (matchingFiles.Length == 0 && required)
                        {
                            throw new RspakException(input + ": No files found matching pattern " + pattern);
                        }

                        foreach (string path in matchingFiles)
                        {
                            // Keeps the path relative to the search folder. For example, srcPath
                            // "C:\s\bin", file "C:\s\bin\x64\a.dll" and target "Bin" give entry
                            // "Foo-1.0\Bin\x64\a.dll". This relies on GetFiles returning paths
                            // that begin with srcPath.
                            AddFile(path, Path.Combine(rootDir, target, path.Substring(srcPath.Length).TrimStart(new char[] { '\\', '/' })));
                        }
                    }
                    else
                    {
                        // Add a single file with fixed path & name
                        AddFile(Path.Combine(srcPath, pattern), Path.Combine(rootDir, target, pattern));
                    }
                }

                // Written last, and only if no explicit Thumbnail.png was added and a preview
                // image was found.
                if (extractThumbnail && extractedThumbnail != null)
                {
                    // Add the thumbnail image extracted from the rslib preview file
                    using (Stream s = zf.CreateEntry(Path.Combine(rootDir, "Thumbnail.png")).Open())
                    {
                        s.Write(extractedThumbnail, 0, extractedThumbnail.Length);
                    }
                }
            }
            Console.WriteLine("Created " + output);
        }

        /// <summary>
        /// Create a rspakspec file template.
        /// </summary>
        /// <param name="path"></param>
        private static void CreateRsPakSpec(string path)
        {
            try
            {
                // An existing directory gets a file named "template.rspakspec" inside it.
                if(Directory.Exists(path))
                {
                    path = Path.Combine(path, "template.rspakspec");
                }
                // Copies the embedded template byte for byte, and File.Create overwrites an
                // existing file. A missing resource gives a null stream, whose failure is wrapped
                // below.
                using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("RspakTool.template.rspakspec"))
                using (FileStream dest = File.Create(path))
                {
                    rs.CopyTo(dest);
                }
            }
            catch (Exception ex)
            {
                // Any I/O failure is reported as "path: inner message".
                throw new RspakException(path, ex);
            }
            Console.WriteLine("Created " + path);
        }

        /// <summary>
        /// Load an XML document and validate it against an XSD schema. Namespace is fixed, 7.0 formatted schemas are converted.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="nsName"></param>
        /// <param name="schemaFileName"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        static XDocument LoadAndValidate(string fileName, string nsName, string schemaFileName, string text = null)
        {
            // The schema is looked for beside the executable first, then in a Data\Schemas folder
            // two levels up.
            string localdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string schemaFile = Path.Combine(localdir, schemaFileName);
            if (!File.Exists(schemaFile))
            {
                schemaFile = Path.GetFullPath(Path.Combine(localdir, @"..\..\Data\Schemas", schemaFileName));
            }

            // The implicit string conversion turns the URN into the namespace that namespace-less
            // files are moved into.
            XNamespace ns = nsName;
            XDocument doc;
            try
            {
                // text lets a caller validate substituted content while fileName still labels the
                // errors.
                if (text != null)
                {
                    doc = XDocument.Parse(text);
                }
                else
                {
                    doc = XDocument.Load(fileName);
                }
            }
            catch (Exception ex)
            {
                // Parse errors are wrapped so the message names the file.
                throw new RspakException(fileName, ex);
            }

            // Runs only when the root has no namespace. It then moves every element into the
            // expected namespace so the schema can match them, and leaves attributes as they are.
            if (string.IsNullOrEmpty(doc.Root.Name.NamespaceName))
            {
                // Convert pre-7.0 formatted namespace-less XML files to use our namespace where needed
                foreach (XElement element in doc.Root.DescendantsAndSelf())
                {
                    element.Name = ns + element.Name.LocalName;
                }
            }

            // The schema set shares this manager's name table.
            XmlNamespaceManager mngr = new XmlNamespaceManager(new NameTable());
            mngr.AddNamespace("ns", ns.NamespaceName);
            XmlSchemaSet schemas = new XmlSchemaSet(mngr.NameTable);
            // A null target namespace means it is taken from the schema file itself.
            schemas.Add(null, schemaFile);

            // Warnings are ignored. The first error throws out of the handler and stops
            // validation.
            doc.Validate(schemas, (object s, ValidationEventArgs e) =>
            {
                if (e.Severity == XmlSeverityType.Error)
                {
                    throw new RspakException(fileName, e.Exception);
                }
            });


            // Remove namespaces again since the other code expects namespace-less names
            foreach (XElement element in doc.Root.DescendantsAndSelf())
            {
                // Every element loses its namespace after validation, so callers query plain names
                // such as "Files" and "File".
                element.Name = element.Name.LocalName;
            }

            return doc;
        }

        /// <summary>
        /// Check LibraryComponents of a rspak containing RobotStudio models.
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="checkMapping"></param>
        private static void ValidateLibraryComponents(string dir, bool checkMapping)
        {
            // Validates the folder's LibraryTypes.xml, and when checkMapping is set confirms that
            // each model file it references exists. MechunitLibraryMap.xml and
            // ControllerTemplates.xml are optional and get the same kind of checks. The first
            // problem throws.
            if (!Directory.Exists(dir))
            {
                throw new RspakException(dir + " is not a directory");
            }

            string path = Path.Combine(dir, "LibraryTypes.xml");
            if (!File.Exists(path))
            {
                throw new RspakException("LibraryTypes.xml not found in " + dir);
            }

            // Load and check the LibraryTypes.xml file
            XDocument lt = LoadAndValidate(path, "urn:dravevio-robotics-robotstudio-librarytypes", "LibraryTypes.xsd");

            // Each Variant value is split on ';' into backslash-separated model paths relative to
            // dir.
            if (checkMapping)
            {
                // Check that the models exist
                foreach (string modelPath in lt.Descendants().Where(e => e.Name.LocalName == "Variant").SelectMany(e => e.Value.Split(new char[] { ';' })))
                {
                    // For example, "Sub\a.rslib" gives sep 3, lookIn dir/Sub and name "a.rslib".
                    // Without a backslash, lookIn is dir itself.
                    int sep = modelPath.LastIndexOf('\\');
                    string lookIn = sep == -1 ? dir : Path.Combine(dir, modelPath.Substring(0, sep).Replace('\\', Path.DirectorySeparatorChar));
                    string name = modelPath.Substring(sep + 1);
                    // The name is used as a GetFiles search pattern, so wildcards in it match too.
                    bool found = Directory.GetFiles(lookIn, name).Length > 0;
                    if (!found)
                    {
                        // There might be a dynamic library in here somewhere
                        found = LookForDynamicLibrary(lookIn, name);
                    }
                    // A model counts as present if a real file or a dynamic-library entry matches
                    // it.
                    if (!found)
                    {
                        throw new RspakException(dir + ": " + modelPath + " referenced in LibraryTypes.xml not found");
                    }
                }
            }

            // Go on with the MechunitLibraryMap.xml, load, check and check contents
            path = Path.Combine(dir, "MechunitLibraryMap.xml");
            // This file is optional: a missing map skips its checks without error.
            if (File.Exists(path))
            {
                // lt is reused, so the LibraryTypes document is no longer needed after this point.
                lt = LoadAndValidate(path, "urn:dravevio-robotics-robotstudio-mechunitlibrarymap", "MechunitLibraryMap.xsd");

                if (checkMapping)
                {
                    // Check that the models exist
                    foreach (string modelPath in lt.Descendants().Where(e => e.Name.LocalName == "Mechunit").Select(e => e.Attribute("library")).Where(a => a != null).Select(a => a.Value))
                    {
                        // Mechunit elements without a library attribute are skipped. Paths resolve
                        // the same way as the Variant entries above.
                        int sep = modelPath.LastIndexOf('\\');
                        string lookIn = sep == -1 ? dir : Path.Combine(dir, modelPath.Substring(0, sep).Replace('\\', Path.DirectorySeparatorChar));
                        string name = modelPath.Substring(sep + 1);
                        bool found = Directory.GetFiles(lookIn, name).Length > 0;
                        if (!found)
                        {
                            // There might be a dynamic library in here somewhere
                            found = LookForDynamicLibrary(lookIn, name);
                        }
                        if (!found)
                        {
                            throw new RspakException(dir + ": " + modelPath + " referenced in MechunitLibraryMap.xml not found");
                        }
                    }
                }
            }

            // Go with ControllerTemplates.xml, load, check and check contents
            path = Path.Combine(dir, "ControllerTemplates.xml");
            // Optional like the map file.
            if (File.Exists(path))
            {
                lt = LoadAndValidate(path, "urn:dravevio-robotics-robotstudio-controllertemplates", "ControllerTemplates.xsd");
                if (checkMapping)
                {
                    // Distinct and sorted, so the differences reported below list each name once,
                    // in order.
                    var definedInControllerTemplatesXml = lt.Descendants().Where(e => e.Name.LocalName == "ModelName").Select(e => e.Value).Distinct().OrderBy(s => s);
                    // Every .rslib under dir, in any subfolder, is opened as a zip. Its PIM.xml is
                    // read, namespaces are stripped, and ModelName is taken from MechanismDef
                    // entries whose MechanismType, from its Value attribute or else its text,
                    // equals "2". The query is lazy: the archives are opened only when the
                    // comparison below enumerates it, and again on each enumeration.
                    var definedInRslibs = Directory.GetFiles(dir, "*.rslib", SearchOption.AllDirectories).SelectMany(p =>
                    {
                        using (ZipArchive zf = ZipFile.OpenRead(p))
                        using (Stream s = zf.GetEntry("PIM.xml").Open())
                        {
                            XDocument xd = XDocument.Load(s);
                            foreach (XElement element in xd.Descendants())
                            {
                                element.Name = element.Name.LocalName;
                            }
                            return xd.Descendants("MechanismDef").Where(e => (e.Element("MechanismType").Attribute("Value")?.Value ?? e.Element("MechanismType").Value) == "2").Select(e => e.Element("ModelName").Attribute("Value")?.Value ?? e.Element("ModelName").Value);
                        }
                    }).Distinct().OrderBy(s => s);

                    // A LibraryTemplates.xml at the folder root skips the two-way name comparison
                    // entirely, and the rslibs are then never opened.
                    string dynamicLibPath = Path.Combine(dir, "LibraryTemplates.xml");
                    if (!File.Exists(dynamicLibPath))
                    {
                        // For example, templates {A, B} and rslibs {B, C} report "A" here. "C"
                        // would be reported by the second check, but the first throw stops the
                        // run.
                        var missingModelNames = definedInControllerTemplatesXml.Except(definedInRslibs);
                        if (missingModelNames.Any())
                        {
                            throw new RspakException(dir + ": Model names in ControllerTemplates.xml but not in rslibs: " + string.Join(" ", missingModelNames));
                        }

                        var undefinedModelNames = definedInRslibs.Except(definedInControllerTemplatesXml);
                        if (undefinedModelNames.Any())
                        {
                            throw new RspakException(dir + ": Model names in rslibs but not in ControllerTemplates.xml: " + string.Join(" ", undefinedModelNames));
                        }
                    }

                    // Check that the BaseTemplates exist
                    foreach (string baseTemplate in lt.Descendants().Where(e => e.Name.LocalName == "Inherits").Select(e => e.Attribute("baseTemplate").Value))
                    {
                        // The name must match exactly, with case counted, on a BaseTemplate
                        // anywhere in the document. The whole document is scanned again for each
                        // Inherits.
                        if (!lt.Descendants().Where(e => e.Name.LocalName == "BaseTemplate" && e.Attribute("name").Value == baseTemplate).Any())
                        {
                            throw new RspakException(dir + ": BaseTemplate " + baseTemplate + " not found");
                        }
                    }
                }
            }
            // Printed only when every check above passed.
            Console.WriteLine("No errors found in " + dir);
        }

        /// <summary>
        /// Looks in templateFile and its includes, searched depth-first before the file's own
        /// Library entries. Include sources are resolved in the same directory, and a missing file
        /// simply returns false.
        /// </summary>
        private static bool LookForDynamicLibrary(string directory, string request, string templateFile = "LibraryTemplates.xml")
        {
            string path = Path.Combine(directory, templateFile);
            if (!File.Exists(path))
            {
                return false;
            }
            // Each templates file is schema-validated, so a malformed one throws rather than
            // returning false.
            XDocument xd = LoadAndValidate(path, "urn:dravevio-robotics-robotstudio-librarycompiler", "LibraryCompilerSchema.xsd");

            // Search indirectly included files
            foreach (XElement include in xd.Root.Elements("Include"))
            {
                string s = include.Attribute("source").Value;
                // The first include that matches ends the search.
                if (LookForDynamicLibrary(directory, request, s))
                {
                    return true;
                }
            }

            // Search for request
            foreach (XElement lib in xd.Root.Elements("Library"))
            {
                // fileName may contain {word} placeholders, which PatternMatch treats as variable
                // parts.
                string s = lib.Attribute("fileName").Value;
                if (PatternMatch(request, s))
                {
                    return true;
                }
            }
            return false;
        }

        private static byte[] ExtractPreview(string libraryTypesPath, string previewDir)
        {
            try
            {
                // Loaded directly rather than through LoadAndValidate, so namespaces remain and
                // the query below must use them. Namespace-less files match nothing and yield
                // null.
                XDocument doc = XDocument.Load(libraryTypesPath);
                XNamespace ns = "urn:dravevio-robotics-robotstudio-librarytypes";
                // Takes the preview attribute of the first LibraryType that has one, among Groups
                // directly under the root.
                string preview = doc.Root.Elements(ns + "Group").Elements(ns + "LibraryType").Select(e => e.Attribute("preview")).Where(a => a != null).FirstOrDefault()?.Value;
                if (preview == null)
                {
                    return null;
                }
                // Backslashes in the attribute become the platform separator, and relative paths
                // resolve against the original source folder.
                string p = Path.Combine(previewDir, preview.Replace('\\', Path.DirectorySeparatorChar));
                // A wildcard is allowed only in the final segment. The first file GetFiles returns
                // in that folder is used, for example for "Models\*.rslib".
                if (p.Contains("*"))
                {
                    int idx = p.LastIndexOf(Path.DirectorySeparatorChar);
                    p = Directory.GetFiles(p.Substring(0, idx), p.Substring(idx + 1)).FirstOrDefault();
                }
                if(p != null && File.Exists(p))
                {
                    // The preview file is opened as a zip, and only its Preview.png entry is read.
                    using (ZipArchive zf = ZipFile.OpenRead(p))
                    {
                        ZipArchiveEntry entry = zf.GetEntry("Preview.png");
                        if (entry != null)
                        {
                            using (Stream s = entry.Open())
                            using (MemoryStream mem = new MemoryStream())
                            {
                                s.CopyTo(mem);
                                // The bytes are copied to memory because the archive is closed
                                // before they are written into the rspak.
                                return mem.ToArray();
                            }
                        }
                    }
                }
            }
            catch
            {
                // no preview available
            }
            // Reached when no preview is declared or found, and also after any exception, so a bad
            // preview never fails the build.
            return null;
        }

        /// <summary>
        /// Try to match 2 paths that are similar but might start with variable directories or file names, or end with with variable parameters.
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        internal static bool PatternMatch(string s1, string s2)
        {
            // '?' is in this set too, so a wildcard stops at the next literal '?' or wildcard.
            char[] SEPS = " _-.,?".ToCharArray();
            // {word} placeholders become '?' on both sides. A literal '?' already in either string
            // also acts as a wildcard.
            s1 = Regex.Replace(s1, @"{\w+}", "?");
            s2 = Regex.Replace(s2, @"{\w+}", "?");
            int i1 = 0;
            int i2 = 0;
            // Example: s1 "a_1.rslib" and s2 "{n}_{v}.rslib", which becomes "?_?.rslib". 'a'
            // against '?' jumps i1 to the '_' at 1, both '_' match, then '1' against '?' jumps i1
            // to '.' at 3, and ".rslib" matches, ending with 9 and 9.
            while (i1 >= 0 && i1 < s1.Length && i2 >= 0 && i2 < s2.Length)
            {
                char c1 = s1[i1];
                char c2 = s2[i2];
                if(c1 == '?' && c2 == '?')
                {
                    i1++;
                    i2++;
                }
                else if (c1 == '?')
                {
                    i1++;
                    // IndexOfAny returns -1 when no separator follows. That ends the loop with a
                    // mismatch, so "a_1" against "{n}_{v}" is false.
                    i2 = s2.IndexOfAny(SEPS, i2);
                }
                else if (c2 == '?')
                {
                    i2++;
                    i1 = s1.IndexOfAny(SEPS, i1);
                }
                else
                {
                    // Literal characters compare without regard to case.
                    if (char.ToLowerInvariant(c1) != char.ToLowerInvariant(c2))
                    {
                        return false;
                    }
                    i1++;
                    i2++;
                }
            }
            // A match needs both strings fully consumed. A -1 index or leftover characters on
            // either side give false.
            return i1 == s1.Length && i2 == s2.Length;
        }

    }
}
