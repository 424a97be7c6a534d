/*
 * Makes the POS commands callable from COM clients. Each method passes its arguments to the shared
 * PosCommander instance and returns the resulting Response as a JSON string built by
 * JavaScriptSerializer. Until an Init method has set up a channel, every command comes back as a
 * failed Response with error code 201.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
namespace JALRERA.PCPOS
{
  [System.Runtime.InteropServices.ComVisible(true)]
  public class ActiveX
  {     

        [ComVisible(true)]
        public Boolean Init(String Com, Int32 timeOut, string baudRate = "38400")
        {
            return PosCommander.Instance.Init(Com, baudRate, timeOut);

        }

        [ComVisible(true)]
        public Boolean InitSocket(String host, Int32 timeOut = 60)
        {
            // IPAddress.Parse throws on text that is not an IP address, so a host name is rejected
            // here and the exception reaches the caller.
            return PosCommander.Instance.Init(System.Net.IPAddress.Parse(host), timeOut);

        }

        [ComVisible(true)]
        public Boolean InitBySettingFile()
        {
            // Reads the channel type and its settings from the app settings of the configuration
            // file next to this assembly.
            return PosCommander.Instance.Init();
        }

        [ComVisible(true)]
        public String GetPosInfo()
        {
            Response response = PosCommander.Instance.GetPosInfo();

            // Public fields and properties of Response become JSON members, including the nested
            // PosInfo and Transaction objects; null ones are written as null.
            return new JavaScriptSerializer().Serialize(response);
        }

        [ComVisible(true)]
        public String BillPayment(String AdditionalData, String billId, String paymentId, Boolean Print)
        {
            Response response = PosCommander.Instance.BillPayment(AdditionalData, billId, paymentId, Print);

            return new JavaScriptSerializer().Serialize(response);

        }

        [ComVisible(true)]
        public String Purchase(String AdditionalData, String Amount, Boolean Print, String carId, String carOwner, String subject)
        {
            Response response = PosCommander.Instance.Purchase(AdditionalData, Amount, Print, carId, carOwner, subject);

            return new JavaScriptSerializer().Serialize(response);
        }

        [ComVisible(true)]
        public String BalanceInquiry(String AdditionalData, Boolean Print = true)
        {
            // Print defaults to true, so a COM caller that leaves it out sends print as yes.
            Response response = PosCommander.Instance.BalanceInquiry(AdditionalData, Print);

            return new JavaScriptSerializer().Serialize(response);

        }

        [ComVisible(true)]
        public String GetLastTransaction()
        {
            Response response = PosCommander.Instance.LastTransaction();

            return new JavaScriptSerializer().Serialize(response);
        }

        [ComVisible(true)]
        public String GetLastPcPosTransaction()
        {
            Response response = PosCommander.Instance.LastPcPosTransaction();

            return new JavaScriptSerializer().Serialize(response);
        }

        [ComVisible(true)]
        public String PrintText(String text, Language lang)
        {
            Response response = PosCommander.Instance.PrintText(text, lang);
            return new JavaScriptSerializer().Serialize(response);

        }

        [ComVisible(true)]
        public String PrintBarcode(String barcode, Language lang)
        {
            Response response = PosCommander.Instance.PrintBarcode(barcode, lang);
            return new JavaScriptSerializer().Serialize(response);

        }

  }
}
