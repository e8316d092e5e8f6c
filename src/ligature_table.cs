/*
 * One ligature: the substitute glyph and its full component sequence, first glyph included.
 */
namespace PdfSharp
{
    class ligature_table
    {
        public ushort offset;
        public ushort lig_substitute, comp_count;
        public ushort[] components;
    }
}
