/*
 * Turns a ZVT intermediate status byte into a German and an English text, using a static table
 * shared by all instances. A code missing from the table gets generated texts that show the byte
 * as two hex digits. The string constructor leaves both texts null for the caller to fill in.
 */
using System.Collections.Generic;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// Status text that the terminal shows while a command runs (04 FF), in German and English.
    /// </summary>
    public class IntermediateStatusInformation
    {
        /// <summary>
        /// ZVT intermediate status codes with their German and English texts.
        /// </summary>
        private static readonly Dictionary<byte, string[]> texts = new Dictionary<byte, string[]>
        {
            { 0x00, new[] { "BZT wartet auf Betragbestätigung", "PT is waiting for amount confirmation" } },
            { 0x01, new[] { "Bitte Anzeigen auf dem PIN-Pad beachten", "Please watch PIN-pad" } },
            { 0x02, new[] { "Bitte Anzeigen auf dem PIN-Pad beachten", "Please watch PIN-pad" } },
            { 0x03, new[] { "Vorgang nicht möglich", "Not accepted" } },
            { 0x04, new[] { "BZT wartet auf Antwort vom FEP", "PT is waiting for response from FEP" } },
            { 0x05, new[] { "BZT sendet autom. Storno", "PT is sending auto-reversal" } },
            { 0x06, new[] { "BZT sendet Nachbuchungen", "PT is sending post-bookings" } },
            { 0x07, new[] { "Karte nicht zugelassen", "Card not admitted" } },
            { 0x08, new[] { "Karte unbekannt / undefiniert", "Card unknown / undefined" } },
            { 0x09, new[] { "Karte verfallen", "Expired card" } },
            { 0x0A, new[] { "Karte einstecken", "Insert card" } },
            { 0x0B, new[] { "Bitte Karte entnehmen!", "Please remove card!" } },
            { 0x0C, new[] { "Karte nicht lesbar", "Card not readable" } },
            { 0x0D, new[] { "Vorgang abgebrochen", "Processing error" } },
            { 0x0E, new[] { "Vorgang wird bearbeitet, bitte warten...", "Please wait..." } },
            { 0x0F, new[] { "BZT leitet einen automatischen Kassenschnitt ein", "PT is commencing an automatic end-of-day batch" } },
            { 0x10, new[] { "Karte ungültig", "Invalid card" } },
            { 0x11, new[] { "Guthabenanzeige", "Balance display" } },
            { 0x12, new[] { "Systemfehler", "System malfunction" } },
            { 0x13, new[] { "Zahlung nicht möglich", "Payment not possible" } },
            { 0x14, new[] { "Guthaben nicht ausreichend", "Credit not sufficient" } },
            { 0x15, new[] { "Geheimzahl falsch", "Incorrect PIN" } },
            { 0x16, new[] { "Limit nicht ausreichend", "Limit not sufficient" } },
            { 0x17, new[] { "Bitte warten...", "Please wait..." } },
            { 0x18, new[] { "Geheimzahl zu oft falsch", "PIN try limit exceeded" } },
            { 0x19, new[] { "Kartendaten falsch", "Card-data incorrect" } },
            { 0x1A, new[] { "Servicemodus", "Service-mode" } },
            { 0x1B, new[] { "Autorisierung erfolgt. Bitte tanken", "Approved. Please fill-up" } },
            { 0x1C, new[] { "Zahlung erfolgt. Bitte Ware entnehmen", "Approved. Please take goods" } },
            { 0x1D, new[] { "Autorisierung nicht möglich", "Declined" } },
            { 0x26, new[] { "Geldkarte wird geladen", "Geldkarte is being loaded" } },
            { 0x41, new[] { "Bitte Karte einstecken oder durchziehen", "Please insert or swipe card" } },
            { 0x4C, new[] { "Bitte Geheimzahl eingeben", "Please enter PIN" } },
        };

        /// <summary>
        /// This stays null after the string constructor until the caller sets it, as does
        /// MessageEN.
        /// </summary>
        public string MessageDE { get; set; }
        public string MessageEN { get; set; }

        /// <summary>
        /// For example, 0x0A gives "Karte einstecken" and "Insert card". 0x2B is not in the table,
        /// so it gives "Zwischenstatus 2B" and "Intermediate status 2B".
        /// </summary>
        public IntermediateStatusInformation(byte status)
        {
            string[] text;
            // TryGetValue lets an unlisted code fall through to generated texts instead of
            // throwing KeyNotFoundException.
            if (!texts.TryGetValue(status, out text))
            {
                // X2 writes two upper-case hex digits, so status 5 shows as "05".
                text = new[] { string.Format("Zwischenstatus {0:X2}", status), string.Format("Intermediate status {0:X2}", status) };
            }
            // Every table entry and the fallback hold exactly two strings, German first, so
            // indexes 0 and 1 always exist.
            MessageDE = text[0];
            MessageEN = text[1];
        }

        /// <summary>
        /// The texts are set by the caller.
        /// </summary>
        public IntermediateStatusInformation(string appenderId)
        {
        }
    }
}
