/*
 * A bus message as CustomAction matches it: Src and Dst bytes plus a Data byte list, with
 * TelegramEnum and name strings used for logging.
 */
using System.Collections.Generic;
using DradeRix.Enum;

namespace DradeRix
{
    public interface iIBusMessage
    {
        string MessageString { get; }
        string CustomName { get; }
         byte Src { get;  }
         byte Dst { get; }
         List<byte> Data { get; }
        eTelegram TelegramEnum { get; }
    }
}
