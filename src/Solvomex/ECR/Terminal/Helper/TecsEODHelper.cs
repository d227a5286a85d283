using Solvomex.ECR.Terminal.Tecs;
using log4net;
using System;
using System.Collections.Generic;

namespace Solvomex.ECR.Terminal.Helper
{
    class TecsEODHelper
    {
        /// <summary>
        /// Returns one entry per card brand. It returns an empty list when the text does not start
        /// with "{CBD:" or is 13 characters or shorter, and also when any item fails to parse. A
        /// null argument also ends in an empty list, because it is first dereferenced inside the
        /// try block.
        /// </summary>
        public static List<DetailedEODData> ParseDetailedTecsEODJson(string eodJson)
        {
            var list = new List<DetailedEODData>();

            // Remove all Quotes and Spaces at start and end
            eodJson = eodJson?.Replace("\"", "").Trim();

            //Example
            //{
            //  CBD:
            //  {
            //    {CB:VISA,CC:0COUNT,CT:0, DC:0, DA:0, TA:0, DT:0},
            //    {CB:MC,CC:0COUNT,CT:0, DC:0, DA:0, TA:0, DT:0},
            //    {CB:AMEX,CC:0COUNT,CT:0, DC:0, DA:0, TA:0, DT:0},
            //    {CB:DINERS,CC:0COUNT,CT:0, DC:0, DA:0, TA:0, DT:0},
            //    {CB:MAESTRO,CC:0COUNT,CT:0, DC:0, DA:0, TA:0, DT:0},
            //    {CB:BAC,CC:0COUNT,CT:0, DC:0, DA:0, TA:0, DT:0}
            //  }
            //}
            try
            {
                // JSON starts with {CBD:
                if (eodJson.StartsWith("{CBD:") && eodJson.Length > 13)
                {
                    // remove all unnecessary chars from array
                    string arrayString = eodJson.Substring(7, eodJson.Length - 8);
                    // Drops the last two characters; together with the previous Substring this
                    // removes "{CBD:{{" at the front and "}}}" at the end, so the split below sees
                    // only "},{"-separated items.
                    arrayString = arrayString.Substring(0, arrayString.Length - 2);

                    // split items
                    string[] items = arrayString.Split(new string[] { "},{" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach(string item in items)
                    {
                        DetailedEODData data = new DetailedEODData();
                        // An element with no ':' leaves keyValue with one entry; a recognised key
                        // then throws IndexOutOfRange and the whole result becomes an empty list.
                        foreach (string element in item.Split(','))
                        {
                            // split key and value
                            string[] keyValue = element.Split(':');
                            switch (keyValue[0].Trim().ToUpper())
                            {
                                case "CB":
                                    // Values are not trimmed, so "CB: VISA" keeps its leading
                                    // space.
                                    data.CardBrand = keyValue[1];
                                    break;
                                case "DC":
                                    // The sample shows "CC:0COUNT"; int.Parse fails on such text,
                                    // and any single parse failure discards every brand parsed so
                                    // far.
                                    data.CreditCount = int.Parse(keyValue[1]);
                                    break;
                                case "DA":
                                    data.CreditAmount = Converter.BCDAmountToDouble(keyValue[1]);
                                    break;
                                case "TA":
                                    data.TipAmount = Converter.BCDAmountToDouble(keyValue[1]);
                                    break;
                                case "DT":
                                    data.CreditTotal = Converter.BCDAmountToDouble(keyValue[1]);
                                    break;
                                // Note the crossed mapping: CC and CT fill the Debit fields, while
                                // DC, DA and DT fill the Credit fields.
                                case "CC":
                                    data.DebitCount = int.Parse(keyValue[1]);
                                    break;
                                case "CT":
                                    data.DebitTotal = Converter.BCDAmountToDouble(keyValue[1]);
                                    break;
                                default:
                                    break;
                            }
                        }
                        list.Add(data);
                    }
                    
                }
            }
            catch (Exception)
            {
                // No detailed EOD, return empty list.
                return new List<DetailedEODData>();
            }
            return list;
        }
    }
}
