/*
 * Numbers the two kinds of channel to the terminal: serial port as 1 and socket as 2.
 */
using System.Runtime.InteropServices;
namespace JALRERA.PCPOS
{
    [ComVisible(false)]
    public enum ChannelType
    {
        SerialPort = 1,
        Socket = 2

    }
}
