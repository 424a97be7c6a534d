/*
 * Terminal and merchant details from a reply; unset fields stay empty, and MerchantName stays
 * null.
 */
using System;
using System.Runtime.InteropServices;
namespace JALRERA.PCPOS
{
    [ComVisible(false)]
    public class PosInfo
    {
        public String TerminalId = "";

        public String SerialNumber = "";

        public String MerchantId = "";
        public String MerchantName { get; set; }
    }
}
