/*
 * Runs one pass over the EC library and prints each result. It enables EC flash and reads the
 * three SPI flash ID bytes. It writes, reads back and erases one e-flash byte, then sets and gets
 * an EC RAM byte. Last, it writes 48 bytes to I2C address 0x58 at offset 0x10 and reads them back.
 */
using System;
using IxriVex;

class Program
{
    static void Main()
    {
        Console.WriteLine("Enable_EC_Flash: {0}", RWIo.Enable_EC_Flash());

        Byte id1 = 0, id2 = 0, id3 = 0;
        RWIo.Read_spi_id(ref id1, ref id2, ref id3);
        Console.WriteLine("SPI flash ID: {0:X2} {1:X2} {2:X2}", id1, id2, id3);

        RWIo.Write_Eflash_1Byte(0x01, 0x04, 0x00, 0x5A);
        Byte written = RWIo.Read_Eflash_1Byte(0x01, 0x04, 0x00);
        RWIo.Erase_Eflash_1K(0x01, 0x04, 0x00);
        Byte erased = RWIo.Read_Eflash_1Byte(0x01, 0x04, 0x00);
        Console.WriteLine("e-flash 0x010400: wrote 5A, read {0:X2}, after erase {1:X2}", written, erased);

        RWIo.Embedded_Controller_Set_Ram_Byte(0x0480, 0xC3);
        Console.WriteLine("EC RAM 0x0480: set C3, got {0:X2}", RWIo.Embedded_Controller_Get_Ram_Byte(0x0480));

        for (int i = 0; i < 48; i++)
        {
            RWIoI2C.set_I2C_BUF((Byte)i, (Byte)(i * 3));
        }
        int wrote = RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_WR, 48, 0x10);
        // Zeroing the buffer first means any byte equal to i * 3 after the read came from the
        // device, not from the write pass.
        for (int i = 0; i < 48; i++)
        {
            RWIoI2C.set_I2C_BUF((Byte)i, 0);
        }
        int read = RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_RD, 48, 0x10);
        int same = 0;
        for (int i = 0; i < 48; i++)
        {
            if (RWIoI2C.get_I2C_BUF((Byte)i) == (Byte)(i * 3))
            {
                same++;
            }
        }
        Console.WriteLine("I2C 0x58: wrote 48 bytes ({0}), read back {1} of 48 equal ({2})", wrote, same, read);
    }
}
