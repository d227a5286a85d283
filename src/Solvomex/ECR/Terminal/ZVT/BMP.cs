using System;
using System.Collections.Generic;
using System.Text;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// Describes one data field of a terminal message: its one-byte field code, an encoding name
    /// ("BIN", "BCD", "ASCII", "INT", "LLVAR", "LLLVAR" or "TLV") and a byte length. Instances
    /// exist only as the static fields below, because the constructor is private.
    /// </summary>
    class BMP
    {
        /// <summary>
        /// 01: Nach Ablauf von &lt;n&gt; x 5 sec Terminal nicht betriebsbereit
        /// </summary>
        public static readonly BMP TIMEOUT = new BMP(0x01, "BIN", 1);

        /// <summary>
        /// 02: Statusinformation auf T,te-Koordinaten &lt;xx&gt; &lt;yy&gt;
        /// </summary>
        public static readonly BMP MAX_STATUS_INFO = new BMP(0x02, "BIN", 1);

        /// <summary>
        /// 03: Dienstbyte gem.§ 4
        /// </summary>
        public static readonly BMP SERVICE_BYTE = new BMP(0x03, "BIN", 1);

        /// <summary>
        /// 04: Betrag
        /// </summary>
        public static readonly BMP AMOUNT = new BMP(0x04, "BCD", 6);

        /// <summary>
        /// 05: Zapfsaule
        /// </summary>
        public static readonly BMP PUMP_NO = new BMP(0x05, "BIN", 1);

        /// <summary>
        /// 06: Transaktionsantwort
        /// </summary>
        public static readonly BMP TLV_CONTAINER = new BMP(0x06, "TLV", 0);

        /// <summary>
        /// 0B: Trace-Nummer der Software
        /// </summary>
        public static readonly BMP TRACE = new BMP(0x0B, "BCD", 3);

        /// <summary>
        /// 0C: Ortszeit des Autorisierungsvorgangs
        /// </summary>
        public static readonly BMP TIME = new BMP(0x0C, "BCD", 3);

        /// <summary>
        /// 0D: Ortsdatum des Autorisierungsvorgangs
        /// </summary>
        public static readonly BMP DATE = new BMP(0x0D, "BCD", 2);

        /// <summary>
        /// 0E: Verfalldatum
        /// </summary>
        public static readonly BMP EXPIRE = new BMP(0x0E, "BCD", 2);

        /// <summary>
        /// 17: Transaktionssequenznummer(TSN)
        /// </summary>
        public static readonly BMP SEQ_NO = new BMP(0x17, "BCD", 2);

        /// <summary>
        /// 19: Autorisierungsart
        /// </summary>
        public static readonly BMP PAYMENT_TYPE = new BMP(0x19, "BIN", 1);

        /// <summary>
        /// 22: PAN , Long
        /// </summary>
        public static readonly BMP PAN = new BMP(0x22, "LLVAR", 0);

        /// <summary>
        /// 23: Track 2
        /// </summary>
        public static readonly BMP TRACK2 = new BMP(0x23, "LLVAR", 0);

        /// <summary>
        /// 24:  Track 3
        /// </summary>
        public static readonly BMP TRACK3 = new BMP(0x24, "LLVAR", 0);

        /// <summary>
        /// 27: Resultatcode
        /// </summary>
        public static readonly BMP RESULT_CODE = new BMP(0x27, "BIN", 1);

        /// <summary>
        /// 29: TID des Terminals
        /// </summary>
        public static readonly BMP TERMINAL_ID = new BMP(0x29, "BCD", 4);

        /// <summary>
        /// 2A: VU-Nummer des Akzeptanzpartners
        /// </summary>
        public static readonly BMP VU_NUMBER = new BMP(0x2A, "ASCII", 15);

        /// <summary>
        /// 2D: Track 1
        /// </summary>
        public static readonly BMP TRACK1 = new BMP(0x2D, "LLVAR", 0);

        /// <summary>
        /// 2E: Chipkarten-Anwendungsdaten
        /// </summary>
        public static readonly BMP CHIP_DATA = new BMP(0x2E, "LLLVAR", 0);

        /// <summary>
        /// 37: Trace-Nummer der originalen Transaktion
        /// </summary>
        public static readonly BMP ORIGINAL_TRACE = new BMP(0x37, "BCD", 3);

        /// <summary>
        /// 3A: Card verification value CVV oder CVV2
        /// </summary>
        public static readonly BMP CVC = new BMP(0x3A, "BCD", 2);

        /// <summary>
        /// 3C: zusätzlicher Text
        /// </summary>
        public static readonly BMP ADDITIONAL_TEXT = new BMP(0x3C, "LLLVAR", 0);

        /// <summary>
        /// 3D: Passwort
        /// </summary>
        public static readonly BMP PASSWORD = new BMP(0x3D, "BCD", 3);

        /// <summary>
        /// 49: Währungscode Transaktion
        /// </summary>
        public static readonly BMP CC = new BMP(0x49, "BCD", 2);

        /// <summary>
        /// 49: Währungsbetrag
        /// </summary>
        public static readonly BMP CURRENCY = new BMP(0x49, "BCD", 4);

        /// <summary>
        /// 60: Umsätze je Kartenprodukt
        /// </summary>
        public static readonly BMP INDIVIDUAL_TOTALS = new BMP(0x60, "LLLVAR", 0);

        /// <summary>
        /// 70: Bild-Upload anfordern
        /// </summary>
        public static readonly BMP IMAGE_REQUEST = new BMP(0x70, "INT", 4);

        /// <summary>
        /// 71: Gesamtlänge des zu übertragenden Bilds
        /// </summary>
        public static readonly BMP IMAGE_SIZE = new BMP(0x71, "INT", 4);

        /// <summary>
        /// 72: Graphik-Format
        /// </summary>
        public static readonly BMP IMAGE_MIME = new BMP(0x72, "INT", 1);

        /// <summary>
        /// 73: Encoding
        /// </summary>
        public static readonly BMP IMAGE_ENCODING = new BMP(0x73, "INT", 1);

        /// <summary>
        /// 74: Upload-Chunk
        /// </summary>
        public static readonly BMP IMAGE_CHUNK = new BMP(0x74, "INT", 1);

        /// <summary>
        /// 75: Upload-Index-Chunk
        /// </summary>
        public static readonly BMP IMAGE_INDEX_CHUNK = new BMP(0x75, "INT", 1);

        /// <summary>
        /// 87: Belegnummer
        /// </summary>
        public static readonly BMP RECEIPT_NO = new BMP(0x87, "BCD", 2);

        /// <summary>
        /// 88: Umsatzsummenzähler-Nachladeautorisierung
        /// </summary>
        public static readonly BMP TURNOVER_TOTAL = new BMP(0x88, "BCD", 3);

        /// <summary>
        /// 8A: Kartenart
        /// </summary>
        public static readonly BMP CARD_TYPE = new BMP(0x8A, "BIN", 1);

        /// <summary>
        /// 8B: Kartenproduktbezeichnung
        /// </summary>
        public static readonly BMP CARD_NAME = new BMP(0x8B, "LLVAR", 0);

        /// <summary>
        /// 8C: Kartenproduktnummer
        /// </summary>
        public static readonly BMP CARD_TYPE_ID = new BMP(0x8C, "BIN", 1);

        /// <summary>
        /// 9A: Uebertragungsdaten aus Geldkarte haben nicht Anzeige Resultatdaten
        /// </summary>
        public static readonly BMP GELDKARTE = new BMP(0x9A, "LLLVAR", 0);

        /// <summary>
        /// A0: Resultatcode Anlagesteuerung
        /// </summary>
        public static readonly BMP RESULT_CODE_AS = new BMP(0xA0, "BIN", 1);

        /// <summary>
        /// A7: Chipkarten-Anwendungsdaten nach EFID geordnet
        /// </summary>
        public static readonly BMP CHIP_DATA_EFID = new BMP(0xA7, "LLVAR", 0);

        /// <summary>
        /// AA: Ortsdatum der Abschaltung
        /// </summary>
        public static readonly BMP DATE1 = new BMP(0xAA, "BCD", 3);

        /// <summary>
        /// AF: Gesamtlänge alle EF-Daten
        /// </summary>
        public static readonly BMP EF_INFO = new BMP(0xAF, "LLLVAR", 0);

        /// <summary>
        /// BA: Deaktivierungs-Byte des Terminals
        /// </summary>
        public static readonly BMP AID_PARM = new BMP(0xBA, "BIN", 5);

        /// <summary>
        /// D0: PIN-Interchange-Verschlüsselungsart
        /// </summary>
        public static readonly BMP ALGORITHM_KEY = new BMP(0xD0, "BIN", 1);

        /// <summary>
        /// D1: PIN-Block
        /// </summary>
        public static readonly BMP PIN_DATA = new BMP(0xD1, "LLVAR", 0);

        /// <summary>
        /// D2: Darstellung der Ausgabetexte auf Chipkartenleser
        /// </summary>
        public static readonly BMP CARD_OUTPUT_DIR = new BMP(0xD2, "BIN", 1);

        /// <summary>
        /// D3: DUKPT- Key Management
        /// </summary>
        public static readonly BMP DUKPT_KEY = new BMP(0xD3, "BIN", 1);

        /// <summary>
        /// E0: Min. Anzahl Eingabezeichen
        /// </summary>
        public static readonly BMP MIN_LENGTH_INPUT = new BMP(0xE0, "BIN", 1);

        /// <summary>
        /// The eight text lines use consecutive codes E1 to E8, matching the line number in their
        /// name.
        /// </summary>
        public static readonly BMP TEXT2_LINE1 = new BMP(0xE1, "LLVAR", 0);
        public static readonly BMP TEXT2_LINE2 = new BMP(0xE2, "LLVAR", 0);
        public static readonly BMP TEXT2_LINE3 = new BMP(0xE3, "LLVAR", 0);
        public static readonly BMP TEXT2_LINE4 = new BMP(0xE4, "LLVAR", 0);
        public static readonly BMP TEXT2_LINE5 = new BMP(0xE5, "LLVAR", 0);
        public static readonly BMP TEXT2_LINE6 = new BMP(0xE6, "LLVAR", 0);
        public static readonly BMP TEXT2_LINE7 = new BMP(0xE7, "LLVAR", 0);
        public static readonly BMP TEXT2_LINE8 = new BMP(0xE8, "LLVAR", 0);

        /// <summary>
        /// E9: Max. Anzahl Eingabezeichen
        /// </summary>
        public static readonly BMP MAX_LENGTH_INPUT_1 = new BMP(0xE9, "BIN", 1);

        /// <summary>
        /// EA: Echo Eingabe
        /// </summary>
        public static readonly BMP ECHO_INPUT = new BMP(0xEA, "BIN", 1);

        /// <summary>
        /// EB: MAC
        /// </summary>
        public static readonly BMP MAC = new BMP(0xEB, "BIN", 8);

        /// <summary>
        /// F1: Kundendisplay-Text 1 Zeilenweise von Zeile 7 bis Zeile 0
        /// </summary>
        public static readonly BMP TEXT1_LINE1 = new BMP(0xF1, "LLVAR", 0);
        /// <summary>
        /// The eight lines use consecutive codes F1 to F8, matching the line number in their name.
        /// </summary>
        public static readonly BMP TEXT1_LINE2 = new BMP(0xF2, "LLVAR", 0);
        public static readonly BMP TEXT1_LINE3 = new BMP(0xF3, "LLVAR", 0);
        public static readonly BMP TEXT1_LINE4 = new BMP(0xF4, "LLVAR", 0);
        public static readonly BMP TEXT1_LINE5 = new BMP(0xF5, "LLVAR", 0);
        public static readonly BMP TEXT1_LINE6 = new BMP(0xF6, "LLVAR", 0);
        public static readonly BMP TEXT1_LINE7 = new BMP(0xF7, "LLVAR", 0);
        public static readonly BMP TEXT1_LINE8 = new BMP(0xF8, "LLVAR", 0);

        /// <summary>
        /// F9: Steuerungsbyte Wiedergabekomponenten
        /// </summary>
        public static readonly BMP NO_BEEPS = new BMP(0xF9, "BIN", 1);

        /// <summary>
        /// FA: Kartenleser aktivieren
        /// </summary>
        public static readonly BMP CARD_READER_ACTIVATION = new BMP(0xFA, "BIN", 1);

        /// <summary>
        /// FB: Eingaben bestätigen
        /// </summary>
        public static readonly BMP CONFIRM_INPUT = new BMP(0xFB, "BIN", 1);

        /// <summary>
        /// FC: Dialog Steuerbyte
        /// </summary>
        public static readonly BMP DIALOG_CONTROL = new BMP(0xFC, "BIN", 1);

        /// <summary>
        /// FD: Display wählen
        /// </summary>
        public static readonly BMP SELECT_DISPLAY = new BMP(0xFD, "BIN", 1);

        /// <summary>
        /// The field code written on the wire; ToString renders it as two hex digits.
        /// </summary>
        private readonly byte hex;
        /// <summary>
        /// Compared as a plain string, so the exact spelling and case of the encoding name matter.
        /// </summary>
        private readonly string type;
        /// <summary>
        /// Not readonly, unlike the code and type fields, and exposed through a public setter.
        /// </summary>
        private int length;

        private BMP(byte hex, string type, int length)
        {
            this.hex = hex;
            this.type = type;
            this.length = length;
        }

        public byte HEX
        {
            get { return this.hex; }
        }

        public string Type
        {
            get { return type; }
        }

        /// <summary>
        /// Each field is a single shared static instance, so setting Length changes it for every
        /// user of that field in the process.
        /// </summary>
        public int Length
        {
            get { return length; }
            set { length = value; }
        }

        /// <summary>
        /// Yields the field definitions in declaration order and builds a fresh iterator on every
        /// enumeration. Lookups by code that take the first match depend on this order.
        /// </summary>
        public static IEnumerable<BMP> Values
        {
            get
            {
                yield return TIMEOUT;
                yield return MAX_STATUS_INFO;
                yield return SERVICE_BYTE;
                yield return AMOUNT;
                yield return PUMP_NO;
                yield return TLV_CONTAINER;
                yield return TRACE;
                yield return TIME;
                yield return DATE;
                yield return EXPIRE;
                yield return SEQ_NO;
                yield return PAYMENT_TYPE;
                yield return PAN;
                yield return TRACK2;
                yield return TRACK3;
                yield return RESULT_CODE;
                yield return TERMINAL_ID;
                yield return VU_NUMBER;
                yield return TRACK1;
                yield return CHIP_DATA;
                yield return ORIGINAL_TRACE;
                yield return CVC;
                yield return ADDITIONAL_TEXT;
                yield return PASSWORD;
                yield return CC;
                yield return INDIVIDUAL_TOTALS;
                yield return IMAGE_REQUEST;
                yield return IMAGE_SIZE;
                yield return IMAGE_MIME;
                yield return IMAGE_ENCODING;
                yield return IMAGE_CHUNK;
                yield return IMAGE_INDEX_CHUNK;
                yield return RECEIPT_NO;
                yield return TURNOVER_TOTAL;
                yield return CARD_TYPE;
                yield return CARD_NAME;
                yield return CARD_TYPE_ID;
                yield return GELDKARTE;
                yield return RESULT_CODE_AS;
                yield return CHIP_DATA_EFID;
                yield return DATE1;
                yield return EF_INFO;
                yield return AID_PARM;
                yield return ALGORITHM_KEY;
                yield return PIN_DATA;
                yield return CARD_OUTPUT_DIR;
                yield return DUKPT_KEY;
                yield return MIN_LENGTH_INPUT;
                yield return TEXT2_LINE1;
                yield return TEXT2_LINE2;
                yield return TEXT2_LINE3;
                yield return TEXT2_LINE4;
                yield return TEXT2_LINE5;
                yield return TEXT2_LINE6;
                yield return TEXT2_LINE7;
                yield return TEXT2_LINE8;
                yield return MAX_LENGTH_INPUT_1;
                yield return ECHO_INPUT;
                yield return MAC;
                yield return TEXT1_LINE1;
                yield return TEXT1_LINE2;
                yield return TEXT1_LINE3;
                yield return TEXT1_LINE4;
                yield return TEXT1_LINE5;
                yield return TEXT1_LINE6;
                yield return TEXT1_LINE7;
                yield return TEXT1_LINE8;
                yield return NO_BEEPS;
                yield return CARD_READER_ACTIVATION;
                yield return CONFIRM_INPUT;
                yield return DIALOG_CONTROL;
                yield return SELECT_DISPLAY;
            }
        }

        /// <summary>
        /// Shows the code as two uppercase hex digits, so 0x04 becomes "04" and 0xEB becomes "EB".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0:X2}", HEX);
        }
    }
}
