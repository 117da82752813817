/*
 * Runs package XML through AccessBundleReader by way of TestHost and checks the export XML that
 * comes back, section by section. Each case builds its packages as one string. The helpers find
 * entries by their formatted "0x" Id and flatten members to short text, so most assertions compare
 * strings. The cases cover the export filter flags, used packages, class ids and bases, member
 * layouts of classes and templates, group mappings, and the exact message of each rejected
 * package.
 */
using System.Linq;
using System.Xml.Linq;
using Elravo.Reporting.AccessExport.Bundles;
using Xunit;

namespace AccessExport.Tests
{
    public class AccessBundleReaderTests
    {
        /// <summary>
        /// Matches the Id attribute as formatted text such as "0x0010". Gives null when no child
        /// matches, so a case can assert absence, but throws when two match.
        /// </summary>
        static XElement Type(XElement aRoot, string aSection, string aId)
        {
            return aRoot.Element(aSection).Elements().SingleOrDefault(c => (string)c.Attribute("Id") == aId);
        }

        static XElement Prototype(XElement aRoot, string aId)
        {
            return aRoot.Element("Prototypes").Elements().Single(p => (string)p.Attribute("Id") == aId);
        }

        /// <summary>
        /// Takes every Member below the type, nested ones included, as "Name:Type:Count" joined by
        /// spaces. A padding therefore reads "padding:Byte:3".
        /// </summary>
        static string Members(XElement aType)
        {
            return string.Join(" ", aType.Descendants("Member").Select(m => m.Attribute("Name").Value + ":" + m.Attribute("Type").Value + ":" + m.Attribute("Count").Value));
        }

        /// <summary>
        /// Without a Filters element the flags stay 0xFF. With one, only the listed exports count,
        /// so the unknown name Nope adds nothing and Nope with Blobs gives just 0x20.
        /// </summary>
        [Theory]
        [InlineData("", 0xFFu)]
        [InlineData("<Filters><Export>Strings</Export><Export>classtypes</Export></Filters>", 0x11u)]
        [InlineData("<Filters><Export>Nope</Export><Export>Blobs</Export></Filters>", 0x20u)]
        public void TakesTheListedExportFiltersInsteadOfEverything(string aFilters, uint aExpected)
        {
            AccessBundleReader reader = TestHost.Reader("<Package Name='P'>" + aFilters + "</Package>");

            TestHost.Process(reader, true);

            Assert.Equal(aExpected, reader.ExportFilterFlags);
        }

        /// <summary>
        /// Package T's Id '10' is read as hex and shows as 0x0010. The plain output lists the used
        /// class either way, but the output of Process(reader, true) lists it only when Using lacks
        /// Export='false'.
        /// </summary>
        [Theory]
        [InlineData("<Using Package='DefaultTypes'/>", "0xFFEE", true)]
        [InlineData("<Using Package='DefaultTypes' Export='false'/>", "0xFFEE", false)]
        [InlineData("<Using Package='T'/>", "0x0010", true)]
        [InlineData("<Using Package='T' Export='false'/>", "0x0010", false)]
        public void RegistersTheUsedTypesInRegionOneUnlessExported(string aUsing, string aClassId, bool aInRegionZero)
        {
            string packages = "<Package Name='T'><Types><Class Type='Hub' Id='10'/></Types></Package><Package Name='P'><Types>" + aUsing + "</Types></Package>";

            Assert.NotNull(Type(TestHost.Process(packages), "ClassTypes", aClassId));
            Assert.Equal(aInRegionZero, Type(TestHost.Process(TestHost.Reader(packages), true), "ClassTypes", aClassId) != null);
        }

        /// <summary>
        /// The unnamed auto classes get 1, 2 and then 4, because Entity already holds 3. A named
        /// auto class starts at GetHash16 of its name and steps one past a taken slot.
        /// </summary>
        [Fact]
        public void GivesClassesTheirIdsAndBases()
        {
            ushort named = ExportDataHelper.GetHash16("Named");
            // Taken is given this hash as its fixed id, written as hex without 0x, so Probed's own
            // slot is occupied and Probed lands on probed + 1.
            ushort probed = ExportDataHelper.GetHash16("Probed");
            // Unnamed classes come from a used package, which registers before the default classes.
            XElement root = TestHost.Process("<Package Name='T'><Types>" +
                "<Class Type='Hub' Id='auto'/><Class Type='Hub' Id='auto' Name='Named'/><Class Type='Jump' Id='auto'/>" +
                "<Class Type='Entity' Id='3'/><Class Type='Spot' Id='auto'/>" +
                "</Types></Package><Package Name='P'><Types><Using Package='T'/>" +
                "<Class Type='Hub' Id='" + probed.ToString("X") + "' Name='Taken'/><Class Type='Hub' Id='auto' Name='Probed'/>" +
                "<Class Type='Hub' Id='10' Name='Ten'/>" +
                "<Class Type='Hub' Id='0x20' Name='ByName' DerivedFromId='Ten'/>" +
                "<Class Type='Hub' Id='0x21' Name='ById' DerivedFromId='0x20'/>" +
                "</Types></Package>");

            // An unnamed class is listed under its type, here Hub, Jump and Spot.
            Assert.Equal("Hub", (string)Type(root, "ClassTypes", "0x0001").Attribute("Name"));
            Assert.Equal("Jump", (string)Type(root, "ClassTypes", "0x0002").Attribute("Name"));
            Assert.Equal("Spot", (string)Type(root, "ClassTypes", "0x0004").Attribute("Name"));
            Assert.Equal("Named", (string)Type(root, "ClassTypes", "0x" + named.ToString("X4")).Attribute("Name"));
            Assert.Equal("Probed", (string)Type(root, "ClassTypes", "0x" + ((ushort)(probed + 1)).ToString("X4")).Attribute("Name"));
            // Ten has no DerivedFromId, so its base reads none. ByName gives its base by class
            // name and ById by hex id, and both resolve to the base's id.
            Assert.Equal("none", (string)Type(root, "ClassTypes", "0x0010").Attribute("Base"));
            Assert.Equal("0x0010", (string)Type(root, "ClassTypes", "0x0020").Attribute("Base"));
            Assert.Equal("0x0020", (string)Type(root, "ClassTypes", "0x0021").Attribute("Base"));
        }

