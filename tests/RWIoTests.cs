/*
 * These xUnit tests drive RWIo and RWIoI2C through IoDriver's port model and check the bytes that
 * come back. IoDriver keeps all its state in statics, so test parallelization is turned off. xUnit
 * builds a new class instance for each test, so the constructor runs before every test. Each test
 * then starts from power-on state, with both flashes all 0xFF and every port, RAM and mailbox byte
 * zero.
 */
using System;
using IxriVex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriVex.Tests
{
    public class RWIoTests
    {
        public RWIoTests()
        {
            IoDriver.Reset();
            // EC_BANK is cleared here because IoDriver.Reset does not touch it, and the bank test
            // changes it.
            RWIoI2C.EC_BANK = 0;
        }

        [Fact]
        public void KeyboardControllerCommandByteComesBack()
        {
            // Command 0x60 stores the next data byte as the controller's command byte, and 0x20
            // puts it back in the output buffer.
            RWIo.send_KB_cmd(0x60);
            RWIo.send_KB_data(0x47);
            RWIo.send_KB_cmd(0x20);
            Assert.Equal(0x47, RWIo.Read_KB_data());
        }

        [Fact]
        public void Pm1WritesAndReadsEcRam()
        {
            // 0x81 takes an address and then a value; 0x80 takes an address and returns the RAM
            // byte at it.
            RWIo.send_PM1_cmd(0x81);
            RWIo.send_PM1_data(0x42);
            RWIo.send_PM1_data(0x9C);
            RWIo.send_PM1_cmd(0x80);
            RWIo.send_PM1_data(0x42);
            Assert.Equal(0x9C, RWIo.Read_PM1_data());
            Assert.Equal(0x9C, RWIo.Embedded_Controller_Get_Ram_Byte(0x42));
        }

        [Fact]
        public void EnableAndDisableEcFlashMoveTheIndexPorts()
        {
            Assert.Equal(1, RWIo.Enable_EC_Flash());
            // Register 7 picks the logical device, so reads from 0x60 on come from device 0x11's
            // bank.
            RWIo.write_sio(7, 0x11);
            Assert.Equal(new Byte[] { 0x02, 0x02, 0x02, 0x06 },
                new Byte[] { RWIo.Read_sio(0x60), RWIo.Read_sio(0x61), RWIo.Read_sio(0x62), RWIo.Read_sio(0x63) });

            RWIo.Disable_EC_Flash();
            Assert.Equal(new Byte[] { 0x00, 0x62, 0x00, 0x66 },
                new Byte[] { RWIo.Read_sio(0x60), RWIo.Read_sio(0x61), RWIo.Read_sio(0x62), RWIo.Read_sio(0x63) });
        }

        [Fact]
        public void EcRamThroughBothConfigPorts()
        {
            RWIo.Embedded_Controller_Set_Ram_Byte(0x1234, 0x5D);
            Assert.Equal(0x5D, RWIo.Embedded_Controller_Get_Ram_Byte(0x1234));
            try
            {
                // IoDriver maps 0x4E/0x4F onto 0x2E/0x2F, so the byte written earlier must still
                // read back.
                RWIo.EC_EnterKey(0x4e, 0x4f);
                Assert.Equal(0x5D, RWIo.Embedded_Controller_Get_Ram_Byte(0x1234));
                RWIo.Embedded_Controller_Set_Ram_Byte(0x0812, 0xA6);
                Assert.Equal(0xA6, RWIo.Embedded_Controller_Get_Ram_Byte(0x0812));
            }
            finally
            {
                // The constructor resets only IoDriver and EC_BANK, so this puts the default pair
                // back for later tests.
                RWIo.EC_EnterKey(0x2e, 0x2f);
            }
        }

        [Fact]
        public void EflashWriteReadAndErase()
        {
            // Programming only clears bits, so 0x5A lands on the erased 0xFF byte. Erase clears
            // the 1 KiB block: 0x010400 & 0x1FC00 gives 0x10400–0x107FF.
            RWIo.Write_Eflash_1Byte(0x01, 0x04, 0x00, 0x5A);
            Assert.Equal(0x5A, RWIo.Read_Eflash_1Byte(0x01, 0x04, 0x00));
            RWIo.Erase_Eflash_1K(0x01, 0x04, 0x00);
            Assert.Equal(0xFF, RWIo.Read_Eflash_1Byte(0x01, 0x04, 0x00));
        }

        [Fact]
        public void FollowModeReadsTheSelectedFlash()
        {
            // The byte is written to the internal flash, so only the internal selection reads
            // 0x3E; the external chip stays erased at 0xFF.
            RWIo.EC_Write_Enable();
            RWIo.Write_Eflash_1Byte(0x00, 0x20, 0x07, 0x3E);
            RWIo.vSelectInterna_flash();
            Assert.Equal(0x3E, RWIo.Read_Eflash_1Byte_IFU(0x00, 0x20, 0x07));
            RWIo.vSelectExternal_flash();
            Assert.Equal(0xFF, RWIo.Read_Eflash_1Byte_IFU(0x00, 0x20, 0x07));
            RWIo.vExitFollowMode();
        }

        [Fact]
        public void SpiIdComesInOrder()
        {
            Byte val1 = 0, val2 = 0, val3 = 0;
            RWIo.Read_spi_id(ref val1, ref val2, ref val3);
            // The ID bytes must arrive in the chip's order: first byte into val1.
            Assert.Equal(IoDriver.ExternalFlash.Id, new Byte[] { val1, val2, val3 });
        }

        [Fact]
        public void MailboxByteReadsBackBothWays()
        {
            RWIo.WriteRzEcMbox(0x35, 0xB7);
            Assert.Equal(0xB7, RWIo.ReadRzEcMbox(0x35));
            // Index port 0x300 with data port 0x301 reaches the same mailbox byte.
            Assert.Equal(0xB7, RWIo.IoIndexRead(0x300, 0x35));
        }

        [Fact]
        public void I2cBlockAbove32BytesRoundTrips()
        {
            for (int i = 0; i < 40; i++)
            {
                // Values run from 1 to 40, so clearing to 0 before the read shows whether each
                // byte really came back.
                RWIoI2C.set_I2C_BUF((Byte)i, (Byte)(i + 1));
            }
            Assert.Equal(1, RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_WR, 40, 0x10));
            for (int i = 0; i < 40; i++)
            {
                RWIoI2C.set_I2C_BUF((Byte)i, 0);
            }
            Assert.Equal(1, RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_RD, 40, 0x10));
            for (int i = 0; i < 40; i++)
            {
                Assert.Equal(i + 1, RWIoI2C.get_I2C_BUF((Byte)i));
            }
        }

        [Fact]
        public void DisableIrqSetsOnlyItsMaskBit()
        {
            // The other mask bits are preset to check they survive. IRQ1 is bit 1 of the master
            // mask (0x81 | 0x02 = 0x83), and IRQ12 is bit 4 of the slave mask (0x03 | 0x10 =
            // 0x13).
            IoDriver.WriteIoPortByte(0x21, 0x81);
            IoDriver.WriteIoPortByte(0xa1, 0x03);
            RWIo.DisableIrq1();
            RWIo.DisableIrq12();
            Assert.Equal(0x83, IoDriver.ReadIoPortByte(0x21));
            Assert.Equal(0x13, IoDriver.ReadIoPortByte(0xa1));
        }

        [Fact]
        public void I2cWriteToOffset0FSwitchesTheBank()
        {
            RWIoI2C.set_I2C_BUF(0, 3);
            // A write to offset 0x0F sets EC_BANK, and a read of it returns the current bank.
            Assert.Equal(1, RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_WR, 1, 0x0f));
            Assert.Equal(3, RWIoI2C.EC_BANK);
            RWIoI2C.set_I2C_BUF(0, 0);
            RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_RD, 1, 0x0f);
            Assert.Equal(3, RWIoI2C.get_I2C_BUF(0));

            RWIoI2C.EC_BANK = 0;
            RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_RD, 1, 0x0f);
            Assert.Equal(0, RWIoI2C.get_I2C_BUF(0));
        }

        [Fact]
        public void I2cOtherAddressOrSizeAbove64MovesNoData()
        {
            RWIoI2C.set_I2C_BUF(0, 0x77);
            // An address other than 0x58, or a size over 64, returns 0 and leaves the buffer
            // untouched, so 0x77 stays.
            Assert.Equal(0, RWIoI2C.I2C_Read_Write(0x50, RWIoI2C.I2C_WR, 1, 0));
            Assert.Equal(0, RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_WR, 65, 0));
            Assert.Equal(0, RWIoI2C.I2C_Read_Write(0x50, RWIoI2C.I2C_RD, 1, 0));
            Assert.Equal(0, RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_RD, 65, 0));
            Assert.Equal(0x77, RWIoI2C.get_I2C_BUF(0));

            Assert.Equal(1, RWIoI2C.I2C_Read_Write(0x58, RWIoI2C.I2C_RD, 1, 0));
            Assert.Equal(0, RWIoI2C.get_I2C_BUF(0));
        }
    }
}
