/*
 * Turns one byte message from a payment terminal into the fields of this response. Parse reads the
 * class and instruction bytes, hands the message to ParseAPDU, ParseIntermediateStatus or
 * ParseErrorMessage, and marks which kind of message it was. ParseAPDU strips the length header
 * and then repeatedly matches the leading byte against BMP.Values, reads a fixed or variable
 * length, copies the data onto inherited properties and passes TLV containers to ParseTLVContainer
 * for receipts and card details. When no BMP matches, ParseCompletionFromStatusEnquiry tries to
 * read the rest as a software version plus result code. Intermediate status raises a static event
 * shared by all instances.
 */
using Solvomex.ECR.Terminal.Helper;
using Solvomex.ECR.Terminal.Logger;
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Solvomex.ECR.Terminal.ZVT
{
    /// <summary>
    /// Response class for parsing ZVT Messages
    /// </summary>
    public class ZVTResponse : Response
    {
        /// <summary>
        /// Each of these four flags is written through its property setter, which stores the value
        /// and gives the other three the opposite value, so setting one to true clears the rest.
        /// </summary>
        private bool isAbortMessage;
        private bool isCompletionMessage;
        private bool isStatusInformation;
        private bool isIntermediateStatusInformation;

        /// <summary>
        /// Static, so one setting applies to every instance; it is passed to
        /// Converter.EncodeReceipt only when a customer receipt is built.
        /// </summary>
        internal static bool isCodePage437 = true;

        internal bool IsAbortMessage
        {
            get { return isAbortMessage; }
            private set
            {
                // Setting this to true clears the completion, status and intermediate status flags
                // in the same step.
                isAbortMessage = value;
                isStatusInformation = !value;
                isCompletionMessage = !value;
                isIntermediateStatusInformation = !value;
            }
        }

        internal bool IsCompletionMessage
        {
            get { return isCompletionMessage; }
            private set
            {
                isCompletionMessage = value;
                isStatusInformation = !value;
                isAbortMessage = !value;
                isIntermediateStatusInformation = !value;
            }
        }

        internal bool IsStatusInformation
        {
            get { return isStatusInformation; }
            private set
            {
                isStatusInformation = value;
                isAbortMessage = !value;
                isCompletionMessage = !value;
                isIntermediateStatusInformation = !value;
            }
        }

        internal bool IsIntermediateStatusInformation
        {
            get { return isIntermediateStatusInformation; }
            private set
            {
                isIntermediateStatusInformation = value;
                isStatusInformation = !value;
                isAbortMessage = !value;
                isCompletionMessage = !value;
            }
        }

        // TID with eight digits starting with 000, 001, 003, 004 or 005
        internal bool IsSolvomexTerminal { get; private set; }

        /// <summary>
        /// Intermediate status information provided by the terminal (04 FF)
        /// </summary>
        internal static event EventHandler<IntermediateStatusInformation> IntermediateStatusInformation;

        /// <summary>
        /// Response from authorisation system - BMP 8A (CGI-Mode only)
        /// </summary>
        public string ResultCodeFromAS { get; private set; }

        /// <summary>
        /// Cardtype as provided by terminal - eg EMV, Magnetic Stripe - BMP 9A (CGI-Mode only)
        /// </summary>
        public string ZVTCardType { get; private set; }

        /// <summary>
        /// Provides the verification of age answer from the responses TLV containers.
        /// Please use <see cref="AgeVerificationAnswer"/> 
        /// </summary>
        public AgeVerificationAnswer AgeResponse { get; protected set; }

        /// <summary>
        /// Value retrieved by service command 06 51
        /// </summary>
        public string RetrievedValueFromComm { get; internal set; }

        /// <summary>
        /// Constructor of ZVTResponse
        /// </summary>
        /// <param name="appenderId">appenderId is used for assigning requests and responses while running in multithreaded scenario</param>
        public ZVTResponse(string appenderId = "")
        {
            // Starting state before any message is parsed: not OK until a result code of zero is
            // read, and signature assumed until a card technology or cardholder authentication tag
            // says otherwise.
            IsOk = false;
            useSignature = true;
            Contactless = false;
            IsZVTResponse = true;
            // Stays NONE unless an age verification tag is parsed or SetAgeTag is called.
            AgeResponse = AgeVerificationAnswer.NONE;

            log = LogManager.GetLogger(appenderId);
        }

        /// <summary>
        /// Parse the response from terminal
        /// </summary>
        /// <param name="data">response from terminal</param>
        /// <returns>class object of reponse</returns>
        public ZVTResponse Parse(byte[] data)
        {
            // Only the header and the length are logged, because the data may hold the card number.
            log.Debug("APDU: " + string.Format("{0:X2}{1:X2}", data[0], data[1]) + ", " + data.Length + " bytes");

            // The header bytes are read without a length check, so data must hold at least two
            // bytes; the error message branch also reads index 3 and needs four.
            byte CLASS = data[0];
            int INSTR = data[1];

            // These are separate if statements, not else-if, so every branch whose class and
            // instruction match runs, in this order.
            if (CLASS == ControlField.COMPLETION.CLASS && INSTR == ControlField.COMPLETION.INSTR)
            {
                log.Debug("Parsing completion 060F");
                ParseAPDU(data);
                // The kind is set only after ParseAPDU returns, so if parsing throws the flag
                // stays as it was.
                IsCompletionMessage = true;
            }

            if (CLASS == ControlField.ABORT_MESSAGE.CLASS && INSTR == ControlField.ABORT_MESSAGE.INSTR)
            {
                // An abort message only sets the flag; its bytes are not parsed here.
                IsAbortMessage = true;
            }

            if (CLASS == ControlField.STATUS_INFORMATION.CLASS && INSTR == ControlField.STATUS_INFORMATION.INSTR)
            {
                log.Debug("Parsing status information 040F");
                ParseAPDU(data);
                IsStatusInformation = true;
            }

            if (CLASS == ControlField.PRINT_TEXTBLOCK.CLASS && INSTR == ControlField.PRINT_TEXTBLOCK.INSTR)
            {
                log.Debug("Parsing print text block 06D3");
                ParseAPDU(data);
            }

            if (CLASS == ControlField.INTERMEDIATE_STATUS.CLASS && INSTR == ControlField.INTERMEDIATE_STATUS.INSTR)
            {
                log.Debug("Parsing intermediate status information 04FF");
                // The event is raised inside ParseIntermediateStatus before this flag is set, so
                // handlers still see the previous flags on this instance.
                ParseIntermediateStatus(data);
                IsIntermediateStatusInformation = true;
            }

            if (CLASS == ControlField.ERROR_MESSAGE.CLASS && INSTR == ControlField.ERROR_MESSAGE.INSTR)
            {
                log.Debug("Parsing error message");
                // The error code sits in the fourth byte, after class, instruction and length.
                ParseErrorMessage(data[3]);
            }

            // Any nonzero instruction under this class counts as a negative completion, and the
            // instruction byte itself is taken as the result code.
            if (CLASS == ControlField.NEGATIVE_COMPLETION.CLASS && INSTR > 0)
            {
                log.Debug("Parsing negative completion");
                ParseErrorMessage(data[1]);
                // Writes the backing field directly, so unlike the property setters the other
                // three flags keep whatever earlier branches set.
                isAbortMessage = true;
            }
            // Returning the same instance lets a caller construct and parse in one expression.
            return this;
        }

        /// <summary>
        /// Parser to parse all the APDUs in the response
        /// </summary>
        /// <param name="apdu">Data Bytes from response</param>
        internal void ParseAPDU(byte[] apdu)
        {
            // A message of three bytes or fewer carries only the header and leaves every field
            // untouched.
            if (apdu.Length > 3)
            {
                bool exitLoop = true;

                //Move all contents to new list
                List<byte> content = new List<byte>();
                // Data normally starts after class, instruction and one length byte; a length byte
                // of 0xFF means two more length bytes follow, so for 06 0F FF 0A 00 ... the data
                // starts at index 5.
                int runner = 3;

                //When responce has extended length, parse APDU from 5th byte
                if (apdu[2] == 0xFF)
                {
                    runner = 5;
                }

                while (runner < apdu.Length)
                {
                    content.Add(apdu[runner]);
                    runner++;
                }

                // An extended header with no data behind it leaves nothing to parse.
                if (content.Count == 0)
                {
                    return;
                }

                // Each pass consumes one BMP from the front of content; a pass that matches no BMP
                // leaves exitLoop false, which ends the loop after the fallback check below.
                do
                {
                    exitLoop = false;

                    // The search restarts at the first BMP for every field because of the break at
                    // the end of a match.
                    foreach (BMP bmp in BMP.Values)
                    {
                        if (content[0] == bmp.HEX)
                        {
                            //Found BMP-Value
                            //Check if length of data is variable
                            if (bmp.Type == "LLVAR")
                            {
                                // LLVAR length is two bytes written with F in the high nibble;
                                // they are formatted as hex, the Fs removed and the rest read as
                                // decimal, so F1 F5 gives "F1F5", then "15", then 15 bytes.
                                if (!HasBytes(content, 3))
                                    return;

                                string length = string.Format("{0:X2}{1:X2}", content[1], content[2]);
                                // Removing the length bytes leaves the tag at index 0 followed
                                // directly by its data, the layout the shared code below expects
                                // for every type.
                                content.RemoveRange(1, 2);
                                length = length.Replace("F", "");
                                // The length is stored on the matched BMP entry and read back
                                // below; a digit A to E left after removing F makes int.Parse
                                // throw FormatException, which is not caught here.
                                bmp.Length = int.Parse(length);
                            }
                            else if (bmp.Type == "LLLVAR")
                            {
                                if (!HasBytes(content, 4))
                                    return;

                                // Same scheme as LLVAR with three bytes, so F0 F1 F2 gives "012"
                                // and a length of 12.
                                string length = string.Format("{0:X2}{1:X2}{2:X2}", content[1], content[2], content[3]);
                                content.RemoveRange(1, 3);
                                length = length.Replace("F", "");
                                bmp.Length = int.Parse(length);
                            }
                            else if (bmp.Type == "TLV")
                            {
                                if (!HasBytes(content, 2))
                                    return;

                                // A single byte below 0x81 is the length itself; 0x81 means the
                                // next byte holds it; 0x82 means the next two bytes, high byte
                                // first, so 82 01 2C gives 256 + 44 = 300. Any other byte leaves
                                // the entry's previous Length in place.
                                if (content[1] < 129)
                                {
                                    bmp.Length = content[1];
                                    content.RemoveRange(1, 1);
                                }
                                else if (content[1] == 0x81)
                                {
                                    if (!HasBytes(content, 3))
                                        return;

                                    bmp.Length = content[2];
                                    content.RemoveRange(1, 2);
                                }
                                else if (content[1] == 0x82)
                                {
                                    if (!HasBytes(content, 4))
                                        return;

                                    bmp.Length = (content[2] * 256) + content[3];
                                    content.RemoveRange(1, 3);
                                }
                                log.Debug("TLV-length: " + bmp.Length);
                            }

                            // The field needs its tag byte plus Length data bytes; fixed-length
                            // BMPs use the Length already set on the entry. If too few bytes
                            // remain, parsing stops and fields already read are kept.
                            if (bmp.Length < 0 || !HasBytes(content, bmp.Length + 1))
                                return;

                            //Pass BMP-Data to variable
                            List<byte> dataList = content.GetRange(1, bmp.Length);
                            // The raw bytes become an uppercase-hex string, so 00 00 12 becomes
                            // "000012"; most fields below are stored in this form.
                            string dataString = Converter.ByteArrayToHex(Converter.ByteListToByteArray(dataList));

                            //Remove current BMP-Data from content
                            content.RemoveRange(0, bmp.Length + 1);

                            //Assign BMP-Data to class object
                            byte _bmp = bmp.HEX;

                            // Only the tags listed below are stored; any other BMP is still
                            // consumed and simply dropped.
                            if (_bmp == BMP.TERMINAL_ID.HEX)
                            {
                                this.Terminal = dataString;
                                // Classified with the eight-character pattern in
                                // CheckSolvomexTerminal, applied to the hex text of the terminal
                                // ID.
                                this.IsSolvomexTerminal = CheckSolvomexTerminal(this.Terminal);
                                log.Info($"BMP: {_bmp:X2}, TERMINAL ID: {dataString} ({this.IsSolvomexTerminal})");
                            }
                            else if (_bmp == BMP.AMOUNT.HEX)
                            {
                                double amount = Converter.BCDAmountToDouble(dataString);
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", Amount: " + amount);
                                this.Amount = amount;
                            }
                            else if (_bmp == BMP.CC.HEX)
                            {
                                // Both branches store the same value; only the log text differs
                                // with whether the code is a known currency.
                                if (ApplicationLayer.numericToCurrency.ContainsKey(dataString))
                                {
                                    log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", CC (currency): " + dataString);
                                    Currency = dataString;
                                }
                                else
                                {
                                    log.Info("BMP: " + BMP.CC + ", CC: " + dataString);
                                    Currency = dataString;
                                }
                            }
                            else if (_bmp == BMP.RESULT_CODE.HEX)
                            {
                                // The result code text is read as hex, so "6C" becomes 108; only
                                // code zero sets IsOk, and a later nonzero code does not clear it.
                                ErrorMessages error = new ErrorMessages(int.Parse(dataString, System.Globalization.NumberStyles.HexNumber));
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", RC: " + dataString + " - " + error.Definition);
                                ResponseCode = dataString;
                                ResponseText = error.Definition;
                                if (error.ErrorID == 0)
                                    IsOk = true;
                            }
                            else if (_bmp == BMP.TIME.HEX)
                            {
                                // The time field supplies hours, minutes and seconds while the
                                // date part is kept from the current TransactionDate, so "143005"
                                // sets 14:30:05 on whatever date was there; the date branch does
                                // the reverse, so the two fields combine in either order.
                                DateTime oldDateTime = TransactionDate;
                                DateTime newTime = DateTime.ParseExact(dataString, "HHmmss", CultureInfo.InvariantCulture);
                                string dtForParsing = string.Format("{0:HHmmss} {1:MMddyyyy}", newTime, oldDateTime);
                                TransactionDate = DateTime.ParseExact(dtForParsing, "HHmmss MMddyyyy", CultureInfo.InvariantCulture);
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", Time: " + string.Format("{0:HH:mm:ss}", TransactionDate));
                            }
                            else if (_bmp == BMP.DATE.HEX)
                            {
                                DateTime oldDateTime = TransactionDate;
                                // The date field carries only month and day, so the current year
                                // of the local clock is appended before parsing as MMddyyyy.
                                DateTime newDate = DateTime.ParseExact(dataString + DateTime.Now.Year, "MMddyyyy", CultureInfo.InvariantCulture);
                                string dtForParsing = string.Format("{0:HHmmss} {1:MMddyyyy}", oldDateTime, newDate);
                                TransactionDate = DateTime.ParseExact(dtForParsing, "HHmmss MMddyyyy", CultureInfo.InvariantCulture);
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", Date: " + string.Format("{0:dd.MM.yyyy}", TransactionDate));
                            }
                            else if (_bmp == BMP.EXPIRE.HEX)
                            {
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", EXP: " + dataString);
                                Expiry = dataString;
                            }
                            else if (_bmp == BMP.PAN.HEX)
                            {
                                // Only the masked form reaches the log; the property keeps the
                                // full value.
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", PAN: " + MaskPan(dataString));
                                PAN = dataString;
                            }
                            else if (_bmp == BMP.RESULT_CODE_AS.HEX)
                            {
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", RC from AS: " + dataString);
                                ResultCodeFromAS = dataString;
                            }
                            else if (_bmp == BMP.RECEIPT_NO.HEX)
                            {
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", Receipt#: " + dataString);
                                // The receipt number fills both STAN and ReceiptNo.
                                STAN = dataString;
                                ReceiptNo = dataString;
                            }
                            else if (_bmp == BMP.TRACE.HEX)
                            {
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", Trace#: " + dataString);
                                TransactionId = dataString;
                            }
                            else if (_bmp == BMP.CARD_TYPE.HEX)
                            {
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", Cardtype: " + dataString);
                                ZVTCardType = dataString;
                            }
                            else if (_bmp == BMP.CARD_NAME.HEX)
                            {
                                // Decoded to text, then surrounding whitespace and trailing NUL
                                // characters are removed.
                                string cardname = Converter.HexStringToUnicode(dataString).Trim().TrimEnd((Char)0x0000);
                                log.Info("BMP: " + string.Format("{0:X2}", _bmp) + ", Cardname: " + cardname);
                                Brand = cardname;
                            }
                            else if (_bmp == BMP.TLV_CONTAINER.HEX)
                            {
                                // dataList came from GetRange, which returns a new list, so the
                                // removals inside ParseTLVContainer do not touch content.
                                ParseTLVContainer(dataList);
                            }

                            //Stop for-loop and start a new parsing sequece
                            exitLoop = true;

                            // Leaves the BMP search so the do-while starts a new pass on the
                            // shortened content.
                            break;
                        }
                    }

                    // The fallback works on a copy and leaves content unchanged; since exitLoop is
                    // false, the outer loop ends here either way.
                    if (!exitLoop && !ParseCompletionFromStatusEnquiry(content))
                    {
                        log.Warn("Can't parse all BMPs: " + Converter.ByteArrayToHex(Converter.ByteListToByteArray(content)));
                    }

                    //Run while there is something to parse or parsing was successful
                } while (content.Count > 0 & exitLoop);
            }
        }

        /// <summary>
        /// Check that a list holds at least the given number of bytes
        /// </summary>
        /// <param name="data">received bytes</param>
        /// <param name="count">number of bytes required</param>
        /// <returns>true if enough bytes are available</returns>
        private bool HasBytes(List<byte> data, int count)
        {
            // A negative count is rejected as well as a short list, so a negative length computed
            // by a caller also stops parsing.
            if (count >= 0 && data.Count >= count)
                return true;

            log.Warn("Incomplete data: " + Converter.ByteArrayToHex(Converter.ByteListToByteArray(data)));
            return false;
        }

        /// <summary>
        /// Mask all but the last four digits of a card number for logging
        /// </summary>
        /// <param name="pan">card number</param>
        /// <returns>masked card number</returns>
        private static string MaskPan(string pan)
        {
            // Keeps only the last four characters, so "123456789" becomes "*****6789"; a value of
            // four characters or fewer is fully starred.
            if (string.IsNullOrEmpty(pan))
                return pan;

            if (pan.Length <= 4)
                return new string('*', pan.Length);

            return new string('*', pan.Length - 4) + pan.Substring(pan.Length - 4);
        }

        /// <summary>
        /// Parse the sofware version from the response of a service status enquiry.
        /// </summary>
        /// <param name="content"> A list containg the reponse of a service status enquiry: sw-version, error and delayed response field</param>
        private bool ParseCompletionFromStatusEnquiry(List<byte> content)
        {
            // Works on a copy so content is untouched when the bytes turn out not to be a status
            // enquiry answer.
            List<byte> tmpContent = new List<byte>(content);

            try
            {
                // Layout expected: a three-byte length in the same F-padded form as LLLVAR, that
                // many bytes of code page 437 text, then one result code byte.
                string len = string.Format("{0:X2}{1:X2}{2:X2}", tmpContent[0], tmpContent[1], tmpContent[2]);
                tmpContent.RemoveRange(0, 3);
                len = len.Replace("F", "");
                // F0 F0 F5 gives "5", so five bytes of version text are read next.
                int swLength = int.Parse(len);
                byte[] tmpArray = new byte[swLength];

                for (int i = 0; i < swLength; i++)
                {
                    tmpArray[i] = tmpContent[i];
                }

                string swVersion = Encoding.GetEncoding(437).GetString(tmpArray);

                log.Info("SW-Version: " + swVersion);
                SwVersion = swVersion;

                tmpContent.RemoveRange(0, swLength);

                // The byte after the version text is the result code; a code of zero sets IsOk.
                ParseErrorMessage(tmpContent[0]);
                tmpContent.RemoveRange(0, 1);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Indexing past the end of the copy means the bytes do not fit this layout, so the
                // caller logs them as unparsed.
                return false;
            }
            catch (Exception e)
            {
                // Other exceptions, such as a non-decimal length, are only logged; the check below
                // then decides the result.
                log.Warn(e.Message);
            }

            // True only when every byte was used, so F0 F0 F5, five text bytes and 00 (nine bytes
            // in all) succeed, while any trailing byte makes it false.
            if (tmpContent.Count == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parse the error messages from the response.
        /// </summary>
        /// <param name="data"> A byte representing the error message.</param>
        private void ParseErrorMessage(byte data)
        {
            // The code is stored as two uppercase hex digits, so byte 0x6C becomes "6C", and only
            // a code of zero sets IsOk.
            ErrorMessages error = new ErrorMessages(data);

            log.Info(string.Format("RC: {0:X2} - {1}", error.ErrorID, error.Definition));
            ResponseCode = string.Format("{0:X2}", error.ErrorID);
            ResponseText = error.Definition;

            if (error.ErrorID == 0)
                IsOk = true;
        }

        /// <summary>
        /// Parse the received TLV containers and get values separated by ';'
        /// </summary>
        /// <param name="tlvContainer">Received container from terminal</param>
        private void ParseTLVContainer(List<byte> tlvContainer)
        {
            log.Debug("parsing TLV-container " + Converter.ByteArrayToHex(Converter.ByteListToByteArray(tlvContainer)));

            // Each loop pass reads one tag, its length and its value from the front of the list,
            // until the list is empty or a length check fails.
            bool tagIsConstructed = false;

            bool customerReceipt = false;
            bool administrativeReceipt = false;

            // Collects text line values until a receipt end tag turns them into one receipt.
            List<byte[]> receipt = new List<byte[]>();

            string tmpString = null;

            while (tlvContainer.Count > 0)
            {
                //Var for TLV constructed
                tagIsConstructed = Converter.GetBit(tlvContainer[0], 5);

                //Get the tag
                int runner = 1;
                int tag = tlvContainer[0];

                //Multi-Byte Tag eg. 0x1F80
                if (tlvContainer[0] == 0x1F || tlvContainer[0] == 0xFF)
                {
                    bool multiByte = false;

                    do
                    {
                        if (!HasBytes(tlvContainer, runner + 1))
                            return;

                        multiByte = Converter.GetBit(tlvContainer[runner], 7);
                        // Bytes are joined as hex text and read back, so 0x1F followed by 0x40
                        // gives "1F40", which is 0x1F40.
                        tag = Convert.ToInt32(string.Format("{0:X2}", tag) + string.Format("{0:X2}", tlvContainer[runner]), 16);
                        runner++;
                    } while (multiByte);
                }

                // runner counts the tag bytes read, so removing that many leaves the length at
                // index 0.
                tlvContainer.RemoveRange(0, runner);

                //Get L
                int tagLength = 0;

                if (!HasBytes(tlvContainer, 1))
                    return;

                // Same length forms as the TLV BMP; a first byte above 0x82 leaves tagLength at 0
                // and the byte in place for the next pass.
                if (tlvContainer[0] < 0x81)
                {
                    tagLength = tlvContainer[0];
                    tlvContainer.RemoveRange(0, 1);
                }
                else if (tlvContainer[0] == 0x81)
                {
                    if (!HasBytes(tlvContainer, 2))
                        return;

                    tagLength = tlvContainer[1];
                    tlvContainer.RemoveRange(0, 2);
                }
                else if (tlvContainer[0] == 0x82)
                {
                    if (!HasBytes(tlvContainer, 3))
                        return;

                    tagLength = (tlvContainer[1] * 256) + tlvContainer[2];
                    tlvContainer.RemoveRange(0, 3);
                }

                if (!HasBytes(tlvContainer, tagLength))
                    return;

                //Get V and convert it
                byte[] values = new byte[tagLength];

                for (int i = 0; i < tagLength; i++)
                {
                    values[i] = tlvContainer[i];
                }

                //Don't remove bytes, if tag is constructed. Parse tags in order. Tag 0x80 might be omited.
                if (!tagIsConstructed)
                {
                    tlvContainer.RemoveRange(0, tagLength);
                }

                log.Debug("Tag: " + string.Format("{0:X2}", tag) + " len: " + tagLength + " Constructed: " + tagIsConstructed + " Values: " + Converter.ByteArrayToHex(values));

                // Receipts are assembled in order: text lines are collected, a receipt type tag
                // marks the kind, and a receipt end tag encodes the collected lines into one
                // property.
                if (tag == (int)TAG.TEXT_LINES)
                {
                    //Converting of receipt is done after parsing the tag 09 - serviceReceipt
                    receipt.Add(values);
                }
                else if (tag == (int)TAG.RECEIPT_END)
                {
                    // Customer is checked before administrative, so if both flags are set the
                    // lines become the customer receipt; with neither set they become the merchant
                    // receipt.
                    if (customerReceipt)
                    {
                        CustomerReceipt = Converter.EncodeReceipt(receipt, isCodePage437);
                        log.Debug("set customer receipt");
                    }
                    else if (administrativeReceipt)
                    {
                        AdministrativeReceipt = Converter.EncodeReceipt(receipt);
                        log.Debug("set administrative receipt");
                    }
                    else if (!customerReceipt)
                    {
                        MerchantReceipt = Converter.EncodeReceipt(receipt);
                        log.Debug("set merchant receipt");
                    }
                    // A further receipt in the same container starts with no lines and no type.
                    receipt = new List<byte[]>();
                    customerReceipt = false;
                    administrativeReceipt = false;
                }
                else if (tag == (int)TAG.RECEIPT_TYPE && values.Length > 0)
                {
                    // Type 1 clears only the customer flag, 2 sets customer and 3 sets
                    // administrative; any other value changes nothing.
                    if (values[0] == 1)
                    {
                        customerReceipt = false;
                    }
                    else if (values[0] == 2)
                    {
                        customerReceipt = true;
                    }
                    else if (values[0] == 3)
                    {
                        administrativeReceipt = true;
                    }
                }
                else if (tag == (int)TAG.REFERENCE)
                {
                    // The value bytes are turned into hex and then decoded as text.
                    Reference = Converter.HexStringToUnicode(Converter.ByteArrayToHex(values));
                    log.Info("Reference: " + Reference);
                }
                else if (tag == (int)TAG.CARD_TECHNOLOGY && values.Length > 0)
                {
                    // Value 1 means contact and 2 contactless, which also turns signature off;
                    // other values leave both unchanged. A later cardholder authentication tag can
                    // turn signature back on.
                    switch (values[0])
                    {
                        case 1:
                            Contactless = false;
                            break;
                        case 2:
                            Contactless = true;
                            useSignature = false;
                            break;
                        default:
                            break;
                    }

                    log.Info("CTLS: " + Contactless);
                }
                else if (tag == (int)TAG.CARDHOLDER_AUTHENTICATION && values.Length > 0)
                {
                    // Codes 1, 5, 6 and 7 require a signature; 0, 2, 3, 4 and 255 do not; any
                    // other code leaves CVM and useSignature unchanged.
                    switch (values[0])
                    {
                        case 0:
                            CVM = "NO CVM";
                            useSignature = false;
                            break;
                        case 1:
                            CVM = "SIGNATURE";
                            useSignature = true;
                            break;
                        case 2:
                            CVM = "ONLINE PIN";
                            useSignature = false;
                            break;
                        case 3:
                            CVM = "OFFLINE ENCRYPTED PIN";
                            useSignature = false;
                            break;
                        case 4:
                            CVM = "OFFLINE PIN";
                            useSignature = false;
                            break;
                        case 5:
                            CVM = "OFFLINE PIN + SIGNATURE";
                            useSignature = true;
                            break;
                        case 6:
                            CVM = "OFFLINE PIN + SIGNATURE";
                            useSignature = true;
                            break;
                        case 7:
                            CVM = "ONLINE PIN + SIGNATURE";
                            useSignature = true;
                            break;
                        case 255:
                            CVM = "ONLINE PIN";
                            useSignature = false;
                            break;
                        default:
                            break;
                    }

                    log.Info("CVM: " + CVM);
                    log.Info("SIGNATURE: " + useSignature);
                }
                else if (tag == (int)TAG.APPLICATION_ID)
                {
                    ApplicationIdentifier = Converter.ByteArrayToHex(values);
                    log.Info("APP ID: " + ApplicationIdentifier);
                }
                else if (tag == (int)TAG.APPLICATION_PREFERRED_NAME)
                {
                    // Overwrites ApplicationIdentifier, so whichever of the application ID and
                    // preferred name tags comes later wins.
                    string prefName = Converter.ByteArrayToCP437(values);
                    log.Info("PREF APP NAME: " + prefName);
                    ApplicationIdentifier = prefName;
                }
                else if (tag == (int)TAG.TRACE_NUMBER_LONG)
                {
                    log.Info("Tracenumber long format: " + Converter.ByteArrayToHex(values));
                    // Replaces any trace number already stored from the trace BMP earlier in the
                    // message.
                    TransactionId = Converter.ByteArrayToHex(values);
                }
                else if (tag == (int)TAG.TIP_AMOUNT)
                {
                    log.Info("Tip amount: " + Converter.ByteArrayToHex(values));
                    TipAmount = Converter.BCDAmountToDouble(Converter.ByteArrayToHex(values));
                }
                else if (tag == (int)TAG.NUMBER_OF_REMAINING_POINTS)
                {
                    log.Info("Remaining bonus points: " + Converter.BCDAmountToDouble(Converter.ByteArrayToHex(values)));
                    // The cast drops any fractional part the BCD conversion returns.
                    RemainingBonusPoints = (int)Converter.BCDAmountToDouble(Converter.ByteArrayToHex(values));
                }
                else if (tag == (int)TAG.BONUS_POINTS_EQUIVALENT_AMOUNT)
                {
                    log.Info("Bonus points equivalent amount: " + Converter.BCDAmountToDouble(Converter.ByteArrayToHex(values)));
                    BonusPointsEquivalentAmount = Converter.BCDAmountToDouble(Converter.ByteArrayToHex(values));
                }
                else if (tag == (int)TAG.CASHBACK_AMOUNT)
                {
                    // Only the logged value is cast to int; the property keeps the full double.
                    log.Info("Cashback amount: " + (int)Converter.BCDAmountToDouble(Converter.ByteArrayToHex(values)));
                    CashbackAmount = Converter.BCDAmountToDouble(Converter.ByteArrayToHex(values));
                }
                else if (tag == (int)TAG.AGE_VERIFICATION_RESULT)
                {
                    tmpString = Converter.ByteArrayToHex(values);
                    // The hex text of the value is mapped to an AgeVerificationAnswer.
                    AgeResponse = AgeVerificationAnswerExtensions.FromHexValue(tmpString);
                    log.Info("AgeCheck response: " + AgeVerificationAnswerExtensions.FromHexValue(tmpString).GetDescription());
                }
            }
        }

        /// <summary>
        /// check if tid is from SOLVOMEX
        /// </summary>
        /// <param name="tid"></param>
        /// <returns></returns>
        internal bool CheckSolvomexTerminal(string tid)
        {
            // Exactly eight characters: "00", then one of 0, 1, 3, 4 or 5, then five digits;
            // "00312345" matches, while "00212345" and the seven-character "0031234" do not.
            Regex re = new Regex("(^[0][0][01345][0-9]{5,5}$)");
            return re.IsMatch(tid);
        }

        /// <summary>
        /// Parse Intermedite Status Information 04 FF
        /// </summary>
        /// <param name="apdu">Apdu set with data</param>
        private void ParseIntermediateStatus(byte[] apdu)
        {
            // The status code is the fourth byte, so the message must hold at least four bytes.
            log.Debug("Intermediate Status Information: " + apdu[3]);
            OnIntermediateStatusInformation(new IntermediateStatusInformation(apdu[3]));
        }

        /// <summary>
        /// Raise the event for IntermediateStatusInformation
        /// </summary>
        /// <param name="e">Event data class</param>
        private void OnIntermediateStatusInformation(IntermediateStatusInformation e)
        {
            // The event is static, so every subscribed handler receives status from every
            // instance, with that instance as the sender.
            if (IntermediateStatusInformation != null)
            {
                IntermediateStatusInformation(this, e);
            }
        }

        /// <summary>
        /// Set the age verification tag, if not read from other instance.
        /// This method is primaraly used for requests to CGI-Mode.
        /// Please use <see cref="ZVTResponse.AgeResponse"/> to read the answer.
        /// </summary>
        /// <param name="currentAge"> Age response </param>
        internal void SetAgeTag(AgeVerificationAnswer currentAge)
        {
            // Overwrites any value read from the message's TLV container.
            AgeResponse = currentAge;
        }
    }
}
