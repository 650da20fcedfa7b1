/*
 * Exposes static methods marshalled as ANSI strings to a native caller, each rebuilding an
 * AppContext from a connection string and numeric ids passed as text, then working through
 * ProcedurySkladowane for data and user settings and Komunikaty for dialogs. One method
 * synchronises pickup points through RestRequester and the stored-procedure wrapper and returns a
 * count. The label methods read the selected parcel rows and fetch label bytes, either per parcel
 * or as one combined file, then write them to disk. PDF labels are opened or printed, and ZPL
 * files are sent raw to a thermal printer whose name is kept as a user setting. Results come back
 * as text: empty when nothing needs reporting, otherwise an error or printer message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using PELSANIA.RALSAVEL.Common.Context;
using PELSANIA.RALSAVEL.Common.Utils;
using PELSANIA.RALSAVEL.Paczki.UI;
using AppContext = PELSANIA.RALSAVEL.Common.Context.AppContext;

namespace PELSANIA.RALSAVEL.Paczki.Core
{
    public static class ExportedFunc
    {
        public const string _CoreTmpFolder = "45b55e09-8972-4754-8adb-09a006a274d0";
        //W ten sposób będzie wiadomo, że to wywołanie użytkownika wywołane z Paczek.
        public const string _KodRaportu = "150";

        /// <summary>
        /// Any format starting with "pdf" in any letter case gives ".pdf"; everything else, the
        /// empty string included, gives ".zpl". For example, "pdf" maps to ".pdf" and "zpl" to
        /// ".zpl". A null format throws at ToLower.
        /// </summary>
        private static string PodajFormatPliku(string formatEtykiety)
        {
            if (formatEtykiety.ToLower().StartsWith("pdf"))
                formatEtykiety = ".pdf";
            else
                formatEtykiety = ".zpl";
            return formatEtykiety;
        }

        /// <summary>
        /// idFirmy is converted before the try, so a non-numeric value throws instead of being
        /// returned as text. The result puts the summed count and api.Blad side by side with no
        /// separator. For example, counts 120, 30, 15 and 200 with an empty Blad give "365".
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string PaczkiPobierzPunktyOdbioru([MarshalAs(UnmanagedType.LPStr)] string connectionString, [MarshalAs(UnmanagedType.LPStr)] string idFirmy)
        {
            AppContext context;
            ProcedurySkladowane proc;
            RestRequester api;

            context = new AppContext(connectionString, Convert.ToInt32(idFirmy));
            proc = new ProcedurySkladowane(context);

            // Only the value 1 switches the API object into test mode; any other value leaves it
            // off.
            int trybTestowy = proc.SprawdzTrybTestowy();
            int ret1 = 0; //Paczkomat
            int ret2 = 0; //Ruch
            int ret3 = 0; //Poczta Polska
            // Unlike the other counters, ret4 is summed across every entry of the operator code
            // array.
            int ret4 = 0;

            string punktyApaczka = "";
            string[] operatorzyApaczka = new string[] { "INPOST", "UPS", "POCZTA", "DHL_PARCEL", "DPD", "PWR" };

            api = new RestRequester(500, context.ConnectionBuilder.ToString());
            if (trybTestowy == 1)
                api.TrybTestowy = true;
            else
                api.TrybTestowy = false;

            try
            {
                // ret1 must be read right after CallApi, before the loop below reuses the same API
                // object and its IloscPobranych.
                api.CallApi();

                ret1 = api.IloscPobranych;
                ret2 = proc.SynchronizujListePaczkomatow("RUCH");
                ret3 = proc.SynchronizujListePaczkomatow("POCZTAPOL");

                // Each code goes to the synchronisation procedure. The string it returns is handed
                // to the API object, whose IloscPobranych is then read and added to ret4.
                foreach (string item in operatorzyApaczka)
                {
                    punktyApaczka = proc.SynchronizujListePunktowApaczka(item);
                    api.PunktyApaczka(punktyApaczka);
                    ret4 += api.IloscPobranych;
                }
                return string.Format("{0}{1}", (ret1 + ret2 + ret3 + ret4), api.Blad);
            }
            catch (Exception ex)
            {
                // If the first API download already returned points, a later failure still reports
                // the count so far and API error instead of the exception text.
                if (ret1 > 0)
                    return string.Format("{0}{1}", (ret1 + ret2 + ret3 + ret4), api.Blad);
                else
                    return ex.Message;
            }
        }

        /// <summary>
        /// Zero selected rows do nothing and return empty. For several rows the user is first asked
        /// whether to fetch as a group, and declining also returns empty. Exceptions inside the try
        /// are shown in a message rather than returned, so the caller then gets an empty string.
        /// Only printer messages from SprawdzDrukarkeTermicznaIDrukuj reach the caller.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string PaczkiPobierzEtykiete([MarshalAs(UnmanagedType.LPStr)] string connectionString, [MarshalAs(UnmanagedType.LPStr)] string idFirmy, [MarshalAs(UnmanagedType.LPStr)] string idUzytkownika, [MarshalAs(UnmanagedType.LPStr)] string idObiektu, [MarshalAs(UnmanagedType.LPStr)] string prgKod, [MarshalAs(UnmanagedType.LPStr)] string kodUzycia)
        {
            RALSAVEL.Common.Utils.Utils RalsavelUtils = new RALSAVEL.Common.Utils.Utils();
            //tworzymy listę z plikami lub ścieżkami do nich
            List<string> pliki = new List<string>();
            AppContext context = new AppContext(connectionString, Convert.ToInt32(prgKod), 0, Convert.ToInt32(idFirmy), Convert.ToInt32(idUzytkownika), Convert.ToInt32(idObiektu), Convert.ToInt32(kodUzycia));
            Komunikaty Kom = new Komunikaty(context);
            ProcedurySkladowane proc = new ProcedurySkladowane(context);
            
            string sciezka = string.Empty;
            // Only the first selected row's trimmed operator code is checked. Only the parameter
            // value "Tak" selects the combined-file branch; any other value, or the default "Nie",
            // fetches one label per parcel.
            string shipXZbiorczeEtykiety = "Nie";
            string formatEtykiety = "";
            // Starts as the stored label folder setting and may be replaced by a folder the user
            // picks in SprawdzDostepnoscFolderu.
            string parametr = 
                proc.PodajParametrUzytkownikaMag("PdfKatalog");
            byte[] plik = null;
            int i = 0; //licznik paczek
            // Decides whether the user is offered to open the label folder; it reflects only the
            // most recent write.
            bool zapisPlikuEtykietyPowiodl = false;

            DataTable zaznaczone = proc.ListaZaznaczonychPaczekDoSynchronizacji();

            if (zaznaczone.Rows.Count > 0)
            {
                if (zaznaczone.Rows[0]["KOD_OPERATORA"].ToString().Trim() == "SHIPX")
                {
                    shipXZbiorczeEtykiety = proc.PobierzParametr("SHIPXZbiorczeEtykiety");
                }
            }

            try
            {
                if (zaznaczone.Rows.Count > 1)
                {
                    if (Kom.Pytanie("Czy chcesz grupowo pobrać etykiety dla zaznaczonych paczek?"))
                    {
                        #region Grupowo etykiety dla wielu paczek
                        if (shipXZbiorczeEtykiety == "Tak")
                        {
                            //Ścieżka jest potrzebna w przypadku ZPL
                            parametr = SprawdzDostepnoscFolderu(Kom, proc, parametr);
                            if (string.IsNullOrEmpty(parametr))
                                return string.Empty;

                            // Id 0 asks for a single file holding the labels of all selected
                            // parcels.
                            proc.PobierzEtykiete(0, out plik, out formatEtykiety);
                            if (plik == null)
                            {
                                if (zapisPlikuEtykietyPowiodl)
                                {
                                    if (Kom.Pytanie("Czy otworzyć folder z pobranymi etykietami?"))
                                        System.Diagnostics.Process.Start(parametr);
                                }
                                return string.Empty;
                            }

                            // The date separator depends on the culture; path separators in it are
                            // replaced by dashes.
                            sciezka =
                                parametr + @"\" + "etykieta_zbiorcza-" + DateTime.Now.ToShortDateString().Replace(@"\", "-").Replace("/", "-");
                            // Collisions add a counter before the extension. If
                            // "etykieta_zbiorcza-<date>.pdf" exists, the name
                            // "etykieta_zbiorcza-<date> (1).pdf" is tried next, then "(2)", and so
                            // on.
                            int j = 1;
                            while (File.Exists(sciezka + PodajFormatPliku(formatEtykiety)))
                            {
                                sciezka = parametr + @"\" + "etykieta_zbiorcza-" +
                                          DateTime.Now.ToShortDateString().Replace(@"\", "-").Replace("/", "-") + @" " + "(" + j + ")";
                                j++;
                            }
                            // The extension is appended only once a free base name is found,
                            // because the loop tests with the extension added separately.
                            sciezka += PodajFormatPliku(formatEtykiety);
                            zapisPlikuEtykietyPowiodl = ZapiszPlikEtykiety(sciezka, plik);
                            // A PDF file, or a file that could not be written, ends here with the
                            // offer to open the folder. Only an existing ZPL file continues to the
                            // printer.
                            if (formatEtykiety.ToLower().StartsWith("pdf") || !File.Exists(sciezka))
                            {
                                if (zapisPlikuEtykietyPowiodl)
                                {
                                    if (Kom.Pytanie("Czy otworzyć folder z pobranymi etykietami?"))
                                        System.Diagnostics.Process.Start(parametr);
                                }
                                return string.Empty;
                            }

                            pliki.Add(sciezka);
                            return SprawdzDrukarkeTermicznaIDrukuj(pliki, context);
                        }
                        else //Jeżeli parametr jest inny to pobrać jedna etykiete do paczki, zapisać je folderu tymczasowego i wyświetlić wszystkie
                        {
                            // Passed by ref to the save utility, which reports the final saved
                            // path through it; the variable is reused on every iteration.
                            string zapisanyPlik = string.Empty;
                            foreach (DataRow r in zaznaczone.Rows)
                            {
                                i += 1;
                                proc.PobierzEtykiete(Convert.ToInt32(r["ID_PACZKI"]), out plik, out formatEtykiety);
                                // A folder is only requested for PDF output and only when none is
                                // stored. ZPL labels go through the temp-file utility, which
                                // receives the folder-based name.
                                if (formatEtykiety.ToLower().StartsWith("pdf") && string.IsNullOrEmpty(parametr))
                                {
                                    parametr = SprawdzDostepnoscFolderu(Kom, proc, parametr);
                                    if (string.IsNullOrEmpty(parametr))
                                        return string.Empty;
                                }
                                // A stored folder that no longer exists is replaced, for this call
                                // only, by a temporary folder that TryToCreateTmpFolder builds
                                // from a new GUID and the user id. That folder is not saved as the
                                // setting.
                                if (formatEtykiety.ToLower().StartsWith("pdf") && !string.IsNullOrEmpty(parametr) &&
                                    !Directory.Exists(parametr))
                                    parametr = FileFolderTools.TryToCreateTmpFolder(Path.Combine(Guid.NewGuid().ToString(), idUzytkownika), null);

                                // The name is built from the label format as returned, so
                                // PodajFormatPliku inside UstalNazwePliku decides the extension.
                                sciezka = UstalNazwePliku(parametr, r["KONTRAHENT"].ToString(), r["NR_PACZKI"].ToString(), r["ID_PACZKI"].ToString(), formatEtykiety);
                                // A missing label stops the whole loop. Labels already saved or
                                // queued before it are still printed or offered.
                                if (plik == null)
                                    break;

                                if (formatEtykiety.ToLower().StartsWith("pdf"))
                                    zapisPlikuEtykietyPowiodl = ZapiszPlikEtykiety(sciezka, plik);
                                else
                                {
                                    // ZPL files are saved through the utility, which returns the
                                    // final path in zapisanyPlik; only files that exist are queued for
                                    // printing.
                                    if (RalsavelUtils.ZapiszPlikEtykietyTemp(sciezka, plik, PodajFormatPliku(formatEtykiety), ref zapisanyPlik))
                                        if (File.Exists(zapisanyPlik))
                                            pliki.Add(zapisanyPlik);
                                }
                            }                            
                            // Any queued ZPL file sends the run to the printer, and its message is
                            // returned; otherwise control falls through to the folder prompt.
                            if (pliki.Count > 0)
                                return SprawdzDrukarkeTermicznaIDrukuj(pliki, context);
                        }

                        // Process.Start with a folder path hands it to the shell, which opens the
                        // folder.
                        if (zapisPlikuEtykietyPowiodl)
                        {
                            if (Kom.Pytanie("Czy otworzyć folder z pobranymi etykietami?"))
                                System.Diagnostics.Process.Start(parametr);
                        }
                        return string.Empty;
                        #endregion
                    }
                }
                else if (zaznaczone.Rows.Count == 1)
                {
                    #region Pojedyncza etykieta
                    string zapisanyPlik = string.Empty;
                    string formatPliku = string.Empty;
                    proc.PobierzEtykiete(Convert.ToInt32(zaznaczone.Rows[0]["ID_PACZKI"]), out plik, out formatEtykiety);

                    // The format is reduced to "pdf" or "zpl", which PodajFormatPliku maps back to
                    // an extension when the name is built.
                    if (formatEtykiety.ToLower().StartsWith("pdf"))
                    {
                        formatPliku = "pdf";
                    }
                    else
                    {
                        formatPliku = "zpl";
                    }
                    // Runs for both formats and before plik is checked, so the user may be asked
                    // for a folder even when no label was returned.
                    parametr = SprawdzDostepnoscFolderu(Kom, proc, parametr);

                    if (plik != null)
                    {
                        // For the one operator code compared here, the name is built from
                        // "etykieta_zbiorcza_" plus ID_WYSLANE in place of the contractor and from
                        // DATA_NADANIA in place of the parcel number. Through UstalNazwePliku's
                        // third case this becomes the cleaned first part, " - ", the date text and
                        // the extension.
                        if (zaznaczone.Rows[0]["KOD_OPERATORA"].ToString() != "POCZTAPOL")
                        {
                            sciezka = UstalNazwePliku(parametr, zaznaczone.Rows[0]["KONTRAHENT"].ToString(), zaznaczone.Rows[0]["NR_PACZKI"].ToString(), zaznaczone.Rows[0]["ID_PACZKI"].ToString(), formatPliku);
                        }
                        else
                        {
                            sciezka = UstalNazwePliku(parametr, ("etykieta_zbiorcza_" + zaznaczone.Rows[0]["ID_WYSLANE"].ToString()), zaznaczone.Rows[0]["DATA_NADANIA"].ToString(), zaznaczone.Rows[0]["ID_PACZKI"].ToString(), formatPliku);
                        }
                        
                        //np. naklejki w formacie pdf - funkcja otwiera przeglądarkę z pobraną etykietą
                        if (formatPliku != "zpl")
                        {
                            // The utility reports the saved path through zapisanyPlik. The user is
                            // offered to open that file only when it exists.
                            if (RalsavelUtils.ZapiszPlikEtykietyTemp(sciezka, plik, formatPliku, ref zapisanyPlik))
                                if (File.Exists(zapisanyPlik))
                                    if (formatPliku != "zpl")
                                    {
                                        if (Kom.Pytanie("Czy otworzyć plik etykiety?"))
                                            System.Diagnostics.Process.Start(zapisanyPlik);
                                    }
                        }
                        else
                        {
                            //np. naklejki w formacie zpl
                            if (RalsavelUtils.ZapiszPlikEtykietyTemp(sciezka, plik, formatPliku, ref zapisanyPlik))
                                if (File.Exists(zapisanyPlik))
                                {
                                    // A single ZPL label is printed at once, and the printer
                                    // message is returned to the caller.
                                    pliki.Add(zapisanyPlik);

                                    //pobranie nazwy drukarki
                                    return SprawdzDrukarkeTermicznaIDrukuj(pliki, context);
                                }
                        }
                    }
                    #endregion
                }
            }
            catch (Exception e)
            {
                // The error is shown to the user only; the method then returns an empty string.
                Kom.Informacja("Wystąpił błąd:\r\n" + e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// With no stored printer name, the user picks one, and a non-empty choice is saved as the
        /// setting for later calls. An unavailable printer yields the formatted message with its
        /// name, and nothing is printed. Otherwise every file is sent raw in list order, and an
        /// empty string is returned.
        /// </summary>
        private static string SprawdzDrukarkeTermicznaIDrukuj(List<string> listaPlikow, AppContext context)
        {
            RALSAVEL.Common.Utils.Utils RalsavelUtils = new RALSAVEL.Common.Utils.Utils();
            ProcedurySkladowane proc = new ProcedurySkladowane(context);

            string formatNiedostepnejDrukarki = "Drukarka wprowadzona w konfiguracji użytkownika [{0}] nie jest dostępna.\r\nWyczyść nazwę drukarki w konfiguracji i ponownie wywołaj pobranie etykiet aby wybrać z listy nową drukarkę";
            string ustawienie = proc.PodajParametrUzytkownikaMag("DrukTermEtykPaczek");

            if (string.IsNullOrEmpty(ustawienie))
            {
                //--- Wybór drukarki z listy
                ustawienie = RalsavelUtils.WybierzDrukarke();
                if (!string.IsNullOrEmpty(ustawienie))
                    proc.ZapiszParametrUzytkownikaMag("DrukTermEtykPaczek", ustawienie);
            }

            if (!PrintTools.SprawdzDostepnoscDrukarki(ustawienie))
            {
                return string.Format(formatNiedostepnejDrukarki, ustawienie);
            }

            foreach (var plik in listaPlikow)
            {
                RawPrinterHelper.SendFileToPrinter(ustawienie, plik);
            }
            return string.Empty;
        }

        /// <summary>
        /// The protocol's error text from the procedure is returned whether or not a file was
        /// saved. With bytes present, the file name carries the current short date after
        /// UsunZnakiSpecjalne. Because FileMode.Create is used, a protocol saved earlier under the
        /// same name is overwritten, not numbered.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string PaczkiPobierzProtokolOdbioru([MarshalAs(UnmanagedType.LPStr)] string connectionString, [MarshalAs(UnmanagedType.LPStr)] string idFirmy, [MarshalAs(UnmanagedType.LPStr)] string idUzytkownika, [MarshalAs(UnmanagedType.LPStr)] string idObiektu, [MarshalAs(UnmanagedType.LPStr)] string prgKod, [MarshalAs(UnmanagedType.LPStr)] string kodUzycia)
        {
            RALSAVEL.Common.Utils.Utils RalsavelUtils = new RALSAVEL.Common.Utils.Utils();
            AppContext context = new AppContext(connectionString, Convert.ToInt32(prgKod), 0, Convert.ToInt32(idFirmy), Convert.ToInt32(idUzytkownika), Convert.ToInt32(idObiektu), Convert.ToInt32(kodUzycia));
            Komunikaty Kom = new Komunikaty(context);
            ProcedurySkladowane proc = new ProcedurySkladowane(context);

            string sciezka = string.Empty;
            string parametr = proc.PodajParametrUzytkownikaMag("PdfKatalog");
            byte[] plik = null;
            string blad = string.Empty;
                        
            plik = proc.PobierzProtokolOdbioru(out blad);

            if (plik != null)
            {
                parametr = SprawdzDostepnoscFolderu(Kom, proc, parametr);
                sciezka = "Protokół - " + RalsavelUtils.UsunZnakiSpecjalne(DateTime.Now.ToShortDateString()) + ".pdf";                
                string pelnaSciezka = Path.Combine(parametr, sciezka);

                if (ZapiszPlikEtykiety(pelnaSciezka, plik) && File.Exists(pelnaSciezka))
                    if (Kom.Pytanie("Czy otworzyć protokół?"))
                        System.Diagnostics.Process.Start(pelnaSciezka);
            }

            // The caller receives the error text of the download, empty when it did not fail.
            return blad;
        }

        /// <summary>
        /// An existing folder is returned as is, with no prompt. An empty or missing one makes the
        /// user choose, and a non-empty choice is stored as the folder setting so later calls find
        /// it. A cancelled choice returns empty.
        /// </summary>
        private static string SprawdzDostepnoscFolderu(Komunikaty kom, ProcedurySkladowane proc, string folderPdf)
        {
            if (string.IsNullOrEmpty(folderPdf) || !Directory.Exists(folderPdf))
            {
                folderPdf = kom.WybierzFolder();
                if (!string.IsNullOrEmpty(folderPdf))
                    proc.ZapiszParametrUzytkownikaMag("PdfKatalog", folderPdf);
            }
            return folderPdf;
        }

        /// <summary>
        /// FileMode.Create creates the file or truncates an existing one. Any exception, including
        /// a null byte array failing at plik.Length, is turned into false.
        /// </summary>
        private static bool ZapiszPlikEtykiety(string nazwaPliku, byte[] plik)
        {
            try
            {
                using (FileStream oFileStream = new FileStream(nazwaPliku, FileMode.Create))
                {
                    oFileStream.Write(plik, 0, plik.Length);
                    oFileStream.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Three naming cases apply. With no contractor but an external number "123" and internal
        /// id "45", the name is "123nr wewn 45.zpl", with no space after the number. With neither,
        /// it is "Nr wewn 45.zpl". Otherwise it is the cleaned contractor, " - " and the number,
        /// such as "&lt;contractor&gt; - 123.pdf". Collisions are prefixed "1 - ", then "2 - ", and
        /// so on. With an empty folder the result stays an empty string.
        /// </summary>
        private static string UstalNazwePliku(string folder, string nazwaKontrahenta, string nrPaczkiZew, string nrPaczkiWew, string formatEtykiety)
        {
            RALSAVEL.Common.Utils.Utils RalsavelUtils = new RALSAVEL.Common.Utils.Utils();            
            string nazwaPliku = string.Empty;
            string nazwaPlikuFull = string.Empty;
            int i = 1;

            if (string.IsNullOrEmpty(nazwaKontrahenta) && !string.IsNullOrEmpty(nrPaczkiZew))
                nazwaPliku = nrPaczkiZew + "nr wewn " + nrPaczkiWew + PodajFormatPliku(formatEtykiety);
            else if (string.IsNullOrEmpty(nazwaKontrahenta) && string.IsNullOrEmpty(nrPaczkiZew))
                nazwaPliku = "Nr wewn " + nrPaczkiWew + PodajFormatPliku(formatEtykiety);
            else
                nazwaPliku = RalsavelUtils.UsunZnakiSpecjalne(nazwaKontrahenta) + " - " + nrPaczkiZew + PodajFormatPliku(formatEtykiety);
            
            if (!string.IsNullOrEmpty(folder))
                nazwaPlikuFull = Path.Combine(folder, nazwaPliku);

            while (File.Exists(nazwaPlikuFull))
            {
                nazwaPlikuFull = Path.Combine(folder, i + " - " + nazwaPliku);
                i++;
            }

            return nazwaPlikuFull;
        }

        /// <summary>
        /// Downloads labels without asking the user and always writes into a temporary folder. PDFs
        /// are printed through PdfPrinting on the printer assigned to report code _KodRaportu, and
        /// ZPL files are sent raw to the stored thermal printer. The progress dialog fm is closed
        /// in the finally block, so every path inside the try disposes it. Errors are returned as
        /// text.
        /// </summary>
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static string PaczkiPobierzEtykieteIDrukuj([MarshalAs(UnmanagedType.LPStr)] string connectionString, [MarshalAs(UnmanagedType.LPStr)] string idFirmy, [MarshalAs(UnmanagedType.LPStr)] string idUzytkownika, [MarshalAs(UnmanagedType.LPStr)] string idObiektu, [MarshalAs(UnmanagedType.LPStr)] string prgKod, [MarshalAs(UnmanagedType.LPStr)] string kodUzycia)
        {
            string sciezka = string.Empty;
            string folder = string.Empty;
            string parametr = string.Empty;
            string rozszerzenie = string.Empty;
            string drukarkaZPL = string.Empty;
            string shipXZbiorczeEtykiety = "Nie";
            string formatNiedostepnejDrukarki = "Drukarka wprowadzona w konfiguracji użytkownika [{0}] nie jest dostępna.\r\nWyczyść nazwę drukarki w konfiguracji i ponownie wywołaj pobranie etykiet aby wybrać z listy nową drukarkę";
            byte[] plik = null;
            List<string> listaPlikow = new List<string>();

            RALSAVEL.Common.Utils.Utils RalsavelUtils = new RALSAVEL.Common.Utils.Utils();
            AppContext context = new AppContext(connectionString, Convert.ToInt32(prgKod), 0, Convert.ToInt32(idFirmy), Convert.ToInt32(idUzytkownika), Convert.ToInt32(idObiektu), Convert.ToInt32(kodUzycia));
            Komunikaty Kom = new Komunikaty(context);
            ProcedurySkladowane proc = new ProcedurySkladowane(context);
            MagDialogs.fmMagModal fm = new MagDialogs.fmMagModal();
            drukarkaZPL = proc.PodajParametrUzytkownikaMag("DrukTermEtykPaczek");
            parametr = proc.PodajParametrUzytkownikaMag("PdfKatalog");
            bool zapisPlikuEtykietyPowiodl = false;

            DataTable zaznaczone = proc.ListaZaznaczonychPaczekDoSynchronizacji();
            // This check runs before the try, so the dialog is disposed here explicitly instead of
            // in finally.
            if (zaznaczone.Rows.Count == 0)
            {
                fm.SetText("Nie znaleziono etykiet do wydrukowania", "Nie wykonano wydruku");
                fm.ShowDialog();
                fm.Dispose();
                return string.Empty;
            }
            

            try
            {
                // A new GUID is used on every call, so each run gets its own temporary folder path
                // under the user id.
                folder = FileFolderTools.TryToCreateTmpFolder(Path.Combine(Guid.NewGuid().ToString(), idUzytkownika), null);

                // GetPreviousFiles selects PDF and ZPL files against today's date, and those files
                // are removed before new labels are written.
                FileFolderTools.RemoveFilesAndFolder(FileFolderTools.GetPreviousFiles(folder, "*.pdf", DateTime.Now.Date, null), false);
                FileFolderTools.RemoveFilesAndFolder(FileFolderTools.GetPreviousFiles(folder, "*.zpl", DateTime.Now.Date, null), false);

                if (zaznaczone.Rows.Count > 0)
                {
                    if (zaznaczone.Rows[0]["KOD_OPERATORA"].ToString().Trim() == "SHIPX")
                    {
                        shipXZbiorczeEtykiety = proc.PobierzParametr("SHIPXZbiorczeEtykiety");
                    }
                }
                else
                {
                    fm.SetText("Nie znaleziono etykiet do wydrukowania", "Nie wykonano wydruku");
                    fm.ShowDialog();
                    fm.Dispose();
                    return string.Empty;
                }

                if (zaznaczone.Rows.Count > 1)
                {
                    #region Grupowo etykiety dla wielu paczek
                    
                    if (shipXZbiorczeEtykiety == "Tak")
                    {                        
                        int i = 0;
                        // Id 0 asks for one combined file. rozszerzenie is used directly as the
                        // file extension in the name below, without PodajFormatPliku.
                        proc.PobierzEtykiete(0, out plik, out rozszerzenie);
                                                
                        if (plik != null)
                        {
                            sciezka = string.Format(@"{0}\etykieta_zbiorcza-{1} [{2}].{3}", folder, DateTime.Now.ToString("yyyyMMdd"), i ,rozszerzenie);
                            do
                            {
                            }
                            while (File.Exists(RalsavelUtils.UsunZnakiSpecjalne(sciezka)));

                            // The name that is written uses index 1, for example
                            // "<folder>\etykieta_zbiorcza-<yyyyMMdd> [1].pdf".
                            i++;
                            sciezka = string.Format(@"{0}\etykieta_zbiorcza-{1} [{2}].{3}", folder, DateTime.Now.ToString("yyyyMMdd"), i, rozszerzenie);
                        }

                        fm.SetText("Zapisywanie plików tymczasowych...", "").Show();
                        //Wszystkie etykiety będą w jednym pliku tekstowym. ZPL i pdf.
                        zapisPlikuEtykietyPowiodl = ZapiszPlikEtykietyZWyjatkiem(folder, sciezka, plik);
                        if (zapisPlikuEtykietyPowiodl)
                            listaPlikow.Add(sciezka);
                    }
                    else //Jeżeli parametr jest inny to pobrać jedna etykiete do paczki, zapisać je folderu tymczasowego i wyświetlić wszystkie
                    {
                        foreach (DataRow r in zaznaczone.Rows)
                        {
                            proc.PobierzEtykiete(Convert.ToInt32(r["ID_PACZKI"]), out plik, out rozszerzenie);
                                                                                
                            // The extension comes from rozszerzenie through PodajFormatPliku in
                            // UstalNazwePliku.
                            sciezka = UstalNazwePliku(folder, r["KONTRAHENT"].ToString(), r["NR_PACZKI"].ToString(), r["ID_PACZKI"].ToString(), rozszerzenie);
                            // A missing label stops the loop, and labels saved before it are still
                            // printed.
                            if (plik == null)
                                break;

                            // Uses the non-throwing writer, so a file that fails to save is just
                            // left out of the print list.
                            if (ZapiszPlikEtykiety(sciezka, plik))
                                listaPlikow.Add(sciezka);
                        }
                    }
                    #endregion
                }
                else if (zaznaczone.Rows.Count == 1)
                {
                    #region Pojedyncza etykieta
                    proc.PobierzEtykiete(Convert.ToInt32(zaznaczone.Rows[0]["ID_PACZKI"]), out plik, out rozszerzenie);
                    
                    if (plik != null)
                    {
                        if (zaznaczone.Rows[0]["KOD_OPERATORA"].ToString() != "POCZTAPOL")
                        {
                            sciezka = UstalNazwePliku(folder, zaznaczone.Rows[0]["KONTRAHENT"].ToString(), zaznaczone.Rows[0]["NR_PACZKI"].ToString(), zaznaczone.Rows[0]["ID_PACZKI"].ToString(), rozszerzenie);
                        }
                        else
                        {
                            sciezka = UstalNazwePliku(folder, ("Etykieta_zbiorcza_" + zaznaczone.Rows[0]["ID_WYSLANE"].ToString()), zaznaczone.Rows[0]["DATA_NADANIA"].ToString(), zaznaczone.Rows[0]["ID_PACZKI"].ToString(), rozszerzenie);
                        }

                    }
                    else
                    {
                        // The internal parcel number is round-tripped through Convert.ToInt32, so
                        // a non-numeric id throws and is reported by the catch.
                        return "Nie udało się pobrać etykiety do paczki o nr. wewn. " + Convert.ToInt32(zaznaczone.Rows[0]["ID_PACZKI"].ToString()).ToString();
                    }

                    fm.SetText("Zapisywanie plików tymczasowych...", "").Show();
                    zapisPlikuEtykietyPowiodl = ZapiszPlikEtykiety(sciezka, plik);
                    if (zapisPlikuEtykietyPowiodl)
                        listaPlikow.Add(sciezka);
                    #endregion
                }

                fm.SetText("Drukowanie etykiet...", "").Show();
                // The printing route is chosen from the format of the last fetched label, and
                // every file in the list follows it. The ZPL route runs only when at least one
                // file was saved.
                if (rozszerzenie.ToLower().StartsWith("pdf"))
                {
                    PdfPrinting.PrintPDFs(listaPlikow, proc.PobierzDomyslnaDrukarkeDlaRaportu(_KodRaportu));
                }
                else
                if (listaPlikow.Count > 0)
                {
                    //Wpisana nieistniejąca drukarka w konfiguracji użytkownika albo pierwszy posyłany ZPL - wyboru dokonuje operator
                    if (string.IsNullOrEmpty(drukarkaZPL))
                    {
                        //--- Wybór drukarki z listy
                        drukarkaZPL = RalsavelUtils.WybierzDrukarke();
                        // Only a printer the user actually chose is saved; an empty choice still
                        // reaches the availability check below.
                        if (!string.IsNullOrEmpty(drukarkaZPL))
                            proc.ZapiszParametrUzytkownikaMag("DrukTermEtykPaczek", drukarkaZPL);
                    }

                    if (!PrintTools.SprawdzDostepnoscDrukarki(drukarkaZPL))
                    {
                        // Returning here still runs finally, which closes the progress dialog.
                        return string.Format(formatNiedostepnejDrukarki, drukarkaZPL);
                    }

                    //--- Puszczenie etykiet na drukarkę wybraną przez operatora
                    foreach (var plikEtykiety in listaPlikow)
                    {
                        RawPrinterHelper.SendFileToPrinter(drukarkaZPL, plikEtykiety);
                    }
                }
            }
            catch (Exception e)
            {
                return "Wystąpił błąd:\r\n" + e.Message;
            }
            finally
            {
                // Runs after returns and caught exceptions alike, so fm is closed and disposed on
                // every path that entered the try.
                fm.Close();
                fm.Dispose();
            }

            return string.Empty;
        }
        
        /// <summary>
        /// Writes like ZapiszPlikEtykiety but never returns false. Any failure is rethrown with the
        /// file name in the message and the original exception as its inner exception. The folder
        /// argument is not used in the write.
        /// </summary>
        private static bool ZapiszPlikEtykietyZWyjatkiem(string folder, string nazwaPliku, byte[] plik)
        {
            try
            {
                using (FileStream oFileStream = new FileStream(nazwaPliku, FileMode.Create))
                {
                    oFileStream.Write(plik, 0, plik.Length);
                    oFileStream.Close();
                }
                return true;
            }
            catch (Exception Ex)
            {
                throw new Exception(@"Błąd zapisywania danych do pliku " + nazwaPliku, Ex);
            }
        }
    }
}
