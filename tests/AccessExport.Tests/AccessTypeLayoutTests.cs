/*
 * Builds an AccessTypeLayout for one type from property names, using the models that
 * RepositoryTests provides. The layout is then either registered as a class so its exported XML
 * can be checked, or used to write one model's record so its bytes can be checked. Character
 * layouts take Feature.Trait template members and write through WriteModelTemplate, and every
 * other type goes through the class methods. A reference takes five bytes: a little-endian 32-bit
 * id, then 1 when it is set, so an empty one is FFFFFFFF00.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Elravo.Reporting.AccessExport;
using Elravo.Reporting.AccessExport.Bundles;
using Xunit;

namespace AccessExport.Tests
{
    public class AccessTypeLayoutTests : RepositoryTests
    {
        /// <summary>
        /// Uses the type as both names and 1 as the third argument. The choice between template and
        /// class members rests on the type name alone.
        /// </summary>
        static AccessTypeLayout Layout(string aType, params string[] aProperties)
        {
            var layout = new AccessTypeLayout(aType, aType, 1);
            foreach (string property in aProperties)
            {
                if (aType == "Character")
                    layout.AddTemplateMember(property);
                else
                    layout.AddClassMember(property);
            }
            return layout;
        }

        static byte[] Write(AccessTypeLayout aLayout, ulong aModelId)
        {
            var stream = new MemoryStream();
            if (aLayout.InternalTypeName == "Character")
                aLayout.WriteModelTemplate(TestHost.Proxy(aModelId), new BinaryWriter(stream));
            else
                aLayout.WriteModel(TestHost.Proxy(aModelId), new BinaryWriter(stream));
            return stream.ToArray();
        }

        /// <summary>
        /// The ids in the list the 5-byte list reference at aOffset names, which must be present.
        /// </summary>
        static string[] ListAt(byte[] aRecord, int aOffset)
        {
            // The first four bytes are the list's id and the fifth must be 1. The id is then found
            // as eight-digit 0x hex in the exported Lists section.
            uint id = BitConverter.ToUInt32(aRecord, aOffset);
            Assert.Equal(1, aRecord[aOffset + 4]);
            Assert.True(Repository.IsListPrototypeRegistered(id));
            return TestHost.ExportRepository().Element("Lists").Elements().Single(l => (string)l.Attribute("Id") == "0x" + id.ToString("X8")).Elements().Select(r => r.Value).ToArray();
        }

        [Theory]
        [InlineData("DialogFragment", "Actor", "Reference")]
        [InlineData("DialogFragment", "Entity", "Reference")]
        [InlineData("Hub", "Name", "TextId")]
        [InlineData("Location", "ScaleX", "Float")]
        [InlineData("Location", "BackgroundWidth", "DWord")]
        [InlineData("Location", "Text", "TextId")]
        [InlineData("Entity", "Attachments", "ListReference")]
        public void TypesAMemberByItsPredefinedEntryOrDescriptor(string aType, string aProperty, string aAccessType)
        {
            Layout(aType, aProperty).RegisterAsClass();

            Assert.Equal(aAccessType, (string)TestHost.ExportRepository().Element("ClassTypes").Element("Class").Element("Member").Attribute("Type"));
        }

        /// <summary>
        /// Actor is accepted on DialogFragment but unknown on Hub, so properties are resolved per
        /// type. ShortId and FeatureStorage exist but map to Unsupported. Every message here arises
        /// while the layout is built.
        /// </summary>
        [Theory]
        [InlineData("Hub", "Actor", "The property 'Actor' is unknown.")]
        [InlineData("Hub", "Nope", "The property 'Nope' is unknown.")]
        [InlineData("Hub", "ShortId", "The type Unsupported of the property 'ShortId' can't be exported.")]
        [InlineData("Entity", "FeatureStorage", "The type Unsupported of the property 'FeatureStorage' can't be exported.")]
        [InlineData("Villain", "Name", "The type 'Villain' is unknown.")]
        public void RejectsAMemberItCannotType(string aType, string aProperty, string aMessage)
        {
            var error = Assert.Throws<BundleException>(() => Layout(aType, aProperty));

            Assert.Equal(aMessage, error.Message);
        }

        /// <summary>
        /// The change applies to the last member added: a DWord becomes a Word, but a text id or
        /// asset member refuses with the same message.
        /// </summary>
        [Fact]
        public void ChangesTheTypeOfNumberMembersOnly()
        {
            var layout = Layout("Location", "BackgroundWidth");
            layout.OverwriteTypeOfLastMember(AccessDataType.Word);
            layout.RegisterAsClass();
            Assert.Equal("Word", (string)TestHost.ExportRepository().Descendants("Member").Single().Attribute("Type"));

            foreach (string property in new[] { "Text", "BackgroundImageAsset" })
            {
                var error = Assert.Throws<BundleException>(() => Layout("Location", property).OverwriteTypeOfLastMember(AccessDataType.DWord));
                Assert.Equal("Only a number member's type can be changed.", error.Message);
            }
        }

        /// <summary>
        /// The expected bytes are little-endian hex. Entity 0x101 is written 01010000 followed by
        /// the set flag 01, and a width of 640 (0x280) is written 80020000. AssetType takes one
        /// byte.
        /// </summary>
        [Theory]
        [InlineData(0x221UL, "DialogFragment", "Entity", "0101000001")]
        [InlineData(0x221UL, "DialogFragment", "Actor", "0101000001")]
        [InlineData(0x221UL, "DialogFragment", "Parent", "0002000001")]
        [InlineData(0x230UL, "Hub", "Parent", "FFFFFFFF00")]
        [InlineData(0x230UL, "Hub", "Connections", "FFFFFFFF00")]
        [InlineData(0x100UL, "Entity", "Image", "0005000001")]
        [InlineData(0x101UL, "Entity", "Image", "FFFFFFFF00")]
        [InlineData(0x101UL, "Entity", "PreviewImageAsset", "FFFFFFFF00")]
        [InlineData(0x221UL, "DialogFragment", "Attachments", "FFFFFFFF00")]
        [InlineData(0x400UL, "Location", "BackgroundWidth", "80020000")]
        [InlineData(0x400UL, "Location", "ScaleY", "0000F043")]
        [InlineData(0x500UL, "Asset", "AssetType", "03")]
        public void WritesAClassMemberInItsWidth(ulong aModelId, string aType, string aProperty, string aBytes)
        {
            Assert.Equal(aBytes, BitConverter.ToString(Write(Layout(aType, aProperty), aModelId)).Replace("-", ""));
        }

        [Fact]
        public void WritesAnEllipseZoneAsItsCentreAndRadius()
        {
            // The record holds only the blob's id; the ellipse itself is read back from the Blobs
            // section, whose hex text has two characters per byte.
            uint id = BitConverter.ToUInt32(Write(Layout("Zone", "Points"), 0x420), 0);

            // Zone 0x420 at 100,100 has its centre at 0,0 and its rim at 20,10.
            string blob = TestHost.ExportRepository().Element("Blobs").Elements().Single(b => (string)b.Attribute("Id") == "0x" + id.ToString("X8")).Value;
            byte[] bytes = Enumerable.Range(0, blob.Length / 2).Select(i => Convert.ToByte(blob.Substring(2 * i, 2), 16)).ToArray();
            // The radius is the distance to the rim: sqrt(20² + 10²) = sqrt(500), about 22.36. The
            // centre is written as the zone's own 100,100.
            Assert.Equal(new[] { 100f, 100f, (float)Math.Sqrt(500) }, Enumerable.Range(0, 3).Select(i => BitConverter.ToSingle(bytes, 4 * i)));
        }

        [Fact]
        public void WritesTextsAndReferenceListsAsIds()
        {
            byte[] record = Write(Layout("Entity", "Text", "Name", "Attachments"), 0x100);

            // The 13 bytes are two 4-byte text ids for Text and Name and the 5-byte list reference
            // for Attachments.
            Assert.Equal(13, record.Length);
            Assert.Equal("Keeps the light.", Repository.GetText(BitConverter.ToUInt32(record, 0)));
            // Registering the same string again returns the id already written in the record.
            Assert.Equal(ExportDataHelper.RegisterString("Keeps the light."), BitConverter.ToUInt32(record, 0));
            Assert.Equal("Keeper", Repository.GetText(BitConverter.ToUInt32(record, 4)));
            Assert.Equal(new[] { "0x00000101" }, ListAt(record, 8));
        }

        [Fact]
        public void WritesEachTraitOfATemplate()
        {
            var layout = Layout("Character", "Stats.Health", "Stats.Speed", "Stats.Title", "Stats.Brave", "Stats.Mood", "Stats.Home", "Stats.Items");

            byte[] record = Write(layout, 0x100);

            // The 21 bytes are Health 1, Speed float 4, Title text id 4, Brave 1, Mood 1, Home
            // reference 5 and Items list 5, in the order the traits were added.
            Assert.Equal(21, record.Length);
            Assert.Equal(255, record[0]);
            Assert.Equal(1.5f, BitConverter.ToSingle(record, 1));
            Assert.Equal("Keeper of the light", Repository.GetText(BitConverter.ToUInt32(record, 5)));
            // Bytes 9 and 10 hold Brave 1 and Mood 5. Bytes 11 to 15 hold the Home reference to
            // 0x400 with its set flag.
            Assert.Equal(new byte[] { 1, 5, 0x00, 0x04, 0x00, 0x00, 1 }, record.Skip(9).Take(7));
            Assert.Equal(new[] { "0x00000101" }, ListAt(record, 16));

            record = Write(layout, 0x101);
            Assert.Equal(100, record[0]);
            Assert.Equal("Nobody", Repository.GetText(BitConverter.ToUInt32(record, 5)));
            // Model 0x101 has Brave and Mood at 0 and the same Home, but no items, so its list
            // reference is the empty FFFFFFFF00.
            Assert.Equal(new byte[] { 0, 0, 0x00, 0x04, 0x00, 0x00, 1, 0xFF, 0xFF, 0xFF, 0xFF, 0 }, record.Skip(9));
        }
    }
}
