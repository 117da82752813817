/*
 * Exercises the export helpers on a repository started for each test: which number type a trait
 * gets and how its value is clamped, how ids are probed for blobs, lists, prototypes and
 * connections, how texts are registered, and which connection lists are exported for a model.
 * Tests build what they need directly in the repository or use the test project's models. They
 * then check return values or the XML the repository exports, read through the Item and Member
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Elravo.ModelFramework;
using Elravo.Models.General.ModelCustomization;
using Elravo.Reporting.AccessExport;
using Elravo.Reporting.AccessExport.Bundles;
using Elravo.Utils.StaticUtils;
using Xunit;

namespace AccessExport.Tests
{
    public class ExportHelperTests : RepositoryTests
    {
        public ExportHelperTests()
        {
            // The base constructor has already started the repository, so the default classes go
            // into the fresh instance each test gets.
            Repository.RegisterDefaultClasses();
        }

        static uint Hash(string aText)
        {
            return HashUtils.GetStringHash(aText);
        }

        /// <summary>
        /// Min and max left at 0 give an empty range, which the type test expects to map to DWord.
        /// </summary>
        static TraitOverride Number(double aValue, double aMin = 0, double aMax = 0, int aPrecision = 0)
        {
            var trait = new TraitOverride { Value = new NumberTraitValue() };
            trait.MetaData["Value"] = aValue;
            trait.MetaData["MinValue"] = aMin;
            trait.MetaData["MaxValue"] = aMax;
            trait.MetaData["Precision"] = aPrecision;
            return trait;
        }

        static XElement Item(XElement aRoot, string aSection, uint aId)
        {
            // Ids in the export read as "0x" and eight upper-case hex digits, so id 0x250 is
            // matched as "0x00000250"; Single fails the test when the item is missing or appears
            // twice.
            return aRoot.Element(aSection).Elements().Single(e => (string)e.Attribute("Id") == "0x" + aId.ToString("X8"));
        }

        static string Member(XElement aPrototype, string aName)
        {
            return aPrototype.Descendants("Member").Single(m => (string)m.Attribute("Name") == aName).Value;
        }

        /// <summary>
        /// The expected type is the smallest that holds the range: -10..100 fits a signed byte,
        /// 1000 needs a word, and 3e9 passes the signed 32-bit limit and needs a QWord. In these
        /// cases a zero lower bound gives an unsigned type (255 fits a byte, 256 does not), unless
        /// the value itself is negative, as -3 gives Byte. A fractional value or precision 2 gives
        /// Float, and precision 6 gives Double.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, 0, "DWord")]
        [InlineData(0, -10, 100, 0, "Byte")]
        [InlineData(-3, 0, 10, 0, "Byte")]
        [InlineData(0, -10, 1000, 0, "Word")]
        [InlineData(0, -10, 100000, 0, "DWord")]
        [InlineData(0, -10, 3e9, 0, "QWord")]
        [InlineData(0, 0, 255, 0, "UnsignedByte")]
        [InlineData(0, 0, 256, 0, "UnsignedWord")]
        [InlineData(0, 0, 70000, 0, "UnsignedDWord")]
        [InlineData(0, 0, 5e9, 0, "UnsignedQWord")]
        [InlineData(1.5, 0, 10, 0, "Float")]
        [InlineData(0, 0, 10, 2, "Float")]
        [InlineData(0, 0, 10, 6, "Double")]
        public void PicksTheSmallestNumberTypeForTheRange(double aValue, double aMin, double aMax, int aPrecision, string aType)
        {
            Assert.Equal(aType, ExportLayoutHelper.GetExportNumberType(Number(aValue, aMin, aMax, aPrecision)).ToString());
        }

        /// <summary>
        /// Values outside the width are clamped, not wrapped: 300 as Byte gives 0x7F and -300 gives
        /// 0x80, while 40000 as Word gives 0x7FFF, written little-endian as FF7F. Negative values
        /// in unsigned types become zero, and a missing trait writes a zero DWord.
        /// </summary>
        [Theory]
        [InlineData(12, "Byte", "0C")]
        [InlineData(300, "Byte", "7F")]
        [InlineData(-300, "Byte", "80")]
        [InlineData(40000, "Word", "FF7F")]
        [InlineData(-40000, "Word", "0080")]
        [InlineData(300, "UnsignedByte", "FF")]
        [InlineData(70000, "UnsignedWord", "FFFF")]
        [InlineData(3e9, "DWord", "FFFFFF7F")]
        [InlineData(-3e9, "DWord", "00000080")]
        [InlineData(5e9, "UnsignedDWord", "FFFFFFFF")]
        [InlineData(-5, "UnsignedByte", "00")]
        [InlineData(-5, "UnsignedWord", "0000")]
        [InlineData(-5, "UnsignedDWord", "00000000")]
        [InlineData(-5, "UnsignedQWord", "0000000000000000")]
        [InlineData(null, "DWord", "00000000")]
        public void ClampsANumberToItsWidth(object aValue, string aType, string aBytes)
        {
            var stream = new MemoryStream();

            ExportDataHelper.WriteData(aValue == null ? null : Number(Convert.ToDouble(aValue)), (AccessDataType)Enum.Parse(typeof(AccessDataType), aType), new BinaryWriter(stream));

            Assert.Equal(aBytes, BitConverter.ToString(stream.ToArray()).Replace("-", ""));
        }

        [Fact]
        public void ProbesPastTakenIdsWithNumberedIdentifiers()
        {
            // A free identifier gives its own hash. Once that id is taken, the generator tries the
            // identifier with 0 appended, then with 1.
            Action<Func<string, uint>, Action<uint>> assertProbes = (generate, take) =>
            {
                Assert.Equal(Hash("a"), generate("a"));
                take(Hash("a"));
                Assert.Equal(Hash("a0"), generate("a"));
                take(Hash("a0"));
                Assert.Equal(Hash("a1"), generate("a"));
            };

            assertProbes(ExportDataHelper.GenerateBlobId, id => Repository.CreateBlob(id, new byte[1]));
            assertProbes(ExportDataHelper.GenerateListId, id => Repository.CreateListPrototype(id, new byte[0], 0));
            assertProbes(ExportDataHelper.GenerateUniquePrototypeId, id => Repository.CreatePrototype(id, Repository.HubClassId, Repository.InvalidTypeId));

            // An existing connection-part prototype is expected not to push the connection id on,
            // so "c" keeps its hash. "a" skips Hash("a") and Hash("a0"), which the hub prototypes
            // above took, and gets Hash("a1").
            Repository.CreatePrototype(Hash("c"), Repository.ConnectionPartClassId, Repository.InvalidTypeId);
            Assert.Equal(Hash("c"), ExportDataHelper.GenerateUniqueConnectionId("c"));
            Assert.Equal(Hash("a1"), ExportDataHelper.GenerateUniqueConnectionId("a"));
        }

        [Fact]
        public void RegistersATextOnceUnderItsIdentifier()
        {
            uint first = ExportDataHelper.RegisterString("k", "one");

            Assert.Equal(Hash("k"), first);
            Assert.Equal("one", Repository.GetText(first));
            // The same text under the same key returns the id it already has. A different text
            // under that key probes on to "k0", and repeating that text finds "k0" again instead
            // of probing on to "k1".
            Assert.Equal(first, ExportDataHelper.RegisterString("k", "one"));
            Assert.Equal(Hash("k0"), ExportDataHelper.RegisterString("k", "two"));
            Assert.Equal("two", Repository.GetText(Hash("k0")));
            Assert.Equal(Hash("k0"), ExportDataHelper.RegisterString("k", "two"));
            // Empty text yields uint.MaxValue and registers nothing under the key's hash.
            Assert.Equal(uint.MaxValue, ExportDataHelper.RegisterString("e", ""));
            Assert.False(Repository.IsTextRegistered(Hash("e")));
        }

        [Fact]
        public void ExportsTheConnectionChainsOfEachOutput()
        {
            // The returned id names the outer list; each of its items holds the hex id of an inner
            // list of connection ids, one list per chain.
            uint id = ExportConnectionHelper.ExportConnectionsForModel((ConnectableModel)ModelRepository.Instance.GetModel(0x200));
            XElement root = TestHost.ExportRepository();

            XElement outer = Item(root, "Lists", id);
            Assert.All(outer.Elements(), r => Assert.Equal("3", (string)r.Attribute("Flag")));
            Func<XElement, IEnumerable<IEnumerable<uint>>> chains = list => list.Elements().Select(r => Item(root, "Lists", Convert.ToUInt32(r.Value, 16)).Elements().Select(c => Convert.ToUInt32(c.Value, 16)));
            // Connection prototypes are named by the decimal text of their model ids: 592, 593 and
            // 594 are 0x250, 0x251 and 0x252.
            uint c250 = Hash("592"), c251 = Hash("593"), c252 = Hash("594");
            // Pin 0x211 ("second") is the first output pin, so its connection 0x252 leads; 0x250
            // reaches the dual pin 0x222, so its chain goes on through 0x251.
            Assert.Equal(new[] { new[] { c252 }, new[] { c250 }, new[] { c250, c251 } }, chains(outer));

            // Connection 0x250 leaves the output pin "first" for the dual pin "pass".
            XElement part = Item(root, "Prototypes", c250);
            Assert.Equal("0xFFC0", (string)part.Attribute("Class"));
            Assert.Equal("first", (string)Item(root, "Texts", Convert.ToUInt32(Member(part, "Label"), 16)));
            Assert.Equal("first", (string)Item(root, "Texts", Convert.ToUInt32(Member(part, "SourcePinLabel"), 16)));
            Assert.Equal("none", Member(part, "TargetPinLabel"));
            Assert.Equal("0x00000221", Member(part, "Target"));
            // Connection 0x251 leaves the dual pin, unlabelled, for the input pin "up".
            part = Item(root, "Prototypes", c251);
            Assert.Equal("0xFFFFFFFF", Member(part, "Label"));
            Assert.Equal("none", Member(part, "SourcePinLabel"));
            Assert.Equal("up", (string)Item(root, "Texts", Convert.ToUInt32(Member(part, "TargetPinLabel"), 16)));
            Assert.Equal("0x00000230", Member(part, "Target"));

            Assert.Equal(uint.MaxValue, ExportConnectionHelper.ExportConnectionsForModel((ConnectableModel)ModelRepository.Instance.GetModel(0x230)));

            // Connection 0x264 leads from the dual pin back into it, a loop that ends each chain.
            id = ExportConnectionHelper.ExportConnectionsForModel((ConnectableModel)ModelRepository.Instance.GetModel(0x260));
            // The repository is exported again so the lists made for model 0x260 appear; 611 and
            // 612 are 0x263 and 0x264.
            root = TestHost.ExportRepository();
            Assert.Equal(new[] { new[] { Hash("611") }, new[] { Hash("611"), Hash("612") }, new[] { Hash("612") } }, chains(Item(root, "Lists", id)));
        }
    }
}