        static string[] Values(XElement aPrototype)
        {
            return aPrototype.Element("Class").Elements().Select(m => m.Value).ToArray();
        }

        /// <summary>
        /// Hero's record lists only its own two members and not Person's Name. Its size of 8 is two
        /// 4-byte TextIds, and As exports Text under the name Deeds.
        /// </summary>
        [Fact]
        public void WritesADerivedClassRecordAsItsOwnMembers()
        {
            XElement root = TestHost.Process("<Package Name='P'><Types>" +
                "<Class Type='Entity' Id='auto' Name='Person'><Member Id='Name'/></Class>" +
                "<Class Type='Entity' Id='auto' Name='Hero' DerivedFromId='Person'><Member Id='Text' As='Deeds'/><Member Id='TechnicalName'/></Class>" +
                "</Types><Objects><Group Query='Entity'><Class Type='Entity' Uses='Hero'/></Group></Objects></Package>");

            XElement hero = Type(root, "ClassTypes", "0x" + ExportDataHelper.GetHash16("Hero").ToString("X4"));
            Assert.Equal("Deeds:TextId:1 TechnicalName:TextId:1", Members(hero));
            Assert.Equal("8", (string)hero.Attribute("Size"));
            // The group maps the Entity model 0x100 to Hero. The prototype holds text ids, and
            // each is looked up in the Texts section so that the strings themselves are compared.
            Assert.Equal(new[] { "Keeps the light.", "Keeper" },
                Values(Prototype(root, "0x00000100")).Select(id => root.Element("Texts").Elements().Single(t => (string)t.Attribute("Id") == id).Value));
        }

        /// <summary>
        /// TypeDeduction makes BackgroundWidth an UnsignedWord while As renames it Width. The
        /// Padding becomes a 3-byte member, and BackgroundHeight keeps its default DWord.
        /// </summary>
        [Fact]
        public void LaysOutPaddingsAndDeducedTypes()
        {
            XElement root = TestHost.Process("<Package Name='P'><Types><Class Type='Location' Id='1' Name='L'>" +
                "<Member Id='BackgroundWidth' As='Width' TypeDeduction='UnsignedWord'/><Padding Bytes='3'/><Member Id='BackgroundHeight'/>" +
                "</Class></Types><Objects><Group Query='Location'><Class Type='Location' Uses='L'/></Group></Objects></Package>");

            Assert.Equal("Width:UnsignedWord:1 padding:Byte:3 BackgroundHeight:DWord:1", Members(Type(root, "ClassTypes", "0x0001")));
            // The padding value is its three bytes as hex zeros, written between width and height.
            Assert.Equal(new[] { "640", "000000", "480" }, Values(Prototype(root, "0x00000400")));
        }

        /// <summary>
        /// Without AllFields a template gets exactly its listed Feature.Trait members, with As and
        /// TypeDeduction applied. With AllFields it gets every Stats trait with its default type,
        /// Health UnsignedByte and Speed Float. As still renames Title to Label, but the Padding
        /// adds no member.
        /// </summary>
        [Fact]
        public void BuildsTemplatesFromTheListedOrAllTraits()
        {
            XElement root = TestHost.Process("<Package Name='P'><Types>" +
                "<Template Type='Character' Id='auto'><Member Id='Stats.Health' As='HP'/><Member Id='Stats.Speed' TypeDeduction='Double'/></Template>" +
                "<Template Type='Character' Id='auto' Name='All' AllFields='true'>All traits<Padding Bytes='2'/><Member Id='Stats.Title' As='Label'/></Template>" +
                "</Types></Package>");

            XElement listed = Type(root, "TemplateTypes", "0x0001");
            Assert.Equal("Stats", (string)listed.Element("Feature").Attribute("Name"));
            Assert.Equal("HP:UnsignedByte:1 Stats.Speed:Double:1", Members(listed));
            Assert.Equal("Stats.Health:UnsignedByte:1 Stats.Speed:Float:1 Label:TextId:1 Stats.Brave:UnsignedByte:1 Stats.Mood:Byte:1 Stats.Home:Reference:1 Stats.Items:ListReference:1",
                Members(Type(root, "TemplateTypes", "0x" + ExportDataHelper.GetHash16("All").ToString("X4"))));
        }

