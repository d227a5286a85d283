/*
 * Parses a fixed-width reply telegram into the Response properties. A running byteIndex walks
 * across fields of known width, from offset 4 (after the length prefix) to the end of the exchange
 * fee at offset 993. Several fields hold semicolon-separated tag lists (ECR data, receipt header,
 * receipt footer, bonus points), which are scanned for tags that fill terminal, network, version,
 * total, tip and CVM properties. When the length prefix exceeds 993, a keyword in the extended
 * section chooses between reconciliation data, end-of-day details and a signature image path. An
 * exception not handled by an inner catch stops parsing at that point and keeps the properties set
 * so far. TecsECR.getResponse later overwrites several of these properties.
 */
using Solvomex.ECR.Terminal.Helper;
using Solvomex.ECR.Terminal.Logger;
using Solvomex.ECR.Terminal.Resources;
using System;
using System.Text.RegularExpressions;
using LoggerAbstraction;

namespace Solvomex.ECR.Terminal.Tecs
{
    public class TecsResponse : Response
    {
        /// <summary>
        /// Each Substring needs the message to reach the end of its field. A reply shorter than the
        /// fixed part therefore throws ArgumentOutOfRangeException partway through, and the final
        /// catch handles it.
        /// </summary>
        public TecsResponse(string message, String appenderId = "")
        {
            log = LogManager.GetLogger(appenderId);
            I18n.AppenderId = appenderId;

            log.Debug("Parsing TecsClient response");
            // Starts as UNKNOWN. The sub-type letter and a MOTO tag in the receipt footer may
            // change it later.
            this.TransactionType = TransactionType.UNKNOWN;

            try
            {
                // The first four characters are the length prefix, which is read only at the end.
                // The transaction id starts at offset 4.
                int byteIndex = 4;
                string transactionId = message.Substring(byteIndex, 20);
                TransactionId = transactionId;
                log.Debug("TransactionId {" + transactionId + "}");

                // ReceiptNo takes the same 20-character value as TransactionId.
                ReceiptNo = transactionId;
                log.Debug("ReceiptNo {" + ReceiptNo + "}");

                byteIndex += 20;

                string messageType = message.Substring(byteIndex, 4);
                MessageType = messageType;
                log.Debug("MessageType {" + messageType + "}");

                byteIndex += 4;

                // A date that does not match yyyyMMddHHmmss is ignored and TransactionDate keeps
                // its default. Parsing continues because byteIndex advances outside this try
                // block.
                try
                {
                    string transactionDate = message.Substring(byteIndex, 14);
                    TransactionDate = DateTime.ParseExact(transactionDate, "yyyyMMddHHmmss", null);
                    log.Debug("TransactionDate {" + TransactionDate.ToString() + "}");
                }
                catch (Exception)
                {
                }

                byteIndex += 14;

                string authCode = message.Substring(byteIndex, 9).Trim();
                AuthCode = authCode;
                log.Debug("AuthCode {" + authCode + "}");

                byteIndex += 9;

                string responseCode = message.Substring(byteIndex, 4);
                // IsOk is set only for these four codes. For any other code it is not touched
                // here, but ResponseCode is stored either way.
                if ("0000".Equals(responseCode) || "8018".Equals(responseCode) || "8019".Equals(responseCode) || "8020".Equals(responseCode))
                {
                    IsOk = true;
                }
                ResponseCode = responseCode;
                log.Debug("ResponseCode {" + responseCode + "}");

                byteIndex += 4;

                string responseText = message.Substring(byteIndex, 80).Trim();
                ResponseText = responseText;
                log.Debug("ResponseText {" + responseText + "}");

                byteIndex += 80;
                
                // The sub-type is trimmed, so a letter padded with a space still matches. A letter
                // not listed below leaves the type unchanged.
                string transactionSubType = message.Substring(byteIndex, 2).Trim(); // L= Lastschrift, S=SEPA, T=Telefon
                switch (transactionSubType)
                {
                    case "L":
                    case "T":
                    case "S":
                        TransactionType = TransactionType.PURCHASE;
                        break;
                    case "P":
                        TransactionType = TransactionType.PREAUTH;
                        break;
                    case "V":
                        TransactionType = TransactionType.CANCEL;
                        break;
                    case "C":
                        TransactionType = TransactionType.CAPTURE;
                        break;
                    case "R":
                        TransactionType = TransactionType.REFUND;
                        break;
                    default:
                        break;
                        
                }
                log.Debug("TransactionType {" + TransactionType + " (" + transactionSubType + ")}");

                byteIndex += 2;

                // The card field is read as number_suffix, and without an underscore nothing from
                // it is used. For example, 412345XXXXXX1234_2512 gives Expiry 12/25, CardNumber
                // XXXXXXXXXXXX1234 and BIN 412345.
                string cardNumber = message.Substring(byteIndex, 40).Trim();
                string[] cardNumberParts = cardNumber.Split('_');
                if (cardNumberParts.Length > 1)
                {
                    if (cardNumberParts[1].Length == 4)
                    {
                        Expiry = cardNumberParts[1].Substring(2) + "/" + cardNumberParts[1].Substring(0, 2);
                        log.Debug("Expire {" + Expiry + "}");
                    }
                    // Keeps only the last four characters and left-pads them with X to 16. A first
                    // part shorter than four characters throws here, outside any inner try, so the
                    // whole parse stops.
                    string last4 = cardNumberParts[0].Substring(cardNumberParts[0].Length - 4);
                    string maskedCardNumber = string.Format("{0,16}", last4);
                    maskedCardNumber = maskedCardNumber.Replace(" ", "X");
                    this.CardNumber = maskedCardNumber;
                    log.Debug("Card {" + PAN + "}");
                    try
                    {
                        int bin;
                        // Tries an eight-digit BIN first, then a six-digit one. Each must be
                        // followed by *, X or x. A first part too short for these indexes throws,
                        // and the catch leaves BIN empty.
                        if (int.TryParse(cardNumberParts[0].Substring(0, 8), out bin) && Regex.IsMatch(cardNumberParts[0][8].ToString(), @"^[\*Xx]"))
                        {
                            BIN = "" + bin;
                        }
                        else if (int.TryParse(cardNumberParts[0].Substring(0, 6), out bin) && Regex.IsMatch(cardNumberParts[0][6].ToString(), @"^[\*Xx]"))
                        {
                            BIN = "" + bin;
                        }
                    }
                    catch (Exception)
                    {
                        BIN = "";
                    }
                    log.Debug("BIN {" + BIN + "}");

                    // A card value that starts with REF is stored whole as the token, including
                    // the part after the underscore.
                    if (cardNumber.StartsWith("REF"))
                    {
                        try
                        {
                            CardToken = cardNumber;
                            log.Debug("Token {" + CardToken + "}");
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse card token! " + e);
                        }
                    }
                }

                byteIndex += 40;

                // The field holds the acquirer and the brand separated by a semicolon. An empty
                // field splits into one empty element, so Acquirer becomes empty and Brand is not
                // set.
                string[] brand = message.Substring(byteIndex, 40).Trim().Split(';');
                
                if (brand.Length > 0)
                {
                    Acquirer = brand[0];
                }
                log.Debug("Acquirer {" + Acquirer + "}");

                if (brand.Length > 1)
                {
                    Brand = brand[1];
                }
                log.Debug("Brand {" + Brand + "}");

                byteIndex += 40;

                String merchantId = message.Substring(byteIndex, 15).Trim();
                VU = merchantId;
                log.Debug("VU {" + VU + "}");

                byteIndex += 15;

                string operatorId = message.Substring(byteIndex, 12).Trim();
                Operator = operatorId;
                log.Debug("Operator {" + Operator + "}");

                byteIndex += 12;

                string serialNumber = message.Substring(byteIndex, 9).Trim();
                SerialNo = serialNumber;
                log.Debug("Serial {" + SerialNo + "}");

                byteIndex += 9;

                byteIndex += 20; // nicht relevant

                // STAN keeps its padding, unlike the trimmed fields around it.
                String stan = message.Substring(byteIndex, 6);
                STAN = stan;
                log.Debug("STAN {" + STAN + "}");

                byteIndex += 6;

                byteIndex += 6; //nicht relevant

                String serviceCode = message.Substring(byteIndex, 3).Trim();
                ServiceCode = serviceCode;
                log.Debug("ServiceCode {" + ServiceCode + "}");
                byteIndex += 3;

                //Conditional ELV
                //Get details by the brand

                string ecrData = message.Substring(byteIndex, 250).Trim();
                log.Debug("ECRData {" + ecrData + "}");

                // When the brand is ELV and the ECR data has both BLZ and KTO tags, PAN becomes
                // the BLZ value, the letter D and the KTO value. For example, BLZ=100;KTO=200
                // gives 100D200. A tag without an equals sign keeps its whole segment, because
                // IndexOf returns -1 and the substring then starts at 0.
                if (!String.IsNullOrEmpty(Brand) && Brand.ToUpper().Equals("ELV") && !String.IsNullOrEmpty(ecrData) && ecrData.ToUpper().Contains("BLZ") && ecrData.ToUpper().Contains("KTO"))
                {
                    string blz = "";
                    string kto = "";
                    string [] elvData = ecrData.Split(';');
                    foreach (string ecr in elvData)
                    {
                        if (ecr.ToUpper().Contains("BLZ"))
                        {
                            blz = ecr.Substring(ecr.IndexOf('=') + 1);
                        }
                        if (ecr.ToUpper().Contains("KTO"))
                        {
                            kto = ecr.Substring(ecr.IndexOf('=') + 1);
                        }
                    }
                    PAN = string.Format("{0}D{1}", blz, kto);
                }                

                // Each segment is matched by substring in the order below, and only the first
                // matching branch runs. For example, a segment containing both TID and HOST sets
                // only HardwareTerminal. EOD=TOTAL is tested before TOTAL. A segment without an
                // equals sign throws inside its own try, is logged and is skipped.
                foreach (var ecr in ecrData.Split(';'))
                {
                    if (ecr.ToUpper().Contains("EOD=TOTAL"))
                    {
                        // The expected form is EOD=TOTAL:credit count:credit amount:debit
                        // count:debit amount. An amount of exactly "0" skips the BCD conversion.
                        var parts = ecr.Split(':');
                        try
                        {
                            TotalCountCredit = int.Parse(parts[1]);
                            TotalAmountCredit = parts[2].Equals("0") ? 0 : Converter.BCDAmountToDouble(parts[2]);
                            TotalCountDebit = int.Parse(parts[3]);
                            TotalAmountDebit = parts[4].Equals("0") ? 0 : Converter.BCDAmountToDouble(parts[4]);
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse EOD tx count or eod amount! " + e);
                        }
                        
                    }
                    else if (ecr.ToUpper().Contains("TID"))
                    {
                        try
                        {
                            // Leading zeros are stripped so that getResponse can compare this
                            // value with the configured terminal number written as plain digits.
                            HardwareTerminal = ecr.Split('=')[1].TrimStart('0');
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse TID! " + e);
                        }
                    }
                    else if (ecr.ToUpper().Contains("HOST"))
                    {
                        try
                        {
                            Host = ecr.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse HOST! " + e);
                        }
                    }
                    else if (ecr.ToUpper().Contains("MEDIA"))
                    {
                        try
                        {
                            NetworkMedia = ecr.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse MEDIA! " + e);
                        }
                    }
                    else if (ecr.ToUpper().Contains("NAT"))
                    {
                        try
                        {
                            SwVersion = ecr.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse NAT! " + e);
                        }
                    }
                    else if (ecr.ToUpper().Contains("PKG"))
                    {
                        try
                        {
                            PackageVersion = ecr.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse PKG! " + e);
                        }
                    }
                    else if (ecr.ToUpper().Contains("SPHS"))
                    {
                        try
                        {
                            FirmwareVersion = ecr.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse SPHS! " + e);
                        }
                    }
                    else if (ecr.ToUpper().StartsWith("TOTAL")) // Case insensitive, often showing ECR=Total:...
                    {
                        try
                        {
                            // A non-zero Amount or TipAmount parsed here is kept by getResponse,
                            // which fills those two values only when they are zero.
                            Amount = Converter.BCDAmountToDouble(ecr.Split('=')[1]);
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse ECR Data total amount: " + ecr + " " + e.Message);
                        }
                    }
                    else if (ecr.ToUpper().StartsWith("TIP")) // Case insensitive, often showing ECR=Tip:...
                    {
                        try
                        {
                            TipAmount = Converter.BCDAmountToDouble(ecr.Split('=')[1]);
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse ECR Data tip amount: " + ecr + " " +  e.Message);
                        }
                    }
                    else if (ecr.ToUpper().Contains("RCN"))
                    {
                        try
                        {
                            Reference = ecr.Split('=')[1];
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse reference! " + e);
                        }
                    }
                }

                byteIndex += 250;

                // Exchange rate, transaction amount, balance, merchant name and merchant address
                // are only logged and never stored.
                string exchangeRate = message.Substring(byteIndex, 20).Trim();
                log.Debug("ExchangeRate {" + exchangeRate + "}");

                byteIndex += 20;

                string transactionAmount = message.Substring(byteIndex, 20).Trim();
                log.Debug("TransactionAmount {" + transactionAmount + "}");

                byteIndex += 20;

                string balanceAmount = message.Substring(byteIndex, 20).Trim();
                log.Debug("BalanceAmount {" + balanceAmount + "}");

                byteIndex += 20;

                String merchantName = message.Substring(byteIndex, 25).Trim();
                log.Debug("MerchantName {" + merchantName + "}");
                byteIndex += 25;

                String merchantAddress = message.Substring(byteIndex, 50).Trim();
                log.Debug("MerchantAddress {" + merchantAddress + "}");

                byteIndex += 50;

                String receiptHeader = message.Substring(byteIndex, 100).Trim();
                log.Debug("ReceiptHeader {" + receiptHeader + "}");
                // Tags are matched by substring in the order IP, SM, GW, MAC, so a segment
                // containing IP anywhere is always read as the IP address.
                foreach (var part in receiptHeader.Split(';'))
                {
                    if (part.ToUpper().Contains("IP"))
                    {
                        try
                        {
                            TerminalIpAddress = part.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse IP! " + e);
                        }
                    }
                    else
                    if (part.ToUpper().Contains("SM"))
                    {
                        try
                        {
                            TerminalSubnetMask = part.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse SM! " + e);
                        }
                    }
                    else
                    if (part.ToUpper().Contains("GW"))
                    {
                        try
                        {
                            TerminalGateway = part.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse GW! " + e);
                        }
                    }
                    else
                    if (part.ToUpper().Contains("MAC"))
                    {
                        try
                        {
                            MacAddress = part.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse MAC! " + e);
                        }
                    }
                }

                byteIndex += 100;

                String receiptFooter = message.Substring(byteIndex, 100).Trim();
                log.Debug("ReceiptFooter {" + receiptFooter + "}");

                // CVM starts as NO CVM with no signature. The segments are then read in order, so
                // the last PIN, SIGNATURE or NO CVM tag wins. A CTLS tag clears the signature
                // flag, and it turns a SIGNATURE CVM into NO CVM only if it comes after that tag.
                string[] receiptFooterParts = receiptFooter.Split(';');
                Contactless = false;
                useSignature = false;
                CVM = "NO CVM";
                foreach (string part in receiptFooterParts)
                {
                    if (part.ToUpper().StartsWith("AID"))
                    {
                        ApplicationIdentifier = part.Substring(4).Trim();
                    }

                    if (part.ToUpper().StartsWith("AC:"))
                    {
                        ActionCode = part.Substring(3).Trim();
                    }

                    if (part.ToUpper().StartsWith("PIN"))
                    {
                        useSignature = false;
                        CVM = "PIN";
                    }

                    if (part.ToUpper().StartsWith("SIGNATURE"))
                    {
                        useSignature = true;
                        CVM = "SIGNATURE";
                    }
                    if (part.ToUpper().StartsWith("NO CVM"))
                    {
                        useSignature = false;
                        CVM = "NO CVM";
                    }

                    if(part.ToUpper().StartsWith("MOTO"))
                    {
                        TransactionType = TransactionType.MOTO;
                    }

                    if (part.ToUpper().StartsWith("CTLS"))
                    {
                        Contactless = true;
                        useSignature = false;
                        if (CVM.ToUpper() == "SIGNATURE")
                        {
                            CVM = "NO CVM";
                        }
                    }
                }

                // CTLS anywhere in the ECR data also marks the payment contactless and clears the
                // signature flag, but CVM is left as the footer set it.
                if (ecrData.ToUpper().Contains("CTLS"))
                {
                    Contactless = true;
                    useSignature = false;
                }

                log.Debug("CTLS {" + Contactless.ToString() + "}");
                log.Debug("SIGNATURE {" + useSignature.ToString() + "}");
                log.Debug("CVM {" + CVM + "}");

                byteIndex += 100;

                string bonuspoints = message.Substring(byteIndex, 100).Trim();
                log.Debug("BonusPoints {" + bonuspoints + "}");

                foreach(string bpPart in bonuspoints.Split(';')) 
                {
                    if (bpPart.ToUpper().Contains("SN"))
                    {
                        try
                        {
                            // An SN tag here overwrites the serial number read from the fixed
                            // serial field.
                            SerialNo = bpPart.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse SN! " + e);
                        }
                    }
                    else if(bpPart.ToUpper().Contains("SDK"))
                    {
                        try
                        {
                            SdkVersion = bpPart.Split('=')[1];
                            continue;
                        }
                        catch (Exception e)
                        {
                            log.Warn("Can't parse SDK! " + e);
                        }
                    }
                }

                byteIndex += 100;

                string exchangeFee = message.Substring(byteIndex, 20).Trim();
                log.Debug("ExchangeFee {" + exchangeFee + "}");

                byteIndex += 20;

                // Länge der bisherigen Meldung, exklusive der führenden 4
                // Bytes und der evtl. nachfolgenden AGB
                // decimal nformatted to 4 position with leading zeros (nnnn)
                // max value 9999 then length is fixed to 9999                
                int telegramLengthWithoutU = int.Parse((message.Substring(0, 4)).Trim());

                // The fixed part ends at offset 993, so a length prefix above 993 means an
                // extended section follows. byteIndex moves from 993 to 997, which skips four
                // characters before that section. A non-numeric prefix throws in the parse just
                // above and ends in the final catch.
                if (telegramLengthWithoutU > 993)
                {
                    log.Debug("Get extended length {" + telegramLengthWithoutU + "}");

                    byteIndex += 4;
                    string extended = message.Substring(byteIndex).Trim();

                    if (extended.StartsWith("RECON_DATA"))
                    {
                        // Drops the keyword and the one character after it. For example,
                        // RECON_DATA=abc leaves abc.
                        string reconData = extended.Substring("RECON_DATA".Length + 1);
                        ReconciliationData = reconData;
                        log.Debug("ReconData {" + reconData + "}");                      

                    }                    
                    else if (extended.StartsWith("MERCHANT_RECEIPT"))
                    {
                        // Merchant and customer receipts are only logged and never stored.
                        string merchantReceipt = extended.Substring("MERCHANT_RECEIPT".Length + 1);
                        log.Debug("MerchantReceipt {" + merchantReceipt + "}");
                    }
                    else if (extended.StartsWith("CUSTOMER_RECEIPT"))
                    {
                        string customerReceipt = extended.Substring("CUSTOMER_RECEIPT".Length + 1);
                        log.Debug("CustomerReceipt {" + customerReceipt + "}");
                    }
                    else if (extended.StartsWith("EOD_DATA"))
                    {
                        // Turns &quot; entities back into quote characters before the JSON is
                        // passed to TecsEODHelper.
                        string eodData = extended.Replace("&quot;", "\"").Substring("EOD_DATA".Length + 1);
                        log.Debug("EOD_DATA {" + eodData + "}");

                        EodDetails = TecsEODHelper.ParseDetailedTecsEODJson(eodData);
                    }
                    else if (extended.StartsWith("SIGNATURE"))
                    {
                        // Braces are turned into spaces and the result is trimmed, which leaves
                        // the bare path text.
                        string imagePath = extended.Replace("&quot;", "\"").Replace('{', ' ').Replace('}', ' ').Substring("SIGNATURE".Length + 1).Trim();
                        log.Debug("Signature path {" + imagePath + "}");
                        SignatureImagePath = imagePath;
                    }
                }
            }
            catch (Exception e)
            {
                // The 9999 code is set only when parsing failed before the response code was read.
                // A later failure keeps the terminal's code, so IsOk may already be true.
                log.Error(e.Message + " " + e.InnerException);
                if (string.IsNullOrEmpty(ResponseCode))
                {
                    ResponseCode = "9999";
                    ResponseText = "Error during parse response message";
                }
            }
        }
    }
}
