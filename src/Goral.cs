using System;
using System.Data;
using Excel = Microsoft.Office.Interop.Excel;

namespace cv_glue
{
    partial class Program
    {
        /// <summary>
        /// Reads the purchase invoices of the first worksheet: row 1 is a header, and data rows
        /// run from row 2 to the first row whose column A is empty. Columns: A numer, B data
        /// faktury, C data wpływu, D NIP, E nazwa dostawcy, F netto, G VAT, H brutto, I stawka.
        /// </summary>
        static DataTable get_goral(string plk, DataTable faks)
        {
            Console.WriteLine("Wczytuję: " + plk);
            Excel.Application app = new Excel.Application();
            Excel.Workbook wb = app.Workbooks.Open(plk);
            Excel.Worksheet ws = (Excel.Worksheet)wb.Worksheets[1];

            int wiersz = 2;
            while (Convert.ToString(((Excel.Range)ws.Cells[wiersz, 1]).Value2).Trim().Length > 0)
            {
                object[] kom = new object[10];
                for (int k = 1; k <= 9; k++) { kom[k] = ((Excel.Range)ws.Cells[wiersz, k]).Value2; }

                string numer = Convert.ToString(kom[1]).Trim();
                DateTime dat_wys = DateTime.FromOADate(Convert.ToDouble(kom[2]));
                DateTime dat_wpl = DateTime.FromOADate(Convert.ToDouble(kom[3]));
                string nip = Convert.ToString(kom[4]).Trim();
                string nazwa = Convert.ToString(kom[5]).Trim();
                decimal netto = goral_kwota(kom[6]);
                decimal vat = goral_kwota(kom[7]);
                decimal brutto = goral_kwota(kom[8]);
                string stawka = Convert.ToString(kom[9]).Trim().ToUpper();

                decimal n23 = 0;
                decimal v23 = 0;
                decimal n8 = 0;
                decimal v8 = 0;
                decimal n5 = 0;
                decimal v5 = 0;
                decimal n0 = 0;
                decimal nzw = 0;
                decimal nnp = 0;
                // As in get_epp, the whole invoice goes to its one rate, and an unknown rate
                // counts as NP.
                if (stawka == "23") { n23 = netto; v23 = vat; }
                else if (stawka == "8") { n8 = netto; v8 = vat; }
                else if (stawka == "5") { n5 = netto; v5 = vat; }
                else if (stawka == "0") { n0 = netto; }
                else if (stawka == "ZW") { nzw = netto; }
                else { nnp = netto; }

                DataRow dr = faks.NewRow();
                dr["ktr_id"] = get_id(nip);
                dr["nazwa"] = nazwa;
                dr["nazwa_1"] = sleft(nazwa, 60);
                dr["nazwa_2"] = nazwa.Length > 60 ? nazwa.Substring(60) : "";
                dr["nazwa_3"] = "";
                dr["nazwa_4"] = "";
                dr["nip"] = nip;
                dr["rodzaj"] = "FZ";
                dr["fak_id"] = 0;
                dr["numer"] = numer;
                dr["data"] = dat_wys.Date;
                dr["data_v"] = dat_wpl.Date;
                dr["termin"] = dat_wys.Date.AddDays(get_goral_ter(nip.Replace("-", "")));
                dr["forma"] = "P";
                dr["netto"] = netto;
                dr["brutto"] = brutto;
                dr["vat"] = vat;
                dr["waluta"] = "PLN";
                dr["kurs"] = 1;
                dr["netto_pln"] = netto;
                dr["brutto_pln"] = brutto;
                dr["vat_pln"] = vat;
                dr["opis"] = "FZ " + numer;
                dr["opis_2"] = "";
                dr["status_vat"] = "";
                dr["stat_ue"] = "";
                dr["netto_p_23"] = n23;
                dr["vat_p_23"] = v23;
                dr["netto_p_8"] = n8;
                dr["vat_p_8"] = v8;
                dr["netto_p_5"] = n5;
                dr["vat_p_5"] = v5;
                dr["netto_p_0"] = n0;
                dr["netto_p_zw"] = nzw;
                dr["netto_p_np"] = nnp;
                dr["RO"] = "";
                dr["FP"] = "";
                faks.Rows.Add(dr);
                wiersz++;
            }

            wb.Close(false);
            app.Quit();
            Console.WriteLine("Faktur: " + faks.Rows.Count.ToString());
            return faks;
        }

        /// <summary>
        /// A cell's number comes as a double, so its decimal has no places of its own: it goes
        /// through "0.00" to carry two places, as the amounts read from text do (123 gives 123,00).
        /// </summary>
        static decimal goral_kwota(object v)
        {
            return Convert.ToDecimal(Convert.ToDecimal(v).ToString("0.00"));
        }
    }
}