        /// <summary>
        /// Uses may name the type by name or by id. '30' is hex without 0x, so both rows pick
        /// 0x0030 and 0x0031. Without mappings the Hub prototype keeps 0xFF0F and the Entity
        /// prototype gets no template, while Entity's class stays 0xFFEE in every row.
        /// </summary>
        [Theory]
        [InlineData("<Class Type='Hub' Uses='Small'/><Template Type='Character' Uses='Small'/>", "0x0030", "0x0031")]
        [InlineData("<Class Type='Hub' Uses='30'/><Template Type='Character' Uses='0x31'/>", "0x0030", "0x0031")]
        [InlineData("", "0xFF0F", "none")]
        public void MapsGroupsToTheirClassAndTemplate(string aMappings, string aHubClass, string aEntityTemplate)
        {
            XElement root = TestHost.Process("<Package Name='P'><Types>" +
                "<Class Type='Hub' Id='0x30' Name='Small'><Member Id='TechnicalName'/></Class>" +
                "<Template Type='Character' Id='0x31' Name='Small'><Member Id='Stats.Mood'/></Template>" +
                "</Types><Objects><Group Query='Hub,Entity'>" + aMappings + "</Group></Objects></Package>");

            Assert.Equal(aHubClass, (string)Prototype(root, "0x00000230").Attribute("Class"));
            Assert.Equal("0xFFEE", (string)Prototype(root, "0x00000100").Attribute("Class"));
            Assert.Equal(aEntityTemplate, (string)Prototype(root, "0x00000100").Attribute("Template"));
        }

        /// <summary>
        /// Each row gives the content of package P and the full message of the BundleException it
        /// must raise. Id '10' and Id '0x10' clash because both read as 16. A template member
        /// without a dot is rejected. A second Class or Template entry for the same type in a group
        /// is also rejected.
        /// </summary>
        [Theory]
        [InlineData("<Types><Class Type='Hub'/></Types>", "The element 'Class' lacks the attribute 'Id'.")]
        [InlineData("<Types><Using Package='Nope'/></Types>", "The package 'Nope' does not exist.")]
        [InlineData("<Types><Class Type='Hub' Id='10' Name='A'/><Class Type='Hub' Id='0x10' Name='B'/></Types>", "The class id 16 is already registered.")]
        [InlineData("<Types><Class Type='Hub' Id='1' Name='A'/><Class Type='Hub' Id='2' Name='A'/></Types>", "The class name 'A' is already registered.")]
        [InlineData("<Types><Class Type='Hub' Id='1' Name='A' DerivedFromId='FFFF'/></Types>", "The base type 'FFFF' does not exist.")]
        [InlineData("<Types><Class Type='Hub' Id='1' Name='A'><Padding Bytes='two'/></Class></Types>", "A padding's Bytes is not a number.")]
        [InlineData("<Types><Template Type='Villain' Id='1'><Member Id='Stats.Health'/></Template></Types>", "The template 'Villain' does not exist.")]
        [InlineData("<Types><Template Type='Villain' Id='1' AllFields='true'/></Types>", "The template 'Villain' does not exist.")]
        [InlineData("<Types><Template Type='Character' Id='1'><Member Id='Loot.Gold'/></Template></Types>", "The template 'Character' has no feature 'Loot'.")]
        [InlineData("<Types><Template Type='Character' Id='1'><Member Id='Magic.Power'/></Template></Types>", "The feature 'Magic' does not exist.")]
        [InlineData("<Types><Template Type='Character' Id='1'><Member Id='Stats.Luck'/></Template></Types>", "The template 'Character' has no trait 'Luck'.")]
        [InlineData("<Types><Template Type='Character' Id='1'><Member Id='Health'/></Template></Types>", "The trait 'Health' is not written as Feature.Trait.")]
        [InlineData("<Objects><Group Query='Hub'><Class Type='Hub' Uses='Hub'/><Class Type='Hub' Uses='FF0F'/></Group></Objects>", "The type 'Hub' is mapped to a class twice.")]
        [InlineData("<Objects><Group Query='Hub'><Class Type='Nope' Uses='Hub'/></Group></Objects>", "The type 'Nope' is unknown.")]
        [InlineData("<Types><Template Type='Character' Id='1'/></Types><Objects><Group Query='Hub'><Template Type='Character'/><Template Type='Character' Uses='1'/></Group></Objects>", "The template 'Character' is mapped twice.")]
        public void RejectsAFaultyPackageWithItsText(string aContent, string aMessage)
        {
            var error = Assert.Throws<BundleException>(() => TestHost.Process("<Package Name='P'>" + aContent + "</Package>"));

            Assert.Equal(aMessage, error.Message);
        }
    }
}
