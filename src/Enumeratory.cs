/*
 * Nests an enum that gives three parcel operators the fixed numeric values 0, 1 and 2.
 */
namespace PELSANIA.RALSAVEL.Paczki.Core
{
    public class Enumeratory
    {
        public enum OperatorzyPrzesylek
        {
            PACZKOMATY = 0,
            APACZKA = 1,
            RUCH = 2
        };
    }
}
