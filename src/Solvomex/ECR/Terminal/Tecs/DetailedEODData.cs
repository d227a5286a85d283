namespace Solvomex.ECR.Terminal.Tecs
{
    /// <summary>
    /// Class for details of end of day summary
    /// </summary>
    public class DetailedEODData
    {
        /// <summary>
        /// Brand of the card
        /// </summary>
        public string CardBrand { get; set; }

        /// <summary>
        /// Number of credit request
        /// </summary>
        public int CreditCount { get; set; }

        /// <summary>
        /// Amount of Credit request
        /// </summary>
        public double CreditAmount { get; set; }

        /// <summary>
        /// Tip amount
        /// </summary>
        public double TipAmount { get; set; }

        /// <summary>
        /// Total Credit amount
        /// </summary>
        public double CreditTotal { get; set; }

        /// <summary>
        /// Number of debit request
        /// </summary>
        public int DebitCount { get; set; }

        /// <summary>
        /// Total Debit amount
        /// </summary>
        public double DebitTotal { get; set; }
    }
}
