using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Paczki.Tests
{
    /// <summary>
    /// The ERP's side of a test: company 1, user 1 in object 1 of the stand-in's demo data, SQL
    /// straight to the stand-in, and answers to the modal boxes that a job opens.
    /// </summary>
    internal static class Stanowisko
    {
        public const string Polaczenie = "Server=127.0.0.1,1433;User ID=paczki;Password=paczki";

        public static object Sql(string sql, params object[] wartosci)
        {
            using (SqlConnection cn = new SqlConnection(Polaczenie))
            using (SqlCommand cmd = new SqlCommand(sql, cn))
            {
                for (int i = 0; i < wartosci.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, wartosci[i]);
                cn.Open();
                return cmd.ExecuteScalar();
            }
        }

        public static void Zaznacz(params int[] paczki)
        {
            Sql("delete from ZAZNACZONE where ID_SESJI = 1");
            foreach (int id in paczki)
                Sql("insert into ZAZNACZONE (ID, ID_SESJI) values (@p0, 1)", id);
        }

        public static void UstawParametr(string kod, string wartosc)
        {
            Sql("update PARAM_KONF set WARTOSC = @p1 where TYP = 'u' and ID_OBIEKTU = 1 and KOD = @p0", kod, wartosc);
        }

        public static byte[] Etykieta(int idPaczki)
        {
            return (byte[])Sql("select ETYKIETA from AUK_PACZKA where ID_PACZKI = @p0", idPaczki);
        }

        /// <summary>
        /// Waits until the printer stand-in behind the CUPS queue has saved ile jobs that were not
        /// in przed, and returns their bytes in the order they came.
        /// </summary>
        public static List<byte[]> Wydruki(string drukarka, string[] przed, int ile)
        {
            for (int i = 0; i < 100; i++)
            {
                string[] nowe = Pliki(drukarka).Except(przed).OrderBy(f => f).ToArray();
                if (nowe.Length >= ile)
                    return nowe.Select(File.ReadAllBytes).ToList();
                System.Threading.Thread.Sleep(200);
            }
            throw new TimeoutException("drukarka " + drukarka + " nie dostała " + ile + " wydruków");
        }

        public static string[] Pliki(string drukarka)
        {
            return Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "run", "drukarki", drukarka));
        }

        public static string NowyFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "paczki-testy", Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// While it lives, every modal window that opens on this thread is closed with the given
        /// result; Odpowiedzi counts them.
        /// </summary>
        public sealed class Odpowiedz : IDisposable
        {
            private readonly Timer timer = new Timer { Interval = 200 };
            public int Odpowiedzi { get; private set; }

            public Odpowiedz(DialogResult odpowiedz)
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form okno in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    {
                        Odpowiedzi++;
                        okno.DialogResult = odpowiedz;
                    }
                };
                timer.Start();
            }

            public void Dispose()
            {
                timer.Dispose();
            }
        }
    }
}
