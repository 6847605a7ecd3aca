using System;
using System.Text;
using Solrovex.BinarySerialization;
using Solrovex.Cloning;
using Solrovex.Kernel;
using Solrovex.Kernel.Cloning;
using Solrovex.Kernel.Serialization;
using Solrovex.XmlSerialization;
using Xunit;

namespace Solrovex.Tests
{
    public class Note : IDocument, IPortableType
    {
        [Serialize] public string Text { get; set; }
        /// <summary>
        /// The first note leaves Data null; the round trip compares Data only where it was set.
        /// </summary>
        [Serialize(MustBeDeserialized = false)] public byte[] Data { get; set; }
    }

    public class Notes : GenericList<Note>
    {
    }

    public class Folder : IDocument, IPortableType
    {
        [Serialize] public Locator Locator { get; set; }
        [Serialize] public Note Cover { get; set; }
        /// <summary>
        /// Initialised here, so Notes.Add works on a newly made Folder.
        /// </summary>
        [Serialize(ListItemName = "Note")] public Notes Notes { get; set; } = new Notes();
        /// <summary>
        /// Left out of hash serialization; the hash test changes only this property and expects
        /// equal bytes.
        /// </summary>
        [Serialize(HashSerialization = HashSerializations.DoNotSerialize)] public string Comment { get; set; }

        public static Folder Sample()
        {
            // A 16-byte locator. Cover data holds both 0 and 255, the ends of the byte range.
            var folder = new Folder { Locator = new Locator(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }), Cover = new Note { Text = "cover", Data = new byte[] { 0, 255, 7 } }, Comment = "c" };
            folder.Notes.Add(new Note { Text = "first" });
            folder.Notes.Add(new Note { Text = "second", Data = new byte[] { 9 } });
            return folder;
        }
    }

    public class KernelTests
    {
        static KernelTests() => TestSetup.Init();

        private static void AssertSame(Folder folder)
        {
            // A fresh sample gives the expected values, since the folder under test has been
            // through a serializer.
            var expected = Folder.Sample();
            Assert.Equal(expected.Locator.Value, folder.Locator.Value);
            Assert.Equal("cover", folder.Cover.Text);
            Assert.Equal(expected.Cover.Data, folder.Cover.Data);
            Assert.Equal(2, folder.Notes.Count);
            Assert.Equal("second", folder.Notes[1].Text);
            Assert.Equal(new byte[] { 9 }, folder.Notes[1].Data);
        }

        [Fact]
        public void BinaryAndXmlSerializersWriteAndReadBack()
        {
            var binary = new BinarySerializer(new Utf8()).SaveToBuffer(Folder.Sample(), "Folder");
            AssertSame((Folder)new BinaryDeserializer(new Utf8()).LoadFromBuffer(binary, typeof(Folder)));
            var xml = new XmlSerializer(new Utf8()).SaveToBuffer(Folder.Sample(), "Folder");
            AssertSame((Folder)new XmlDeserializer(new Utf8()).LoadFromBuffer(xml, typeof(Folder)));
        }

        [Fact]
        public void HashSerializationFollowsContentOnly()
        {
            var hashSerializer = new BinaryHashSerializer(new Utf8(), true);
            var hash = hashSerializer.SaveToBuffer(Folder.Sample(), "Folder");
            var other = Folder.Sample();
            other.Comment = "not hashed";
            // Comment is not hashed, so changing it must leave the bytes equal; changing a note's
            // text must not.
            Assert.Equal(hash, hashSerializer.SaveToBuffer(other, "Folder"));
            other.Notes[0].Text = "changed";
            Assert.NotEqual(hash, hashSerializer.SaveToBuffer(other, "Folder"));
        }

        private class Holder
        {
            public Note Copied;
            /// <summary>
            /// Copied by reference because of the attribute. Keeper is kept by reference because
            /// its type is IUnclonable.
            /// </summary>
            [Unclonable] public Note Shared;
            public Keeper Kept;
            public Holder Self;
        }

        private class Keeper : IUnclonable
        {
        }

        [Fact]
        public void DeepCopiesAllButUnclonables()
        {
            var holder = new Holder { Copied = new Note { Text = "a", Data = new byte[] { 1 } }, Shared = new Note(), Kept = new Keeper() };
            // A cycle back to the holder. Deep must point the copy's Self at the copy rather than
            // recurse without end.
            holder.Self = holder;
            var copy = holder.Deep();
            Assert.NotSame(holder.Copied, copy.Copied);
            Assert.NotSame(holder.Copied.Data, copy.Copied.Data);
            Assert.Equal("a", copy.Copied.Text);
            Assert.Same(holder.Shared, copy.Shared);
            Assert.Same(holder.Kept, copy.Kept);
            Assert.Same(copy, copy.Self);
        }

        [Fact]
        public void TextValidationRefusesBadText()
        {
            // The control character is refused by throwing.
            Assert.Throws<ValidationException>(() => ValidationUtils.Text("bad\u0001name", -1, -1, TextValidations.EntityName, "name"));
            // With the last argument false, a failure comes back as a non-null result instead of
            // an exception. The space is not among the allowed characters.
            Assert.NotNull(ValidationUtils.Text("a b", -1, -1, TextValidations.Letters | TextValidations.Digits, "x", null, null, false));
            // Null means the text passed every allowed class.
            Assert.Null(ValidationUtils.Text("a_1 (b)", -1, -1, TextValidations.Letters | TextValidations.Digits | TextValidations.Space | TextValidations.Underscore | TextValidations.BracesAndParenthesis, "x"));
        }
    }
}
