/*
 * Checks the pickup point import of every operator, and that the ShipX import reads all its pages.
 */
using System.Windows.Forms;
using PELSANIA.RALSAVEL.Paczki.Core;
using Xunit;

namespace Paczki.Tests
{
    public class PunktyTests
    {
        [Fact]
        public void PunktyWszystkichOperatorowZapisaneRaz()
        {
            // ShipX 5 (stubs/shipx_points.json), RUCH 3, POCZTAPOL 2, APACZKA: DPD 2, UPS 1, PWR 2.
            using (var o = new Stanowisko.Odpowiedz(DialogResult.OK))
            {
                Assert.Equal("15", ExportedFunc.PaczkiPobierzPunktyOdbioru(Stanowisko.Polaczenie, "1"));
                // A second import still returns 15 and asks nothing, because each carrier's rows
                // are replaced rather than added to.
                Assert.Equal("15", ExportedFunc.PaczkiPobierzPunktyOdbioru(Stanowisko.Polaczenie, "1"));
                Assert.Equal(0, o.Odpowiedzi);
            }
            Assert.Equal(15L, Stanowisko.Sql("select count(distinct kod_operatora || przewoznik || kod_punktu) from auk_paczkomaty"));
            // The distinct count equals the row count, so no point is stored twice.
            Assert.Equal(15L, Stanowisko.Sql("select count(*) from auk_paczkomaty"));
            Assert.Equal("Świętojańska 9", Stanowisko.Sql("select ulica from auk_paczkomaty where przewoznik = 'PWR' and kod_punktu = 'PWR-7'"));
        }

        [Fact]
        public void ShipXPobieraWszystkieStrony()
        {
            // Built with 2 and the connection; this import must fetch all 5 points, leave no error
            // text and store 5 rows under SHIPX.
            RestRequester api = new RestRequester(2, Stanowisko.Polaczenie);
            using (new Stanowisko.Odpowiedz(DialogResult.OK))
                api.CallApi();

            Assert.Equal("", api.Blad);
            Assert.Equal(5, api.IloscPobranych);
            Assert.Equal(5L, Stanowisko.Sql("select count(*) from auk_paczkomaty where kod_operatora = 'SHIPX'"));
        }
    }
}
