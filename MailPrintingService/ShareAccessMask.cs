/*
 * Unsigned access-mask values for the full, change and read share permission levels.
 */
namespace PelriRia.ExchangeUtils.MailPrintingService
{
    internal enum ShareAccessMask : uint
    {
        //Full Control: 2032127
        Full = 0x1F01FF,

        //Change: 1245631
        Change = 0x1301BF,

        //Read: 1179817
        Read = 0x1200A9
    }
}
