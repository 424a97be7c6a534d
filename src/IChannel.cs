/*
 * A link to the terminal: PosCommander calls Init once, then calls Open, SendCommand, GetResponse
 * and Close for each exchange.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
namespace JALRERA.PCPOS
{
    public interface IChannel
    {

        Boolean IsOpen { get; set; }

        void Init(String[] para);

        Boolean Open();

        Boolean Close();

        int SendCommand(String command);

        String GetResponse();

        void DiscardOutBuffer();

        void DiscardInBuffer();
    }
}
