// Stand-in for href.Utils.EncodingTools, a helper that opens a text file in the encoding it
// guesses from the content. Only OpenTextFile is here: a byte order mark decides, otherwise
// content that is valid UTF-8 is read as UTF-8 and anything else as Windows-1252.
using System.IO;
using System.Text;

namespace href.Utils
{
    public static class EncodingTools
    {
        public static StreamReader OpenTextFile(string file)
        {
            Encoding encoding = Encoding.GetEncoding(1252);
            try
            {
                new UTF8Encoding(false, true).GetString(File.ReadAllBytes(file));
                encoding = new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
            }
            return new StreamReader(file, encoding, true);
        }
    }
}
