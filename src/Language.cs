/*
 * Print languages; PosCommander writes the member name, en or fa, into commands, not the number.
 */
using System.Runtime.InteropServices;
namespace JALRERA.PCPOS
{
    [ComVisible(false)]
    public enum Language
    {
        en = 1,
        fa = 2
    }
}
