/*
 * Converts the source files found in one input folder into output files in a target folder: a
 * merged participant XML, daily posting packages, a printed invoice list, a JPK_V7M tax XML and
 * daily cash-report packages. Main reads its settings from cv_glue.config beside the executable
 * and creates the account-list text files when they are missing. It then picks the input files by
 * extension, classifies the first one with ask_typ and calls gen_RAP with a scope letter, either
 * after a console menu or at once in AUTO mode. gen_RAP resets the shared static state and loads
 * the records into the static tables faks (documents) and rapk (cash payments), or into lista for
 * a merge; each output stage then reads those tables. Account numbers come from coffin_tx through
 * coffin_knt, and pd_PrintPage pages through faks using the static cursor poz_dr.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Configuration;
using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Security.Cryptography;

using Microsoft.VisualBasic.FileIO;

namespace cv_glue
{
    partial class Program
    {
        static string ver = "1.35";
        /// <summary>
        /// Set to true by Main only when a marker file exists at a fixed path; it starts false on
        /// every run.
        /// </summary>
        static bool to_ssz = false;

        /// <summary>
        /// Default folders. Main replaces each one with its cv_glue.config value, or writes this
        /// default into the config when the key is missing. pth_src holds the input files and
        /// pth_trg receives every output file; Main tries to create both when they are absent.
        /// </summary>
        static string pth_src = @"c:\dane\pliki_xml";
        static string pth_trg = @"c:\dane\wynik";
        static string pth_temp = @"c:\temp_cv";

        /// <summary>
        /// Loaded from the config by the same read-or-add rule as the folders.
        /// </summary>
        static string rap_lista = "";

        /// <summary>
        /// FTP settings loaded from the config. Main normalises ftp_folder so it starts and ends
        /// with "/", which is the form FTP_UploadFile needs because it appends the folder directly
        /// after the server name.
        /// </summary>
        static string ftp_server = "serwer_ftp";
        static string ftp_user = "";
        static string ftp_pass = "";
        static string ftp_folder = "";

        /// <summary>
        /// AUTO runs without prompts and always uses full scope "C"; MANUAL waits for keys. Main
        /// sets it again from the first command-line argument.
        /// </summary>
        static string tryb = "MANUAL"; // tryb pracy AUTO lub MANUAL

        /// <summary>
        /// Empty tables that Main attaches to a DataSet; the code here adds no columns to them.
        /// </summary>
        static DataTable tab_opc = new DataTable();
        static DataTable tab_par = new DataTable();

        static string ver_cv = "x.xx";

        //  COFFIN
        static string coffin_tx = ""; // zawartość pliku ze specyfikacją kont

        //  GORAL i EPP
        static string err_info = "";

        // GLUE
        static List<Uczestnik> lista = new List<Uczestnik>();
        /// <summary>
        /// Header values for the merged participant file. Each input file with a PPK root
        /// overwrites them, so the output header carries the values of the last such file read.
        /// </summary>
        static string wersja = "";
        static string gen_dat = "";
        static string prac_nip = "";
        static string prac_regon = "";
        /// <summary>
        /// Running totals of the four contribution amounts over every participant, printed after a
        /// merge. gen_RAP zeroes them first, so totals do not carry over between calls.
        /// </summary>
        static decimal sum_up = 0;
        static decimal sum_ud = 0;
        static decimal sum_fp = 0;
        static decimal sum_fd = 0;

        /// <summary>
        /// Document table filled by the loaders and read by the posting, print and JPK stages.
        /// gen_RAP builds its columns, and get_epp adds rows to that same schema, so a column
        /// change has to be matched in every place that writes rows.
        /// </summary>
        static DataTable faks = new DataTable();
        /// <summary>
        /// Payment rows for the cash report. Only the BRAVOTRA loader fills it: one row for each
        /// cash or card amount on a sales document, and one row for each KP or KW document.
        /// </summary>
        static DataTable rapk = new DataTable();

        // wydruk
        static Font printFont = new Font("Arial", 8);
        /// <summary>
        /// Index of the next faks row to print. It keeps its value between PrintPage events, which
        /// is how each page resumes where the previous one stopped; gen_RAP sets it to 0 before
        /// printing.
        /// </summary>
        static int poz_dr = 0;
        /// <summary>
        /// Right-aligned format for the Lp. and amount columns, so the x positions given in
        /// pd_PrintPage are the right edges of those columns. gen_RAP sets the alignment just
        /// before printing.
        /// </summary>
        static StringFormat sf = new StringFormat();
        /// <summary>
        /// Line height of the print font and the current vertical pen position. yPos carries over
        /// between page events and is reset to 0 only when another page follows.
        /// </summary>
        static float lh = 0;
        static float yPos = 0;
        static Pen pn0 = new Pen(Brushes.Black, 0.1f);
        static Pen pn1 = new Pen(Brushes.Black, 1);
        static float leftMargin = 0;
        static float topMargin = 0;
        static float bottomMargin = 0;
        static float hg = 0;
        static float wd = 0;
        /// <summary>
        /// Page counter for the print footer; it is incremented once per printed page.
        /// </summary>
        static int page_nr = 0;
        /// <summary>
        /// Footer text for the last printed page: the time of printing and the path of the source
        /// file.
        /// </summary>
        static string opis_pliku = "";

        // EPP
        static DataTable tb_epp = new DataTable();

        /// <summary>
        /// Entry point. It sets the date culture, loads the settings, makes sure the account-list
        /// files exist, then finds the input files and dispatches them to gen_RAP. In MANUAL mode
        /// it shows a menu that depends on the detected type, and only a matching key reaches
        /// gen_RAP. The account-list files use paths relative to the working directory, while the
        /// config is looked up beside the executable.
        /// </summary>
        static void Main(string[] args)
        {
            // The clone keeps the machine's number format and changes only the date patterns, so
            // ToShortDateString gives yyyy-MM-dd in postings, the JPK file and the print. Decimal
            // parsing still follows the machine culture, so amounts are read after replacing '.'
            // with ',' and written after replacing ',' with '.'.
            System.Globalization.CultureInfo customCulture =
                     (System.Globalization.CultureInfo)System.Globalization.CultureInfo.CurrentCulture.Clone();
            customCulture.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd";
            customCulture.DateTimeFormat.LongDatePattern = "yyyy-MM-dd HH:mm:ss";
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;

            if (File.Exists(@"c:\demo_ssz.txt")) { to_ssz = true; }

            Console.Clear();
            Console.Write("CV_GLUE v." + ver + " ");

            // A first argument equal to AUTO in any letter case selects AUTO. Anything else,
            // including no argument at all, keeps MANUAL.
            tryb = "MANUAL";
            if (args.Length > 0 && args[0].ToUpper() == "AUTO") { tryb = "AUTO"; }
            Console.WriteLine("- tryb pracy: " + tryb);
            Console.WriteLine();

            // The config path is built from the executable's folder, not from the working
            // directory, so the same config is found whatever folder the program is started from.
            string config_plk = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cv_glue.config");
            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = config_plk };
            Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            bool to_save = false;

            // For a missing key the settings indexer returns null, so .Value throws; the catch
            // then adds the key with the built-in default and marks the config for saving. The
            // same rule is repeated for each setting below.
            try { pth_src = cfg.AppSettings.Settings["pth_src"].Value.Trim(); }
            catch { cfg.AppSettings.Settings.Add("pth_src", pth_src); to_save = true; }

            try { pth_trg = cfg.AppSettings.Settings["pth_trg"].Value.Trim(); }
            catch { cfg.AppSettings.Settings.Add("pth_trg", pth_trg); to_save = true; }

            try { pth_temp = cfg.AppSettings.Settings["pth_temp"].Value.Trim(); }
            catch { cfg.AppSettings.Settings.Add("pth_temp", pth_temp); to_save = true; }

            try { rap_lista = cfg.AppSettings.Settings["rap_lista"].Value.Trim(); }
            catch { cfg.AppSettings.Settings.Add("rap_lista", rap_lista); to_save = true; }

            try { ftp_server = cfg.AppSettings.Settings["ftp_server"].Value.Trim(); }
            catch { cfg.AppSettings.Settings.Add("ftp_server", ftp_server); to_save = true; }

            try { ftp_user = cfg.AppSettings.Settings["ftp_user"].Value.Trim(); }
            catch { cfg.AppSettings.Settings.Add("ftp_user", ftp_user); to_save = true; }

            try { ftp_pass = cfg.AppSettings.Settings["ftp_pass"].Value.Trim(); }
            catch { cfg.AppSettings.Settings.Add("ftp_pass", ftp_pass); to_save = true; }

            try { ftp_folder = cfg.AppSettings.Settings["ftp_folder"].Value.Trim(); }
            catch { cfg.AppSettings.Settings.Add("ftp_folder", ftp_folder); to_save = true; }

            // The config is saved once, after every key has been checked, so a first run writes a
            // complete config containing all the defaults.
            if (to_save) { cfg.Save(); }

            // Example: an empty value becomes "/", and "out" becomes "/out/". The empty check must
            // come first, because Substring on an empty string would throw.
            if (ftp_folder.Length == 0) { ftp_folder = "/"; }
            if (ftp_folder.Substring(0, 1) != "/") { ftp_folder = "/" + ftp_folder; }
            if (ftp_folder.Substring(ftp_folder.Length - 1, 1) != "/") { ftp_folder += "/"; }

            // czy istniejie pliki ze specyfikacją kont

            string coffin_txs = "";
            // Default content of the account-list files. Each line is KEY;account and is read by
            // coffin_knt. A file is written only when it is missing, so edits made to an existing
            // file are kept.
            coffin_txs += "FTR_ST;730-0000-000000" + Environment.NewLine;
            coffin_txs += "FTR_SU;702-0000-000000" + Environment.NewLine;
            coffin_txs += "FTR_ZT;330-0000-000000" + Environment.NewLine;
            coffin_txs += "FTR_ZU;401-0000-000000" + Environment.NewLine;
            coffin_txs += "SN_ODB;201-1000" + Environment.NewLine;
            coffin_txs += "SN_GOT;201-1000-999999" + Environment.NewLine;
            coffin_txs += "SN_KRT;201-1000-999998" + Environment.NewLine;
            coffin_txs += "SN_INN;201-1000-999997" + Environment.NewLine;
            coffin_txs += "SN_DST;202-1000" + Environment.NewLine;
            coffin_txs += "VAT_SP;221-0000-000000" + Environment.NewLine;
            coffin_txs += "VAT_ZK;222-0000-000000" + Environment.NewLine;
            coffin_txs += "KAS_RK;100-0000-000000" + Environment.NewLine;
            coffin_txs += "SN_PRC;234-9999" + Environment.NewLine;
            // File.Exists is case-insensitive on Windows, so checking COFFIN.TXT and writing
            // COFFIN.txt refer to the same file. Both names are relative to the working directory.
            if (!File.Exists("COFFIN.TXT")) { File.WriteAllText("COFFIN.txt", coffin_txs); }

            if (!File.Exists("BRAVOTRA.TXT")) { File.WriteAllText("BRAVOTRA.txt", coffin_txs); }

            // The NIP lines are appended to coffin_txs itself. When GORAL.TXT is created in this
            // run, WELVAFEN.TXT and EPP.TXT created after it carry the same lines.
            if (!File.Exists("GORAL.TXT"))
            {
                coffin_txs += "NIP;0000000000;14" + Environment.NewLine;
                coffin_txs += "NIP;1111111111;28" + Environment.NewLine;
                File.WriteAllText("GORAL.txt", coffin_txs);
            }

            if (!File.Exists("WELVAFEN.TXT")) { File.WriteAllText("WELVAFEN.txt", coffin_txs); }

            if (!File.Exists("EPP.TXT")) { File.WriteAllText("EPP.txt", coffin_txs); }

            // The DataSet gives the two global tables a parent; here they stay empty.
            DataSet ds_sys = new DataSet("CV_SYSTEM");
            tab_opc = ds_sys.Tables.Add("c_opc");
            tab_par = ds_sys.Tables.Add("c_par");

            // Errors while creating a folder are swallowed. folder_set then ends up false, and
            // Main prints the config message instead of scanning for files.
            if (!Directory.Exists(pth_src)) { try { Directory.CreateDirectory(pth_src); } catch { } }
            if (!Directory.Exists(pth_trg)) { try { Directory.CreateDirectory(pth_trg); } catch { } }

            bool folder_set = (Directory.Exists(pth_src) && Directory.Exists(pth_trg));



            string plk_typ = "";

            if (folder_set)
            {
                Console.WriteLine("Folder_bazowy: " + pth_src);
                Console.WriteLine("Folder_wynikowy: " + pth_trg);
                Console.WriteLine();

                // File types are tried in order: XML first, then .xls and .xlsx, then .epp. Once
                // one pattern finds files, the later ones are not tried, so a folder holding both
                // XML and .epp files is processed as XML only.
                string[] pth = Directory.GetFiles(pth_src, "*.xml", System.IO.SearchOption.TopDirectoryOnly);
                bool jest_plk = pth.Length > 0;
                if (!jest_plk) { pth = Directory.GetFiles(pth_src, "*.xls*", System.IO.SearchOption.TopDirectoryOnly); jest_plk = pth.Length > 0; }
                if (!jest_plk) { pth = Directory.GetFiles(pth_src, "*.epp", System.IO.SearchOption.TopDirectoryOnly); jest_plk = pth.Length > 0; }

                if (jest_plk)
                {
                    // The type is decided from the first file alone, and every other file in the
                    // array is processed as that type. ask_typ may rewrite this file on disk.
                    plk_typ = ask_typ(pth[0]);

                    int ile_plk = pth.Length;

                    Console.Write("Ilość plików (" + plk_typ + ") w folderze źródłowym: " + ile_plk.ToString());

                    // The account list follows the detected type. GLUE, ERROR and an unrecognised
                    // type all fall through to GORAL.TXT.
                    coffin_tx = File.ReadAllText(plk_typ == "COFFIN" ? "COFFIN.TXT" : plk_typ == "BRAVOTRA" ? "BRAVOTRA.TXT" : plk_typ == "WELVAFEN" ? "WELVAFEN.TXT" : plk_typ == "EPP" ? "EPP.TXT" : "GORAL.TXT");
                    // The menu depends on type and file count. GLUE accepts any number of files
                    // and WELVAFEN any positive number. COFFIN, BRAVOTRA, GORAL and EPP need
                    // exactly one file; otherwise the final else switches jest_plk off.
                    if (plk_typ == "GLUE") { Console.Write(" - skleić te pliki? (T/N): "); }
                    else
                    if (plk_typ == "COFFIN" && ile_plk == 1) { Console.Write(" - wygenerować dekrety? (T/N): "); }
                    else
                    if (plk_typ == "BRAVOTRA" && ile_plk == 1)
                        {
                            // Scans the single file once for its issue-date range and document
                            // count, which are shown before the user picks a scope.
                            string[] danz = ask_bravotra_dats(pth[0]);
                            Console.WriteLine("\nDaty dokumentów w pliku od dnia: " + danz[0] + " do dnia: " + danz[1]);
                            Console.WriteLine("Ilość dokumentów w pliku: " + danz[2]);

                            Console.WriteLine("\n");
                            Console.WriteLine(" - D - dekrety sprzedaży");
                            Console.WriteLine(" - J - plik dla CV_JPK");
                            Console.WriteLine(" - R - dekrety raportu kasowego");
                            Console.WriteLine(" - C - całość - dekrety sprzedaż i raport kasowy oraz plik dla CV_JPK");
                            Console.Write("wybierz opcję: ");
                    }
                    else
                    if (plk_typ == "GORAL" && ile_plk == 1)
                    {

                        Console.WriteLine("\n");
                            Console.WriteLine(" - W - wydruk listy faktur");
                            Console.WriteLine(" - D - dekrety zakupu");
                            Console.WriteLine(" - J - plik dla CV_JPK");
                            Console.WriteLine(" - C - całość - dekrety zakup i plik dla CV_JPK + wydruk listy faktur");
                            Console.Write("wybierz opcję: ");
                    }
                    else
                    if (plk_typ == "WELVAFEN" && ile_plk > 0)
                    {

                            // The extremes make the first file's date replace both bounds. The
                            // loop then folds the result of each file into one range and one count
                            // for all files.
                            DateTime dmin = DateTime.MaxValue;
                            DateTime dmax = DateTime.MinValue;
                            int il = 0;

                            for (int n = 0; n < ile_plk; n++)
                            {
                            string[] danz = ask_welvafen_dats(pth[n]);
                            // Only danz[0], the earliest date in each file, is compared against
                            // both bounds, so the upper bound shown is the latest of those
                            // per-file earliest dates. The document counts of all files are added
                            // up.
                            DateTime d1 = Convert.ToDateTime(danz[0]);
                            if (d1.Date < dmin.Date) { dmin = d1; }
                            if (d1.Date > dmax) { dmax = d1; }
                            il += Convert.ToInt32(danz[2]);
                            }
                            Console.WriteLine("\nDaty dokumentów w plikach od dnia: " + dmin.ToShortDateString() + " do dnia: " + dmax.ToShortDateString());
                            Console.WriteLine("Ilość dokumentów w plikach: " + il.ToString());

                            Console.WriteLine("\n");
                            Console.WriteLine(" - D - dekrety sprzedaży");
                            Console.WriteLine(" - J - plik dla CV_JPK");
                            Console.WriteLine(" - C - całość - dekrety sprzedaż i plik dla CV_JPK");

                            Console.WriteLine("");
                            Console.Write("wybierz opcję: ");
                    }
                    else if (plk_typ == "EPP" && ile_plk == 1)
                        {
                        Console.WriteLine("\n");
                        Console.WriteLine(" - W - wydruk listy faktur");
                        Console.WriteLine(" - D - dekrety sprzedaży");
                        Console.WriteLine(" - J - plik dla CV_JPK");
                        Console.WriteLine(" - C - całość - dekrety sprzedaży i plik dla CV_JPK + wydruk listy faktur");
                        Console.Write("wybierz opcję: ");
                    }
                    else { if (plk_typ == "BRAVOTRA" || plk_typ == "COFFIN" || plk_typ == "GORAL" || plk_typ == "EPP") { Console.WriteLine("\n\nFolder źródłowy powinien zawierać dokładnie jeden plik danych"); } jest_plk = false; }

                    // MANUAL reads one key. T runs GLUE or COFFIN with full scope, and D, J, C, R
                    // or W run the other four types with that letter as scope. A key from that
                    // letter set that does not fit the type does nothing but still shows the ENTER
                    // prompt; any other key prints the refusal.
                    if (tryb == "MANUAL")
                    {
                        if (jest_plk)
                        {
                            var key = Console.ReadKey();
                            string key_ch = key.KeyChar.ToString().ToUpper();

                            if (key_ch == "T")
                            {
                                if (plk_typ == "GLUE" || plk_typ == "COFFIN")
                                {
                                    gen_RAP(pth, plk_typ, "C");
                                    Console.Write("\n\nGotowe");
                                }
                            }
                            else if (key_ch == "D" || key_ch == "J" || key_ch == "C" || key_ch == "R" || key_ch == "W")
                            {
                                if (plk_typ == "BRAVOTRA" || plk_typ == "GORAL" || plk_typ == "WELVAFEN" || plk_typ == "EPP")
                                {
                                    gen_RAP(pth, plk_typ, key_ch);
                                    Console.Write("\n\nGotowe");
                                }
                            }
                            else
                            {
                                Console.Write("\n\nNic z tego");
                            }

                            Console.WriteLine(", wciśnij ENTER...");
                            Console.ReadKey();
                        }
                    }
                    else
                    {
                        // AUTO skips the menu and always passes scope C, which for GORAL and EPP
                        // also includes printing.
                        if (jest_plk) { gen_RAP(pth, plk_typ, "C"); }
                    }
                }

                // Also covers the cases where the type check above cleared jest_plk.
                if (!jest_plk)
                {
                    Console.WriteLine("\nNic nie robię, wciśnij ENTER...");
                    if (tryb == "MANUAL") { Console.ReadKey(); }
                }
            }
            else
            {
                // Reached when either folder is missing and could not be created.
                Console.WriteLine("\nNie zadeklarowałeś położenia foldera danych w pliku CONFIG, wciśnij ENTER...");
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Runs one conversion. pth lists the input files, tpp is the detected type and zakr the
        /// scope letter: D postings, J JPK file, C everything, R cash report, W print. Each stage
        /// tests zakr with string Contains, for example "DC".Contains(zakr), so zakr is expected to
        /// be one letter; an empty zakr would match every stage.
        /// </summary>
        static void gen_RAP(string[] pth, string tpp, string zakr)
        {
            // All the shared state is rebuilt here, so repeated calls start from empty lists,
            // tables and totals.
            lista = new List<Uczestnik>();
            sum_up = 0;
            sum_ud = 0;
            sum_fp = 0;
            sum_fd = 0;

            // Schema shared by every loader: the counterparty name split into nazwa_1 and nazwa_2
            // at 60 characters, two address lines, document amounts in currency and in PLN,
            // per-rate net and VAT columns for the JPK stage, and the RO and FP flags, which later
            // stages test for "TAK".
            faks = new DataTable();
            faks.Columns.Add("ktr_id", typeof(int));
            faks.Columns.Add("nazwa", typeof(string));
            faks.Columns.Add("nazwa_1", typeof(string));
            faks.Columns.Add("nazwa_2", typeof(string));
            faks.Columns.Add("nazwa_3", typeof(string));
            faks.Columns.Add("nazwa_4", typeof(string));
            faks.Columns.Add("nip", typeof(string));
            faks.Columns.Add("rodzaj", typeof(string));
            faks.Columns.Add("fak_id", typeof(int));
            faks.Columns.Add("numer", typeof(string));
            faks.Columns.Add("data", typeof(DateTime));
            faks.Columns.Add("data_v", typeof(DateTime));
            faks.Columns.Add("termin", typeof(DateTime));
            faks.Columns.Add("forma", typeof(string));
            faks.Columns.Add("netto", typeof(decimal));
            faks.Columns.Add("brutto", typeof(decimal));
            faks.Columns.Add("vat", typeof(decimal));
            faks.Columns.Add("waluta", typeof(string));
            faks.Columns.Add("kurs", typeof(decimal));
            faks.Columns.Add("netto_pln", typeof(decimal));
            faks.Columns.Add("brutto_pln", typeof(decimal));
            faks.Columns.Add("vat_pln", typeof(decimal));
            faks.Columns.Add("opis", typeof(string));
            faks.Columns.Add("opis_2", typeof(string));
            faks.Columns.Add("status_vat", typeof(string));
            faks.Columns.Add("stat_ue", typeof(string));
            faks.Columns.Add("netto_p_23", typeof(decimal));
            faks.Columns.Add("vat_p_23", typeof(decimal));
            faks.Columns.Add("netto_p_8", typeof(decimal));
            faks.Columns.Add("vat_p_8", typeof(decimal));
            faks.Columns.Add("netto_p_5", typeof(decimal));
            faks.Columns.Add("vat_p_5", typeof(decimal));
            faks.Columns.Add("netto_p_0", typeof(decimal));
            faks.Columns.Add("netto_p_zw", typeof(decimal));
            faks.Columns.Add("netto_p_np", typeof(decimal));
            faks.Columns.Add("RO", typeof(string));
            faks.Columns.Add("FP", typeof(string));

            // Same counterparty and amount columns as faks, but without sale date, due date or
            // per-rate columns; cash rows always carry VAT 0.
            rapk = new DataTable();
            rapk.Columns.Add("ktr_id", typeof(int));
            rapk.Columns.Add("nazwa", typeof(string));
            rapk.Columns.Add("nazwa_1", typeof(string));
            rapk.Columns.Add("nazwa_2", typeof(string));
            rapk.Columns.Add("nazwa_3", typeof(string));
            rapk.Columns.Add("nazwa_4", typeof(string));
            rapk.Columns.Add("nip", typeof(string));
            rapk.Columns.Add("rodzaj", typeof(string));
            rapk.Columns.Add("fak_id", typeof(int));
            rapk.Columns.Add("numer", typeof(string));
            rapk.Columns.Add("data", typeof(DateTime));
            rapk.Columns.Add("forma", typeof(string));
            rapk.Columns.Add("netto", typeof(decimal));
            rapk.Columns.Add("brutto", typeof(decimal));
            rapk.Columns.Add("vat", typeof(decimal));
            rapk.Columns.Add("waluta", typeof(string));
            rapk.Columns.Add("kurs", typeof(decimal));
            rapk.Columns.Add("netto_pln", typeof(decimal));
            rapk.Columns.Add("brutto_pln", typeof(decimal));
            rapk.Columns.Add("vat_pln", typeof(decimal));
            rapk.Columns.Add("opis", typeof(string));
            rapk.Columns.Add("opis_2", typeof(string));

            // Both outputs go to pth_trg. The anomaly file is written only if err_info is
            // non-empty at the end.
            string plk_wynik = Path.Combine(pth_trg, "wynik.xml");
            string plk_err = Path.Combine(pth_trg, "dziwne_operacje.txt");
            err_info = "";

            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine(tms() + "START...");
            Console.WriteLine("----------------------------------------------------------------");

            // Local totals for the console summaries. sum_par_* holds receipts (PA), sum_fpar_*
            // invoices flagged FP and sum_fak_* the other invoices; the jpk_* totals are summed
            // while the JPK rows are written.
            decimal sum_par_br = 0;
            decimal sum_par_vat = 0;
            decimal sum_fpar_br = 0;
            decimal sum_fpar_vat = 0;
            decimal sum_fak_br = 0;
            decimal sum_fak_vat = 0;
            decimal jpk_br = 0;
            decimal jpk_vat = 0;
            decimal jpk_ro_br = 0;
            decimal jpk_ro_vat = 0;
            decimal jpk_fp_br = 0;
            decimal jpk_fp_vat = 0;
            decimal jpk_zak_br = 0;
            decimal jpk_zak_vat = 0;

            // GORAL and EPP read only pth[0]. The XML types load every file in the array.
            if (tpp == "GORAL")
            {
                faks = get_goral(pth[0], faks);
            }
            else if (tpp == "EPP")
            {
                faks = get_epp(pth[0], faks);
            }
            else
            {
                for (int n = 0; n < pth.Length; n++)
                {
                    string plk = pth[n];
                    Console.WriteLine(" - wczytuję: " + plk);
                    // A file that holds characters XML forbids is cleaned and saved back over the
                    // source before loading, so the input folder is changed on disk.
                    string xml_tx = File.ReadAllText(plk);
                    if (!IsValidXmlString(xml_tx))
                    {
                        xml_tx = RemoveInvalidXmlChars(xml_tx);
                        File.WriteAllText(plk, xml_tx);
                    }
                    // doc.Load reads the file just written back, not the xml_tx string.
                    XmlDocument doc = new XmlDocument();
                    doc.Load(plk);

                    // COFFIN and BRAVOTRA take their records from the file with index 0.
                    // GLUE and WELVAFEN read every file in the folder.
                    if (n == 0 || tpp == "WELVAFEN" || tpp == "GLUE")
                    {
                        // All XPath below matches elements by local-name(), so input with or
                        // without a namespace is read the same way.
                        if (tpp == "GLUE")
                        {
                            XmlNodeList ppk_lista = doc.DocumentElement.SelectNodes("/*[local-name() = 'PPK']");
                            if (ppk_lista.Count > 0)
                            {
                                XmlNode ppk = ppk_lista[0];
                                // If WERSJA, GENERACJA, NIP or REGON is absent, SelectSingleNode
                                // returns null and the .InnerText access throws, which ends the
                                // run.
                                wersja = ppk.SelectSingleNode("*[local-name() = 'WERSJA']").InnerText;
                                gen_dat = ppk.SelectSingleNode("*[local-name() = 'GENERACJA']").InnerText;
                                prac_nip = ppk.SelectSingleNode("*[local-name() = 'PRACODAWCA']/*[local-name() = 'NIP']").InnerText;
                                prac_regon = ppk.SelectSingleNode("*[local-name() = 'PRACODAWCA']/*[local-name() = 'REGON']").InnerText;
                            }

                            // Participants from every file are appended to the same list; this is
                            // how several files are merged into one.
                            XmlNodeList ucz_lista = doc.DocumentElement.SelectNodes("/*[local-name() = 'PPK']/*[local-name() = 'DANE_UCZESTNIKA']/*[local-name() = 'UCZESTNIK']");
                            int ile = ucz_lista.Count;
                            Console.WriteLine(" - osób: " + ile.ToString());
                            if (ile > 0)
                            {
                                foreach (XmlNode nd in ucz_lista)
                                {
                                    // Amounts are parsed by Convert.ToDecimal under the thread
                                    // culture, without the '.'-to-',' swap used for the other
                                    // sources.
                                    Uczestnik ucz = new Uczestnik();
                                    ucz.imie = nd.SelectSingleNode("*[local-name() = 'IMIE']").InnerText;
                                    ucz.nazwisko = nd.SelectSingleNode("*[local-name() = 'NAZWISKO']").InnerText;
                                    ucz.plec = nd.SelectSingleNode("*[local-name() = 'PLEC']").InnerText;
                                    ucz.obyw = nd.SelectSingleNode("*[local-name() = 'OBYW']").InnerText;
                                    ucz.nr_pesel = nd.SelectSingleNode("*[local-name() = 'NR_PESEL']").InnerText;
                                    ucz.data_ur = nd.SelectSingleNode("*[local-name() = 'DATA_UR']").InnerText;
                                    ucz.skladka.skl_za_okres = nd.SelectSingleNode("*[local-name() = 'SKLADKA']/*[local-name() = 'SKL_ZA_OKRES']").InnerText;
                                    ucz.skladka.ucz_war_pod = Convert.ToDecimal(nd.SelectSingleNode("*[local-name() = 'SKLADKA']/*[local-name() = 'UCZ_WAR_POD']").InnerText);
                                    ucz.skladka.ucz_war_dod = Convert.ToDecimal(nd.SelectSingleNode("*[local-name() = 'SKLADKA']/*[local-name() = 'UCZ_WAR_DOD']").InnerText);
                                    ucz.skladka.fir_war_pod = Convert.ToDecimal(nd.SelectSingleNode("*[local-name() = 'SKLADKA']/*[local-name() = 'FIR_WAR_POD']").InnerText);
                                    ucz.skladka.fir_war_dod = Convert.ToDecimal(nd.SelectSingleNode("*[local-name() = 'SKLADKA']/*[local-name() = 'FIR_WAR_DOD']").InnerText);
                                    ucz.skladka.ucz_obniz_skl_pod = nd.SelectSingleNode("*[local-name() = 'SKLADKA']/*[local-name() = 'UCZ_OBNIZ_SKL_POD']").InnerText;
                                    lista.Add(ucz);
                                    // Each participant's four amounts are added to the static
                                    // totals that are printed after the merge.
                                    sum_up += ucz.skladka.ucz_war_pod;
                                    sum_ud += ucz.skladka.ucz_war_dod;
                                    sum_fp += ucz.skladka.fir_war_pod;
                                    sum_fd += ucz.skladka.fir_war_dod;
                                }
                            }
                        }
                        else if (tpp == "COFFIN")
                        {
                            // COFFIN: each Dokument becomes one FV row in faks with document
                            // totals only. All the per-rate columns are set to zero.
                            XmlNodeList dok_lista = doc.DocumentElement.SelectNodes("/*[local-name() = 'Root']/*[local-name() = 'Dokument']");
                            int ile = dok_lista.Count;
                            Console.WriteLine(" - faktur: " + ile.ToString());
                            if (ile > 0)
                            {
                                foreach (XmlNode nd in dok_lista)
                                {
                                    string ktr_kod = nd.SelectSingleNode("*[local-name() = 'Kontrahent']/*[local-name() = 'ID']").InnerText;
                                    string skrot = nd.SelectSingleNode("*[local-name() = 'Kontrahent']/*[local-name() = 'SKROT']").InnerText;
                                    string nazwa = nd.SelectSingleNode("*[local-name() = 'Kontrahent']/*[local-name() = 'NAZWA']").InnerText;
                                    string miasto = nd.SelectSingleNode("*[local-name() = 'Kontrahent']/*[local-name() = 'MIASTO']").InnerText;
                                    string ulica = nd.SelectSingleNode("*[local-name() = 'Kontrahent']/*[local-name() = 'ULICA']").InnerText;
                                    string nr_domu = nd.SelectSingleNode("*[local-name() = 'Kontrahent']/*[local-name() = 'NRDOMU']").InnerText;
                                    string kod_p = nd.SelectSingleNode("*[local-name() = 'Kontrahent']/*[local-name() = 'KODP']").InnerText;
                                    string nip = nd.SelectSingleNode("*[local-name() = 'Kontrahent']/*[local-name() = 'NIP']").InnerText;
                                    string fak_id = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'ID']").InnerText;
                                    string nr_dok = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'NRDOK']").InnerText;
                                    string dat_wys = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'DATA_WYSTAW']").InnerText;
                                    string dat_spr = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'DATA_SPRZED']").InnerText;
                                    string sp_zap = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'SPOSOB_ZAPL']").InnerText;
                                    // '.' becomes ',' so that a value such as 123.45 parses under
                                    // a comma-decimal culture.
                                    string netto = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'NETTO']").InnerText.Replace(".", ",");
                                    string brutto = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'BRUTTO']").InnerText.Replace(".", ",");
                                    string vat = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'VAT']").InnerText.Replace(".", ",");
                                    string termin = nd.SelectSingleNode("*[local-name() = 'Naglowek']/*[local-name() = 'TERMIN_PLAT']").InnerText;

                                    DataRow dr = faks.NewRow();
                                    // get_id keeps the digits of the ID and returns its last six
                                    // as a number, which is used later as the six-digit account
                                    // suffix.
                                    dr["ktr_id"] = get_id(ktr_kod);
                                    dr["nazwa"] = skrot;
                                    // A name longer than 60 characters continues in nazwa_2.
                                    // Example: a 75-character name puts 60 characters in nazwa_1
                                    // and 15 in nazwa_2.
                                    dr["nazwa_1"] = sleft(nazwa, 60);
                                    dr["nazwa_2"] = nazwa.Length > 60 ? nazwa.Substring(60) : "";
                                    dr["nazwa_3"] = kod_p + " " + miasto;
                                    dr["nazwa_4"] = ulica + " " + nr_domu;
                                    dr["nip"] = nip;
                                    dr["rodzaj"] = "FV";
                                    dr["fak_id"] = Convert.ToInt32(fak_id);
                                    dr["numer"] = nr_dok;
                                    dr["data"] = Convert.ToDateTime(dat_wys);
                                    dr["data_v"] = Convert.ToDateTime(dat_spr);
                                    // TERMIN_PLAT is a day count added to the issue date. Example:
                                    // 30 gives a due date 30 days after DATA_WYSTAW.
                                    dr["termin"] = Convert.ToDateTime(dat_wys).AddDays(Convert.ToInt32(termin));
                                    // Only the first letter of the payment method is kept. The
                                    // posting stage tests it for G, K or P to choose the account.
                                    dr["forma"] = sp_zap.Substring(0, 1);
                                    dr["netto"] = Convert.ToDecimal(netto);
                                    dr["brutto"] = Convert.ToDecimal(brutto);
                                    dr["vat"] = Convert.ToDecimal(vat);
                                    dr["waluta"] = "PLN";
                                    dr["kurs"] = 1;
                                    dr["netto_pln"] = Convert.ToDecimal(netto);
                                    dr["brutto_pln"] = Convert.ToDecimal(brutto);
                                    dr["vat_pln"] = Convert.ToDecimal(vat);
                                    dr["opis"] = "Faktura: " + nr_dok;
                                    dr["opis_2"] = "Płatność: " + sp_zap;
                                    dr["status_vat"] = "";
                                    dr["stat_ue"] = "";
                                    dr["netto_p_23"] = 0;
                                    dr["vat_p_23"] = 0;
                                    dr["netto_p_8"] = 0;
                                    dr["vat_p_8"] = 0;
                                    dr["netto_p_5"] = 0;
                                    dr["vat_p_5"] = 0;
                                    dr["netto_p_0"] = 0;
                                    dr["netto_p_zw"] = 0;
                                    dr["netto_p_np"] = 0;
                                    dr["RO"] = "";
                                    dr["FP"] = "";
                                    faks.Rows.Add(dr);
                                }
                            }
                        }
                        else if (tpp == "BRAVOTRA")
                        {
                            // BRAVOTRA documents are sorted by the first two letters of their
                            // Dokument text. FA and PA are sales with VAT positions and payments,
                            // KP and KW are cash documents, and any other prefix is skipped.
                            XmlNodeList dok_lista = doc.DocumentElement.SelectNodes("/*[local-name() = 'Dokumenty']/*[local-name() = 'Dokument']");
                            int ile = dok_lista.Count;
                            Console.WriteLine(" - dokumentów: " + ile.ToString());
                            if (ile > 0)
                            {
                                foreach (XmlNode nd in dok_lista)
                                {
                                    // only_pl keeps digits, ASCII and Polish letters, space and a
                                    // few punctuation marks; every other character is dropped.
                                    string nazwisko = only_pl(nd.SelectSingleNode("*[local-name()='Nazwisko']").InnerText);
                                    string imie = only_pl(nd.SelectSingleNode("*[local-name()='Imie']").InnerText);
                                    string naz_pel = nazwisko + " " + imie;
                                    // PadRight(2) keeps Substring from throwing on a short value.
                                    // Example: "Paragon" gives "PA", and an empty value gives two
                                    // spaces, which matches no branch.
                                    string dok_sym = only_pl(nd.SelectSingleNode("*[local-name() = 'Dokument']").InnerText.ToUpper().PadRight(2).Substring(0, 2));
                                    string miasto = only_pl(nd.SelectSingleNode("*[local-name() = 'Miejscowosc']").InnerText);
                                    string adres = only_pl(nd.SelectSingleNode("*[local-name() = 'Adres']").InnerText);
                                    string adres_2 = "";
                                    string kod_p = only_pl(nd.SelectSingleNode("*[local-name() = 'KodPocz']").InnerText);
                                    string nip = nd.SelectSingleNode("*[local-name() = 'NIP']").InnerText;
                                    string ktr_kod = "0";
                                    // The raw NIP is kept for output, and its last six characters,
                                    // digits or not, feed get_id. Example: "123-456-78-90" gives
                                    // "-78-90", whose digits give 7890. A NIP of six characters or
                                    // fewer leaves the code at "0".
                                    if (nip.Length > 6) { ktr_kod = sright(nip, 6); }
                                    string fak_id = "0";
                                    string nr_dok = nd.SelectSingleNode("*[local-name() = 'NrDokumentu']").InnerText;
                                    string dok_naz = nd.SelectSingleNode("*[local-name() = 'Dokument']").InnerText.ToUpper();
                                    string dat_wys = nd.SelectSingleNode("*[local-name() = 'DataWystawienia']").InnerText;
                                    string dat_spr = nd.SelectSingleNode("*[local-name() = 'DataSprzedazy']").InnerText;
                                    // A missing sale date falls back to the issue date, so data_v
                                    // is always filled.
                                    if (dat_spr.Length == 0) { dat_spr = dat_wys; }

                                    string ro = "";
                                    string fp = "";
                                    // JPK flags. Without DataParagonu, FP is set only for the
                                    // exact name FAKTURA DO PARAGONU and RO only for PARAGON
                                    // KOREKTA. With a receipt date, RO is always set and FP
                                    // follows the FA prefix. Example: an FA invoice with
                                    // DataParagonu filled gets both RO and FP and is counted as a
                                    // fiscalised invoice.
                                    if (nd.SelectSingleNode("*[local-name() = 'DataParagonu']").InnerText.Length == 0)
                                    {
                                        fp = dok_naz == "FAKTURA DO PARAGONU" ? "TAK" : "";
                                        ro = dok_naz == "PARAGON KOREKTA" ? "TAK" : "";
                                    }
                                    else
                                    {
                                        ro = "TAK";
                                        fp = dok_sym == "FA" ? "TAK" : "";
                                    }

                                    string sp_zap = nd.SelectSingleNode("*[local-name() = 'SposobZaplaty']").InnerText;
                                    string waluta = nd.SelectSingleNode("*[local-name() = 'Waluta']").InnerText;
                                    string kurs_tx = nd.SelectSingleNode("*[local-name() = 'KursWaluty']").InnerText.Replace(".", ",");
                                    // An empty rate means the amounts are already in PLN, so rate
                                    // 1 is used.
                                    if (kurs_tx.Length == 0) { kurs_tx = "1"; }
                                    // The due date is stored as a number of days after issue and
                                    // added back later. Example: a TerminZaplaty 21 days after
                                    // DataWystawienia gives "21". An empty value gives 0, so the
                                    // due date equals the issue date.
                                    string termin_tx = nd.SelectSingleNode("*[local-name() = 'TerminZaplaty']").InnerText;
                                    if (termin_tx.Length == 0) { termin_tx = "0"; }
                                    else
                                    {
                                        TimeSpan dni = Convert.ToDateTime(termin_tx) - Convert.ToDateTime(dat_wys);
                                        termin_tx = dni.TotalDays.ToString();
                                    }

                                    string status = "";
                                    bool jest_vat = false;
                                    decimal zap_got = 0;
                                    decimal zap_krt = 0;
                                    decimal zap_got_pln = 0;
                                    decimal zap_krt_pln = 0;
                                    decimal netto = 0;
                                    decimal brutto = 0;
                                    decimal vat = 0;
                                    decimal n23 = 0;
                                    decimal v23 = 0;
                                    decimal n8 = 0;
                                    decimal v8 = 0;
                                    decimal n5 = 0;
                                    decimal v5 = 0;
                                    decimal n0 = 0;
                                    decimal nzw = 0;
                                    decimal nnp = 0;

                                    // Only FA and PA documents reach faks. A missing Pozycje,
                                    // JpkKody or SposobyZaplaty section is reported on the
                                    // console, and the document is processed with the sections
                                    // that exist.
                                    if (dok_sym == "FA" || dok_sym == "PA")
                                    {
                                        string sek_tx = "";
                                        XmlNode poz_node = nd.SelectSingleNode("*[local-name()='Pozycje']");
                                        if (poz_node == null)
                                        {
                                            Console.WriteLine(nr_dok + " - brak sekcji Pozycje");
                                        }
                                        else
                                        {
                                            // The inner XML is wrapped in a new Root element and
                                            // parsed on its own, so the positions can be selected
                                            // with the plain /Root/Pozycja path.
                                            sek_tx = "<Root>" + poz_node.InnerXml + "</Root>";
                                            XmlDocument doc_poz = new XmlDocument();
                                            doc_poz.LoadXml(sek_tx);
                                            XmlNodeList poz_lista = doc_poz.SelectNodes("/Root/Pozycja");
                                            foreach (XmlNode poz in poz_lista)
                                            {
                                                decimal p_netto = 0;
                                                // A missing or unreadable net or VAT value counts as
                                                // 0 instead of stopping the run.
                                                try { p_netto = Convert.ToDecimal(poz.SelectSingleNode("*[local-name() = 'DoZaplatyNetto']").InnerText.Replace(".", ",")); } catch { }
                                                decimal p_vat = 0;
                                                try { p_vat = Convert.ToDecimal(poz.SelectSingleNode("*[local-name() = 'DoZaplatyVat']").InnerText.Replace(".", ",")); } catch { }
                                                // Gross is computed here, not read from the file.
                                                // Example: net 100.00 and VAT 23.00 give gross
                                                // 123.00.
                                                decimal p_brutto = p_netto + p_vat;
                                                netto += p_netto;
                                                brutto += p_brutto;
                                                vat += p_vat;

                                                // Rates 23, 8 and 5 add both net and VAT. 0, ZW and
                                                // NP add net only, and each such position is logged
                                                // to err_info for the anomaly file. Any other rate
                                                // counts in the document totals but in no rate
                                                // column.
                                                string stawka = poz.SelectSingleNode("*[local-name() = 'StawkiVatId']").InnerText.ToUpper();
                                                if (stawka == "23") { n23 += p_netto; v23 += p_vat; }
                                                else if (stawka == "8") { n8 += p_netto; v8 += p_vat; }
                                                else if (stawka == "5") { n5 += p_netto; v5 += p_vat; }
                                                else if (stawka == "0")
                                                {
                                                    n0 += p_netto;
                                                    err_info += dok_naz + " > " + nr_dok + ", z dn." + dat_wys + " > 0% " + p_netto.ToString("0.00") + Environment.NewLine;
                                                }
                                                else if (stawka == "ZW")
                                                {
                                                    nzw += p_netto;
                                                    err_info += dok_naz + " > " + nr_dok + ", z dn." + dat_wys + " > ZW " + p_netto.ToString("0.00") + Environment.NewLine;
                                                }
                                                else if (stawka == "NP")
                                                {
                                                    nnp += p_netto;
                                                    err_info += dok_naz + " > " + nr_dok + ", z dn." + dat_wys + " > NP " + p_netto.ToString("0.00") + Environment.NewLine;
                                                }
                                            }
                                            // NP is left out of this test. A document with only NP
                                            // positions, or with no positions at all, is not added
                                            // to faks and so gets no posting, no JPK line and no
                                            // cash rows.
                                            jest_vat = n23 != 0 || n8 != 0 || n5 != 0 || n0 != 0 || nzw != 0;
                                        }

                                        XmlNode kody_node = nd.SelectSingleNode("*[local-name()='JpkKody']");
                                        if (kody_node == null)
                                        {
                                            Console.WriteLine(nr_dok + " - brak sekcji JpkKody");
                                        }
                                        else
                                        {
                                            // Each Kod value is appended as "CODE;" to status. The
                                            // JPK stage later looks up each known marking in it
                                            // with Contains.
                                            string kody_tx = kody_node.InnerXml;
                                            if (kody_tx.Length > 0)
                                            {
                                                sek_tx = "<Root>" + kody_tx + "</Root>";
                                                XmlDocument doc_kody = new XmlDocument();
                                                doc_kody.LoadXml(sek_tx);
                                                XmlNodeList kody_lista = doc_kody.DocumentElement.SelectNodes("/Root/Kod");
                                                foreach (XmlNode kod in kody_lista)
                                                {
                                                    status += kod.InnerText + ";";
                                                }
                                            }
                                        }

                                        XmlNode zap_node = nd.SelectSingleNode("*[local-name()='SposobyZaplaty']");
                                        if (zap_node == null)
                                        {
                                            Console.WriteLine(nr_dok + " - brak sekcji SposobyZaplaty");
                                        }
                                        else
                                        {
                                            sek_tx = "<Root>" + zap_node.InnerXml + "</Root>";
                                            XmlDocument doc_zap = new XmlDocument();
                                            doc_zap.LoadXml(sek_tx);
                                            XmlNodeList zap_lista = doc_zap.SelectNodes("/Root/SposobZaplaty");
                                            foreach (XmlNode zap in zap_lista)
                                            {
                                                string zaplacono = zap.SelectSingleNode("*[local-name() = 'Zaplacono']").InnerText;
                                                decimal kwota = Convert.ToDecimal(zap.SelectSingleNode("*[local-name() = 'Kwota']").InnerText.Replace(".", ","));
                                                decimal kwota_pln = Convert.ToDecimal(zap.SelectSingleNode("*[local-name() = 'kwotaPLN']").InnerText.Replace(".", ","));
                                                // PadRight(1) turns an empty method into a space. A
                                                // space is not in "GK", so such a payment is ignored
                                                // instead of throwing.
                                                string zap_sym = zap.SelectSingleNode("*[local-name() = 'SposobZaplaty']").InnerText.ToUpper().PadRight(1).Substring(0, 1);
                                                // Only settled payments (Zaplacono equal to 1) in
                                                // cash G or by card K count. kwotaPLN is taken as
                                                // stated in the file, not recomputed from the rate.
                                                if (zaplacono == "1" && "GK".Contains(zap_sym))
                                                {
                                                    if (zap_sym == "G") { zap_got += kwota; zap_got_pln += kwota_pln; }
                                                    else { zap_krt += kwota; zap_krt_pln += kwota_pln; }
                                                }
                                            }
                                        }

                                        if (jest_vat)
                                        {
                                            DataRow dr = faks.NewRow();
                                            dr["ktr_id"] = get_id(ktr_kod);
                                            dr["nazwa"] = nazwisko;
                                            dr["nazwa_1"] = sleft(naz_pel, 60);
                                            dr["nazwa_2"] = naz_pel.Length > 60 ? naz_pel.Substring(60) : "";
                                            dr["nazwa_3"] = kod_p + " " + miasto;
                                            dr["nazwa_4"] = adres + " " + adres_2;
                                            dr["nip"] = nip;
                                            // PA receipts are stored as FR and FA invoices as FV;
                                            // the posting and cash-report stages treat both as
                                            // sales documents.
                                            dr["rodzaj"] = dok_sym == "FA" ? "FV" : "FR";
                                            dr["fak_id"] = Convert.ToInt32(fak_id);
                                            dr["numer"] = nr_dok;
                                            dr["data"] = Convert.ToDateTime(dat_wys);
                                            dr["data_v"] = Convert.ToDateTime(dat_spr);
                                            dr["termin"] = Convert.ToDateTime(dat_wys).AddDays(Convert.ToInt32(termin_tx));
                                            dr["forma"] = sp_zap.Substring(0, 1).ToUpper();
                                            dr["netto"] = netto;
                                            dr["brutto"] = brutto;
                                            dr["vat"] = vat;
                                            dr["waluta"] = waluta;
                                            // kurs_tx was set to "1" when empty; otherwise it has
                                            // to parse under the thread culture after the comma
                                            // swap.
                                            decimal kurs = Convert.ToDecimal(kurs_tx);
                                            dr["kurs"] = kurs;
                                            // Currency amounts are converted with the document
                                            // rate and rounded to 2 places, with halves rounded
                                            // away from zero. Example: gross 123.45 at rate 4.3215
                                            // gives 533.489175, which is stored as 533.49.
                                            decimal netto_pln = Math.Round(netto * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_pln"] = netto_pln;
                                            decimal brutto_pln = Math.Round(brutto * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["brutto_pln"] = brutto_pln;
                                            decimal vat_pln = Math.Round(vat * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["vat_pln"] = vat_pln;

                                            // Each stored document falls into exactly one console
                                            // bucket: receipts first, then FP invoices, then the
                                            // rest.
                                            if (dok_sym == "PA") { sum_par_br += brutto_pln; sum_par_vat += vat_pln; }
                                            else if (fp == "TAK") { sum_fpar_br += brutto_pln; sum_fpar_vat += vat_pln; }
                                            else { sum_fak_br += brutto_pln; sum_fak_vat += vat_pln; }

                                            dr["opis"] = dok_naz + " " + nr_dok;
                                            dr["opis_2"] = "Płatność: " + sp_zap;
                                            dr["status_vat"] = status;
                                            // Only the exact name FAKTURA FUE marks an EU sale.
                                            // The JPK stage then puts NP net into K_11 and K_12
                                            // and 0% net into K_21.
                                            dr["stat_ue"] = dok_naz == "FAKTURA FUE" ? "U" : "";
                                            dr["netto_p_23"] = Math.Round(n23 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["vat_p_23"] = Math.Round(v23 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_8"] = Math.Round(n8 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["vat_p_8"] = Math.Round(v8 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_5"] = Math.Round(n5 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["vat_p_5"] = Math.Round(v5 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_0"] = Math.Round(n0 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_zw"] = Math.Round(nzw * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_np"] = Math.Round(nnp * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["RO"] = ro;
                                            dr["FP"] = fp;
                                            faks.Rows.Add(dr);

                                            // The cash and card parts each get their own rapk row,
                                            // with forma G or K, so one document can produce two
                                            // cash-report postings.
                                            if (zap_got != 0)
                                            {
                                                dr = rapk.NewRow();
                                                dr["ktr_id"] = get_id(ktr_kod);
                                                dr["nazwa"] = nazwisko;
                                                dr["nazwa_1"] = sleft(naz_pel, 60);
                                                dr["nazwa_2"] = naz_pel.Length > 60 ? naz_pel.Substring(60) : "";
                                                dr["nazwa_3"] = kod_p + " " + miasto;
                                                dr["nazwa_4"] = adres + " " + adres_2;
                                                dr["nip"] = nip;
                                                dr["rodzaj"] = dok_sym == "FA" ? "FV" : "FR";
                                                dr["fak_id"] = Convert.ToInt32(fak_id);
                                                dr["numer"] = nr_dok;
                                                dr["data"] = Convert.ToDateTime(dat_wys);
                                                dr["forma"] = "G";
                                                dr["netto"] = zap_got;
                                                dr["brutto"] = zap_got;
                                                dr["vat"] = 0;
                                                dr["waluta"] = waluta;
                                                dr["kurs"] = kurs;
                                                dr["netto_pln"] = zap_got_pln;
                                                dr["brutto_pln"] = zap_got_pln;
                                                dr["vat_pln"] = 0;
                                                dr["opis"] = dok_naz + " " + nr_dok;
                                                dr["opis_2"] = "Płatność: " + sp_zap;
                                                rapk.Rows.Add(dr);
                                            }

                                            if (zap_krt != 0)
                                            {
                                                dr = rapk.NewRow();
                                                dr["ktr_id"] = get_id(ktr_kod);
                                                dr["nazwa"] = nazwisko;
                                                dr["nazwa_1"] = sleft(naz_pel, 60);
                                                dr["nazwa_2"] = naz_pel.Length > 60 ? naz_pel.Substring(60) : "";
                                                dr["nazwa_3"] = kod_p + " " + miasto;
                                                dr["nazwa_4"] = adres + " " + adres_2;
                                                dr["nip"] = nip;
                                                dr["rodzaj"] = dok_sym == "FA" ? "FV" : "FR";
                                                dr["fak_id"] = Convert.ToInt32(fak_id);
                                                dr["numer"] = nr_dok;
                                                dr["data"] = Convert.ToDateTime(dat_wys);
                                                dr["forma"] = "K";
                                                dr["netto"] = zap_krt;
                                                dr["brutto"] = zap_krt;
                                                dr["vat"] = 0;
                                                dr["waluta"] = waluta;
                                                dr["kurs"] = kurs;
                                                dr["netto_pln"] = zap_krt_pln;
                                                dr["brutto_pln"] = zap_krt_pln;
                                                dr["vat_pln"] = 0;
                                                dr["opis"] = dok_naz + " " + nr_dok;
                                                dr["opis_2"] = "Płatność: " + sp_zap;
                                                rapk.Rows.Add(dr);
                                            }
                                        }
                                    }
                                    else if (dok_sym == "KP" || dok_sym == "KW")
                                    {
                                        // KP and KW documents go only to rapk, as one row per
                                        // document with the position amounts summed and no VAT;
                                        // they never reach faks or the JPK file.
                                        string sek_tx = "<Root>" + nd.SelectSingleNode("*[local-name()='Pozycje']").InnerXml + "</Root>";
                                        XmlDocument doc_poz = new XmlDocument();
                                        doc_poz.LoadXml(sek_tx);
                                        XmlNodeList poz_lista = doc_poz.SelectNodes("/Root/Pozycja");
                                        decimal kwota = 0;
                                        foreach (XmlNode poz in poz_lista)
                                        {
                                            decimal p_kwota = 0;
                                            try
                                            {
                                                // Each position adds DoZaplaty minus ZaliczkaNetto.
                                                // If either value is missing or unreadable, the
                                                // whole position counts as 0. Example: 200.00 due
                                                // with a 50.00 advance adds 150.00.
                                                p_kwota = Convert.ToDecimal(poz.SelectSingleNode("*[local-name() = 'DoZaplaty']").InnerText.Replace(".", ","))
                                                    - Convert.ToDecimal(poz.SelectSingleNode("*[local-name() = 'ZaliczkaNetto']").InnerText.Replace(".", ","));
                                            }
                                            catch { }
                                            kwota += p_kwota;
                                        }

                                        DataRow dr = rapk.NewRow();
                                        dr["ktr_id"] = get_id(ktr_kod);
                                        dr["nazwa"] = nazwisko;
                                        dr["nazwa_1"] = sleft(naz_pel, 60);
                                        dr["nazwa_2"] = naz_pel.Length > 60 ? naz_pel.Substring(60) : "";
                                        dr["nazwa_3"] = kod_p + " " + miasto;
                                        dr["nazwa_4"] = adres + " " + adres_2;
                                        dr["nip"] = nip;
                                        // rodzaj stays KP or KW, which makes the cash report post
                                        // these rows to SN_PRC instead of a counterparty account.
                                        dr["rodzaj"] = dok_sym;
                                        dr["fak_id"] = Convert.ToInt32(fak_id);
                                        dr["numer"] = nr_dok;
                                        dr["data"] = Convert.ToDateTime(dat_wys);
                                        dr["forma"] = sp_zap.Substring(0, 1).ToUpper();
                                        dr["netto"] = kwota;
                                        dr["brutto"] = kwota;
                                        dr["vat"] = 0;
                                        dr["waluta"] = waluta;
                                        decimal kurs = Convert.ToDecimal(kurs_tx);
                                        dr["kurs"] = kurs;
                                        decimal kwota_pln = Math.Round(kwota * kurs, 2, MidpointRounding.AwayFromZero);
                                        dr["netto_pln"] = kwota_pln;
                                        dr["brutto_pln"] = kwota_pln;
                                        dr["vat_pln"] = 0;
                                        dr["opis"] = dok_naz + " " + nr_dok;
                                        dr["opis_2"] = "Płatność: " + sp_zap;
                                        rapk.Rows.Add(dr);
                                    }
                                }
                            }
                        }
                        else if (tpp == "WELVAFEN")
                        {
                            // WELVAFEN reads its document data from attributes. A missing
                            // attribute makes Attributes[...] return null, and the .Value access
                            // throws.
                            XmlNodeList dok_lista = doc.DocumentElement.SelectNodes("/*[local-name() = 'RAKS']/*[local-name() = 'EKSPORT']/*[local-name() = 'DOKUMENTY']/*[local-name() = 'DOKUMENT']");
                            int ile = dok_lista.Count;
                            Console.WriteLine(" - dokumentów: " + ile.ToString());
                            if (ile > 0)
                            {
                                foreach (XmlNode nd in dok_lista)
                                {
                                    // WELVAFEN has no short name, so the full name is used for
                                    // both nazwa and nazwa_1.
                                    string naz_pel = only_pl(nd.Attributes["KONTR_NAZWA_PELNA"].Value);
                                    string nazwa = naz_pel;
                                    // TYP_DOK 1, 2 and 4 are processed and other types are
                                    // skipped. Type 4 becomes FZ, which the posting stage books
                                    // with reversed sides on SN_DST, FTR_ZU and VAT_ZK; types 1
                                    // and 2 become FV.
                                    string typ_dok = nd.Attributes["TYP_DOK"].Value;
                                    string miasto = only_pl(nd.Attributes["KONTR_MIEJSCOWOSC"].Value);
                                    string adres = only_pl(nd.Attributes["KONTR_ADRES"].Value);
                                    string adres_2 = "";
                                    string kod_p = only_pl(nd.Attributes["KONTR_KODPOCZ"].Value);
                                    // ktr_nip removes dashes and spaces and returns "brak" for
                                    // anything under 10 characters, so nip is never empty here.
                                    // Example: an empty attribute gives "brak", ktr_kod stays "0",
                                    // and the counterparty account suffix becomes 000000.
                                    string nip = ktr_nip(nd.Attributes["KONTR_NIP"].Value);
                                    string ktr_kod = "0";
                                    if (nip.Length > 6) { ktr_kod = sright(nip, 6); }
                                    string fak_id = "0";
                                    string nr_dok = nd.Attributes["NUMER_DOK"].Value;
                                    string symbol_dz = nd.Attributes["SYMBOL_DZIENNIKA"].Value;
                                    string dat_wys = nd.Attributes["DATA_DOK"].Value;
                                    string dat_spr = nd.Attributes["DATA_KS"].Value;
                                    if (dat_spr.Length == 0) { dat_spr = dat_wys; }
                                    string ro = "";
                                    string fp = "";
                                    // WELVAFEN documents are always treated as PLN at rate 1 with
                                    // payment form G.
                                    string sp_zap = "G";
                                    string waluta = "PLN";
                                    string kurs_tx = "1";
                                    // termin_tx comes from the same DATA_DOK attribute as dat_wys,
                                    // so the difference is zero days and the due date equals the
                                    // issue date.
                                    string termin_tx = nd.Attributes["DATA_DOK"].Value;
                                    if (termin_tx.Length == 0) { termin_tx = "0"; }
                                    else
                                    {
                                        TimeSpan dni = Convert.ToDateTime(termin_tx) - Convert.ToDateTime(dat_wys);
                                        termin_tx = dni.TotalDays.ToString();
                                    }

                                    string status = "";
                                    bool jest_vat = false;
                                    decimal netto = 0;
                                    decimal brutto = 0;
                                    decimal vat = 0;
                                    decimal n23 = 0;
                                    decimal v23 = 0;
                                    decimal n8 = 0;
                                    decimal v8 = 0;
                                    decimal n5 = 0;
                                    decimal v5 = 0;
                                    decimal n0 = 0;
                                    decimal nzw = 0;
                                    decimal nnp = 0;

                                    if (typ_dok == "1" || typ_dok == "2" || typ_dok == "4")
                                    {
                                        XmlNode rej_node = nd.SelectSingleNode("*[local-name()='REJESTRY_VAT']");
                                        if (rej_node == null)
                                        {
                                            Console.WriteLine(nr_dok + " - brak sekcji Rejestry VAT");
                                        }
                                        else
                                        {
                                            XmlDocument doc_rej = new XmlDocument();
                                            // Three nested levels, REJESTR_VAT, POZYCJE and
                                            // POZYCJA, are each re-parsed from their inner XML
                                            // inside a fresh Root. Every position of every
                                            // register adds to the one document's totals.
                                            doc_rej.LoadXml("<Root>" + rej_node.InnerXml + "</Root>");
                                            XmlNodeList rej_lista = doc_rej.SelectNodes("/Root/REJESTR_VAT");
                                            foreach (XmlNode rej in rej_lista)
                                            {
                                                XmlDocument doc_pozs = new XmlDocument();
                                                doc_pozs.LoadXml("<Root>" + rej.InnerXml + "</Root>");
                                                XmlNodeList pozs_lista = doc_pozs.SelectNodes("/Root/POZYCJE");
                                                foreach (XmlNode pozs in pozs_lista)
                                                {
                                                    XmlDocument doc_poz = new XmlDocument();
                                                    doc_poz.LoadXml("<Root>" + pozs.InnerXml + "</Root>");
                                                    XmlNodeList poz_lista = doc_poz.SelectNodes("/Root/POZYCJA");
                                                    foreach (XmlNode poz in poz_lista)
                                                    {
                                                        // Amounts are parsed directly under the thread
                                                        // culture, with no '.'-to-',' swap, and a value that
                                                        // fails to parse counts as 0. Unlike BRAVOTRA, gross
                                                        // is read from the file, not computed.
                                                        string stawka = poz.Attributes["WARTOSC_STAWKI"].Value;
                                                        string p_brutto_tx = poz.Attributes["KWOTA_BRUTTO"].Value;
                                                        string p_vat_tx = poz.Attributes["KWOTA_VAT"].Value;
                                                        string p_netto_tx = poz.Attributes["KWOTA_NETTO"].Value;
                                                        decimal p_netto = 0;
                                                        try { p_netto = Convert.ToDecimal(p_netto_tx); } catch { }
                                                        decimal p_vat = 0;
                                                        try { p_vat = Convert.ToDecimal(p_vat_tx); } catch { }
                                                        decimal p_brutto = 0;
                                                        try { p_brutto = Convert.ToDecimal(p_brutto_tx); } catch { }

                                                        // Adding a zero net changes nothing, so every net
                                                        // value counts the same way as gross and VAT.
                                                        if (p_netto != 0) { netto += p_netto; }
                                                        brutto += p_brutto;
                                                        vat += p_vat;

                                                        // Same rate split as BRAVOTRA, except that 0%
                                                        // positions are not logged to err_info.
                                                        if (stawka == "23") { n23 += p_netto; v23 += p_vat; }
                                                        else if (stawka == "8") { n8 += p_netto; v8 += p_vat; }
                                                        else if (stawka == "5") { n5 += p_netto; v5 += p_vat; }
                                                        else if (stawka == "0") { n0 += p_netto; }
                                                        else if (stawka == "ZW")
                                                        {
                                                            nzw += p_netto;
                                                            err_info += symbol_dz + " > " + nr_dok + ", z dn." + dat_wys + " > ZW " + p_netto.ToString("0.00") + Environment.NewLine;
                                                        }
                                                        else if (stawka == "NP")
                                                        {
                                                            nnp += p_netto;
                                                            err_info += symbol_dz + " > " + nr_dok + ", z dn." + dat_wys + " > NP " + p_netto.ToString("0.00") + Environment.NewLine;
                                                        }
                                                    }
                                                }
                                            }
                                            // As with BRAVOTRA, a document with only NP positions
                                            // gets no faks row.
                                            jest_vat = n23 != 0 || n8 != 0 || n5 != 0 || n0 != 0 || nzw != 0;
                                        }

                                        if (jest_vat)
                                        {
                                            DataRow dr = faks.NewRow();
                                            dr["ktr_id"] = get_id(ktr_kod);
                                            dr["nazwa"] = naz_pel;
                                            dr["nazwa_1"] = sleft(nazwa, 60);
                                            dr["nazwa_2"] = nazwa.Length > 60 ? nazwa.Substring(60) : "";
                                            dr["nazwa_3"] = kod_p + " " + miasto;
                                            dr["nazwa_4"] = adres + " " + adres_2;
                                            dr["nip"] = nip;
                                            dr["rodzaj"] = typ_dok == "4" ? "FZ" : "FV";
                                            dr["fak_id"] = Convert.ToInt32(fak_id);
                                            dr["numer"] = nr_dok;
                                            dr["data"] = Convert.ToDateTime(dat_wys);
                                            dr["data_v"] = Convert.ToDateTime(dat_spr);
                                            dr["termin"] = Convert.ToDateTime(dat_wys).AddDays(Convert.ToInt32(termin_tx));
                                            dr["forma"] = sp_zap.Substring(0, 1).ToUpper();
                                            dr["netto"] = netto;
                                            dr["brutto"] = brutto;
                                            dr["vat"] = vat;
                                            dr["waluta"] = waluta;
                                            decimal kurs = Convert.ToDecimal(kurs_tx);
                                            dr["kurs"] = kurs;
                                            decimal netto_pln = Math.Round(netto * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_pln"] = netto_pln;
                                            decimal brutto_pln = Math.Round(brutto * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["brutto_pln"] = brutto_pln;
                                            decimal vat_pln = Math.Round(vat * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["vat_pln"] = vat_pln;
                                            // All WELVAFEN documents go into the invoice total. No
                                            // receipt or FP split is made for this source.
                                            sum_fak_br += brutto_pln;
                                            sum_fak_vat += vat_pln;
                                            // opis starts with the numeric TYP_DOK, not with a
                                            // document name.
                                            dr["opis"] = typ_dok + " " + nr_dok;
                                            dr["opis_2"] = "Płatność: " + sp_zap;
                                            dr["status_vat"] = status;
                                            // The row is marked as an EU sale only when the
                                            // register symbol equals FAKTURA FUE exactly.
                                            dr["stat_ue"] = symbol_dz == "FAKTURA FUE" ? "U" : "";
                                            dr["netto_p_23"] = Math.Round(n23 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["vat_p_23"] = Math.Round(v23 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_8"] = Math.Round(n8 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["vat_p_8"] = Math.Round(v8 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_5"] = Math.Round(n5 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["vat_p_5"] = Math.Round(v5 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_0"] = Math.Round(n0 * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_zw"] = Math.Round(nzw * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["netto_p_np"] = Math.Round(nnp * kurs, 2, MidpointRounding.AwayFromZero);
                                            dr["RO"] = ro;
                                            dr["FP"] = fp;
                                            faks.Rows.Add(dr);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            Console.WriteLine();

            // Writes the participant list as one PPK document. The header comes from the last file
            // read, and every participant from every file follows in load order. Amounts use
            // "#0.00" under the thread culture, so their decimal separator follows that culture.
            if (tpp == "GLUE")
            {
                Console.WriteLine(" - zapisuję: " + plk_wynik);
                Console.WriteLine("   - ucz_pod: " + sum_up.ToString());
                Console.WriteLine("   - ucz_dod: " + sum_ud.ToString());
                Console.WriteLine("   - fir_pod: " + sum_fp.ToString());
                Console.WriteLine("   - fir_dod: " + sum_fd.ToString());

                string tb = "\t";
                string tx = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>" + Environment.NewLine;
                tx += "<PPK wersja=\"1.0\">" + Environment.NewLine;
                tx += tb + "<WERSJA>" + wersja + "</WERSJA>" + Environment.NewLine;
                tx += tb + "<GENERACJA>" + gen_dat + "</GENERACJA>" + Environment.NewLine;
                tx += tb + "<PRACODAWCA>" + Environment.NewLine;
                tx += tb + tb + "<NIP>" + prac_nip + "</NIP>" + Environment.NewLine;
                tx += tb + tb + "<REGON>" + prac_regon + "</REGON>" + Environment.NewLine;
                tx += tb + "</PRACODAWCA>" + Environment.NewLine;
                tx += tb + "<DANE_UCZESTNIKA>" + Environment.NewLine;
                for (int n = 0; n < lista.Count; n++)
                {
                    Uczestnik ucz = lista[n];
                    tx += tb + tb + "<UCZESTNIK>" + Environment.NewLine;
                    tx += tb + tb + tb + "<IMIE>" + ucz.imie + "</IMIE>" + Environment.NewLine;
                    tx += tb + tb + tb + "<NAZWISKO>" + ucz.nazwisko + "</NAZWISKO>" + Environment.NewLine;
                    tx += tb + tb + tb + "<PLEC>" + ucz.plec + "</PLEC>" + Environment.NewLine;
                    tx += tb + tb + tb + "<OBYW>" + ucz.obyw + "</OBYW>" + Environment.NewLine;
                    tx += tb + tb + tb + "<NR_PESEL>" + ucz.nr_pesel + "</NR_PESEL>" + Environment.NewLine;
                    tx += tb + tb + tb + "<DATA_UR>" + ucz.data_ur + "</DATA_UR>" + Environment.NewLine;
                    tx += tb + tb + tb + "<SKLADKA>" + Environment.NewLine;
                    tx += tb + tb + tb + tb + "<SKL_ZA_OKRES>" + ucz.skladka.skl_za_okres + "</SKL_ZA_OKRES>" + Environment.NewLine;
                    tx += tb + tb + tb + tb + "<UCZ_WAR_POD>" + ucz.skladka.ucz_war_pod.ToString("#0.00") + "</UCZ_WAR_POD>" + Environment.NewLine;
                    tx += tb + tb + tb + tb + "<UCZ_WAR_DOD>" + ucz.skladka.ucz_war_dod.ToString("#0.00") + "</UCZ_WAR_DOD>" + Environment.NewLine;
                    tx += tb + tb + tb + tb + "<FIR_WAR_POD>" + ucz.skladka.fir_war_pod.ToString("#0.00") + "</FIR_WAR_POD>" + Environment.NewLine;
                    tx += tb + tb + tb + tb + "<FIR_WAR_DOD>" + ucz.skladka.fir_war_dod.ToString("#0.00") + "</FIR_WAR_DOD>" + Environment.NewLine;
                    tx += tb + tb + tb + "</SKLADKA>" + Environment.NewLine;
                    tx += tb + tb + "</UCZESTNIK>" + Environment.NewLine;
                }
                tx += tb + "</DANE_UCZESTNIKA>" + Environment.NewLine;
                tx += "</PPK>" + Environment.NewLine;
                // wynik.xml is overwritten on every merge.
                File.WriteAllText(plk_wynik, tx);
            }
            else if (tpp == "COFFIN"
                || (tpp == "BRAVOTRA" && "DC".Contains(zakr))
                || (tpp == "GORAL" && "DC".Contains(zakr))
                || (tpp == "WELVAFEN" && "DC".Contains(zakr))
                || (tpp == "EPP" && "DC".Contains(zakr)))
            {
                // COFFIN always posts. BRAVOTRA, GORAL, WELVAFEN and EPP post only for D or C, and
                // GLUE never posts.
                Console.WriteLine("----------------------------------------------------------------");
                Console.WriteLine("Pliki z dekretami - sprzedaż");

                // Sorting by date puts equal dates next to each other, so each date's documents go
                // into one package file. Example: rows from two dates produce two files, each
                // named SP plus yyMMdd of its date.
                DataView dv = faks.DefaultView;
                dv.Sort = "data asc";
                DataTable tab = dv.ToTable();

                string wc = "   ";
                DateTime dat_pak = DateTime.MinValue;
                string pak_tx = "";
                string pak_plk = "";

                for (int n = 0; n < tab.Rows.Count; n++)
                {
                    DataRow dr = tab.Rows[n];
                    DateTime dat_dok = DateTime.Now.Date;
                    // A row with a missing or unreadable date falls back to today.
                    try { dat_dok = Convert.ToDateTime(dr["data"]); } catch { }

                    // dat_pak starts at DateTime.MinValue, so the first row always opens a
                    // package. Each date change closes the open package with PAKIET-STOP and
                    // writes it before the next one starts.
                    if (dat_dok.Date != dat_pak.Date)
                    {
                        if (pak_plk.Length > 0)
                        {
                            pak_tx += "<#PAKIET-STOP" + Environment.NewLine;
                            File.WriteAllText(pak_plk, pak_tx);
                        }
                        dat_pak = dat_dok;
                        // A package file for the same date from an earlier run is overwritten.
                        pak_plk = Path.Combine(pth_trg, "SP" + dat_dok.ToString("yyMMdd") + ".cKSH");
                        Console.WriteLine(" - plik dekretów: " + pak_plk);
                        pak_tx = "<#PAKIET-START" + Environment.NewLine;
                        pak_tx += "<#OZNACZENIE=SP" + dat_dok.ToString("yyMMdd") + Environment.NewLine;
                    }

                    string rodzaj = dr["rodzaj"].ToString();
                    string numer = dr["numer"].ToString();
                    int ktr_id = Convert.ToInt32(dr["ktr_id"]);
                    DateTime termin = dat_dok;
                    try { termin = Convert.ToDateTime(dr["termin"]); } catch { }
                    decimal brutto = Convert.ToDecimal(dr["brutto"]);
                    string waluta = dr["waluta"].ToString();
                    decimal brutto_pln = Convert.ToDecimal(dr["brutto_pln"]);
                    decimal netto_pln = Convert.ToDecimal(dr["netto_pln"]);
                    decimal vat_pln = Convert.ToDecimal(dr["vat_pln"]);
                    string nazwa = dr["nazwa"].ToString();
                    string naz_1 = dr["nazwa_1"].ToString();
                    string naz_2 = dr["nazwa_2"].ToString();
                    string naz_3 = dr["nazwa_3"].ToString();
                    string naz_4 = dr["nazwa_4"].ToString();
                    string nip = dr["nip"].ToString();
                    string naz_all = naz_1 + " " + naz_2 + " " + naz_3 + " " + naz_4;
                    string forma = dr["forma"].ToString();
                    string opis = dr["opis"].ToString();
                    string opis_2 = dr["opis_2"].ToString();

                    // Each document is framed by DOKUMENT-START and DOKUMENT-STOP and holds two or
                    // three DEKRET blocks: the counterparty for gross, revenue or cost for net,
                    // and VAT when it is non-zero.
                    pak_tx += wc + "<#DOKUMENT-START" + Environment.NewLine;
                    pak_tx += wc + wc + "<#symbol=" + rodzaj + Environment.NewLine;
                    pak_tx += wc + wc + "<#dokument=" + numer + Environment.NewLine;
                    pak_tx += wc + wc + "<#z_dnia=" + dat_dok.ToShortDateString() + Environment.NewLine;
                    pak_tx += wc + wc + "<#data_plat=" + termin.ToShortDateString() + Environment.NewLine;

                    // Counterparty account: the SN_ODB base plus the six-digit ktr_id. Example:
                    // ktr_id 7890 gives the SN_ODB account followed by -007890.
                    string konto = coffin_knt("SN_ODB") + "-" + ktr_id.ToString("000000");
                    // FZ rows use SN_DST and are booked with reversed sides: see the strona rule
                    // and the FTR_ZU and VAT_ZK decrees below.
                    if (rodzaj == "FZ") { konto = coffin_knt("SN_DST") + "-" + ktr_id.ToString("000000"); }
                    if (rodzaj != "FZ")
                    {
                        // Non-transfer sales (except WELVAFEN), and any sale without a NIP, go to
                        // a collective account chosen by payment form. The buyer data is replaced
                        // by "KLIENT INDYWIDUALNY" so no personal details go into the posting.
                        if ((forma != "P" && tpp != "WELVAFEN") || nip.Length == 0)
                        {
                            // Example: a BRAVOTRA receipt paid by card (forma K) posts to SN_KRT,
                            // while payment forms other than G and K go to SN_INN. COFFIN rows
                            // with forma P and a NIP keep their individual account.
                            if (forma == "G") { konto = coffin_knt("SN_GOT"); }
                            else if (forma == "K") { konto = coffin_knt("SN_KRT"); }
                            else { konto = coffin_knt("SN_INN"); }
                            nazwa = "KLIENT INDYWIDUALNY";
                            naz_1 = "KLIENT INDYWIDUALNY";
                            naz_2 = "";
                            naz_3 = "";
                            naz_4 = "";
                            nip = "";
                        }
                    }
                    // Sales debit the counterparty (WN) and credit revenue and VAT (MA); FZ
                    // reverses all three sides.
                    string strona = "WN";
                    if (rodzaj == "FZ") { strona = "MA"; }

                    pak_tx += wc + wc + "<#DEKRET-START" + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#konto=" + konto + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#strona=" + strona + Environment.NewLine;
                    // Amounts are written with '.' whatever the culture's separator. brutto_pln,
                    // netto_pln and vat_pln were already rounded to 2 places by the loaders.
                    pak_tx += wc + wc + wc + "<#kwota=" + brutto_pln.ToString().Replace(",", ".") + Environment.NewLine;
                    // For a foreign currency, the original gross amount and the currency code are
                    // added next to the PLN amount.
                    if (waluta != "PLN")
                    {
                        pak_tx += wc + wc + wc + "<#ilosc=" + brutto.ToString().Replace(",", ".") + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#waluta=" + waluta + Environment.NewLine;
                    }
                    pak_tx += wc + wc + wc + "<#opis=" + opis + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#opis_2=" + opis_2 + " - " + naz_all + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#symbol_k=" + rodzaj + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#dokument_k=" + numer + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#z_dnia_k=" + dat_dok.ToShortDateString() + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#KONTRAHENT-START" + Environment.NewLine;
                    pak_tx += wc + wc + wc + wc + "<#konto=" + konto + Environment.NewLine;
                    pak_tx += wc + wc + wc + wc + "<#nazwa=" + nazwa + Environment.NewLine;
                    pak_tx += wc + wc + wc + wc + "<#nazwa_1=" + naz_1 + Environment.NewLine;
                    pak_tx += wc + wc + wc + wc + "<#nazwa_2=" + naz_2 + Environment.NewLine;
                    pak_tx += wc + wc + wc + wc + "<#nazwa_3=" + naz_3 + Environment.NewLine;
                    pak_tx += wc + wc + wc + wc + "<#nazwa_4=" + naz_4 + Environment.NewLine;
                    pak_tx += wc + wc + wc + wc + "<#nip=" + nip + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#KONTRAHENT-STOP" + Environment.NewLine;
                    pak_tx += wc + wc + "<#DEKRET-STOP" + Environment.NewLine;

                    pak_tx += wc + wc + "<#DEKRET-START" + Environment.NewLine;
                    if (rodzaj == "FZ")
                    {
                        pak_tx += wc + wc + wc + "<#konto=" + coffin_knt("FTR_ZU") + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#strona=WN" + Environment.NewLine;
                    }
                    else
                    {
                        pak_tx += wc + wc + wc + "<#konto=" + coffin_knt("FTR_SU") + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#strona=MA" + Environment.NewLine;
                    }
                    pak_tx += wc + wc + wc + "<#kwota=" + netto_pln.ToString().Replace(",", ".") + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#opis=" + opis + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#opis_2=" + opis_2 + " - " + naz_all + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#symbol_k=" + rodzaj + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#dokument_k=" + numer + Environment.NewLine;
                    pak_tx += wc + wc + wc + "<#z_dnia_k=" + dat_dok.ToShortDateString() + Environment.NewLine;
                    pak_tx += wc + wc + "<#DEKRET-STOP" + Environment.NewLine;

                    // A document with zero VAT gets no VAT decree, so it has only two decrees.
                    if (vat_pln != 0)
                    {
                        pak_tx += wc + wc + "<#DEKRET-START" + Environment.NewLine;
                        if (rodzaj == "FZ")
                        {
                            pak_tx += wc + wc + wc + "<#konto=" + coffin_knt("VAT_ZK") + Environment.NewLine;
                            pak_tx += wc + wc + wc + "<#strona=WN" + Environment.NewLine;
                        }
                        else
                        {
                            pak_tx += wc + wc + wc + "<#konto=" + coffin_knt("VAT_SP") + Environment.NewLine;
                            pak_tx += wc + wc + wc + "<#strona=MA" + Environment.NewLine;
                        }
                        pak_tx += wc + wc + wc + "<#kwota=" + vat_pln.ToString().Replace(",", ".") + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#opis=" + opis + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#opis_2=" + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#symbol_k=" + rodzaj + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#dokument_k=" + numer + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#z_dnia_k=" + dat_dok.ToShortDateString() + Environment.NewLine;
                        pak_tx += wc + wc + "<#DEKRET-STOP" + Environment.NewLine;
                    }
                    pak_tx += wc + "<#DOKUMENT-STOP" + Environment.NewLine;
                }

                // Writes the last open package. With no rows pak_plk is still empty, so no file is
                // written.
                if (pak_plk.Length > 0)
                {
                    pak_tx += "<#PAKIET-STOP" + Environment.NewLine;
                    File.WriteAllText(pak_plk, pak_tx);
                }

                Console.WriteLine();
                // Only the BRAVOTRA loader fills the three buckets, so the breakdown is shown only
                // for that type.
                if (tpp == "BRAVOTRA")
                {
                    Console.WriteLine("Suma (brutto) paragonów: " + sum_par_br.ToString() + ", w tym VAT: " + sum_par_vat.ToString());
                    Console.WriteLine("Suma (brutto) faktur sfiskalizowanych: " + sum_fpar_br.ToString() + ", w tym VAT: " + sum_fpar_vat.ToString());
                    Console.WriteLine("Suma (brutto) faktur niesfiskalizowanych: " + sum_fak_br.ToString() + ", w tym VAT: " + sum_fak_vat.ToString());
                    Console.WriteLine("RAZEM: " + (sum_par_br + sum_fak_br + sum_fpar_br).ToString() + ", w tym VAT: " + (sum_par_vat + sum_fak_vat + sum_fpar_vat).ToString());
                }
            }

            // Printing runs for GORAL and EPP with W or C. Any exception from the printer is
            // caught and reported, and the run continues with the JPK stage.
            if ((tpp == "GORAL" || tpp == "EPP") && "WC".Contains(zakr))
            {
                Console.WriteLine("----------------------------------------------------------------");
                Console.WriteLine("Wydruk listy na domyślnej drukarce");
                Console.WriteLine("----------------------------------------------------------------");
                opis_pliku = "Sporządzono: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                opis_pliku += ", plik źródłowy: " + pth[0];
                poz_dr = 0;
                sf.Alignment = StringAlignment.Far;
                try
                {
                    // This font is replaced by an 8-point one at the start of each page event.
                    printFont = new Font("Arial", 10);
                    PrintDocument pd = new PrintDocument();
                    // Print goes to the default printer and raises PrintPage again and again until
                    // pd_PrintPage sets HasMorePages to false.
                    pd.PrintPage += new PrintPageEventHandler(pd_PrintPage);
                    pd.Print();
                }
                catch
                {
                    Console.WriteLine("Nie udało się nic wydrukować...");
                }
            }

            // The JPK file is built for the four document types with J or C. GORAL writes purchase
            // lines, while BRAVOTRA, WELVAFEN and EPP write sales lines.
            if (tpp == "BRAVOTRA" || tpp == "GORAL" || tpp == "WELVAFEN" || tpp == "EPP")
            {
                if ("JC".Contains(zakr))
                {
                    Console.WriteLine("----------------------------------------------------------------");
                    Console.WriteLine("Plik dla CV_JPK");

                    bool jpk_zak = tpp == "GORAL";
                    bool jpk_sp = tpp == "BRAVOTRA" || tpp == "WELVAFEN" || tpp == "EPP";
                    string nip_pod = "";
                    DateTime dat_w = DateTime.Now.Date;
                    DateTime dat_s = DateTime.Now.Date;
                    string nl = "\r\n";
                    int lp_sp = 0;
                    int lp_zk = 0;
                    // The fields listed here are written even when they are zero; every other K_
                    // field appears only when non-zero.
                    string k_sp_obl = "K_15,K_16,K_17,K_18,K_19,K_20,K_23,K_24,K_25,K_26,K_27,K_28,K_29,K_30,K_31,K_32";
                    string k_zk_obl = "K_40,K_41,K_42,K_43";
                    // Markings looked up in each row's status text. The trailing ';' produces an
                    // empty entry, which the loops skip.
                    string oznaczenia = "GTU_01;GTU_02;GTU_03;GTU_04;GTU_05;GTU_06;GTU_07;GTU_08;GTU_09;GTU_10;GTU_11;GTU_12;GTU_13;SW;EE;TP;TT_WNT;TT_D;MR_T;MR_UZ;I_42;I_63;B_SPV;B_SPV_DOSTAWA;B_MPV_PROWIZJA;MPP;KorektaPodstawyOpodt;";
                    // Lower-case column names for the row tables. DataRow lookup by name falls
                    // back to a case-insensitive match, so wr["K_10"] in the write loops finds the
                    // column k_10.
                    string[] k_sp = new string[] { "k_10", "k_11", "k_12", "k_13", "k_14", "k_15", "k_16", "k_17", "k_18", "k_19", "k_20", "k_21", "k_22", "k_23", "k_24", "k_25", "k_26", "k_27", "k_28", "k_29", "k_30", "k_31", "k_32", "k_33", "k_34", "k_35", "k_36", "k_37", "k_38", "k_39" };
                    string[] k_zk = new string[] { "k_40", "k_41", "k_42", "k_43", "k_44", "k_45", "k_46", "k_47", "k_48", "k_49", "k_50" };

                    // tab_sp and tab_zk keep one row for each JPK line written, and the write
                    // loops read the field values back from that row.
                    DataTable tab_sp = new DataTable();
                    string[] ozn = oznaczenia.Split(new char[] { ';' }, StringSplitOptions.None);
                    for (int i = 0; i < ozn.Length; i++)
                    {
                        if (ozn[i].Length > 0) { tab_sp.Columns.Add(ozn[i], typeof(int)); }
                    }
                    for (int i = 0; i < k_sp.Length; i++) { tab_sp.Columns.Add(k_sp[i], typeof(decimal)); }
                    tab_sp.Columns.Add("vmar", typeof(decimal));
                    tab_sp.Columns.Add("typ_dok", typeof(string));

                    DataTable tab_zk = new DataTable();
                    for (int i = 0; i < k_zk.Length; i++) { tab_zk.Columns.Add(k_zk[i], typeof(decimal)); }
                    tab_zk.Columns.Add("vmar", typeof(decimal));

                    StringBuilder sb = new StringBuilder();
                    sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>").Append(nl);
                    sb.Append("<JPK xmlns:etd=\"http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2020/03/11/eD/DefinicjeTypy/\" ");
                    sb.Append("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ");
                    sb.Append("xsi:schemaLocation=\"http://crd.gov.pl/wzor/2020/05/08/9393/ ");
                    sb.Append("http://crd.gov.pl/wzor/2020/05/08/9393/schemat.xsd\" ");
                    sb.Append("xmlns=\"http://crd.gov.pl/wzor/2020/05/08/9393/\">").Append(nl);

                    string t1 = "\t";
                    string t2 = "\t\t";
                    string t3 = "\t\t\t";
                    int rok = 0;
                    int mies = 0;

                    sb.Append(t1).Append("<Naglowek>").Append(nl);
                    sb.Append(t2).Append("<KodFormularza kodSystemowy=\"JPK_V7M (1)\" wersjaSchemy=\"1-2E\">JPK_VAT</KodFormularza>").Append(nl);
                    sb.Append(t2).Append("<WariantFormularza>1</WariantFormularza>").Append(nl);
                    sb.Append(t2).Append("<DataWytworzeniaJPK>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataWytworzeniaJPK>").Append(nl);
                    sb.Append(t2).Append("<NazwaSystemu>CV_GLUE</NazwaSystemu>").Append(nl);
                    sb.Append(t2).Append("<CelZlozenia poz=\"P_7\">1</CelZlozenia>").Append(nl);
                    sb.Append(t2).Append("<KodUrzedu>0000</KodUrzedu>").Append(nl);
                    sb.Append(t2).Append("<Rok>" + rok.ToString("0000") + "</Rok>").Append(nl);
                    sb.Append(t2).Append("<Miesiac>" + mies.ToString("00") + "</Miesiac>").Append(nl);
                    sb.Append(t1).Append("</Naglowek>").Append(nl);
                    sb.Append(t1).Append("<Podmiot1 rola=\"Podatnik\">").Append(nl);
                    nip_pod = "1111111111";
                    sb.Append(t2).Append("<OsobaNiefizyczna>").Append(nl);
                    sb.Append(t3).Append("<NIP>" + nip_pod + "</NIP>").Append(nl);
                    sb.Append(t3).Append("<PelnaNazwa>Nazwa</PelnaNazwa>").Append(nl);
                    sb.Append(t3).Append("<Email>brak@adresu.example</Email>").Append(nl);
                    sb.Append(t3).Append("<Telefon>666666666</Telefon>").Append(nl);
                    sb.Append(t2).Append("</OsobaNiefizyczna>").Append(nl);
                    sb.Append(t1).Append("</Podmiot1>").Append(nl);
                    sb.Append(t1).Append("<Ewidencja>").Append(nl);

                    dat_w = DateTime.Now.Date;
                    dat_s = DateTime.Now.Date;

                    // Sales are written in three steps: first the per-rate totals of every RO row
                    // are gathered, then one line is written for each document that is not a plain
                    // receipt, then one summary line for all receipts.
                    if (jpk_sp)
                    {
                        bool jest_ro = false;
                        decimal ro_n23 = 0;
                        decimal ro_v23 = 0;
                        decimal ro_n8 = 0;
                        decimal ro_v8 = 0;
                        decimal ro_n5 = 0;
                        decimal ro_v5 = 0;
                        decimal ro_n0 = 0;
                        decimal ro_nzw = 0;
                        decimal ro_nnp = 0;

                        // This sum takes every row flagged RO, including rows also flagged FP,
                        // which the next loop writes individually as well.
                        for (int n = 0; n < faks.Rows.Count; n++)
                        {
                            DataRow dr = faks.Rows[n];
                            if (dr["RO"].ToString() == "TAK")
                            {
                                ro_n23 += Convert.ToDecimal(dr["netto_p_23"]);
                                ro_v23 += Convert.ToDecimal(dr["vat_p_23"]);
                                ro_n8 += Convert.ToDecimal(dr["netto_p_8"]);
                                ro_v8 += Convert.ToDecimal(dr["vat_p_8"]);
                                ro_n5 += Convert.ToDecimal(dr["netto_p_5"]);
                                ro_v5 += Convert.ToDecimal(dr["vat_p_5"]);
                                ro_n0 += Convert.ToDecimal(dr["netto_p_0"]);
                                ro_nzw += Convert.ToDecimal(dr["netto_p_zw"]);
                                ro_nnp += Convert.ToDecimal(dr["netto_p_np"]);
                                jest_ro = true;
                            }
                        }

                        for (int n = 0; n < faks.Rows.Count; n++)
                        {
                            DataRow dr = faks.Rows[n];
                            string ro = dr["RO"].ToString();
                            string fp = dr["FP"].ToString();
                            string nip = dr["nip"].ToString();
                            string kraj = "";
                            string nazwa = dr["nazwa_1"].ToString() + " " + dr["nazwa_2"].ToString();
                            string numer = dr["numer"].ToString();
                            dat_w = Convert.ToDateTime(dr["data"]);
                            dat_s = Convert.ToDateTime(dr["data_v"]);
                            string status = dr["status_vat"].ToString();
                            decimal n23 = Convert.ToDecimal(dr["netto_p_23"]);
                            decimal v23 = Convert.ToDecimal(dr["vat_p_23"]);
                            decimal n8 = Convert.ToDecimal(dr["netto_p_8"]);
                            decimal v8 = Convert.ToDecimal(dr["vat_p_8"]);
                            decimal n5 = Convert.ToDecimal(dr["netto_p_5"]);
                            decimal v5 = Convert.ToDecimal(dr["vat_p_5"]);
                            decimal n0 = Convert.ToDecimal(dr["netto_p_0"]);
                            decimal nzw = Convert.ToDecimal(dr["netto_p_zw"]);
                            decimal nnp = Convert.ToDecimal(dr["netto_p_np"]);
                            // Gross and VAT are rebuilt from the rounded PLN per-rate columns, not
                            // taken from brutto_pln. Example: 100.00 net with 23.00 VAT at 23%
                            // plus 50.00 ZW give gross 173.00 and VAT 23.00.
                            decimal brutto = n23 + v23 + n8 + v8 + n5 + v5 + n0 + nzw + nnp;
                            decimal vat = v23 + v8 + v5;

                            jpk_br += brutto;
                            jpk_vat += vat;
                            // Every row adds to the overall totals, and RO or FP rows also add to
                            // their own console sub-totals.
                            if (ro == "TAK") { jpk_ro_br += brutto; jpk_ro_vat += vat; }
                            if (fp == "TAK") { jpk_fp_br += brutto; jpk_fp_vat += vat; }

                            string stat_ue = dr["stat_ue"].ToString();
                            // The loaders set stat_ue only to U or empty, and odwr, nab_wnt and
                            // nab_imp are fixed false here. As a result K_23, K_24 and K_29 to
                            // K_33 are always written as 0.
                            bool eksport = stat_ue == "E" || stat_ue == "Z";
                            bool ue = stat_ue == "U";
                            bool odwr = false;
                            bool marza = stat_ue == "M";
                            decimal v_marza = 0;
                            if (marza) { v_marza = brutto; }
                            bool nab_wnt = false;
                            bool nab_imp = false;
                            // Invoices issued for receipts carry TypDokumentu FP.
                            string typ_dok = fp == "TAK" ? "FP" : "";

                            // Rows flagged RO but not FP are skipped here; they appear only in the
                            // summary line.
                            if (ro != "TAK" || fp == "TAK")
                            {
                                DataRow wr = tab_sp.NewRow();
                                wr["typ_dok"] = typ_dok;
                                for (int i = 0; i < ozn.Length; i++)
                                {
                                    string kod = ozn[i];
                                    // A marking gets 1 when its code occurs anywhere in the status
                                    // text.
                                    if (kod.Length > 0) { wr[kod] = status.Contains(kod) ? 1 : 0; }
                                }
                                // Domestic sales place 5%, 8% and 23% net and VAT in K_15/K_16,
                                // K_17/K_18 and K_19/K_20, ZW net in K_10 and 0% net in K_13. EU
                                // sales move 0% net to K_21 and NP net to K_11 and K_12.
                                wr["k_10"] = nzw;
                                wr["k_11"] = (ue | eksport) ? nnp : 0;
                                wr["k_12"] = ue ? nnp : 0;
                                wr["k_13"] = !(eksport | ue) ? n0 : 0;
                                wr["k_14"] = 0;
                                wr["k_15"] = !(nab_wnt | nab_imp) ? n5 : 0;
                                wr["k_16"] = !(nab_wnt | nab_imp) ? v5 : 0;
                                wr["k_17"] = !(nab_wnt | nab_imp) ? n8 : 0;
                                wr["k_18"] = !(nab_wnt | nab_imp) ? v8 : 0;
                                wr["k_19"] = !(nab_wnt | nab_imp) ? n23 : 0;
                                wr["k_20"] = !(nab_wnt | nab_imp) ? v23 : 0;
                                wr["k_21"] = ue ? n0 : 0;
                                wr["k_22"] = eksport ? n0 : 0;
                                wr["k_23"] = nab_wnt ? n5 + n8 + n23 : 0;
                                wr["k_24"] = nab_wnt ? v5 + v8 + v23 : 0;
                                wr["k_25"] = 0;
                                wr["k_26"] = 0;
                                wr["k_27"] = 0;
                                wr["k_28"] = 0;
                                wr["k_29"] = nab_imp ? n5 + n8 + n23 : 0;
                                wr["k_30"] = nab_imp ? v5 + v8 + v23 : 0;
                                wr["k_31"] = odwr ? nnp : 0;
                                wr["k_32"] = odwr ? n5 + n8 + n23 : 0;
                                wr["k_33"] = odwr ? v5 + v8 + v23 : 0;
                                wr["k_34"] = 0;
                                wr["k_35"] = 0;
                                wr["k_36"] = 0;
                                wr["vmar"] = v_marza;
                                tab_sp.Rows.Add(wr);

                                sb.Append(t2).Append("<SprzedazWiersz>").Append(nl);
                                lp_sp++;
                                sb.Append(t3).Append("<LpSprzedazy>" + lp_sp.ToString() + "</LpSprzedazy>").Append(nl);
                                // kraj is always empty here, so every line uses PL, and the NIP
                                // loses its dashes, spaces and any "PL". Example: "PL1234567890"
                                // becomes "1234567890", and anything under 10 characters becomes
                                // "brak".
                                if (kraj.Length == 0) { kraj = "PL"; }
                                sb.Append(t3).Append("<KodKrajuNadaniaTIN>" + kraj + "</KodKrajuNadaniaTIN>").Append(nl);
                                if (kraj == "PL") { nip = ktr_nip(nip).Replace("PL", ""); }
                                sb.Append(t3).Append("<NrKontrahenta>" + ktr_nip(nip) + "</NrKontrahenta>").Append(nl);
                                sb.Append(t3).Append("<NazwaKontrahenta>" + nazwa + "</NazwaKontrahenta>").Append(nl);
                                sb.Append(t3).Append("<DowodSprzedazy>" + numer + "</DowodSprzedazy>").Append(nl);
                                sb.Append(t3).Append("<DataWystawienia>" + dat_w.ToShortDateString() + "</DataWystawienia>").Append(nl);
                                // DataSprzedazy is written only when the sale date differs from
                                // the issue date.
                                if (dat_w.Date != dat_s.Date)
                                {
                                    sb.Append(t3).Append("<DataSprzedazy>" + dat_s.ToShortDateString() + "</DataSprzedazy>").Append(nl);
                                }
                                if (typ_dok.Length > 0)
                                {
                                    sb.Append(t3).Append("<TypDokumentu>" + typ_dok + "</TypDokumentu>").Append(nl);
                                }
                                for (int i = 0; i < ozn.Length; i++)
                                {
                                    string kod = ozn[i];
                                    if (kod.Length > 0 && status.Contains(kod))
                                    {
                                        sb.Append(t3).Append("<" + kod + ">1</" + kod + ">").Append(nl);
                                    }
                                }
                                // K_10 to K_36 are written in order. Each value is read back from
                                // the row just stored and formatted "#0.00" with a '.' separator.
                                for (int k = 10; k <= 36; k++)
                                {
                                    string pole = "K_" + k.ToString("00");
                                    decimal wart = Convert.ToDecimal(wr[pole]);
                                    if (wart != 0 || k_sp_obl.Contains(pole))
                                    {
                                        sb.Append(t3).Append("<" + pole + ">");
                                        sb.Append(wart.ToString("#0.00").Replace(",", "."));
                                        sb.Append("</" + pole + ">").Append(nl);
                                    }
                                }
                                if (v_marza != 0)
                                {
                                    sb.Append(t3).Append("<SprzedazVAT_Marza>");
                                    sb.Append(v_marza.ToString("#0.00").Replace(",", "."));
                                    sb.Append("</SprzedazVAT_Marza>").Append(nl);
                                }
                                sb.Append(t2).Append("</SprzedazWiersz>").Append(nl);
                            }
                        }

                        // One summary line carries all the receipt totals, as document SP.PAR.
                        // with TypDokumentu RO and no counterparty NIP.
                        if (jest_ro)
                        {
                            DataRow wr = tab_sp.NewRow();
                            wr["typ_dok"] = "RO";
                            wr["k_10"] = ro_nzw;
                            wr["k_11"] = 0;
                            wr["k_12"] = 0;
                            wr["k_13"] = ro_n0;
                            wr["k_14"] = 0;
                            wr["k_15"] = ro_n5;
                            wr["k_16"] = ro_v5;
                            wr["k_17"] = ro_n8;
                            wr["k_18"] = ro_v8;
                            wr["k_19"] = ro_n23;
                            wr["k_20"] = ro_v23;
                            wr["k_21"] = 0;
                            wr["k_22"] = 0;
                            wr["k_23"] = 0;
                            wr["k_24"] = 0;
                            wr["k_25"] = 0;
                            wr["k_26"] = 0;
                            wr["k_27"] = 0;
                            wr["k_28"] = 0;
                            wr["k_29"] = 0;
                            wr["k_30"] = 0;
                            wr["k_31"] = 0;
                            wr["k_32"] = 0;
                            wr["k_33"] = 0;
                            wr["k_34"] = 0;
                            wr["k_35"] = 0;
                            wr["k_36"] = 0;
                            wr["vmar"] = 0;
                            tab_sp.Rows.Add(wr);

                            sb.Append(t2).Append("<SprzedazWiersz>").Append(nl);
                            lp_sp++;
                            sb.Append(t3).Append("<LpSprzedazy>" + lp_sp.ToString() + "</LpSprzedazy>").Append(nl);
                            sb.Append(t3).Append("<KodKrajuNadaniaTIN>PL</KodKrajuNadaniaTIN>").Append(nl);
                            sb.Append(t3).Append("<NrKontrahenta>brak</NrKontrahenta>").Append(nl);
                            sb.Append(t3).Append("<NazwaKontrahenta>sprzed.parag.</NazwaKontrahenta>").Append(nl);
                            sb.Append(t3).Append("<DowodSprzedazy>SP.PAR.</DowodSprzedazy>").Append(nl);
                            // dat_w and dat_s still hold the dates of the last faks row from the
                            // loop above, so the summary line takes that row's dates.
                            sb.Append(t3).Append("<DataWystawienia>" + dat_w.ToShortDateString() + "</DataWystawienia>").Append(nl);
                            if (dat_w.Date != dat_s.Date)
                            {
                                sb.Append(t3).Append("<DataSprzedazy>" + dat_s.ToShortDateString() + "</DataSprzedazy>").Append(nl);
                            }
                            sb.Append(t3).Append("<TypDokumentu>RO</TypDokumentu>").Append(nl);
                            for (int k = 10; k <= 36; k++)
                            {
                                string pole = "K_" + k.ToString("00");
                                decimal wart = Convert.ToDecimal(wr[pole]);
                                if (wart != 0 || k_sp_obl.Contains(pole))
                                {
                                    sb.Append(t3).Append("<" + pole + ">");
                                    sb.Append(wart.ToString("#0.00").Replace(",", "."));
                                    sb.Append("</" + pole + ">").Append(nl);
                                }
                            }
                            sb.Append(t2).Append("</SprzedazWiersz>").Append(nl);
                        }

                        // The line count includes the summary line. PodatekNalezny is the VAT of
                        // every faks row, receipts included.
                        sb.Append(t2).Append("<SprzedazCtrl>").Append(nl);
                        sb.Append(t3).Append("<LiczbaWierszySprzedazy>" + lp_sp.ToString() + "</LiczbaWierszySprzedazy>").Append(nl);
                        sb.Append(t3).Append("<PodatekNalezny>" + jpk_vat.ToString("#0.00").Replace(",", ".") + "</PodatekNalezny>").Append(nl);
                        sb.Append(t2).Append("</SprzedazCtrl>").Append(nl);
                    }

                    // Purchases: every faks row becomes one ZakupWiersz, with net in K_42, VAT in
                    // K_43, and the sale date written as DataWplywu.
                    if (jpk_zak)
                    {
                        for (int n = 0; n < faks.Rows.Count; n++)
                        {
                            DataRow dr = faks.Rows[n];
                            string nip = dr["nip"].ToString();
                            string kraj = "";
                            string nazwa = dr["nazwa_1"].ToString() + " " + dr["nazwa_2"].ToString();
                            string numer = dr["numer"].ToString();
                            dat_w = Convert.ToDateTime(dr["data"]);
                            dat_s = Convert.ToDateTime(dr["data_v"]);
                            decimal n23 = Convert.ToDecimal(dr["netto_p_23"]);
                            decimal v23 = Convert.ToDecimal(dr["vat_p_23"]);
                            decimal n8 = Convert.ToDecimal(dr["netto_p_8"]);
                            decimal v8 = Convert.ToDecimal(dr["vat_p_8"]);
                            decimal n5 = Convert.ToDecimal(dr["netto_p_5"]);
                            decimal v5 = Convert.ToDecimal(dr["vat_p_5"]);
                            decimal n0 = Convert.ToDecimal(dr["netto_p_0"]);
                            decimal nzw = Convert.ToDecimal(dr["netto_p_zw"]);
                            decimal nnp = Convert.ToDecimal(dr["netto_p_np"]);
                            decimal brutto = n23 + v23 + n8 + v8 + n5 + v5 + n0 + nzw + nnp;
                            decimal vat = v23 + v8 + v5;
                            jpk_zak_br += brutto;
                            jpk_zak_vat += vat;

                            DataRow wr = tab_zk.NewRow();
                            wr["k_40"] = 0;
                            wr["k_41"] = 0;
                            // Example: gross 123.00 with VAT 23.00 gives K_42 = 100.00 and K_43 =
                            // 23.00.
                            wr["k_42"] = brutto - vat;
                            wr["k_43"] = vat;
                            wr["k_44"] = 0;
                            wr["k_45"] = 0;
                            wr["k_46"] = 0;
                            wr["k_47"] = 0;
                            tab_zk.Rows.Add(wr);

                            sb.Append(t2).Append("<ZakupWiersz>").Append(nl);
                            lp_zk++;
                            sb.Append(t3).Append("<LpZakupu>" + lp_zk.ToString() + "</LpZakupu>").Append(nl);
                            if (kraj.Length == 0) { kraj = "PL"; }
                            sb.Append(t3).Append("<KodKrajuNadaniaTIN>" + kraj + "</KodKrajuNadaniaTIN>").Append(nl);
                            if (kraj == "PL") { nip = ktr_nip(nip).Replace("PL", ""); }
                            sb.Append(t3).Append("<NrDostawcy>" + ktr_nip(nip) + "</NrDostawcy>").Append(nl);
                            sb.Append(t3).Append("<NazwaDostawcy>" + nazwa + "</NazwaDostawcy>").Append(nl);
                            sb.Append(t3).Append("<DowodZakupu>" + numer + "</DowodZakupu>").Append(nl);
                            sb.Append(t3).Append("<DataZakupu>" + dat_w.ToShortDateString() + "</DataZakupu>").Append(nl);
                            sb.Append(t3).Append("<DataWplywu>" + dat_s.ToShortDateString() + "</DataWplywu>").Append(nl);
                            for (int k = 40; k <= 47; k++)
                            {
                                string pole = "K_" + k.ToString("00");
                                decimal wart = Convert.ToDecimal(wr[pole]);
                                if (wart != 0 || k_zk_obl.Contains(pole))
                                {
                                    sb.Append(t3).Append("<" + pole + ">");
                                    sb.Append(wart.ToString("#0.00").Replace(",", "."));
                                    sb.Append("</" + pole + ">").Append(nl);
                                }
                            }
                            sb.Append(t2).Append("</ZakupWiersz>").Append(nl);
                        }

                        sb.Append(t2).Append("<ZakupCtrl>").Append(nl);
                        sb.Append(t3).Append("<LiczbaWierszyZakupow>" + lp_zk.ToString() + "</LiczbaWierszyZakupow>").Append(nl);
                        sb.Append(t3).Append("<PodatekNaliczony>" + jpk_zak_vat.ToString("#0.00").Replace(",", ".") + "</PodatekNaliczony>").Append(nl);
                        sb.Append(t2).Append("</ZakupCtrl>").Append(nl);
                    }

                    sb.Append(t1).Append("</Ewidencja>").Append(nl);
                    sb.Append("</JPK>").Append(nl);

                    // JPK_V7M.XML in pth_trg is overwritten on every run.
                    string jpk_plk = Path.Combine(pth_trg, "JPK_V7M.XML");
                    File.WriteAllText(jpk_plk, sb.ToString());
                    Console.WriteLine(" - plik JPK: " + jpk_plk);
                    Console.WriteLine();

                    // Sales types print the overall totals plus the RO and FP sub-totals; GORAL
                    // prints the purchase totals.
                    if (tpp == "BRAVOTRA" || tpp == "WELVAFEN" || tpp == "EPP")
                    {
                        Console.WriteLine("JPK RAZEM (brutto): " + jpk_br.ToString() + ", w tym VAT: " + jpk_vat.ToString());
                        Console.WriteLine("w tym: JPK RO: " + jpk_ro_br.ToString() + ", w tym VAT: " + jpk_ro_vat.ToString());
                        Console.WriteLine("w tym: JPK FP: " + jpk_fp_br.ToString() + ", w tym VAT: " + jpk_fp_vat.ToString());
                    }
                    else
                    {
                        Console.WriteLine("JPK RAZEM (brutto): " + jpk_zak_br.ToString() + ", w tym VAT: " + jpk_zak_vat.ToString());
                    }
                }
            }

            // The cash report runs only for BRAVOTRA with R or C. It reads rapk, sorted by date
            // and split into one RK package per date, in the same way as the sales packages.
            if (tpp == "BRAVOTRA" && "RC".Contains(zakr))
            {
                Console.WriteLine("----------------------------------------------------------------");
                Console.WriteLine("Pliki z dekretami - raport kasowy");

                DataView dv = rapk.DefaultView;
                dv.Sort = "data asc";
                DataTable tab = dv.ToTable();

                string wc = "   ";
                DateTime dat_pak = DateTime.MinValue;
                string pak_tx = "";
                string pak_plk = "";

                for (int n = 0; n < tab.Rows.Count; n++)
                {
                    DataRow dr = tab.Rows[n];
                    // Unlike the sales packages, an unreadable date here throws instead of falling
                    // back to today.
                    DateTime dat_dok = Convert.ToDateTime(dr["data"]);
                    if (dat_dok.Date != dat_pak.Date)
                    {
                        if (pak_plk.Length > 0)
                        {
                            pak_tx += "<#PAKIET-STOP" + Environment.NewLine;
                            File.WriteAllText(pak_plk, pak_tx);
                        }
                        dat_pak = dat_dok;
                        pak_plk = Path.Combine(pth_trg, "RK" + dat_dok.ToString("yyMMdd") + ".cKSH");
                        Console.WriteLine(" - plik dekretów: " + pak_plk);
                        pak_tx = "<#PAKIET-START" + Environment.NewLine;
                        pak_tx += "<#OZNACZENIE=RK" + dat_dok.ToString("yyMMdd") + Environment.NewLine;
                    }

                    string rodzaj = dr["rodzaj"].ToString();
                    string numer = dr["numer"].ToString();
                    int ktr_id = Convert.ToInt32(dr["ktr_id"]);
                    decimal brutto = Convert.ToDecimal(dr["brutto"]);
                    string waluta = dr["waluta"].ToString();
                    decimal brutto_pln = Convert.ToDecimal(dr["brutto_pln"]);
                    string nazwa = dr["nazwa"].ToString();
                    string naz_1 = dr["nazwa_1"].ToString();
                    string naz_2 = dr["nazwa_2"].ToString();
                    string naz_3 = dr["nazwa_3"].ToString();
                    string naz_4 = dr["nazwa_4"].ToString();
                    string nip = dr["nip"].ToString();
                    string naz_all = naz_1 + " " + naz_2 + " " + naz_3 + " " + naz_4;
                    string forma = dr["forma"].ToString();
                    string opis = dr["opis"].ToString();
                    string opis_2 = dr["opis_2"].ToString();

                    // Rows with zero gross are skipped, but their date has already opened a
                    // package, so a date holding only such rows yields a file with just the
                    // package frame.
                    if (brutto != 0)
                    {
                        pak_tx += wc + "<#DOKUMENT-START" + Environment.NewLine;
                        pak_tx += wc + wc + "<#symbol=" + rodzaj + Environment.NewLine;
                        pak_tx += wc + wc + "<#dokument=" + numer + Environment.NewLine;
                        pak_tx += wc + wc + "<#z_dnia=" + dat_dok.ToShortDateString() + Environment.NewLine;

                        // KP and KW rows post to SN_PRC. FR and FV payments post to the
                        // counterparty account or, under the same rule as the sales packages, to a
                        // collective account.
                        string konto = coffin_knt("SN_PRC");
                        if (rodzaj == "FR" || rodzaj == "FV")
                        {
                            konto = coffin_knt("SN_ODB") + "-" + ktr_id.ToString("000000");
                            // Unlike the sales package, this test does not exclude WELVAFEN. This
                            // section is only reached for BRAVOTRA.
                            if (forma != "P" || nip.Length == 0)
                            {
                                if (forma == "G") { konto = coffin_knt("SN_GOT"); }
                                else if (forma == "K") { konto = coffin_knt("SN_KRT"); }
                                else { konto = coffin_knt("SN_INN"); }
                                nazwa = "KLIENT INDYWIDUALNY";
                                naz_1 = "KLIENT INDYWIDUALNY";
                                naz_2 = "";
                                naz_3 = "";
                                naz_4 = "";
                                nip = "";
                            }
                        }

                        // Money received: the counterparty is credited (MA) and the cash account
                        // KAS_RK is debited (WN) with the same PLN amount.
                        pak_tx += wc + wc + "<#DEKRET-START" + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#konto=" + konto + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#strona=MA" + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#kwota=" + brutto_pln.ToString().Replace(",", ".") + Environment.NewLine;
                        if (waluta != "PLN")
                        {
                            pak_tx += wc + wc + wc + "<#ilosc=" + brutto.ToString().Replace(",", ".") + Environment.NewLine;
                            pak_tx += wc + wc + wc + "<#waluta=" + waluta + Environment.NewLine;
                        }
                        pak_tx += wc + wc + wc + "<#opis=" + opis + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#opis_2=" + opis_2 + " - " + naz_all + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#symbol_k=" + rodzaj + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#dokument_k=" + numer + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#z_dnia_k=" + dat_dok.ToShortDateString() + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#KONTRAHENT-START" + Environment.NewLine;
                        pak_tx += wc + wc + wc + wc + "<#konto=" + konto + Environment.NewLine;
                        pak_tx += wc + wc + wc + wc + "<#nazwa=" + nazwa + Environment.NewLine;
                        pak_tx += wc + wc + wc + wc + "<#nazwa_1=" + naz_1 + Environment.NewLine;
                        pak_tx += wc + wc + wc + wc + "<#nazwa_2=" + naz_2 + Environment.NewLine;
                        pak_tx += wc + wc + wc + wc + "<#nazwa_3=" + naz_3 + Environment.NewLine;
                        pak_tx += wc + wc + wc + wc + "<#nazwa_4=" + naz_4 + Environment.NewLine;
                        pak_tx += wc + wc + wc + wc + "<#nip=" + nip + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#KONTRAHENT-STOP" + Environment.NewLine;
                        pak_tx += wc + wc + "<#DEKRET-STOP" + Environment.NewLine;

                        pak_tx += wc + wc + "<#DEKRET-START" + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#konto=" + coffin_knt("KAS_RK") + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#strona=WN" + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#kwota=" + brutto_pln.ToString().Replace(",", ".") + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#opis=" + opis + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#opis_2=" + opis_2 + " - " + naz_all + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#symbol_k=" + rodzaj + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#dokument_k=" + numer + Environment.NewLine;
                        pak_tx += wc + wc + wc + "<#z_dnia_k=" + dat_dok.ToShortDateString() + Environment.NewLine;
                        pak_tx += wc + wc + "<#DEKRET-STOP" + Environment.NewLine;
                        pak_tx += wc + "<#DOKUMENT-STOP" + Environment.NewLine;
                    }
                }

                if (pak_plk.Length > 0)
                {
                    pak_tx += "<#PAKIET-STOP" + Environment.NewLine;
                    File.WriteAllText(pak_plk, pak_tx);
                }

                Console.WriteLine();
                // These totals come from the sales pass over faks, not from rapk.
                Console.WriteLine("- w tym paragony: " + sum_par_br.ToString() + ", w tym VAT: " + sum_par_vat.ToString());
                Console.WriteLine("        faktury: " + sum_fpar_br.ToString() + ", w tym VAT: " + sum_fpar_vat.ToString());
                Console.WriteLine("RAZEM: " + (sum_par_br + sum_fak_br + sum_fpar_br).ToString() + ", w tym VAT: " + (sum_par_vat + sum_fak_vat + sum_fpar_vat).ToString());
            }

            Console.WriteLine("----------------------------------------------------------------");
            Console.WriteLine(tms() + "STOP...");
            // err_info collects the 0%, ZW and NP positions, the EPP amount mismatches and the
            // rejected EPP lines. The file is written only when it holds something.
            if (err_info.Length > 0)
            {
                File.WriteAllText(plk_err, err_info);
                Console.WriteLine("UWAGA: plik: " + plk_err);
            }
        }

        /// <summary>
        /// Draws one page of the faks list per call: a header row, as many document rows as fit,
        /// and a footer with the page number. poz_dr, yPos and page_nr keep their values between
        /// calls, which lets each call continue the list. HasMorePages tells the print system
        /// whether to call again.
        /// </summary>
        static void pd_PrintPage(object sender, PrintPageEventArgs ev)
        {
            string tx;
            // The usable height and width are the page bounds minus fixed margins of 60 and 50.
            // Rows stop once yPos passes topMargin + hg.
            hg = ev.PageBounds.Bottom - ev.PageBounds.Top - 60;
            wd = ev.PageBounds.Right - ev.PageBounds.Left - 50;
            topMargin = ev.PageBounds.Top;
            bottomMargin = ev.PageBounds.Bottom;
            leftMargin = ev.PageBounds.Left;

            // A new 8-point font is made for each page, and lh is its height on this page's
            // Graphics; lh spaces every row.
            printFont = new Font("Arial", 8);
            lh = printFont.GetHeight(ev.Graphics);
            tx = "";

            // The header is drawn at the current yPos. On the first page that is the static
            // starting value 0; on later pages it is the value reset at the end of the previous
            // call.
            ev.Graphics.DrawString("Lp.", printFont, Brushes.Black, leftMargin + 5, yPos, new StringFormat());
            ev.Graphics.DrawString("Numer faktury", printFont, Brushes.Black, leftMargin + 40, yPos, new StringFormat());
            ev.Graphics.DrawString("Data faktury", printFont, Brushes.Black, leftMargin + 200, yPos, new StringFormat());
            ev.Graphics.DrawString("Termin płatności", printFont, Brushes.Black, leftMargin + 270, yPos, new StringFormat());
            // The amount headers use the right-aligned sf, so 430, 490 and 550 are the right edges
            // of those columns.
            ev.Graphics.DrawString("Wart.brutto", printFont, Brushes.Black, leftMargin + 430, yPos, sf);
            ev.Graphics.DrawString("Wart.netto", printFont, Brushes.Black, leftMargin + 490, yPos, sf);
            ev.Graphics.DrawString("Wart.VAT", printFont, Brushes.Black, leftMargin + 550, yPos, sf);
            ev.Graphics.DrawString("NIP", printFont, Brushes.Black, leftMargin + 560, yPos, new StringFormat());
            ev.Graphics.DrawString("Nazwa kontrahenta", printFont, Brushes.Black, leftMargin + 640, yPos, new StringFormat());

            yPos += lh + 2;
            ev.Graphics.DrawLine(pn1, leftMargin, yPos, leftMargin + wd, yPos);
            yPos += 2;

            // Rows are printed in faks order, not sorted by date as in the posting packages.
            while (yPos < topMargin + hg && poz_dr < faks.Rows.Count)
            {
                DataRow dr = faks.Rows[poz_dr];
                DateTime raps_dw = Convert.ToDateTime(dr["data"]);
                DateTime raps_ds = Convert.ToDateTime(dr["data_v"]);
                DateTime raps_dp = Convert.ToDateTime(dr["termin"]);
                string raps_nr = dr["numer"].ToString();
                decimal raps_br = Convert.ToDecimal(dr["brutto"]);
                decimal raps_ns = Convert.ToDecimal(dr["netto"]);
                decimal raps_vs = Convert.ToDecimal(dr["vat"]);
                string naz_1 = dr["nazwa_1"].ToString();
                string naz_2 = dr["nazwa_2"].ToString();
                string naz_3 = dr["nazwa_3"].ToString();
                string naz_4 = dr["nazwa_4"].ToString();
                string knt_nip = dr["nip"].ToString();

                // poz_dr is advanced here, so the printed number is 1-based and the next call
                // starts after the last printed row.
                ev.Graphics.DrawString((++poz_dr).ToString() + ".", printFont, Brushes.Black, leftMargin + 30, yPos, sf);
                ev.Graphics.DrawString(raps_nr, printFont, Brushes.Black, leftMargin + 40, yPos, new StringFormat());
                ev.Graphics.DrawString(raps_dw.ToShortDateString(), printFont, Brushes.Black, leftMargin + 200, yPos, new StringFormat());
                ev.Graphics.DrawString(raps_dp.ToShortDateString(), printFont, Brushes.Black, leftMargin + 270, yPos, new StringFormat());
                ev.Graphics.DrawString(raps_br.ToString("#0.00"), printFont, Brushes.Black, leftMargin + 430, yPos, sf);
                ev.Graphics.DrawString(raps_ns.ToString("#0.00"), printFont, Brushes.Black, leftMargin + 490, yPos, sf);
                ev.Graphics.DrawString(raps_vs.ToString("#0.00"), printFont, Brushes.Black, leftMargin + 550, yPos, sf);
                ev.Graphics.DrawString(knt_nip, printFont, Brushes.Black, leftMargin + 560, yPos, new StringFormat());

                tx = naz_1 + " " + naz_2 + " " + naz_3 + " " + naz_4;
                ev.Graphics.DrawString(tx, printFont, Brushes.Black, leftMargin + 640, yPos, new StringFormat());
                yPos += lh;

                // A thin rule follows every third row, and the extra point keeps it clear of the
                // next line.
                if (poz_dr % 3 == 0)
                {
                    ev.Graphics.DrawLine(pn0, leftMargin, yPos, leftMargin + wd, yPos);
                    yPos += 1;
                }
            }

            // When rows remain, the page ends with its number and another call is requested, with
            // yPos reset to 0 for the next page. The last page adds ", ostatnia" and the source
            // description.
            if (poz_dr < faks.Rows.Count)
            {
                yPos += 2;
                ev.Graphics.DrawString((++page_nr).ToString(), printFont, Brushes.Black, leftMargin + wd - 5, yPos, sf);
                ev.Graphics.DrawLine(pn1, leftMargin, yPos, leftMargin + wd - 30, yPos);
                ev.HasMorePages = true;
                yPos = 0;
            }
            else
            {
                yPos += 2;
                ev.Graphics.DrawString((++page_nr).ToString() + ", ostatnia", printFont, Brushes.Black, leftMargin + wd - 5, yPos, sf);
                ev.Graphics.DrawLine(pn1, leftMargin, yPos, leftMargin + wd - 75, yPos);
                yPos += 2;
                ev.Graphics.DrawString(opis_pliku, printFont, Brushes.Black, leftMargin + 5, yPos, new StringFormat());
                ev.HasMorePages = false;
            }
        }

        /// <summary>
        /// Keeps the digits of kid and returns the last six as an int. Example: "-78-90" gives
        /// "7890", which is padded to "0000007890" and cut to "007890", returning 7890. With no
        /// digits the result is 0.
        /// </summary>
        static int get_id(string kid)
        {
            string tx = "";
            for (int n = 0; n < kid.Length; n++)
            {
                if ("0123456789".Contains(kid.Substring(n, 1))) { tx += kid.Substring(n, 1); }
            }
            tx = sright("000000" + tx, 6);
            return Convert.ToInt32(tx);
        }

        /// <summary>
        /// Reads an EPP text file into faks. The first pass groups the file's lines by section
        /// header into tb_epp, keeping only the NAGLOWEK and ZAWARTOSC records that add_line
        /// accepts. The second pass pairs each header with the content record after it, parses both
        /// by field position, and adds one row for each FS document whose amounts agree.
        /// </summary>
        static DataTable get_epp(string plk, DataTable faks)
        {
            Console.WriteLine("Wczytuję: " + plk);
            // tb_epp is rebuilt on each call, and add_line writes into it.
            tb_epp = new DataTable();
            tb_epp.Columns.Add("klucz", typeof(string));
            tb_epp.Columns.Add("tresc", typeof(string));

            string[] linie = File.ReadAllLines(plk);
            Console.WriteLine("Wierszy: " + linie.Length.ToString());
            Console.Write("c z e k a j ");

            string opis_err = "";
            err_info = "";
            string dok_typ = "";
            string dok_nr = "";
            string dok_kat = "";
            DateTime dat_wys = DateTime.Now;
            DateTime dat_spr = DateTime.Now;
            string knt_nip = "";
            string knt_naz = "";
            decimal netto = 0;
            decimal vat = 0;
            decimal brutto = 0;
            string dok_uw = "";
            string stawka = "";
            string sekcja = "";
            string tresc = "";
            bool nag_ok = false;
            bool zaw_ok = false;

            // The lines of one section are trimmed and joined without a separator until the next
            // header line, which passes the collected text to add_line. Example: a record split
            // over two lines is rejoined into one comma-separated string.
            for (int n = 0; n < linie.Length; n++)
            {
                // One progress dot is printed per 100 lines.
                if (n % 100 == 0) { Console.Write("."); }
                string ln = linie[n].Trim();
                if (ln == "[INFO]")
                {
                    add_line(sekcja, tresc);
                    sekcja = "INFO";
                    tresc = "";
                }
                else if (ln == "[NAGLOWEK]")
                {
                    add_line(sekcja, tresc);
                    sekcja = "NAGLOWEK";
                    tresc = "";
                }
                else if (ln == "[ZAWARTOSC]")
                {
                    add_line(sekcja, tresc);
                    sekcja = "ZAWARTOSC";
                    tresc = "";
                }
                else
                {
                    tresc += ln;
                }
                // Reading stops at the first line containing KONTRAHENCI inside a NAGLOWEK
                // section. The section being collected at that point is not passed to add_line,
                // and nothing after it is read.
                if (sekcja == "NAGLOWEK" && ln.Contains("KONTRAHENCI")) { break; }
            }

            Console.WriteLine("");
            Console.WriteLine("Rekordów: " + tb_epp.Rows.Count.ToString());

            string naglowek = "";
            string zawartosc = "";
            for (int n = 0; n < tb_epp.Rows.Count; n++)
            {
                DataRow rek = tb_epp.Rows[n];
                string klucz = rek["klucz"].ToString();
                string tx = rek["tresc"].ToString();
                // A NAGLOWEK record waits for the ZAWARTOSC record that follows it; a second
                // header that arrives before any content replaces the first.
                if (klucz == "NAGLOWEK")
                {
                    naglowek = tx;
                    zawartosc = "";
                }
                else if (klucz == "ZAWARTOSC")
                {
                    zawartosc = tx;
                    if (naglowek.Length > 0 && zawartosc.Length > 0)
                    {
                        string[] pola = new string[0];
                        // TextFieldParser honours quoted fields, so commas inside a quoted name do
                        // not shift the field indexes. If the text holds several records, only the
                        // last one is kept.
                        using (TextFieldParser parser = new TextFieldParser(new StringReader(naglowek)))
                        {
                            parser.TextFieldType = FieldType.Delimited;
                            parser.SetDelimiters(new string[] { "," });
                            parser.HasFieldsEnclosedInQuotes = true;
                            while (!parser.EndOfData) { pola = parser.ReadFields(); }
                        }
                        if (pola.Length > 55) { nag_ok = true; }

                        // Header fields used by position: 0 type, 6 number, 9 category, 12 name,
                        // 17 NIP, 19 remark, 21 and 22 issue and sale dates, 27 to 29 net, VAT and
                        // gross.
                        dok_typ = pola[0].Replace("\"", "");
                        dok_nr = only_pl(pola[6]);
                        dok_kat = pola[9].Replace("\"", "");
                        knt_naz = only_pl(pola[12].Replace("\"", ""));
                        knt_nip = only_pl(pola[17].Replace("\"", ""));
                        dok_uw = pola[19].Replace("\"", "");

                        // Dates are eight digits yyyymmdd turned into yyyy-mm-dd, and PadRight(10)
                        // keeps the Substring calls from throwing on short text. A date that fails
                        // to parse keeps its previous value, which is the current time after a
                        // reset.
                        string dat_tx = pola[21].PadRight(10);
                        dat_tx = dat_tx.Substring(0, 4) + "-" + dat_tx.Substring(4, 2) + "-" + dat_tx.Substring(6, 2);
                        try { dat_wys = Convert.ToDateTime(dat_tx); } catch { }
                        dat_tx = pola[22].PadRight(10);
                        dat_tx = dat_tx.Substring(0, 4) + "-" + dat_tx.Substring(4, 2) + "-" + dat_tx.Substring(6, 2);
                        try { dat_spr = Convert.ToDateTime(dat_tx); } catch { }

                        // An amount that fails to parse keeps its previous value, which is 0 after
                        // a reset.
                        try { netto = Convert.ToDecimal(pola[27].Replace(".", ",")); } catch { }
                        try { vat = Convert.ToDecimal(pola[28].Replace(".", ",")); } catch { }
                        try { brutto = Convert.ToDecimal(pola[29].Replace(".", ",")); } catch { }

                        // The content record is split on plain commas, without quote handling, and
                        // its first field gives the VAT rate of the whole document.
                        pola = zawartosc.Split(new char[] { ',' }, StringSplitOptions.None);
                        if (pola.Length > 15) { zaw_ok = true; }
                        stawka = pola[0].Replace("\"", "");

                        // Only FS documents with a valid header and valid content are used; other
                        // types are dropped without logging.
                        if (nag_ok & zaw_ok && dok_typ == "FS")
                        {
                            opis_err = "";
                            opis_err += "Dok: " + dok_nr + ", Data: " + dat_wys.ToShortDateString() + ", Data_spr: " + dat_spr.ToShortDateString() + Environment.NewLine;
                            opis_err += "NIP: " + knt_nip + " Opis: " + knt_naz + Environment.NewLine;
                            opis_err += "Brutto: " + brutto.ToString() + ", Netto: " + netto.ToString() + ",  VAT: " + vat.ToString() + Environment.NewLine;
                            opis_err += "----------------" + Environment.NewLine;

                            // A document whose gross is not exactly net plus VAT is not added, and
                            // its details go to the anomaly text instead. Example: gross 123.00
                            // with net 100.00 and VAT 23.01 is rejected.
                            if (brutto == netto + vat)
                            {
                                // The NIP is padded with zeros or cut to exactly 10 characters.
                                // Example: "123456" becomes "1234560000".
                                string nip = (knt_nip.Trim() + "0000000000").Substring(0, 10);
                                string waluta = "PLN";
                                string kurs_tx = "1";
                                decimal n23 = 0;
                                decimal v23 = 0;
                                decimal n8 = 0;
                                decimal v8 = 0;
                                decimal n5 = 0;
                                decimal v5 = 0;
                                decimal n0 = 0;
                                decimal nzw = 0;
                                decimal nnp = 0;
                                // The whole document goes into one rate column, and an
                                // unrecognised rate is treated as NP.
                                if (stawka == "23") { n23 = netto; v23 = vat; }
                                else if (stawka == "8") { n8 = netto; v8 = vat; }
                                else if (stawka == "5") { n5 = netto; v5 = vat; }
                                else if (stawka == "0") { n0 = netto; }
                                else if (stawka.ToUpper() == "ZW") { nzw = netto; }
                                else { nnp = netto; }

                                // A document with zero net and zero VAT is skipped without
                                // logging.
                                if (netto != 0 || vat != 0)
                                {
                                    DataRow dr = faks.NewRow();
                                    dr["nazwa"] = knt_naz;
                                    dr["nazwa_1"] = sleft(knt_naz, 60);
                                    dr["nazwa_2"] = knt_naz.Length > 60 ? knt_naz.Substring(60) : "";
                                    dr["nazwa_3"] = " ";
                                    dr["nazwa_4"] = " ";
                                    dr["nip"] = nip;
                                    dr["ktr_id"] = 0;
                                    // ktr_id is the NIP from its fifth character onward, or 0 if
                                    // that part is not a number. Example: "1234567890" gives
                                    // 567890.
                                    try { dr["ktr_id"] = Convert.ToInt32(nip.Substring(4)); } catch { }
                                    dr["rodzaj"] = dok_typ;
                                    dr["fak_id"] = 0;
                                    dr["numer"] = dok_nr;
                                    dr["data"] = dat_wys.Date;
                                    dr["data_v"] = dat_spr.Date;
                                    dr["termin"] = dat_wys.Date;
                                    // Forma P together with a 10-character NIP means the posting
                                    // stage always uses the individual counterparty account for
                                    // EPP rows.
                                    dr["forma"] = "P";
                                    dr["netto"] = netto;
                                    dr["brutto"] = brutto;
                                    dr["vat"] = vat;
                                    dr["waluta"] = waluta;
                                    decimal kurs = Convert.ToDecimal(kurs_tx);
                                    dr["kurs"] = kurs;
                                    dr["netto_pln"] = Math.Round(netto * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["brutto_pln"] = Math.Round(brutto * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["vat_pln"] = Math.Round(vat * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["opis"] = dok_typ + " " + dok_nr;
                                    dr["opis_2"] = "(" + dok_kat + ") " + dok_uw;
                                    dr["status_vat"] = " ";
                                    dr["stat_ue"] = "";
                                    dr["netto_p_23"] = Math.Round(n23 * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["vat_p_23"] = Math.Round(v23 * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["netto_p_8"] = Math.Round(n8 * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["vat_p_8"] = Math.Round(v8 * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["netto_p_5"] = Math.Round(n5 * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["vat_p_5"] = Math.Round(v5 * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["netto_p_0"] = Math.Round(n0 * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["netto_p_zw"] = Math.Round(nzw * kurs, 2, MidpointRounding.AwayFromZero);
                                    dr["netto_p_np"] = Math.Round(nnp * kurs, 2, MidpointRounding.AwayFromZero);
                                    // RO and FP receive "0", which never equals TAK, so EPP rows
                                    // are neither receipts nor FP invoices in the JPK stage.
                                    dr["RO"] = 0;
                                    dr["FP"] = 0;
                                    faks.Rows.Add(dr);
                                }
                            }
                            else
                            {
                                err_info += opis_err;
                            }
                        }

                        // Everything is reset after each content record, used or not, so values
                        // never carry into the next document.
                        naglowek = "";
                        zawartosc = "";
                        dok_typ = "";
                        dok_nr = "";
                        dat_wys = DateTime.Now;
                        dat_spr = DateTime.Now;
                        knt_nip = "";
                        knt_naz = "";
                        netto = 0;
                        vat = 0;
                        brutto = 0;
                        dok_uw = "";
                        nag_ok = false;
                        zaw_ok = false;
                    }
                }
            }

            Console.WriteLine("Gotowe");
            return faks;
        }

        /// <summary>
        /// Stores a collected section in tb_epp when it is NAGLOWEK or ZAWARTOSC with 11 to 69
        /// comma-separated parts. Records with 2 to 10 or 70 to 499 parts are logged to err_info
        /// with their first 50 characters. Single-part text, INFO sections and the empty section
        /// before the first header are dropped without logging.
        /// </summary>
        static void add_line(string klucz, string tresc)
        {
            string[] pola = tresc.Split(new char[] { ',' }, StringSplitOptions.None);
            if (klucz == "NAGLOWEK" || klucz == "ZAWARTOSC")
            {
                if (pola.Length < 70 && pola.Length > 10)
                {
                    DataRow dr = tb_epp.NewRow();
                    dr["klucz"] = klucz;
                    dr["tresc"] = tresc;
                    tb_epp.Rows.Add(dr);
                    return;
                }
                if (pola.Length > 1 && pola.Length < 500)
                {
                    err_info += "--" + Environment.NewLine;
                    err_info += "Błędna linia: " + pola.Length.ToString() + " " + klucz + " > " + tresc.PadRight(50).Substring(0, 50) + Environment.NewLine;
                }
            }
        }

        /// <summary>
        /// Looks up a value for NIP np in the NIP;number;value lines of coffin_tx. An exact match
        /// returns its value at once. Otherwise the value from the line whose number equals the
        /// fixed default compared below is returned, or 0 when there is no such line; a value that
        /// is not an integer also reads as 0.
        /// </summary>
        static int get_goral_ter(string np)
        {
            int ter = 0;
            int ter_dom = 0;
            bool jest = false;
            foreach (string ln in coffin_tx.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
            {
                string[] el = ln.Split(new char[] { ';' });
                if (el.Length == 3 && el[0] == "NIP")
                {
                    if (el[1] == np)
                    {
                        try { ter = Convert.ToInt32(el[2]); } catch { }
                        jest = true;
                        break;
                    }
                    if (el[1] == "0000000000")
                    {
                        try { ter_dom = Convert.ToInt32(el[2]); } catch { }
                    }
                }
            }
            if (!jest) { return ter_dom; }
            return ter;
        }

        /// <summary>
        /// Returns the earliest and latest issue date and the number of documents in one BRAVOTRA
        /// file, for the menu only. As elsewhere, the file may be rewritten to remove invalid
        /// characters.
        /// </summary>
        static string[] ask_bravotra_dats(string plk)
        {
            DateTime dmin = DateTime.MaxValue;
            DateTime dmax = DateTime.MinValue;
            string xml_tx = File.ReadAllText(plk);
            if (!IsValidXmlString(xml_tx))
            {
                xml_tx = RemoveInvalidXmlChars(xml_tx);
                File.WriteAllText(plk, xml_tx);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(plk);
            // Dates are parsed under the thread culture, so an empty or unreadable DataWystawienia
            // throws. With no documents, the result holds the DateTime extremes and a count of 0.
            XmlNodeList dok_lista = doc.DocumentElement.SelectNodes("/*[local-name() = 'Dokumenty']/*[local-name() = 'Dokument']");
            int il = 0;
            foreach (XmlNode nd in dok_lista)
            {
                string dat_tx = nd.SelectSingleNode("*[local-name() = 'DataWystawienia']").InnerText;
                DateTime d1 = Convert.ToDateTime(dat_tx);
                if (d1.Date < dmin.Date) { dmin = d1; }
                if (d1.Date > dmax) { dmax = d1; }
                il++;
            }
            return new string[] { dmin.ToShortDateString(), dmax.ToShortDateString(), il.ToString() };
        }

        /// <summary>
        /// Same as for BRAVOTRA, but the date comes from the DATA_OP_GOSP attribute. The menu
        /// combines the results of every file.
        /// </summary>
        static string[] ask_welvafen_dats(string plk)
        {
            DateTime dmin = DateTime.MaxValue;
            DateTime dmax = DateTime.MinValue;
            int il = 0;
            string xml_tx = File.ReadAllText(plk);
            if (!IsValidXmlString(xml_tx))
            {
                xml_tx = RemoveInvalidXmlChars(xml_tx);
                File.WriteAllText(plk, xml_tx);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(plk);
            XmlNodeList dok_lista = doc.DocumentElement.SelectNodes("/*[local-name() = 'RAKS']/*[local-name() = 'EKSPORT']/*[local-name() = 'DOKUMENTY']/*[local-name() = 'DOKUMENT']");
            foreach (XmlNode nd in dok_lista)
            {
                // DATA_OP_GOSP must be present and parseable on every document, or the menu scan
                // throws.
                DateTime d1 = Convert.ToDateTime(nd.Attributes["DATA_OP_GOSP"].Value);
                if (d1.Date < dmin.Date) { dmin = d1; }
                if (d1.Date > dmax) { dmax = d1; }
                il++;
            }
            return new string[] { dmin.ToShortDateString(), dmax.ToShortDateString(), il.ToString() };
        }

        /// <summary>
        /// Replaces line breaks and tabs with spaces, keeping the length unchanged. Example:
        /// "a\r\nb" becomes "a  b".
        /// </summary>
        static string del_end(string s)
        {
            s = s.Replace("\n", " ");
            s = s.Replace("\r", " ");
            s = s.Replace("\t", " ");
            return s;
        }

        /// <summary>
        /// Classifies a file by extension, and an XML file by its root structure. It returns GORAL,
        /// EPP, GLUE, COFFIN, BRAVOTRA or WELVAFEN, ERROR for XML that fails to load, or an empty
        /// string when no pattern matches.
        /// </summary>
        static string ask_typ(string plk)
        {
            string typ = "";
            string ext = Path.GetExtension(plk).ToUpper();
            if (ext.Contains("XLS"))
            {
                typ = "GORAL";
            }
            else if (ext.Contains("EPP"))
            {
                typ = "EPP";
            }
            else
            {
                string tx = File.ReadAllText(plk);
                // The file is rewritten with ż and Ż replaced by z and Z before any check, even
                // when nothing changed, so the source on disk is altered.
                tx = tx.Replace("ż", "z").Replace("Ż", "Z");
                File.WriteAllText(plk, tx);
                if (!IsValidXmlString(tx))
                {
                    tx = RemoveInvalidXmlChars(tx);
                    File.WriteAllText(plk, tx);
                }
                XmlDocument doc = new XmlDocument();
                bool ok = true;
                try { doc.Load(plk); } catch { ok = false; }
                if (ok)
                {
                    // The checks run in this order and the first match wins: PPK root, Root with
                    // Dokument children, Dokumenty root, then RAKS with EKSPORT.
                    if (doc.DocumentElement.SelectNodes("/*[local-name() = 'PPK']").Count > 0) { typ = "GLUE"; }
                    else if (doc.DocumentElement.SelectNodes("/*[local-name() = 'Root']/*[local-name() = 'Dokument']").Count > 0) { typ = "COFFIN"; }
                    else if (doc.DocumentElement.SelectNodes("/*[local-name() = 'Dokumenty']").Count > 0) { typ = "BRAVOTRA"; }
                    else if (doc.DocumentElement.SelectNodes("/*[local-name() = 'RAKS']/*[local-name() = 'EKSPORT']").Count > 0) { typ = "WELVAFEN"; }
                }
                else
                {
                    typ = "ERROR";
                }
            }
            return typ;
        }

        /// <summary>
        /// Removes dashes and spaces and returns "brak" for anything shorter than 10 characters.
        /// Example: "123-456-78-90" becomes "1234567890", and "12345" becomes "brak".
        /// </summary>
        static string ktr_nip(string np)
        {
            string tx = np.Replace("-", "").Replace(" ", "").Trim();
            if (tx.Length < 10) { tx = "brak"; }
            return tx;
        }

        /// <summary>
        /// Timestamp prefix for console lines, formatted by the thread culture, whose short date
        /// pattern is yyyy-MM-dd.
        /// </summary>
        static string tms()
        {
            return DateTime.Now.ToString() + " - ";
        }

        /// <summary>
        /// Returns the trimmed account from the first two-field line of coffin_tx whose key matches
        /// exactly, or the fixed default string when none does. Three-field lines, such as the NIP
        /// lines, never match.
        /// </summary>
        static string coffin_knt(string klucz)
        {
            string konto = "000-0000-000000";
            foreach (string ln in coffin_tx.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
            {
                string[] el = ln.Split(new char[] { ';' });
                if (el.Length == 2 && el[0] == klucz)
                {
                    konto = el[1].Trim();
                    break;
                }
            }
            return konto;
        }

        /// <summary>
        /// Returns the first dl characters, or the whole string when it is shorter.
        /// </summary>
        static string sleft(string line, int dl)
        {
            string tx = line;
            if (line.Length > dl) { tx = line.Substring(0, dl); }
            return tx;
        }

        /// <summary>
        /// Returns the last dl characters; a shorter string is left-padded with spaces first.
        /// Example: sright("abc", 5) gives "  abc", and sright("1234567890", 6) gives "567890".
        /// </summary>
        static string sright(string line, int dl)
        {
            string tx = line;
            if (line.Length < dl) { tx = tx.PadLeft(dl); }
            tx = tx.Substring(tx.Length - dl, dl);
            return tx;
        }

        /// <summary>
        /// Removes tab, line-feed and carriage-return characters, then keeps only the characters in
        /// the allow-list: digits, ASCII and Polish letters, space and the marks -=[];,./. Example:
        /// "A&amp;B (X)" becomes "AB X".
        /// </summary>
        public static string only_pl(string tx0)
        {
            string tx = Regex.Replace(tx0, "\\t|\\n|\\r", "");
            string pl = "ęĘóÓąĄśŚłŁżŻźŹćĆńŃ";
            string dozw = "1234567890-= qwertyuiop[]asdfghjkl;zxcvbnm,./QWERTYUIOPASDFGHJKLZXCVBNM";
            dozw += pl;
            string wynik = "";
            for (int n = 0; n < tx.Length; n++)
            {
                string zn = tx.Substring(n, 1);
                if (dozw.Contains(zn)) { wynik += zn; }
            }
            return wynik;
        }

        /// <summary>
        /// Removes every character that XmlConvert.IsXmlChar rejects. The byte loop only prints one
        /// progress dot per 1000 bytes; its bytes are not used for the result.
        /// </summary>
        static string RemoveInvalidXmlChars(string text)
        {
            byte[] bajty = Encoding.ASCII.GetBytes(text);
            Console.Write("Naprawiam plik XML ");
            for (int n = 0; n < bajty.Length; n++)
            {
                if (n % 1000 == 0) { Console.Write("."); }
            }
            Console.WriteLine();
            return new string(text.Where(ch => XmlConvert.IsXmlChar(ch)).ToArray());
        }

        /// <summary>
        /// True when XmlConvert.VerifyXmlChars accepts every character, false when it throws.
        /// </summary>
        static bool IsValidXmlString(string text)
        {
            try
            {
                XmlConvert.VerifyXmlChars(text);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static List<string> FTP_ShowFileList(string ftpURL, string UserName, string Password, string ftpDirectory)
        {
            List<string> pliki = new List<string>();
            FtpWebRequest request = null;
            StreamReader reader = null;
            bool ok = true;
            try
            {
                request = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory);
            }
            catch { ok = false; }
            if (ok)
            {
                request.Credentials = new NetworkCredential(UserName, Password);
                request.Method = WebRequestMethods.Ftp.ListDirectory;
                try
                {
                    reader = new StreamReader(request.GetResponse().GetResponseStream());
                }
                catch { ok = false; }
                if (ok)
                {
                    string ln;
                    while ((ln = reader.ReadLine()) != null) { pliki.Add(ln); }
                    reader.Close();
                }
            }
            return pliki;
        }

        public static void FTP_DownloadFile(string ftpURL, string UserName, string Password, string ftpDirectory, string FileName, string LocalDirectory)
        {
            Stream ftp_stream = null;
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory + "/" + FileName);
                request.Credentials = new NetworkCredential(UserName, Password);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                ftp_stream = request.GetResponse().GetResponseStream();
                // Any local file with the same name is replaced. The data is copied in 2048-byte
                // chunks until Read returns 0, and any exception is rethrown to the caller.
                FileStream fs = new FileStream(LocalDirectory + "\\" + FileName, FileMode.Create);
                int buf_len = 2048;
                byte[] buf = new byte[buf_len];
                int ile = ftp_stream.Read(buf, 0, buf_len);
                while (ile > 0)
                {
                    fs.Write(buf, 0, ile);
                    ile = ftp_stream.Read(buf, 0, buf_len);
                }
                ftp_stream.Close();
                fs.Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// LocalFile is the full path of the file to send. On the server it takes the file name of
        /// FileName. The folder is normalised to end with "/" and is appended right after the
        /// server, so it should begin with "/".
        /// </summary>
        public static void FTP_UploadFile(string ftpURL, string UserName, string Password, string ftpDirectory, string FileName, string LocalFile)
        {
            string plk_naz = Path.GetFileName(FileName);
            if (ftpDirectory.Length == 0) { ftpDirectory = "/"; }
            else if (ftpDirectory.Substring(ftpDirectory.Length - 1) != "/") { ftpDirectory += "/"; }

            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + ftpDirectory + plk_naz);
            request.Method = WebRequestMethods.Ftp.UploadFile;
            request.Credentials = new NetworkCredential(UserName, Password);
            request.UsePassive = true;
            request.UseBinary = true;
            request.KeepAlive = false;

            // Errors while sending the data are caught and ignored, as are errors when reading the
            // response below, so the method returns normally either way; a missing LocalFile still
            // throws from File.OpenRead.
            using (FileStream fs = File.OpenRead(LocalFile))
            {
                try
                {
                    Stream req_stream = request.GetRequestStream();
                    fs.CopyTo(req_stream);
                    req_stream.Close();
                }
                catch { }
            }
            try
            {
                request.GetResponse().Close();
            }
            catch { }
        }

        /// <summary>
        /// Deletes one file on the server; any error is rethrown to the caller.
        /// </summary>
        public static void FTP_DeleteFile(string ftpURL, string UserName, string Password, string ftpDirectory, string FileName)
        {
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory + "/" + FileName);
                request.Credentials = new NetworkCredential(UserName, Password);
                request.Method = WebRequestMethods.Ftp.DeleteFile;
                request.GetResponse().Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Moves a file by renaming it to ftpDirectoryProcessed/FileName on the same server; any
        /// error is rethrown to the caller.
        /// </summary>
        public static void FTP_MoveFile(string ftpURL, string UserName, string Password, string ftpDirectory, string ftpDirectoryProcessed, string FileName)
        {
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory + "/" + FileName);
                request.Credentials = new NetworkCredential(UserName, Password);
                request.UseBinary = true;
                request.UsePassive = true;
                request.KeepAlive = true;
                request.Method = WebRequestMethods.Ftp.Rename;
                request.RenameTo = ftpDirectoryProcessed + "/" + FileName;
                request.GetResponse().Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks the server for the file's size. Any error, whether a missing file or a connection
        /// failure, is read as "does not exist".
        /// </summary>
        public static bool FTP_CheckFileExistOrNot(string ftpURL, string UserName, string Password, string ftpDirectory, string FileName)
        {
            bool jest = true;
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + ftpURL + "/" + ftpDirectory + "/" + FileName);
                request.Credentials = new NetworkCredential(UserName, Password);
                request.Method = WebRequestMethods.Ftp.GetFileSize;
                request.GetResponse().Close();
            }
            catch (Exception)
            {
                jest = false;
            }
            return jest;
        }

        /// <summary>
        /// Triple DES in ECB mode with PKCS7 padding, returned as Base64. With useHashing, the key
        /// is the 16-byte MD5 hash of key; otherwise the UTF-8 bytes of key are used directly and
        /// must have a valid Triple DES key length, or setting Key throws.
        /// </summary>
        static string Encrypt(string toEncrypt, bool useHashing, string key)
        {
            byte[] keyArray;
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
            {
                keyArray = Encoding.UTF8.GetBytes(key);
            }
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider { Key = keyArray, Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 };
            byte[] resultArray = tdes.CreateEncryptor().TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// Reverses Encrypt and uses the same key rule. Invalid Base64 or a failed decryption, such
        /// as one with a wrong key, returns an empty string instead of throwing.
        /// </summary>
        static string Decrypt(string cipherString, bool useHashing, string key)
        {
            byte[] keyArray;
            byte[] toDecryptArray;
            try
            {
                toDecryptArray = Convert.FromBase64String(cipherString);
            }
            catch
            {
                return "";
            }
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
            {
                keyArray = Encoding.UTF8.GetBytes(key);
            }
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;
            ICryptoTransform cTransform = tdes.CreateDecryptor();
            try
            {
                byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
                tdes.Clear();
                return Encoding.UTF8.GetString(resultArray);
            }
            catch
            {
                return "";
            }
        }

        static DataTable get_welvafen()
        {
            return new DataTable();
        }

        /// <summary>
        /// Returns the XML re-indented by XDocument, or the input unchanged when it does not parse.
        /// </summary>
        static string FormatXml(string xml)
        {
            try
            {
                return XDocument.Parse(xml).ToString();
            }
            catch (Exception)
            {
                return xml;
            }
        }
    }
}
