using System;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// A command code made of a class byte and an instruction byte, for example 06 01 for an
    /// authorization. Instances exist only as the static fields below, because the constructor is
    /// private.
    /// </summary>
    class ControlField
    {
        /// <summary>
        /// 06 00: Anmeldung am Terminal
        /// </summary>
        public static readonly ControlField REGISTRATION = new ControlField(0x06, 0x00);

        /// <summary>
        /// 06 01: Autorisation eines Vor gangs
        /// </summary>
        public static readonly ControlField AUTHORIZATION = new ControlField(0x06, 0x01);
        /// <summary>
        /// 06 02: Abmeldung
        /// </summary>
        public static readonly ControlField LOGOFF = new ControlField(0x06, 0x02);
        /// <summary>
        /// 06 0F: Abschluss des Autorisierungsvorgangs
        /// </summary>
        public static readonly ControlField COMPLETION = new ControlField(0x06, 0x0F);
        /// <summary>
        /// 06 30: Storno
        /// </summary>
        public static readonly ControlField REVERSAL = new ControlField(0x06, 0x30);
        /// <summary>
        /// 06 D3: Print Texteile
        /// </summary>
        public static readonly ControlField PRINT_TEXTBLOCK = new ControlField(0x06, 0xD3);
        /// <summary>
        /// 06 B0: Transaktionsabbruch
        /// </summary>
        public static readonly ControlField ABORT = new ControlField(0x06, 0xB0);
        /// <summary>
        /// 06 1E: Fehlermeldung
        /// </summary>
        public static readonly ControlField ABORT_MESSAGE = new ControlField(0x06, 0x1E);
        /// <summary>
        /// 04 FF: Zwischenstatus
        /// </summary>
        public static readonly ControlField INTERMEDIATE_STATUS = new ControlField(0x04, 0xFF);
        /// <summary>
        /// 04 0F: Statusinformation
        /// </summary>
        public static readonly ControlField STATUS_INFORMATION = new ControlField(0x04, 0x0F);
        /// <summary>
        /// 05 01: Statusanforderung
        /// </summary>
        public static readonly ControlField STATUS_ENQUIRY = new ControlField(0x05, 0x01);
        /// <summary>
        /// 06 50: Abschalten 
        /// </summary>
        public static readonly ControlField END_OF_DAY = new ControlField(0x06, 0x50);
        /// <summary>
        /// 06 10: Summenfelder lesen
        /// </summary>
        public static readonly ControlField TURNOVER_TOTALS = new ControlField(0x06, 0x10);
        /// <summary>
        /// 06 31: Gutschrift
        /// </summary>
        public static readonly ControlField REFUND = new ControlField(0x06, 0x31);
        /// <summary>
        /// 06 70: Test-API
        /// </summary>
        public static readonly ControlField DIAGNOSIS = new ControlField(0x06, 0x70);
        /// <summary>
        /// 06 20: Letzten Beleg wiederholen
        /// </summary>
        public static readonly ControlField REPEAT_RECEIPT = new ControlField(0x06, 0x20);
        /// <summary>
        /// 06 22:  Vorautorisation
        /// </summary>
        public static readonly ControlField PRE_AUTHORISATION = new ControlField(0x06, 0x22);
        /// <summary>
        /// 06 24: Wiedereinbuchen
        /// </summary>
        public static readonly ControlField BOOK_TOTAL = new ControlField(0x06, 0x24);
        /// <summary>
        /// 06 25: Storno Vorautorisierung
        /// </summary>
        public static readonly ControlField PRE_AUTHORISATION_REVERSAL = new ControlField(0x06, 0x25);
        /// <summary>
        /// 84 FF: Abschluss des Autorisierungsvorgangs negativ
        /// </summary>
        public static readonly ControlField NEGATIVE_COMPLETION = new ControlField(0x84, 0xFF);

        /// <summary>
        /// 06 1E: Fehlermeldung
        /// </summary>
        public static readonly ControlField ERROR_MESSAGE = new ControlField(0x06, 0x1E);

        /// <summary>
        /// 06 03: Kontostandsanfrage
        /// </summary>
        public static readonly ControlField ACCOUNT_BALANCE_REQUEST = new ControlField(0x06, 0x03);

        /// <summary>
        /// Protected while the constructor is private, so these bytes are set once, when each
        /// static instance is created.
        /// </summary>
        protected readonly byte m_class;
        protected readonly byte m_instr;

        /// <summary>
        /// The parameter names match the property names and differ only from the fields, so the
        /// assignments must go through this.m_class and this.m_instr.
        /// </summary>
        private ControlField(byte CLASS, byte INSTR)
        {
            this.m_class = CLASS;
            this.m_instr = INSTR;
        }

        public byte CLASS
        {
            get { return this.m_class; }
        }

        public byte INSTR
        {
            get { return this.m_instr; }
        }

        /// <summary>
        /// Class byte first, then instruction byte, each as two uppercase hex digits: class 0x06
        /// with instruction 0x01 gives "0601".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0:X2}{1:X2}", CLASS, INSTR);
        }
    }
}
