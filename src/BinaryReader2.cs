using System.IO;

namespace PdfSharp
{
    /// <summary>
    /// Reads OpenType data, whose integers are big-endian. ReadChars(4) reads a tag.
    /// </summary>
    class BinaryReader2 : BinaryReader
    {
        public BinaryReader2(Stream input) : base(input)
        {
        }

        public override ushort ReadUInt16()
        {
            byte[] b = ReadBytes(2);
            if (b.Length < 2)
            {
                throw new EndOfStreamException();
            }
            return (ushort)((b[0] << 8) | b[1]);
        }

        public override uint ReadUInt32()
        {
            return ((uint)ReadUInt16() << 16) | ReadUInt16();
        }
    }
}
