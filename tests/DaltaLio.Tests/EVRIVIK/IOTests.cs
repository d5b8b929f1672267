using System.IO;
using System.Text;
using EVRIVIK.IO;
using Xunit;

namespace DaltaLio.Tests.EVRIVIK
{
    public class IOTests
    {
        [Fact]
        public void Text_saved_to_a_binary_file_reads_back_and_empty_text_leaves_an_empty_file()
        {
            string file = Path.GetTempFileName();
            try
            {
                TextIO.ToBinaryFile(file, "Zo\u00eb\u20ac", Encoding.Unicode);
                Assert.Equal(8, new FileInfo(file).Length);
                Assert.Equal("Zo\u00eb\u20ac", TextIO.FromBinaryFile(file, Encoding.Unicode));

                TextIO.ToBinaryFile(file, "", Encoding.Unicode);
                Assert.Equal(0, new FileInfo(file).Length);
                Assert.Equal("", TextIO.FromBinaryFile(file, Encoding.Unicode));
            }
            finally { File.Delete(file); }
        }
    }
}
