/*
 * Passes single-byte port reads and writes straight to IoDriver, adding no checks or state of its
 * own.
 */
using System;

namespace IxriVex
{
    class IoManager
    {
        public static Byte ReadIoPortByte(UInt16 port)
        {
            return IoDriver.ReadIoPortByte(port);
        }

        public static void WriteIoPortByte(UInt16 port, Byte value)
        {
            IoDriver.WriteIoPortByte(port, value);
        }
    }
}
