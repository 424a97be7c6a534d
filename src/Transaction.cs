/*
 * Details from a successful reply's transdetails nodes; string fields default to empty, except
 * EntryType, which stays null when absent.
 */
using System;
using System.Runtime.InteropServices;
namespace JALRERA.PCPOS
{
    [ComVisible(false)]
    public class Transaction
    {
        public String PAN = "";

        public String SVC = "";

        public String Stan = "";

        public String RRN = "";

        public String Amount = "";

        public String DateTime = "";

        public String ResponseCode = "";

        public String EntryType { get; set; }

    }
}
