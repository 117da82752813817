/*
 * Runs whole exports through the plug-in's report worker as the host would, writing bundles into
 * temporary folders and checking the files, logs and messages produced. RecordingProgress captures
 * every reported message and can run an action on each progress step, which one test uses to
 * cancel mid-run. The last two tests check the type layout writer and UTF-8 text round trips on
 * their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Elravo.Api;
using Elravo.ModelFramework;
using Elravo.Reporting.AccessExport;
using Elravo.Reporting.AccessExport.Bundles;
using Elravo.Utils;
using Elravo.Utils.Manifests;
using Elravo.Utils.Qml;
using Xunit;

namespace AccessExport.Tests
{
    /// <summary>
    /// Records what the export reports, and can cancel the run at its first progress.
    /// </summary>
    class RecordingProgress : ProgressSegment
    {
        /// <summary>
        /// Messages are kept in report order with their entry type, so tests can check the first
        /// warning and the key message after it by index.
        /// </summary>
        public readonly List<Tuple<LogEntryType, string>> Messages = new List<Tuple<LogEntryType, string>>();
        public Action OnProgress;

        public override void SetProgress(double aValue)
        {
            base.SetProgress(aValue);
            // StopsBeforeTheNextPackageOnCancel sets this hook to the worker's Cancel, so it fires
            // on the first progress step, after the base update.
            OnProgress?.Invoke();
        }

        public override void ReportProgress(string aMessage, bool aShowInOutput, LogEntryType aType)
        {
            // Messages are only recorded here and not handed to the base class.
            Messages.Add(Tuple.Create(aType, aMessage));
        }
    }

    public class ExportTests
    {
        const string Entities = "<Objects><Group Query='Entity'/></Objects>";

        static string Export(string aPackages, params string[] aTicked)
        {
            string output = TestHost.NewFolder();
            var settings = TestHost.Settings(TestHost.WriteBundle(aPackages), output);
            // Settings start with nothing ticked, so only the named packages get ticked. Tests
            // that name none still expect every package's file to be written.
            foreach (var entry in settings.PackageEntries.Where(e => aTicked.Contains(e.Name)))
                entry.IsChecked = true;
            Assert.True(TestHost.Export(settings, new RecordingProgress()));
            return output;
        }

        [Fact]
        public void WritesAPackageAsXml()
        {
            string output = Export("<Package Name='P' Filename='entities.xml'>" + Entities + "</Package>");

            XElement root = XDocument.Load(Path.Combine(output, "entities.xml")).Root;
            XElement keeper = root.Element("Prototypes").Elements().Single(p => (string)p.Attribute("Id") == "0x00000100");
            Assert.Equal("0xFFEE", (string)keeper.Attribute("Class"));
            // The Name member holds a text id as hex text, which is matched against the Ids in the
            // Texts section.
            string nameId = keeper.Element("Class").Elements().Single(m => (string)m.Attribute("Name") == "Name").Value;
            Assert.Equal("Keeper", root.Element("Texts").Elements().Single(t => (string)t.Attribute("Id") == nameId).Value);
            // The default classes lie in region 1, which the export leaves out.
            Assert.DoesNotContain(root.Descendants("ClassTypes").Elements(), c => (string)c.Attribute("Id") == "0xFFEE");
        }

        [Theory]
        [InlineData("XML", "<?xml")]
        [InlineData("BinaryLE", "ACCS\x11\x00")]
        [InlineData("BinaryBE", "ACCS\x00\x11")]
        [InlineData("Binary", "ACCS\x11\x00")]
        public void WritesTheFormatAndByteOrderThatThePackageNames(string aType, string aStart)
        {
            // The Strings filter limits the binary file to texts, and the block size of 32 is what
            // the file length is checked against below.
            string output = Export("<Package Name='P' Filename='out' BlockSize='32' Type='" + aType + "'><Filters><Export>Strings</Export></Filters>" + Entities + "</Package>");

            byte[] file = File.ReadAllBytes(Path.Combine(output, "out"));
            Assert.Equal(aStart, Encoding.UTF8.GetString(file, 0, aStart.Length));
            if (aType != "XML")
            {
                // Header: magic, version, bundle, flags (Strings), block size, then the texts
                // section at the next block.
                Assert.Equal(0x10, aType == "BinaryBE" ? file[11] : file[8]);
                // Each header field takes four bytes in the file's byte order, so a big-endian
                // file puts the low byte last: the flag at 11 instead of 8, and the block size at
                // 15 instead of 12.
                Assert.Equal(32, aType == "BinaryBE" ? file[15] : file[12]);
                Assert.Equal(0, file.Length % 32);
                Assert.Contains("Keeper", Encoding.UTF8.GetString(file));
            }
        }

        [Fact]
        public void ExportsOnlyTheTickedPackages()
        {
            string output = Export("<Package Name='A' Filename='a.xml'>" + Entities + "</Package><Package Name='B' Filename='b.xml'>" + Entities + "</Package>", "B");

            Assert.Equal(new[] { "b.xml" }, Directory.GetFiles(output).Select(Path.GetFileName));
        }

        [Fact]
        public void ReadsTheBundleOfAConfiguration()
        {
            string output = TestHost.NewFolder();
            var settings = TestHost.Settings(TestHost.WriteBundle("<Package Name='A' Filename='a.xml'>" + Entities + "</Package>"), output);
            string configuration = TestHost.WriteBundle("<Bundle><Package Name='C' Filename='c.xml'>" + Entities + "</Package></Bundle>");

            // The configuration's bundle replaces the settings' package file: nothing is ticked,
            // yet its package C is exported and A is not.
            Assert.True(TestHost.Export(settings, new RecordingProgress(), QmlDocument.CreateFromFile(configuration)));
            Assert.Equal(new[] { "c.xml" }, Directory.GetFiles(output).Select(Path.GetFileName));
        }

        [Fact]
        public void LogsCollidingIdsAndWarns()
        {
            string output = TestHost.NewFolder();
            var settings = TestHost.Settings(TestHost.WriteBundle("<Package Name='P' Filename='p.xml'><Objects><Group Query='Spot'/></Objects></Package>"), Path.Combine(output, "out"));
            // The output name is made a folder, and the collision log is expected in the folder
            // above it.
            Directory.CreateDirectory(settings.Filename);
            var progress = new RecordingProgress();

            Assert.True(TestHost.Export(settings, progress));

            string log = Path.Combine(output, "collisions.log");
            Assert.Contains("{8589936128} Mirror", File.ReadAllText(log));
            // A warning naming the colliding object comes first, then a key message giving the
            // log's path.
            Assert.Equal(LogEntryType.Warning, progress.Messages[0].Item1);
            Assert.Contains("Mirror", progress.Messages[0].Item2);
            Assert.Equal(Tuple.Create(LogEntryType.Key, "Some ids collided; see " + log + "."), progress.Messages[1]);
        }

        [Fact]
        public void StopsBeforeTheNextPackageOnCancel()
        {
            string output = TestHost.NewFolder();
            var settings = TestHost.Settings(TestHost.WriteBundle("<Package Name='A' Filename='a.xml'>" + Entities + "</Package><Package Name='B' Filename='b.xml'>" + Entities + "</Package>"), output);
            var worker = new AccessExportHandle().CreateReporter(settings.Model).CreateReportWorker(null);
            // The worker cancels itself on the first progress report. Package A still finishes, B
            // is never started, and Execute still returns true.
            var progress = new RecordingProgress { OnProgress = worker.Cancel };
            worker.Progress = progress;

            Assert.True(worker.Execute());
            Assert.Equal(new[] { "a.xml" }, Directory.GetFiles(output).Select(Path.GetFileName));
        }

        [Fact]
        public void ReportsErrorsWhenInteractiveAndThrowsThemWhenNot()
        {
            // A Class element without its Id attribute makes the bundle invalid.
            var settings = TestHost.Settings(TestHost.WriteBundle("<Package Name='P' Filename='p.xml'><Types><Class Type='Hub'/></Types></Package>"), TestHost.NewFolder());
            var progress = new RecordingProgress();

            Assert.False(TestHost.Export(settings, progress));
            Assert.Equal(Tuple.Create(LogEntryType.ErrorMessage, "The element 'Class' lacks the attribute 'Id'."), progress.Messages.Single());

            // IsInteractive is process-wide, so it is restored in finally. When not interactive,
            // the same error escapes as a BundleException instead of being reported.
            ApplicationManifest.Instance.IsInteractive = false;
            try
            {
                Assert.Throws<BundleException>(() => TestHost.Export(settings, progress));
            }
            finally
            {
                ApplicationManifest.Instance.IsInteractive = true;
            }
        }

        [Fact]
        public void ExportsLinksWithTheDefaultLinkClass()
        {
            XElement root = TestHost.Process("<Package Name='P'><Objects><Group Query='Link'/></Objects></Package>");

            XElement link = root.Element("Prototypes").Elements().Single();
            Assert.Equal("0x00000440", (string)link.Attribute("Id"));
            Assert.Equal("0xFF11", (string)link.Attribute("Class"));
        }

        [Fact]
        public void WritesAllTheBytesOfAPadding()
        {
            var layout = new AccessTypeLayout("Hub", "Padded", 1);
            layout.AddClassMember("Parent");
            layout.AddPadding(3);
            layout.AddClassMember("Parent");
            var stream = new MemoryStream();

            layout.WriteModel(TestHost.Proxy(0x230), new BinaryWriter(stream));

            // Parent of model 0x230 is expected as FF FF FF FF each time, with every zero byte of
            // the layout present: 13 bytes in all.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, 0 }, stream.ToArray());
        }

        [Fact]
        public void CarriesTextsToAndFromTheLibraryAsUtf8()
        {
            // This class does not derive from RepositoryTests, so the test starts and shuts down
            // the repository itself.
            Assert.True(Repository.Initialize());
            try
            {
                // The umlauts and the check mark need multi-byte UTF-8. The text must come back
                // unchanged and must register only once.
                uint id = ExportDataHelper.RegisterString("greeting", "Grüße ✓");

                Assert.Equal("Grüße ✓", Repository.GetText(id));
                Assert.Equal(id, ExportDataHelper.RegisterString("greeting", "Grüße ✓"));
            }
            finally
            {
                Repository.Shutdown();
            }
        }
    }
}
