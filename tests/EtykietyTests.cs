/*
 * Checks where and under which names the label download job saves labels, and which of them it
 * prints. Each test instance gets a fresh folder as PdfKatalog, the thermal printer and combined
 * ShipX labels off; Pobierz runs the job while answering every modal window with the given result
 * and returns how many were answered.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELSANIA.RALSAVEL.Paczki.Core;
using Xunit;

namespace Paczki.Tests
{
    public class EtykietyTests
    {
        private readonly string folder = Stanowisko.NowyFolder();

        public EtykietyTests()
        {
            Stanowisko.UstawParametr("PdfKatalog", folder);
            Stanowisko.UstawParametr("DrukTermEtykPaczek", "Termiczna");
            Stanowisko.Sql("update AUK_PACZKA_PARAMETRY set WARTOSC = 'Nie' where KOD_PARAMETRU = 'SHIPXZbiorczeEtykiety'");
        }

        private static int Pobierz(DialogResult odpowiedz)
        {
            using (var o = new Stanowisko.Odpowiedz(odpowiedz))
            {
                // The job must return "" whatever the answers are.
                Assert.Equal("", ExportedFunc.PaczkiPobierzEtykiete(Stanowisko.Polaczenie, "1", "1", "1", "1", "1"));
                return o.Odpowiedzi;
            }
        }

        private byte[] Plik(string nazwa)
        {
            return File.ReadAllBytes(Path.Combine(folder, nazwa));
        }

        [Fact]
        public void EtykietaPdfZapisanaPoKontrahencieIPaczce()
        {
            Stanowisko.Zaznacz(1);
            // Each run asks one question; the second save of the same label gets a "1 - " prefix
            // instead of overwriting the first file.
            Assert.Equal(1, Pobierz(DialogResult.No));
            Assert.Equal(1, Pobierz(DialogResult.No));

            // PDF labels are named after the contractor and the parcel number.
            Assert.Equal(Stanowisko.Etykieta(1), Plik("Hurtownia Pod Lipą Sp. z o.o. - SHX000001.pdf"));
            Assert.Equal(Stanowisko.Etykieta(1), Plik("1 - Hurtownia Pod Lipą Sp. z o.o. - SHX000001.pdf"));
        }

        [Fact]
        public void EtykietaPocztyPolskiejNazwanaPoWysylce()
        {
            Stanowisko.Zaznacz(7);
            Pobierz(DialogResult.No);
            // This parcel's label is named after its shipment, not after the contractor and
            // parcel.
            Assert.Equal(Stanowisko.Etykieta(7), Plik("etykieta_zbiorcza_77 - 2026-12-10.pdf"));
        }

        [Fact]
        public void EtykietaZplZapisanaIWydrukowana()
        {
            Stanowisko.Zaznacz(5);
            string[] przed = Stanowisko.Pliki("Termiczna");
            // A single ZPL label asks nothing (0 answers), is saved as .zpl and goes to the
            // thermal printer.
            Assert.Equal(0, Pobierz(DialogResult.No));

            Assert.Equal(Stanowisko.Etykieta(5), Plik("Jan NowakSerwis - DPD000005.zpl"));
            Assert.Equal(Stanowisko.Etykieta(5), Stanowisko.Wydruki("Termiczna", przed, 1)[0]);
        }

        [Fact]
        public void GrupowoZbiorczaEtykietaShipX()
        {
            Stanowisko.Zaznacz(3, 4);
            // Combined ShipX labels on: answering Yes saves one file holding both labels
            // concatenated.
            Stanowisko.Sql("update AUK_PACZKA_PARAMETRY set WARTOSC = 'Tak' where KOD_PARAMETRU = 'SHIPXZbiorczeEtykiety'");
            string[] przed = Stanowisko.Pliki("Termiczna");
            Pobierz(DialogResult.Yes);
            Pobierz(DialogResult.Yes);

            byte[] zbiorcza = Stanowisko.Etykieta(3).Concat(Stanowisko.Etykieta(4)).ToArray();
            // The name uses today's short date in the current culture; the second run adds " (1)"
            // rather than replacing the file, and each run prints once.
            string nazwa = "etykieta_zbiorcza-" + DateTime.Now.ToShortDateString();
            Assert.Equal(zbiorcza, Plik(nazwa + ".zpl"));
            Assert.Equal(zbiorcza, Plik(nazwa + " (1).zpl"));
            Assert.Equal(new[] { zbiorcza, zbiorcza }, Stanowisko.Wydruki("Termiczna", przed, 2));
        }

        [Fact]
        public void GrupowoPoJednejEtykiecieNaPaczke()
        {
            Stanowisko.Zaznacz(2, 6);
            string[] przed = Stanowisko.Pliki("Termiczna");
            // Two parcels of different carriers with combined labels off: one question, then one
            // file per parcel, and only the ZPL label is printed.
            Assert.Equal(1, Pobierz(DialogResult.Yes));

            Assert.Equal(Stanowisko.Etykieta(2), Plik("Sklep Kowalski - SHX000002.pdf"));
            Assert.Equal(Stanowisko.Etykieta(6), Plik("Anna Wiśniewska - DPD000006.zpl"));
            Assert.Equal(Stanowisko.Etykieta(6), Stanowisko.Wydruki("Termiczna", przed, 1)[0]);
        }

        [Fact]
        public void GrupowoOdmowaNicNieZapisuje()
        {
            Stanowisko.Zaznacz(1, 2);
            Assert.Equal(1, Pobierz(DialogResult.No));
            // Answering No to the one question leaves the folder empty.
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
