/*
 * Checks that the pickup protocol download saves the stored protocol bytes into the configured
 * folder, after one question answered No.
 */
using System.IO;
using System.Windows.Forms;
using PELSANIA.RALSAVEL.Paczki.Core;
using Xunit;

namespace Paczki.Tests
{
    public class ProtokolTests
    {
        [Fact]
        public void ProtokolZapisanyWKatalogu()
        {
            string folder = Stanowisko.NowyFolder();
            Stanowisko.UstawParametr("PdfKatalog", folder);
            // The bytes the saved file must equal, read from the table the job takes them from.
            byte[] protokol = (byte[])Stanowisko.Sql("select PROTOKOL from STUB_PROTOKOL where ID_FIRMY = 1");

            using (var nie = new Stanowisko.Odpowiedz(DialogResult.No))
            {
                Assert.Equal("", ExportedFunc.PaczkiPobierzProtokolOdbioru(Stanowisko.Polaczenie, "1", "1", "1", "1", "1"));
                Assert.Equal(1, nie.Odpowiedzi);
            }
            string[] pliki = Directory.GetFiles(folder);
            Assert.Single(pliki);
            // The saved name begins with "Protokół - "; the rest of the name is not checked.
            Assert.StartsWith("Protokół - ", Path.GetFileName(pliki[0]));
            Assert.Equal(protokol, File.ReadAllBytes(pliki[0]));
        }
    }
}
