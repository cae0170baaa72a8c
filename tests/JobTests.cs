/*
 * End-to-end tests run the built program once per test in fresh folders through Przebieg, then
 * check what it wrote to the target folder: accounting packets, the JPK_V7M XML, the list of odd
 * operations, a glued XML and a printed PDF list. XML checks go through wiersz, which finds one
 * sales or purchase row by its document number, and pole, which reads one field of that row.
 * RegulyTests reach private static members of cv_glue.Program by reflection: wywolaj stores a rule
 * text in the coffin_tx field and then calls a one-argument method, so each result depends on the
 * text stored just before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace cv_glue.Tests
{
    public class JobTests
    {
        /// <summary>The SprzedazWiersz or ZakupWiersz row whose document number is given.</summary>
        internal static XElement wiersz(string jpk, string dowod)
        {
            // Single throws when no row, or more than one row, carries the number, so a missing or
            // repeated document fails the test here. Matching any child whose name starts with
            // Dowod covers the number field of both row kinds.
            return XDocument.Parse(jpk).Descendants()
                .Single(e => (e.Name.LocalName == "SprzedazWiersz" || e.Name.LocalName == "ZakupWiersz")
                    && e.Elements().Any(p => p.Name.LocalName.StartsWith("Dowod") && p.Value == dowod));
        }

        internal static string pole(XElement w, string nazwa)
        {
            // SingleOrDefault gives null when the field is absent, which the tests use to assert
            // that a field was left out; a field written twice throws instead.
            XElement e = w.Elements().SingleOrDefault(p => p.Name.LocalName == nazwa);
            return e == null ? null : e.Value;
        }

        [Fact]
        public void Start_pusty_folder_pisze_specyfikacje_i_klucze_konfiguracji()
        {
            // With no data files in the source folder the program writes one rule file per input
            // type into the current folder, adds its keys to cv_glue.config beside the exe, and
            // writes nothing to the target folder.
            var p = new Przebieg();
            Assert.Contains("Nic nie robię", p.uruchom());
            foreach (string typ in new[] { "COFFIN", "BRAVOTRA", "GORAL", "WELVAFEN", "EPP" })
            {
                string tx = File.ReadAllText(Path.Combine(p.cwd, typ + ".txt"));
                Assert.Contains("SN_ODB;201-1000\n", tx);
                Assert.Contains("KAS_RK;100-0000-000000\n", tx);
                // Only the COFFIN and BRAVOTRA rule files come without NIP lines; each of the
                // others carries two.
                Assert.Equal(typ == "COFFIN" || typ == "BRAVOTRA" ? 0 : 2, tx.Split('\n').Count(l => l.StartsWith("NIP;")));
            }
            string cfg = File.ReadAllText(Path.Combine(p.prog, "cv_glue.config"));
            foreach (string klucz in new[] { "pth_temp", "rap_lista", "ftp_server", "ftp_user", "ftp_pass", "ftp_folder" })
            {
                Assert.Contains("key=\"" + klucz + "\"", cfg);
            }
            // The rewritten config must still hold the source path the test put there.
            Assert.Contains("value=\"" + p.src + "\"", cfg);
            Assert.Empty(p.wyniki());
        }

        [Fact]
        public void Start_dwa_pliki_coffin_daja_komunikat_i_nic_nie_pisza()
        {
            var p = new Przebieg("coffin.xml");
            // The copy gives two data files of one type in the source folder, which the program
            // refuses with a message before doing anything.
            File.Copy(Path.Combine(p.src, "coffin.xml"), Path.Combine(p.src, "coffin_2.xml"));
            string wy = p.uruchom();
            Assert.Contains("Folder źródłowy powinien zawierać dokładnie jeden plik danych", wy);
            Assert.Contains("Nic nie robię", wy);
            Assert.Empty(p.wyniki());
        }

        [Fact]
        public void Coffin_pakiet_na_kazdy_dzien()
        {
            var p = new Przebieg("coffin.xml");
            p.uruchom();
            // wyniki sorts by ordinal order, so the expected array lists the files in that order;
            // one packet is written per day of documents.
            Assert.Equal(new[] { "SP261103.cKSH", "SP261104.cKSH" }, p.wyniki());

            string przelew = p.czytaj("SP261103.cKSH");
            Assert.Contains("<#konto=201-1000-000042\n", przelew);
            Assert.Contains("<#kwota=123.00\n", przelew);
            Assert.Contains("<#data_plat=2026-11-17\n", przelew);
            // Each expected string spans the newline and indent between tags, so one check pins
            // account, side and amount together as a single entry.
            Assert.Contains("<#konto=702-0000-000000\n         <#strona=MA\n         <#kwota=100.00\n", przelew);
            Assert.Contains("<#konto=221-0000-000000\n         <#strona=MA\n         <#kwota=23.00\n", przelew);

            string gotowka = p.czytaj("SP261104.cKSH");
            Assert.Contains("<#konto=201-1000-999999\n", gotowka);
            Assert.Contains("<#nazwa=KLIENT INDYWIDUALNY\n", gotowka);
            Assert.Contains("<#nip=\n", gotowka);
            // The cash sale gets the fixed customer account, a fixed name and an empty NIP, and no
            // entry on the VAT account.
            Assert.DoesNotContain("221-0000-000000", gotowka);
        }

        [Fact]
        public void Bravotra_sprzedaz_raport_kasowy_i_jpk()
        {
            var p = new Przebieg("bravotra.xml");
            p.uruchom();
            // A Bravotra file yields a sales packet and a cash report for each day, the JPK, and a
            // list of odd operations.
            Assert.Equal(new[] { "JPK_V7M.XML", "RK261105.cKSH", "RK261106.cKSH", "SP261105.cKSH", "SP261106.cKSH", "dziwne_operacje.txt" }, p.wyniki());

            string jpk = p.czytaj("JPK_V7M.XML");
            XElement fa = wiersz(jpk, "FA/7/2026");
            Assert.Equal("5831234567", pole(fa, "NrKontrahenta"));
            Assert.Equal("2026-11-04", pole(fa, "DataSprzedazy"));
            Assert.Equal("1", pole(fa, "GTU_12"));
            Assert.Equal("200.00", pole(fa, "K_19"));
            Assert.Equal("46.00", pole(fa, "K_20"));
            // k_sp_obl fields are written at 0.00, other zero fields are left out.
            Assert.Equal("0.00", pole(fa, "K_25"));
            Assert.Null(pole(fa, "K_21"));
            Assert.Null(pole(fa, "TypDokumentu"));

            // FAKTURA FUE: the document name ends in E before a closing tag, and takes the EU fields.
            XElement fue = wiersz(jpk, "FUE/1/2026");
            Assert.Equal("300.00", pole(fue, "K_21"));
            Assert.Equal("50.00", pole(fue, "K_11"));
            Assert.Equal("50.00", pole(fue, "K_12"));
            Assert.Null(pole(fue, "K_13"));

            // Receipts are summed into one line numbered SP.PAR. with type RO; the receipt
            // PA/3/2026 has no element of its own.
            XElement ro = wiersz(jpk, "SP.PAR.");
            Assert.Equal("RO", pole(ro, "TypDokumentu"));
            Assert.Equal("100.00", pole(ro, "K_17"));
            Assert.Equal("8.00", pole(ro, "K_18"));
            Assert.Equal("30.00", pole(ro, "K_10"));
            Assert.Null(XDocument.Parse(jpk).Descendants().SingleOrDefault(e => e.Value == "PA/3/2026"));
            // Three rows: the FA, the FUE and the summed RO line. The due tax of 54.00 is the FA's
            // 46.00 plus the RO line's 8.00; the FUE's 50.00 in K_12 is not part of it.
            Assert.Contains("<LiczbaWierszySprzedazy>3</LiczbaWierszySprzedazy>", jpk);
            Assert.Contains("<PodatekNalezny>54.00</PodatekNalezny>", jpk);

            // The receipt's exempt amount is counted in K_10 and also listed among the odd
            // operations.
            Assert.Contains("PARAGON > PA/3/2026, z dn.2026-11-05 > ZW 30,00", p.czytaj("dziwne_operacje.txt"));

            string sp = p.czytaj("SP261105.cKSH");
            Assert.Contains("<#konto=201-1000-004567\n", sp);
            Assert.Contains("<#symbol=FR\n", sp);
            string rk = p.czytaj("RK261105.cKSH");
            // In the cash report each customer account is credited and the cash account debited
            // with the same amount.
            Assert.Contains("<#konto=201-1000-999999\n         <#strona=MA\n         <#kwota=38.00\n", rk);
            Assert.Contains("<#konto=201-1000-999998\n         <#strona=MA\n         <#kwota=100.00\n", rk);
            Assert.Contains("<#konto=100-0000-000000\n         <#strona=WN\n         <#kwota=100.00\n", rk);
            Assert.Contains("<#konto=234-9999\n         <#strona=MA\n         <#kwota=50.00\n", p.czytaj("RK261106.cKSH"));
        }

        [Fact]
        public void Welvafen_sprzedaz_i_zakup_z_dwoch_plikow()
        {
            // Sales and purchase invoices come from two source files read in one run.
            var p = new Przebieg("welvafen_fv.xml", "welvafen_fz.xml");
            p.uruchom();
            Assert.Equal(new[] { "JPK_V7M.XML", "SP261110.cKSH", "SP261112.cKSH" }, p.wyniki());

            string fv = p.czytaj("SP261110.cKSH");
            Assert.Contains("<#konto=201-1000-001122\n         <#strona=WN\n         <#kwota=1230.00\n", fv);
            Assert.Contains("<#konto=221-0000-000000\n         <#strona=MA\n         <#kwota=230.00\n", fv);

            string fz = p.czytaj("SP261112.cKSH");
            Assert.Contains("<#symbol=FZ\n", fz);
            // The supplier is credited with the gross 540.00, which splits into 500.00 net on the
            // cost account and 40.00 VAT on the input VAT account.
            Assert.Contains("<#konto=202-1000-112233\n         <#strona=MA\n         <#kwota=540.00\n", fz);
            Assert.Contains("<#konto=401-0000-000000\n         <#strona=WN\n         <#kwota=500.00\n", fz);
            Assert.Contains("<#konto=222-0000-000000\n         <#strona=WN\n         <#kwota=40.00\n", fz);

            string jpk = p.czytaj("JPK_V7M.XML");
            Assert.Equal("1000.00", pole(wiersz(jpk, "FV 12/11/2026"), "K_19"));
            Assert.Equal("500.00", pole(wiersz(jpk, "FZ 5/2026"), "K_17"));
        }

        [Fact]
        public void Epp_dobry_dokument_w_pakiecie_zly_w_dziwnych()
        {
            // Of the two EPP documents only the first reaches the packet and the JPK; the second
            // is listed only among the odd operations.
            var p = new Przebieg("sprzedaz.epp");
            p.uruchom();
            Assert.Equal(new[] { "JPK_V7M.XML", "SP261115.cKSH", "dziwne_operacje.txt" }, p.wyniki());

            string sp = p.czytaj("SP261115.cKSH");
            Assert.Contains("<#symbol=FS\n", sp);
            Assert.Contains("<#konto=201-1000-001234\n         <#strona=WN\n         <#kwota=123.00\n", sp);
            Assert.DoesNotContain("FS 2/11/2026", sp);

            string jpk = p.czytaj("JPK_V7M.XML");
            Assert.Equal("100.00", pole(wiersz(jpk, "FS 1/11/2026"), "K_19"));
            Assert.DoesNotContain("FS 2/11/2026", jpk);

            Assert.Contains("Dok: FS 2/11/2026, Data: 2026-11-16", p.czytaj("dziwne_operacje.txt"));
        }

        [Fact]
        public void Glue_skleja_uczestnikow_wszystkich_plikow()
        {
            // Participants of both files end up in one output; the names are sorted here because
            // their order in the output is not asserted.
            var p = new Przebieg("ppk_1.xml", "ppk_2.xml");
            string wy = p.uruchom();
            Assert.Equal(new[] { "wynik.xml" }, p.wyniki());

            XDocument wynik = XDocument.Parse(p.czytaj("wynik.xml"));
            Assert.Equal(new[] { "Kowalski", "Nowak", "Wójcik", "Zieliński" },
                wynik.Descendants("NAZWISKO").Select(e => e.Value).OrderBy(n => n, StringComparer.Ordinal).ToArray());
            Assert.Equal("5250001111", wynik.Root.Element("PRACODAWCA").Element("NIP").Value);
            // Sums come out with a decimal comma because Przebieg starts the program under the
            // Polish locale.
            Assert.Contains("ucz_pod: 130,50", wy);
            Assert.Contains("ucz_dod: 15,00", wy);
            Assert.Contains("fir_pod: 97,75", wy);
            Assert.Contains("fir_dod: 7,50", wy);
        }

        [Fact]
        public void Goral_zakupy_z_arkusza()
        {
            var p = new Przebieg("zakupy.xlsx");
            // The rule file is written into the current folder before the run: it names the
            // supplier, cost and VAT accounts and gives a default payment term plus a 30-day term
            // for one NIP; get_goral adds these days to the issue date to get termin.
            File.WriteAllText(Path.Combine(p.cwd, "GORAL.TXT"),
                "SN_DST;202-1000\nFTR_ZU;401-0000-000000\nVAT_ZK;222-0000-000000\nNIP;0000000000;14\nNIP;6571112233;30\n");
            p.uruchom();
            Assert.Equal(new[] { "JPK_V7M.XML", "SP261120.cKSH", "SP261121.cKSH" }, p.wyniki());

            string fz = p.czytaj("SP261120.cKSH");
            Assert.Contains("<#symbol=FZ\n", fz);
            // The first day's invoice has no term of its own, so its due date is 14 days after
            // issue, from the default line.
            Assert.Contains("<#data_plat=2026-12-04\n", fz);
            Assert.Contains("<#konto=202-1000-001111\n         <#strona=MA\n         <#kwota=123.00\n", fz);
            Assert.Contains("<#konto=401-0000-000000\n         <#strona=WN\n         <#kwota=100.00\n", fz);
            Assert.Contains("<#konto=222-0000-000000\n         <#strona=WN\n         <#kwota=23.00\n", fz);

            string dzien2 = p.czytaj("SP261121.cKSH");
            // On the second day one invoice gets its supplier's 30-day term and the other the
            // 14-day default.
            Assert.Contains("<#dokument=12/2026/ZK\n      <#z_dnia=2026-11-21\n      <#data_plat=2026-12-21\n", dzien2);
            Assert.Contains("<#dokument=ZW/5\n      <#z_dnia=2026-11-21\n      <#data_plat=2026-12-05\n", dzien2);

            string jpk = p.czytaj("JPK_V7M.XML");
            XElement w = wiersz(jpk, "FZ/1/2026");
            Assert.Equal("5250001111", pole(w, "NrDostawcy"));
            // DataWplywu comes from column C of the sheet, apart from the issue date in column B.
            Assert.Equal("2026-11-22", pole(w, "DataWplywu"));
            Assert.Equal("100.00", pole(w, "K_42"));
            Assert.Equal("23.00", pole(w, "K_43"));
            Assert.Equal("50.00", pole(wiersz(jpk, "ZW/5"), "K_42"));
            Assert.Contains("<LiczbaWierszyZakupow>3</LiczbaWierszyZakupow>", jpk);
            Assert.Contains("<PodatekNaliczony>39.00</PodatekNaliczony>", jpk);
        }

        [Fact]
        public void Wydruk_listy_faktur_epp_na_drukarce_pdf()
        {
            // The test expects the default printer to write its PDFs into the PDF folder under the
            // home folder.
            string pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            var p = new Przebieg("sprzedaz.epp");
            p.uruchom();
            Assert.Contains("Wydruk listy na domyślnej drukarce", p.wyjscie);
            Assert.DoesNotContain("Nie udało się nic wydrukować", p.wyjscie);

            string plik = Path.Combine(p.src, "sprzedaz.epp");
            string tekst = null;
            // Printing finishes after the program exits, so the folder is polled once a second for
            // up to 60 seconds, looking for a PDF whose text holds the source file path.
            for (int i = 0; i < 60 && tekst == null; i++)
            {
                Thread.Sleep(1000);
                if (!Directory.Exists(pdf)) { continue; }
                foreach (string f in Directory.GetFiles(pdf, "*.pdf"))
                {
                    string tx = pdftotext(f);
                    if (tx.Contains(plik)) { tekst = tx; }
                }
            }
            Assert.NotNull(tekst);
            Assert.Contains("FS 1/11/2026", tekst);
            Assert.DoesNotContain("FS 2/11/2026", tekst);
            Assert.Contains("Sporządzono: ", tekst);
        }

        static string pdftotext(string f)
        {
            // Calls the external pdftotext tool, which must be installed; the "-" argument sends
            // the text to standard output, which is read in full before waiting for exit.
            var psi = new System.Diagnostics.ProcessStartInfo("pdftotext", "\"" + f + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var pr = System.Diagnostics.Process.Start(psi))
            {
                string tx = pr.StandardOutput.ReadToEnd();
                pr.WaitForExit();
                return tx;
            }
        }
    }
}

namespace cv_glue.Tests
{
    public class RegulyTests
    {
        /// <summary>
        /// Passing true makes Type.GetType throw when the program type cannot be loaded, so every
        /// test of this class fails at once.
        /// </summary>
        static readonly Type program = Type.GetType("cv_glue.Program, cv_glue", true);

        static object wywolaj(string spec, string metoda, string arg)
        {
            // The field is static and shared; xUnit runs the tests of one class one after another,
            // so these stores do not overlap within this class.
            program.GetField("coffin_tx", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, spec.Replace("\n", Environment.NewLine));
            return program.GetMethod(metoda, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arg });
        }

        [Fact]
        public void Coffin_knt_pierwszy_wiersz_klucza_albo_konto_zerowe()
        {
            // The trailing space of the first line is trimmed, and the first matching line wins
            // over the second.
            string spec = "SN_ODB;201-2000 \nSN_ODB;201-3000\nSN_GOT;201;999\n";
            Assert.Equal("201-2000", wywolaj(spec, "coffin_knt", "SN_ODB"));
            // a line with more than two fields is not an account line
            Assert.Equal("000-0000-000000", wywolaj(spec, "coffin_knt", "SN_GOT"));
            Assert.Equal("000-0000-000000", wywolaj(spec, "coffin_knt", "VAT_SP"));
        }

        [Fact]
        public void Get_goral_ter_nip_z_listy_domyslny_albo_zero()
        {
            // An unlisted NIP takes the term of the default line, a term that is not a number
            // gives 0, and with no default line an unlisted NIP also gives 0.
            string spec = "NIP;1111111111;28\nNIP;0000000000;14\nNIP;2222222222;x\n";
            Assert.Equal(28, wywolaj(spec, "get_goral_ter", "1111111111"));
            Assert.Equal(14, wywolaj(spec, "get_goral_ter", "3333333333"));
            Assert.Equal(0, wywolaj(spec, "get_goral_ter", "2222222222"));
            Assert.Equal(0, wywolaj("NIP;1111111111;28\n", "get_goral_ter", "3333333333"));
        }

        [Fact]
        public void Bravotra_oznaczenie_fp_i_ro()
        {
            var p = new Przebieg("bravotra_fp.xml");
            p.uruchom();
            string jpk = p.czytaj("JPK_V7M.XML");
            // Three sales rows: the two FA invoices and the RO line.
            Assert.Equal(3, XDocument.Parse(jpk).Descendants().Count(e => e.Name.LocalName == "SprzedazWiersz"));
            // an FA with a receipt date is FP and is also summed into the RO line
            Assert.Equal("FP", JobTests.pole(JobTests.wiersz(jpk, "FA/20/2026"), "TypDokumentu"));
            // FAKTURA DO PARAGONU without a receipt date is FP only
            Assert.Equal("FP", JobTests.pole(JobTests.wiersz(jpk, "FA/21/2026"), "TypDokumentu"));
            // PARAGON KOREKTA without a receipt date is RO only
            Assert.Equal("90.00", JobTests.pole(JobTests.wiersz(jpk, "SP.PAR."), "K_19"));
            Assert.Equal("20.70", JobTests.pole(JobTests.wiersz(jpk, "SP.PAR."), "K_20"));
            // The due tax is the RO line's 20.70 plus the tax of the other rows.
            Assert.Contains("<PodatekNalezny>29.90</PodatekNalezny>", jpk);
        }
    }
}
