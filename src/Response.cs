/*
 * Outcome of one command; ErrorCode is set only on failure, and either detail object may be null.
 */
using System;
using System.Runtime.InteropServices;
namespace JALRERA.PCPOS
{
    [ComVisible(false)]
    public class Response
    {
        public String AdditionalData ="";

        public Boolean Success = false;

        public int ErrorCode = 0;

        public int WarningCode = 0;

        public Transaction TransactionInfo = null;

        public PosInfo PosInformation = null;

    }
}
