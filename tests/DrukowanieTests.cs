/*
 * Drives the label printing job as the ERP would and reads back the jobs a printer queue saved.
 * Each test first sets the selected parcels and user parameters, snapshots the queue's files, runs
 * the job and then waits for the new files.
 */
using System.IO;
using System.Windows.Forms;
using PELSANIA.RALSAVEL.Paczki.Core;
using Xunit;

namespace Paczki.Tests
{
    public class DrukowanieTests
    {
        private static string Drukuj()
        {
            // Every id argument is "1", the company, user and object the test data is set up for;
            // "" from the job means no error.
            return ExportedFunc.PaczkiPobierzEtykieteIDrukuj(Stanowisko.Polaczenie, "1", "1", "1", "1", "1");
        }

        [Fact]
        public void EtykietyZplIdaNaDrukarkeTermiczna()
        {
            Stanowisko.Zaznacz(3, 4);
            Stanowisko.UstawParametr("DrukTermEtykPaczek", "Termiczna");
            Stanowisko.Sql("update AUK_PACZKA_PARAMETRY set WARTOSC = 'Nie' where KOD_PARAMETRU = 'SHIPXZbiorczeEtykiety'");
            // Taken before the job so Wydruki counts only the files this run adds.
            string[] przed = Stanowisko.Pliki("Termiczna");

            Assert.Equal("", Drukuj());
            // With combined ShipX labels off, parcels 3 and 4 arrive as two separate jobs, in that
            // order.
            Assert.Equal(new[] { Stanowisko.Etykieta(3), Stanowisko.Etykieta(4) }, Stanowisko.Wydruki("Termiczna", przed, 2));
        }

        [Fact]
        public void EtykietyPdfIdaNaDrukarkeRaportu()
        {
            Stanowisko.Zaznacz(1);
            string[] przed = Stanowisko.Pliki("Biurowa");

            Assert.Equal("", Drukuj());
            Assert.Equal(Stanowisko.Etykieta(1), Stanowisko.Wydruki("Biurowa", przed, 1)[0]);
        }

        [Fact]
        public void NiedostepnaDrukarkaZwracaKomunikat()
        {
            Stanowisko.Zaznacz(5);
            Stanowisko.UstawParametr("DrukTermEtykPaczek", "Nieznana");

            // An unknown thermal printer makes the job return a message that names the configured
            // printer.
            Assert.StartsWith("Drukarka wprowadzona w konfiguracji użytkownika [Nieznana] nie jest dostępna.", Drukuj());
        }

        [Fact]
        public void BezZaznaczonychPaczekPokazujeKomunikat()
        {
            Stanowisko.Zaznacz();
            using (var o = new Stanowisko.Odpowiedz(DialogResult.OK))
            {
                Assert.Equal("", Drukuj());
                // With no parcels selected, exactly one modal window opens and is answered, and
                // the job still returns "".
                Assert.Equal(1, o.Odpowiedzi);
            }
        }

        [Fact]
        public void PlikOtwartyDoOdczytuIdzieNaDrukarke()
        {
            string plik = Path.Combine(Stanowisko.NowyFolder(), "etykieta.zpl");
            File.WriteAllBytes(plik, Stanowisko.Etykieta(3));
            string[] przed = Stanowisko.Pliki("Termiczna");

            // The label file is held open for reading with read sharing, so sending it must still
            // succeed.
            using (new FileStream(plik, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.True(RawPrinterHelper.SendFileToPrinter("Termiczna", plik));
            Assert.Equal(Stanowisko.Etykieta(3), Stanowisko.Wydruki("Termiczna", przed, 1)[0]);
        }

        [Fact]
        public void TekstNaNieznanaDrukarkeNieJestWydrukowany()
        {
            Assert.False(RawPrinterHelper.SendStringToPrinter("Nieznana", "^XA^FDtest^FS^XZ"));
        }
    }
}
