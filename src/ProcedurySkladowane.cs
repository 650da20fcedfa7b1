/*
 * Runs stored procedures, scalar functions and text queries against SQL Server for the ids held in
 * the shared AppContext. Each method builds its own SqlConnection from Context.ConnectionBuilder,
 * adds company, user or object ids from Context as parameters, and copies output parameters or the
 * scalar into its result. Nothing is cached between calls, so the methods can be called in any
 * order. Exceptions inside the methods are caught and yield a default such as null, an empty
 * string or 0; some methods also show the message in a MessageBox or return it as text.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

namespace PELSANIA.RALSAVEL.Paczki.Core
{
    /// <summary>
    /// Keeps only the context, and every method reads IdFirmy, IdUzytkownika, IdObiektu, KodUzycia
    /// and the connection string from it at call time, so changes to the context apply to later
    /// calls.
    /// </summary>
    class ProcedurySkladowane
    {

        Common.Context.AppContext Context { get; set; }

        public ProcedurySkladowane(Common.Context.AppContext context)
        {
            this.Context = context;
        }

        /// <summary>
        /// The out values are preset to null and an empty string, so after an exception or a NULL
        /// output the caller gets those values instead of an error.
        /// </summary>
        public void PobierzEtykiete(int idPaczki, out byte[] paczka, out string format)
        {
            paczka = null;
            format = "";

            try
            {
                using (SqlConnection cn = new SqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("AUK_PobierzEtykiete", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // 60 * 60 * 4 is 14400 seconds, a four-hour limit. The same value is set
                        // on every command here except the one in
                        // PobierzDomyslnaDrukarkeDlaRaportu.
                        cmd.CommandTimeout = 60 * 60 * 4;

                        cmd.Parameters.Add("@id_paczki", SqlDbType.Int).Value = idPaczki;
                        cmd.Parameters.Add("@id_firmy", SqlDbType.Int).Value = this.Context.IdFirmy;
                        cmd.Parameters.Add("@id_uzytkownika", SqlDbType.Int).Value = this.Context.IdUzytkownika;
                        // Size -1 maps to varbinary(max), so the output is returned whatever its
                        // length; @formatEtykiety is limited to 10 characters.
                        SqlParameter p = new SqlParameter("@paczka", SqlDbType.VarBinary, -1);
                        p.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(p);
                        SqlParameter f = new SqlParameter("@formatEtykiety", SqlDbType.VarChar, 10);
                        f.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(f);

                        cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                        cn.Open();
                        cmd.ExecuteNonQuery();

                        // Casting DBNull to byte[] would throw, so a NULL output leaves paczka
                        // null instead.
                        if(cmd.Parameters["@paczka"].Value != DBNull.Value)
                        {
                            paczka = (byte[])(cmd.Parameters["@paczka"].Value);
                        }
                        if (cmd.Parameters["@formatEtykiety"].Value != DBNull.Value)
                        {
                            format = cmd.Parameters["@formatEtykiety"].Value.ToString();
                        }
                        
                        cn.Close();
                        cn.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public byte[] PobierzProtokolOdbioru(out string error)
        {
            byte[] result = null;
            error = string.Empty;

            try
            {
                using (SqlConnection cn = new SqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("AUK_PobierzProtokolOdbioru", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandTimeout = 60 * 60 * 4;

                        cmd.Parameters.Add("@kod_operatora", SqlDbType.VarChar, 30).Value = "";
                        cmd.Parameters.Add("@id_obiektu", SqlDbType.Int).Value = this.Context.IdObiektu;
                        cmd.Parameters.Add("@id_firmy", SqlDbType.Int).Value = this.Context.IdFirmy;
                        cmd.Parameters.Add("@id_uzytkownika", SqlDbType.Int).Value = this.Context.IdUzytkownika;
                        cmd.Parameters.Add("@kod_uzycia", SqlDbType.Int).Value = this.Context.KodUzycia;
                        SqlParameter p1 = new SqlParameter("@protokol", SqlDbType.VarBinary, -1);
                        p1.Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(p1);
                        
                        cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                        cn.Open();
                        cmd.ExecuteNonQuery();
                        
                        if(cmd.Parameters["@protokol"].Value != DBNull.Value)
                        {
                            result = ((byte[])cmd.Parameters["@protokol"].Value);
                        }
                        cn.Close();
                        cn.Dispose();
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Counts AUK_PACZKA rows that have a ZAZNACZONE row with the same ID and with ID_SESJI
        /// equal to the user id. Zero is returned both when no rows match and when the query fails.
        /// </summary>
        public int SprawdzIleZaznaczonych()
        {
            int result = 0;

            try
            {
                using (SqlConnection cn = new SqlConnection())
                {
                    // with (nolock) reads without waiting on locks, so the count can include rows
                    // written by transactions that have not yet committed.
                    using (SqlCommand cmd = new SqlCommand("select count(*) from AUK_PACZKA p with (nolock) inner join ZAZNACZONE z on z.ID = p.ID_PACZKI and z.ID_SESJI = @id_uzytkownika", cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 60 * 60 * 4;

                        cmd.Parameters.Add("@id_uzytkownika", SqlDbType.Int).Value = this.Context.IdUzytkownika;

                        cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                        cn.Open();
                        result = Convert.ToInt32(cmd.ExecuteScalar());
                        cn.Close();
                        cn.Dispose();
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return 0;
            }

        }

        /// <summary>
        /// Reads the scalar function's value for the company in Context. A NULL becomes an empty
        /// string through DBNull's ToString, which is the same value returned on error.
        /// </summary>
        public string PobierzParametr(string kodParametru)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection cn = new SqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("select dbo.KS_PodajWartoscParamPaczek(@id_firmy, @kod_parametru)", cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 60 * 60 * 4;

                        cmd.Parameters.Add("@id_firmy", SqlDbType.Int).Value = this.Context.IdFirmy;
                        cmd.Parameters.Add("@kod_parametru", SqlDbType.VarChar, 30).Value = kodParametru;

                        cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                        cn.Open();
                        result = cmd.ExecuteScalar().ToString();
                        cn.Close();
                        cn.Dispose();
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the result set of KS_ListaPaczekDoPobraniaEtykiety for the current user and
        /// object. On failure the message is shown and null is returned, so callers must check for
        /// null.
        /// </summary>
        public DataTable ListaZaznaczonychPaczekDoSynchronizacji()
        {
            try
            {
                SqlConnection cn = new SqlConnection(this.Context.ConnectionBuilder.ToString());
                cn.Open();

                DataTable dt = new DataTable();
                
                using (SqlCommand cmd = new SqlCommand("KS_ListaPaczekDoPobraniaEtykiety", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 60 * 60 * 4;

                    cmd.Parameters.Add("@id_uzytkownika", SqlDbType.Int).Value = this.Context.IdUzytkownika;
                    cmd.Parameters.Add("@id_obiektu", SqlDbType.Int).Value = this.Context.IdObiektu;

                    // DataTable.Load reads the whole result set before the command is disposed, so
                    // the table stays usable after the connection closes.
                    dt.Load(cmd.ExecuteReader());
                }

                cn.Close();
                cn.Dispose();

                return dt;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// ISNULL turns a NULL tryb_testowy into 0. When no row exists, ExecuteScalar returns null,
        /// which Convert.ToInt32 also maps to 0, and errors give 0 as well.
        /// </summary>
        public int SprawdzTrybTestowy()
        {
            int result = 0;

            try
            {
                using (SqlConnection cn = new SqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("select ISNULL(tryb_testowy,0) from auk_paczka_operatorzy with (nolock) where kod_operatora = 'SHIPX'", cn))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandTimeout = 60 * 60 * 4;

                        cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                        cn.Open();
                        result = Convert.ToInt32(cmd.ExecuteScalar());
                        cn.Close();
                        cn.Dispose();
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs AUK_SynchronizujListePaczkomatow and then counts the auk_paczkomaty rows for the
        /// same kod_operatora on the same open connection, so the count reflects what the procedure
        /// left behind. The result is that count, or 0 if anything fails before the count is read.
        /// </summary>
        public int SynchronizujListePaczkomatow(string kodOperatora )
        {
            int result=0;
            try
            {
                SqlConnection cn = new SqlConnection();
                cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                cn.Open();

                using (SqlCommand cmd = new SqlCommand("AUK_SynchronizujListePaczkomatow", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 60 * 60 * 4;
                    cmd.Parameters.Add("@id_firmy", SqlDbType.Int).Value = this.Context.IdFirmy;
                    cmd.Parameters.Add("@kod_operatora", SqlDbType.VarChar, 30).Value = kodOperatora;

                    cmd.ExecuteNonQuery();
                }

                using (SqlCommand cmd = new SqlCommand("select count(*) from auk_paczkomaty with (nolock) where kod_operatora = @kod_operatora", cn))
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = 60 * 60 * 4;
                    cmd.Parameters.Add("@kod_operatora", SqlDbType.VarChar, 30).Value = kodOperatora;
                    result = Convert.ToInt32(cmd.ExecuteScalar());
                }

                cn.Close();
                cn.Dispose();
                return result;
            }
            catch (Exception)
            {
                return result;
            }
        }
        
        public string SynchronizujListePunktowApaczka(string kodOperatora)
        {
            string result = "";
            try
            {
                SqlConnection cn = new SqlConnection();
                cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                cn.Open();

                using (SqlCommand cmd = new SqlCommand("AUK_aPaczka_points", cn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 60 * 60 * 4;
                    cmd.Parameters.Add("@id_firmy", SqlDbType.Int).Value = this.Context.IdFirmy;
                    cmd.Parameters.Add("@kod_operatora", SqlDbType.VarChar, 30).Value = kodOperatora;

                    SqlParameter p = new SqlParameter("@punkty", SqlDbType.VarChar, -1);
                    p.Direction = ParameterDirection.Output;
                    cmd.Parameters.Add(p);

                    cmd.ExecuteNonQuery();
                    result = cmd.Parameters["@punkty"].Value.ToString();
                }
                cn.Close();
                return result;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Reads the value stored under scope 'u' for the current user, the given code and the
        /// company. isnull turns a missing value into an empty string, which is also the value
        /// returned on error.
        /// </summary>
        public string PodajParametrUzytkownikaMag(string kodParametru)
        {
            string result = string.Empty;
            try
            {
                using (SqlConnection cn = new SqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("select isnull(dbo.AP_Func_PobierzParamKonf('u',@id_uzytkownika, @kod_parametru ,@id_firmy),'')", cn))
                    {
                        cmd.CommandType = CommandType.Text;

                        cmd.Parameters.Add("@id_uzytkownika", SqlDbType.Int).Value = this.Context.IdUzytkownika;
                        cmd.Parameters.Add("@kod_parametru", SqlDbType.VarChar, 20).Value = kodParametru;
                        cmd.Parameters.Add("@id_firmy", SqlDbType.Int).Value = this.Context.IdFirmy;

                        cmd.CommandTimeout = 60 * 60 * 4;

                        cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                        cn.Open();
                        result = cmd.ExecuteScalar().ToString();
                        cn.Close();
                        cn.Dispose();
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes with the same scope 'u', user id and company that PodajParametrUzytkownikaMag
        /// reads with. Any failure is swallowed, and the caller gets no signal.
        /// </summary>
        public void ZapiszParametrUzytkownikaMag(string kodParametru, string wartosc)
        {
            try
            {
                using (SqlConnection cn = new SqlConnection())
                {
                    using (SqlCommand cmd = new SqlCommand("RM_ZapiszParamKonf", cn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;

                        cmd.Parameters.Add("@typ", SqlDbType.Char, 1).Value = "u";
                        cmd.Parameters.Add("@idobiektu", SqlDbType.Int).Value = this.Context.IdUzytkownika;
                        cmd.Parameters.Add("@kod", SqlDbType.VarChar, 20).Value = kodParametru;
                        cmd.Parameters.Add("@wartosc", SqlDbType.VarChar, 200).Value = wartosc;
                        cmd.Parameters.Add("@id_firmy", SqlDbType.Int).Value = this.Context.IdFirmy;

                        cmd.CommandTimeout = 60 * 60 * 4;

                        cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                        cn.Open();
                        cmd.ExecuteNonQuery();
                        cn.Close();
                        cn.Dispose();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The result is null when the lookup fails (after an error box), an empty string when no
        /// row exists or DRUKARKA is NULL, and the stored value otherwise.
        /// </summary>
        public string PobierzDomyslnaDrukarkeDlaRaportu(string _IDRaportu)
        {
            string result = null;
            SqlDataReader dr = null;

            try
            {
                using (SqlConnection cn = new SqlConnection())
                {
                    SqlCommand cmd = new SqlCommand("select top 1 DRUKARKA from INTER_RAPORT_UZYTKOWNIK with(nolock) where ID_UZYTKOWNIKA = @id_uzytkownika and ID_RAPORTU = @id_raportu", cn);
                    cmd.Parameters.Add("@id_uzytkownika", SqlDbType.Int).Value = this.Context.IdUzytkownika;
                    // The string id goes into an int parameter and is converted when the command
                    // runs, so a non-numeric id fails at ExecuteReader and ends up in the catch.
                    cmd.Parameters.Add("@id_raportu", SqlDbType.Int).Value = _IDRaportu;
                    
                    cn.ConnectionString = this.Context.ConnectionBuilder.ToString();
                    cn.Open();

                    dr = cmd.ExecuteReader();

                    // Because of top 1, this loop reads at most one row.
                    while(dr.Read())
                    {
                        result = dr[0].ToString();
                    }
                    if (result == null)
                        result = String.Empty;


                    cn.Close();
                    cn.Dispose();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd pobrania danych z bazy:\r\n" + ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }

    }
}
