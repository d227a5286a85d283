/*
 * Turns a numeric ZVT result code into a short English text. All the work happens in the
 * constructor. It first gives every code from 1 to 99 the placeholder "-", then a switch sets the
 * text for 0 and for the listed codes from 100 to 255. ErrorID can only be set there, so each code
 * needs its own instance, while callers can overwrite Definition later. A code that gets no text
 * leaves ErrorID at 0 and Definition at null, the same ErrorID that code 0 itself produces.
 */
using System.Linq;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// Holds one code and its text rather than a set of messages. Build a new instance for each
    /// code you need to describe, because there is no method to look up another code after
    /// construction.
    /// </summary>
    internal class ErrorMessages
    {
        /// <summary>
        /// The code exactly as passed in, but only when the constructor recognises it. For an
        /// unrecognised value such as 300 or -5 it keeps the int default of 0, so a reader can't
        /// tell it from a real code 0 by this property alone. Check Definition for null to tell
        /// them apart.
        /// </summary>
        public int ErrorID { get; private set; }
        /// <summary>
        /// Null unless the constructor assigned a text. It has a public setter, so a caller can
        /// replace the text later without changing ErrorID.
        /// </summary>
        public string Definition { get; set; }

        /// <summary>
        /// Works in two steps: a range check for 1 to 99, then a switch with its own cases. The
        /// order matters only a little, because no switch case falls inside 1 to 99. So the "-"
        /// from the first step is never overwritten, and each later case sets both properties
        /// together.
        /// </summary>
        public ErrorMessages(int errorID)
        {

            // Both bounds are exclusive. 0 is left to the switch, which gives it "no error", and
            // 100 is left to its own case. Example: 42 passes this check, gets ErrorID 42 and
            // Definition "-", then matches no case below and keeps those values.
            if(errorID > 0 && errorID < 100)
            {
                ErrorID = errorID;
                Definition = "-";
            }
            // Each matched case assigns ErrorID and Definition together and then breaks. A value
            // with no case, such as 138, 199 or anything above 255, runs no assignment here. Any
            // value that reaches the switch without passing the range check above therefore ends
            // with ErrorID 0 and Definition null.
            switch (errorID)
            {
                // Code 0 is the only value below 100 that gets a real text. It sits outside the 1
                // to 99 range check, so this case is its only assignment.
                case 0:
                    ErrorID = errorID;
                    Definition = "no error";
                    break;
                // Codes from 100 upward have their own texts. The cases run in ascending order,
                // with gaps wherever a value has no case.
                case 100:
                    ErrorID = errorID;
                    Definition = "card not readable (LRC-/parity-error)";
                    break;
                case 101:
                    ErrorID = errorID;
                    Definition = "card-data not present (neither track-data nor chip found)";
                    break;
                case 102:
                    ErrorID = errorID;
                    Definition = "processing-error (also for problems with card-reader mechanism)";
                    break;
                case 103:
                    ErrorID = errorID;
                    Definition = "function not permitted for ec- and Maestro-cards";
                    break;
                case 104:
                    ErrorID = errorID;
                    Definition = "function not permitted for credit- and tank-cards";
                    break;
                // These fourteen codes are listed but only break, so nothing is assigned. They end
                // exactly like values with no case at all: ErrorID 0 and Definition null. For
                // example, 109 yields ErrorID 0, not 109.
                case 105:
                case 109:
                case 112:
                case 116:
                case 117:
                case 118:
                case 127:
                case 128:
                case 129:
                case 130:
                case 132:
                case 134:
                case 135:
                case 136:
                    break;
                case 106:
                    ErrorID = errorID;
                    Definition = "turnover-file full";
                    break;
                case 107:
                    ErrorID = errorID;
                    Definition = "function deactivated (PT not registered)";
                    break;
                case 108:
                    ErrorID = errorID;
                    Definition = "abort via timeout or abort-key";
                    break;
                case 110:
                    ErrorID = errorID;
                    Definition = "card in blocked-list (response to command 06 E4)";
                    break;
                case 111:
                    ErrorID = errorID;
                    Definition = "wrong currency";
                    break;
                case 113:
                    ErrorID = errorID;
                    Definition = "credit not sufficient (chip-card)";
                    break;
                case 114:
                    ErrorID = errorID;
                    Definition = "chip error";
                    break;
                case 115:
                    ErrorID = errorID;
                    Definition = "card-data incorrect (e.g. country-key check, checksum-error)";
                    break;
                case 119:
                    ErrorID = errorID;
                    Definition = "end-of-day batch not possible";
                    break;
                case 120:
                    ErrorID = errorID;
                    Definition = "card expired";
                    break;
                case 121:
                    ErrorID = errorID;
                    Definition = "card not yet valid";
                    break;
                case 122:
                    ErrorID = errorID;
                    Definition = "card unknown";
                    break;
                case 123:
                    ErrorID = errorID;
                    // The text names a terminal command in its own notation. It is shown as is and
                    // not read or acted on anywhere in this class.
                    Definition = "fallback to magnetic stripe for girocard not possible";
                    break;
                case 124:
                    ErrorID = errorID;
                    Definition = "fallback to magnetic stripe not possible (used for non girocard cards)";
                    break;
                case 125:
                    ErrorID = errorID;
                    Definition = "communication error (communication module does not answer or is not present)";
                    break;
                case 126:
                    ErrorID = errorID;
                    Definition = "fallback to magnetic stripe not possible, debit advice possible (used only for girocard)";
                    break;
                case 131:
                    ErrorID = errorID;
                    Definition = "function not possible";
                    break;
                case 133:
                    ErrorID = errorID;
                    Definition = "key missing";
                    break;
                // The text here is the same as the one for 237. Code 137 and code 237 both produce
                // "PIN-pad defective", so Definition alone can't recover which code was sent. Use
                // ErrorID for that.
                case 137:
                    ErrorID = errorID;
                    Definition = "PIN-pad defective";
                    break;
                // Values 138 through 153 have no case, so they leave both properties at their
                // defaults. The texts from here on mostly describe the host link and the
                // transaction state rather than the card.
                case 154:
                    ErrorID = errorID;
                    Definition = "ZVT protocol error. e. g. parsing error, mandatory message element missing";
                    break;
                case 155:
                    ErrorID = errorID;
                    Definition = "error from dial-up/communication fault";
                    break;
                case 156:
                    ErrorID = errorID;
                    Definition = "please wait";
                    break;
                case 160:
                    ErrorID = errorID;
                    Definition = "receiver not ready";
                    break;
                case 161:
                    ErrorID = errorID;
                    Definition = "remote station does not respond";
                    break;
                case 163:
                    ErrorID = errorID;
                    Definition = "no connection";
                    break;
                case 164:
                    ErrorID = errorID;
                    Definition = "submission of Geldkarte not possible";
                    break;
                case 177:
                    ErrorID = errorID;
                    Definition = "memory full";
                    break;
                case 178:
                    ErrorID = errorID;
                    Definition = "merchant-journal full";
                    break;
                case 180:
                    ErrorID = errorID;
                    Definition = "already reversed";
                    break;
                case 181:
                    ErrorID = errorID;
                    Definition = "reversal not possible";
                    break;
                // The two cases around this point are kept apart by code: 180 means the
                // transaction was already reversed, and 181 means a reversal can't be done at all.
                case 183:
                    ErrorID = errorID;
                    Definition = "pre-authorisation incorrect (amount too high) or amount wrong";
                    break;
                case 184:
                    ErrorID = errorID;
                    Definition = "error pre-authorisation";
                    break;
                case 191:
                    ErrorID = errorID;
                    Definition = "voltage supply to low (external power supply)";
                    break;
                case 192:
                    ErrorID = errorID;
                    Definition = "card locking mechanism defective";
                    break;
                case 193:
                    ErrorID = errorID;
                    Definition = "merchant-card locked";
                    break;
                case 194:
                    ErrorID = errorID;
                    Definition = "diagnosis required";
                    break;
                case 195:
                    ErrorID = errorID;
                    Definition = "maximum amount exceeded";
                    break;
                case 196:
                    ErrorID = errorID;
                    Definition = "card-profile invalid. New card-profiles must be loaded.";
                    break;
                case 197:
                    ErrorID = errorID;
                    Definition = "payment method not supported";
                    break;
                case 198:
                    ErrorID = errorID;
                    Definition = "currency not applicable";
                    break;
                case 200:
                    ErrorID = errorID;
                    Definition = "amount too small";
                    break;
                case 201:
                    ErrorID = errorID;
                    Definition = "max. transaction-amount too small";
                    break;
                case 203:
                    ErrorID = errorID;
                    Definition = "function only allowed in EURO";
                    break;
                case 204:
                    ErrorID = errorID;
                    Definition = "printer not ready";
                    break;
                case 205:
                    ErrorID = errorID;
                    Definition = "Cashback not possible";
                    break;
                case 210:
                    ErrorID = errorID;
                    Definition = "function not permitted for service-cards/bank-customer-cards";
                    break;
                case 220:
                    ErrorID = errorID;
                    Definition = "card inserted";
                    break;
                case 221:
                    ErrorID = errorID;
                    Definition = "error during card-eject (for motor-insertion reader)";
                    break;
                case 222:
                    ErrorID = errorID;
                    Definition = "error during card-insertion (for motor-insertion reader)";
                    break;
                case 224:
                    ErrorID = errorID;
                    Definition = "remote-maintenance activated";
                    break;
                case 226:
                    ErrorID = errorID;
                    Definition = "card-reader does not answer / card-reader defective";
                    break;
                case 227:
                    ErrorID = errorID;
                    Definition = "shutter closed";
                    break;
                case 228:
                    ErrorID = errorID;
                    Definition = "Terminal activation required";
                    break;
                case 231:
                    ErrorID = errorID;
                    Definition = "min. one goods-group not found";
                    break;
                case 232:
                    ErrorID = errorID;
                    Definition = "no goods-groups-table loaded";
                    break;
                case 233:
                    ErrorID = errorID;
                    Definition = "restriction-code not permitted";
                    break;
                case 234:
                    ErrorID = errorID;
                    Definition = "card-code not permitted (e.g. card not activated via Diagnosis)";
                    break;
                case 235:
                    ErrorID = errorID;
                    Definition = "function not executable (PIN-algorithm unknown)";
                    break;
                case 236:
                    ErrorID = errorID;
                    Definition = "PIN-processing not possible";
                    break;
                // Shares its text with 137, so two different instances can carry the same
                // Definition while their ErrorID differs.
                case 237:
                    ErrorID = errorID;
                    Definition = "PIN-pad defective";
                    break;
                case 240:
                    ErrorID = errorID;
                    Definition = "open end-of-day batch present";
                    break;
                case 241:
                    ErrorID = errorID;
                    Definition = "ec-cash/Maestro offline error";
                    break;
                case 245:
                    ErrorID = errorID;
                    Definition = "OPT-error";
                    break;
                case 246:
                    ErrorID = errorID;
                    Definition = "OPT-data not available (= OPT personalisation required)";
                    break;
                case 250:
                    ErrorID = errorID;
                    Definition = "error transmitting offline-transactions (clearing error)";
                    break;
                case 251:
                    ErrorID = errorID;
                    Definition = "turnover data-set defective";
                    break;
                case 252:
                    ErrorID = errorID;
                    Definition = "necessary device not present or defective";
                    break;
                case 253:
                    ErrorID = errorID;
                    Definition = "baudrate not supported";
                    break;
                case 254:
                    ErrorID = errorID;
                    Definition = "register unknown";
                    break;
                // 255 is the highest code with a case. Its text points to further detail in TLV
                // tags, which this class neither parses nor fills in. Anything larger, such as
                // 256, matches no case and is left at ErrorID 0 and Definition null.
                case 255:
                    ErrorID = errorID;
                    Definition = "system error (= other/unknown error), See TLV tags 1F16 and 1F17";
                    break;

            }
        }
    }
}
