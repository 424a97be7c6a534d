// Does a COM host's part and no more: creates JALRERA.PCPOS.ActiveX, connects by the settings file (or,
// given a serial port name after the amount, by Init on that port), then prints the terminal's
// information, a purchase of the amount given and the last transaction.
// Usage: Example.exe AMOUNT [SERIAL_PORT]
using System;
namespace JALRERA.PCPOS.Example
{
    public static class Example
    {
        public static void Main(String[] args)
        {
            ActiveX pos = new ActiveX();
            Console.WriteLine(args.Length > 1 ? pos.Init(args[1], 5) : pos.InitBySettingFile());
            Console.WriteLine(pos.GetPosInfo());
            Console.WriteLine(pos.Purchase("example", args[0], true, "", "", ""));
            Console.WriteLine(pos.GetLastTransaction());
        }
    }
}
