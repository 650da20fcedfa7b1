using System.Data.SqlClient;

namespace PELSANIA.RALSAVEL.Common.Context
{
    /// <summary>
    /// What the ERP hands to every call: the database and who calls from where.
    /// </summary>
    public class AppContext
    {
        public SqlConnectionStringBuilder ConnectionBuilder { get; private set; }
        public int PrgKod { get; private set; }
        public int IdFirmy { get; private set; }
        public int IdUzytkownika { get; private set; }
        public int IdObiektu { get; private set; }
        public int KodUzycia { get; private set; }

        public AppContext(string connectionString, int idFirmy)
        {
            this.ConnectionBuilder = new SqlConnectionStringBuilder(connectionString);
            this.IdFirmy = idFirmy;
        }

        /// <summary>
        /// The third argument is passed as 0 by every caller and is not kept.
        /// </summary>
        public AppContext(string connectionString, int prgKod, int zarezerwowany, int idFirmy, int idUzytkownika, int idObiektu, int kodUzycia)
            : this(connectionString, idFirmy)
        {
            this.PrgKod = prgKod;
            this.IdUzytkownika = idUzytkownika;
            this.IdObiektu = idObiektu;
            this.KodUzycia = kodUzycia;
        }
    }
}
