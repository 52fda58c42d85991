/*
 * Moves blocks of up to 64 bytes between the static I2CBUF and EC memory through the RWIo mailbox
 * at 0x300/0x301, and only for device address 0x58. Each transfer writes bank, offset and size
 * into mailbox registers, issues a read or write command, and spins until the EC clears the
 * command register. Blocks over 32 bytes are split into two transfers. Callers fill I2CBUF with
 * set_I2C_BUF before a write and collect results with get_I2C_BUF after a read.
 */
using System;

namespace IxriVex
{
    public class RWIoI2C
    {
        /// <summary>
        /// Mailbox indices of the transfer registers; data starts at 0xA0, so a 32-byte chunk spans
        /// 0xA0 to 0xBF.
        /// </summary>
        const Byte OEM_EC_BRAM_BANK = 0x90;
        const Byte OEM_EC_BRAM_ADR = 0x91;
        const Byte OEM_EC_BRAM_SIZE = 0x92;
        const Byte OEM_EC_BRAM_CMD = 0x93;
        const Byte OEM_EC_BRAM_STATUS = 0x94;
        const Byte OEM_EC_BRAM_DATA_ADR = 0xA0;
        const Byte EC_BRAM_CMD_READ = 0xA0;
        const Byte EC_BRAM_CMD_WRITE = 0xA1;

        /// <summary>
        /// Only EC_BRAM_STATUS_OK is compared; every failure code maps to a return of 0.
        /// </summary>
        const Byte EC_BRAM_STATUS_OK = 0x80;
        const Byte EC_BRAM_STATUS_FAIL = 0x81;
        const Byte EC_BRAM_SIZE_FAIL = 0x82;
        const Byte EC_BRAM_CMD_FAIL = 0x83;
        const Byte EC_BRAM_BANK_FAIL = 0x84;

        public const Byte I2C_RD = 1;
        public const Byte I2C_WR = 2;

        /// <summary>
        /// Persists across calls and is sent with every transfer; only a write of 32 bytes or fewer
        /// at offset 0x0f changes it.
        /// </summary>
        public static Byte EC_BANK = 0;
        /// <summary>
        /// 256 entries, so any Byte index from set_I2C_BUF or get_I2C_BUF is in range; transfers
        /// use at most the first 64.
        /// </summary>
        public static Byte[] I2CBUF = new Byte[256];

        /// <summary>
        /// Returns 1 when the status register reads EC_BRAM_STATUS_OK and 0 otherwise. For an
        /// address other than 0x58, an RW other than I2C_RD or I2C_WR, or a size above 64, no
        /// transfer is made, but the status register is still read.
        /// </summary>
        public static int I2C_Read_Write(Byte ADR, Byte RW, Byte size, Byte offset)
        {
            Byte bBusStatus = 0;
            if (ADR == 0x58)
            {
                if (RW == I2C_RD)
                {
                    if (size <= 32)
                    {
                        bBusStatus = size;
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_BANK, EC_BANK);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_ADR, offset);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_SIZE, size);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_CMD, EC_BRAM_CMD_READ);
                        while (RWIo.ReadRzEcMbox(OEM_EC_BRAM_CMD) != 0) ;
                        // Data is copied only after the command register reads 0; a size of 0
                        // still issues the command but copies nothing.
                        for (Byte i = 0; i < size; i++)
                        {
                            I2CBUF[i] = RWIo.ReadRzEcMbox((Byte)(OEM_EC_BRAM_DATA_ADR + i));
                        }
                    }
                    else if ((size > 32) && size <= 64)
                    {
                        // Two chunks, e.g. size 40 at offset 0x10: 32 bytes from 0x10 into
                        // I2CBUF[0..31], then 8 bytes from 0x30 into I2CBUF[32..39]. The Byte cast
                        // wraps offset + 0x20, so offset 0xF0 continues at 0x10.
                        bBusStatus = size;
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_BANK, EC_BANK);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_ADR, offset);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_SIZE, 32);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_CMD, EC_BRAM_CMD_READ);
                        while (RWIo.ReadRzEcMbox(OEM_EC_BRAM_CMD) != 0) ;
                        for (Byte i = 0; i < 32; i++)
                        {
                            I2CBUF[i] = RWIo.ReadRzEcMbox((Byte)(OEM_EC_BRAM_DATA_ADR + i));
                        }
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_BANK, EC_BANK);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_ADR, (Byte)(offset + 0x20));
                        size -= 32;
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_SIZE, size);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_CMD, EC_BRAM_CMD_READ);
                        while (RWIo.ReadRzEcMbox(OEM_EC_BRAM_CMD) != 0) ;
                        for (Byte i = 0; i < size; i++)
                        {
                            I2CBUF[i + 32] = RWIo.ReadRzEcMbox((Byte)(OEM_EC_BRAM_DATA_ADR + i));
                        }
                    }
                }
                else if (RW == I2C_WR)
                {
                    if (size <= 32)
                    {
                        // I2CBUF[0] becomes EC_BANK before the registers are written, so this
                        // transfer and later ones use the new bank; the 33 to 64 byte path never
                        // does this.
                        if (offset == 0xf)
                        {
                            EC_BANK = I2CBUF[0];
                        }

                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_BANK, EC_BANK);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_ADR, offset);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_SIZE, size);

                        // Data is loaded into the mailbox before the write command is issued, the
                        // reverse of the read order.
                        for (Byte i = 0; i < size; i++)
                        {
                            RWIo.WriteRzEcMbox((Byte)(OEM_EC_BRAM_DATA_ADR + i), I2CBUF[i]);
                        }
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_CMD, EC_BRAM_CMD_WRITE);
                        while (RWIo.ReadRzEcMbox(OEM_EC_BRAM_CMD) != 0) ;
                    }
                    else if ((size > 32) && size <= 64)
                    {
                        // Same split as the read path; the first chunk's command must finish
                        // before the second chunk's bytes overwrite the same 0xA0 mailbox slots.
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_BANK, EC_BANK);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_ADR, offset);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_SIZE, 32);
                        for (Byte i = 0; i < 32; i++)
                        {
                            RWIo.WriteRzEcMbox((Byte)(OEM_EC_BRAM_DATA_ADR + i), I2CBUF[i]);
                        }
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_CMD, EC_BRAM_CMD_WRITE);
                        while (RWIo.ReadRzEcMbox(OEM_EC_BRAM_CMD) != 0) ;
                        size -= 32;
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_BANK, EC_BANK);
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_ADR, (Byte)(offset + 0x20));
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_SIZE, size);
                        for (Byte i = 0; i < size; i++)
                        {
                            RWIo.WriteRzEcMbox((Byte)(OEM_EC_BRAM_DATA_ADR + i), I2CBUF[i + 32]);
                        }
                        RWIo.WriteRzEcMbox(OEM_EC_BRAM_CMD, EC_BRAM_CMD_WRITE);
                        while (RWIo.ReadRzEcMbox(OEM_EC_BRAM_CMD) != 0) ;
                    }
                }
            }
            bBusStatus = RWIo.ReadRzEcMbox(OEM_EC_BRAM_STATUS);
            if (bBusStatus == EC_BRAM_STATUS_OK)
                return 1;
            else
                return 0;
        }

        public static void set_I2C_BUF(Byte ADR, Byte DAT)
        {
            I2CBUF[ADR] = DAT;
        }

        public static Byte get_I2C_BUF(Byte adr)
        {
            return I2CBUF[adr];
        }
    }
}
