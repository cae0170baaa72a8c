/*
 * Plain data holders: Uczestnik carries text fields plus one Skladka of decimal amounts, while
 * Raks and Eksport map XML rooted at RAKS through XmlSerializer attributes.
 */
using System.Xml.Serialization;

namespace cv_glue
{
    class Uczestnik
    {
        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        public string imie = "";
        public string nazwisko = "";
        public string plec = "";
        public string obyw = "";
        public string nr_pesel = "";
        public string data_ur = "";
        /// <summary>
        /// Each Uczestnik gets its own Skladka, so skladka is non-null from construction.
        /// </summary>
        public Skladka skladka = new Skladka();
    }

    class Skladka
    {
        /// <summary>
        /// Unset decimal fields stay zero.
        /// </summary>
        public decimal ucz_war_pod;
        public decimal ucz_war_dod;
        public decimal fir_war_pod;
        public decimal fir_war_dod;
        public string skl_za_okres = "";
        public string ucz_obniz_skl_pod = "";
    }
	
	
    [XmlRoot(ElementName = "RAKS")]
    public class Raks
    {
        [XmlElement(ElementName = "EKSPORT")]
        public Eksport eksport { get; set; }
    }

    public class Eksport
    {
        /// <summary>
        /// DOKUMENTY is bound as a string, not as a typed object.
        /// </summary>
        [XmlElement(ElementName = "DOKUMENTY")]
        public string dokumenty { get; set; }

        [XmlAttribute(AttributeName = "WERSJA")]
        public string wersja { get; set; }

        [XmlAttribute(AttributeName = "DATA_MODYFIKACJI")]
        public string data_modyfikacji { get; set; }
    }
}
