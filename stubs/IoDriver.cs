// Stand-in for the port driver and the machine behind the ports. These machines have neither the
// ports nor a driver, so IoManager hands every access here. It models only what RWIo and RWIoI2C
// need: the keyboard controller, the PM1 channel with follow mode, the host window to the internal
// e-flash, the mailbox and BRAM, the Super I/O registers, the EC's RAM with its indirect access to
// the external SPI flash, and the two flash chips. Every other port is plain memory.
using System;

namespace IxriVex
{
    public class IoDriver
    {
        /// <summary>
        /// A 128 KiB NOR flash chip behind an SPI frame; the first byte of a frame is its command.
        /// </summary>
        public class Flash
        {
            public Byte[] Id;
            Byte[] memory = new Byte[0x20000];
            Byte command;
            int count;
            UInt32 address;
            bool writeEnable;

            internal Flash(Byte[] id)
            {
                Id = id;
                for (int i = 0; i < memory.Length; i++)
                {
                    memory[i] = 0xFF;
                }
            }

            /// <summary>
            /// Sends one byte in the current frame and returns the byte clocked in with it.
            /// </summary>
            internal Byte Transfer(Byte value)
            {
                count++;
                if (count == 1)
                {
                    command = value;
                    address = 0;
                    if (command == 0x06)
                    {
                        writeEnable = true;
                    }
                    return 0xFF;
                }
                if (command == 0x05)
                {
                    return (Byte)(writeEnable ? 0x02 : 0x00);
                }
                if (command == 0x9F)
                {
                    return count <= 4 ? Id[count - 2] : (Byte)0xFF;
                }
                if (count <= 4)
                {
                    // Three address bytes, high first; 0xD7 erases the 1 KiB block once all are in.
                    address = (address << 8) | value;
                    if (count == 4 && command == 0xD7 && writeEnable)
                    {
                        UInt32 block = address & 0x1FC00;
                        for (UInt32 i = block; i < block + 0x400; i++)
                        {
                            memory[i] = 0xFF;
                        }
                    }
                    return 0xFF;
                }
                // 0x0B has one dummy byte after the address.
                if (command == 0x0B && count > 5)
                {
                    return memory[address++ & 0x1FFFF];
                }
                if (command == 0x02 && writeEnable)
                {
                    memory[address++ & 0x1FFFF] &= value;
                }
                return 0xFF;
            }

            internal void EndFrame()
            {
                if (command == 0x02 || command == 0xD7)
                {
                    writeEnable = false;
                }
                command = 0;
                count = 0;
            }
        }

        public static Flash InternalFlash;
        public static Flash ExternalFlash;

        static Flash selected;
        static Byte[] ports;
        static Byte[] ram;
        static Byte[] bram;
        static Byte[] mailbox;
        // 0x000-0x0FF shared registers, 0x100-0x1FF the EC RAM window behind register 0x2F,
        // 0x200 on the registers from 0x30 of each logical device.
        static Byte[] sio;
        static Byte kbOutput;
        static Byte kbCommandByte;
        static bool kbFull;
        static bool kbPending;
        static Byte pm1Output;
        static Byte pm1Pending;
        static Byte pm1Address;
        static bool pm1HaveAddress;
        static bool pm1Full;

        static IoDriver()
        {
            Reset();
        }

        /// <summary>
        /// Brings the machine back to power-on state.
        /// </summary>
        public static void Reset()
        {
            InternalFlash = new Flash(new Byte[] { 0x1A, 0x2B, 0x3C });
            ExternalFlash = new Flash(new Byte[] { 0xA1, 0xB2, 0xC3 });
            selected = InternalFlash;
            ports = new Byte[0x10000];
            ram = new Byte[0x10000];
            bram = new Byte[0x10000];
            mailbox = new Byte[0x100];
            sio = new Byte[0x200 + 0x10000];
            kbOutput = 0;
            kbCommandByte = 0;
            kbFull = false;
            kbPending = false;
            pm1Output = 0;
            pm1Pending = 0;
            pm1HaveAddress = false;
            pm1Full = false;
        }

        public static Byte ReadIoPortByte(UInt16 port)
        {
            if (port == 0x4E || port == 0x4F)
            {
                port -= 0x20;
            }
            if (port == 0x64)
            {
                return (Byte)(kbFull ? 1 : 0);
            }
            if (port == 0x60)
            {
                kbFull = false;
                return kbOutput;
            }
            if (port == 0x206)
            {
                return (Byte)(pm1Full ? 1 : 0);
            }
            if (port == 0x202)
            {
                pm1Full = false;
                return pm1Output;
            }
            if (port == 0x204 && ports[0x201] == 0xFD)
            {
                return InternalFlash.Transfer(0xFF);
            }
            if (port == 0x301)
            {
                return mailbox[ports[0x300]];
            }
            if (port == 0x2F && AtRamByte())
            {
                return ram[RamAddress()];
            }
            if (port == 0x2F)
            {
                return sio[SioSlot(ports[0x2E])];
            }
            return ports[port];
        }

        public static void WriteIoPortByte(UInt16 port, Byte value)
        {
            if (port == 0x4E || port == 0x4F)
            {
                port -= 0x20;
            }
            if (port == 0x64)
            {
                if (value == 0x20)
                {
                    kbOutput = kbCommandByte;
                    kbFull = true;
                }
                kbPending = value == 0x60;
            }
            else if (port == 0x60 && kbPending)
            {
                kbCommandByte = value;
                kbPending = false;
            }
            else if (port == 0x206)
            {
                WritePm1Command(value);
            }
            else if (port == 0x202 && (pm1Pending == 0x80 || pm1Pending == 0x81))
            {
                WritePm1Data(value);
            }
            else if (port == 0x204 && ports[0x201] == 0xFE)
            {
                InternalFlash.EndFrame();
            }
            else if (port == 0x204 && ports[0x201] == 0xFD)
            {
                InternalFlash.Transfer(value);
            }
            else if (port == 0x301)
            {
                WriteMailbox(ports[0x300], value);
            }
            else if (port == 0x2F && AtRamByte())
            {
                SetRam(RamAddress(), value);
            }
            else if (port == 0x2F)
            {
                sio[SioSlot(ports[0x2E])] = value;
            }
            ports[port] = value;
        }

        static void WritePm1Command(Byte value)
        {
            if (pm1Pending == 0x02 || pm1Pending == 0x03)
            {
                if (pm1Pending == 0x02)
                {
                    selected.EndFrame();
                }
                selected.Transfer(value);
                pm1Pending = 0;
                return;
            }
            pm1Pending = 0;
            pm1HaveAddress = false;
            if (value == 0x02 || value == 0x03 || value == 0x80 || value == 0x81)
            {
                pm1Pending = value;
            }
            else if (value == 0x04)
            {
                pm1Output = selected.Transfer(0xFF);
                pm1Full = true;
            }
            else if (value == 0x05)
            {
                selected.EndFrame();
            }
            else if (value == 0x90)
            {
                selected = InternalFlash;
            }
            else if (value == 0x91)
            {
                selected = ExternalFlash;
            }
            else if (value == 0xDC)
            {
                pm1Output = 0x33;
                pm1Full = true;
            }
        }

        static void WritePm1Data(Byte value)
        {
            if (pm1Pending == 0x80)
            {
                pm1Output = ram[value];
                pm1Full = true;
                pm1Pending = 0;
            }
            else if (!pm1HaveAddress)
            {
                pm1Address = value;
                pm1HaveAddress = true;
            }
            else
            {
                SetRam(pm1Address, value);
                pm1Pending = 0;
            }
        }

        static void WriteMailbox(Byte index, Byte value)
        {
            mailbox[index] = value;
            if (index == 0x93 && (value == 0xA0 || value == 0xA1))
            {
                for (int i = 0; i < mailbox[0x92]; i++)
                {
                    int at = mailbox[0x90] * 0x100 + (Byte)(mailbox[0x91] + i);
                    Byte slot = (Byte)(0xA0 + i);
                    if (value == 0xA0)
                    {
                        mailbox[slot] = bram[at];
                    }
                    else
                    {
                        bram[at] = mailbox[slot];
                    }
                }
                mailbox[0x93] = 0;
                mailbox[0x94] = 0x80;
            }
        }

        static int SioSlot(Byte index)
        {
            if (index == 0x2F)
            {
                return 0x100 + sio[0x2E];
            }
            if (index >= 0x30)
            {
                return 0x200 + sio[0x07] * 0x100 + index;
            }
            return index;
        }

        /// <summary>
        /// True when port 0x2F reaches the EC RAM byte: register 0x2F selected, inner index 0x12.
        /// </summary>
        static bool AtRamByte()
        {
            return ports[0x2E] == 0x2F && sio[0x2E] == 0x12;
        }

        static UInt16 RamAddress()
        {
            return (UInt16)(sio[0x111] << 8 | sio[0x110]);
        }

        /// <summary>
        /// While ECINDAR3 (0x103E) holds 0x0F, a write of ECINDDR (0x103F) goes to the external
        /// flash: ECINDAR1 (0x103C) at 0xFE ends the frame, at 0xFD the byte is sent and the byte
        /// clocked in is kept for the next read.
        /// </summary>
        static void SetRam(UInt16 addr, Byte value)
        {
            if (addr == 0x103F && ram[0x103E] == 0x0F)
            {
                if (ram[0x103C] == 0xFE)
                {
                    ExternalFlash.EndFrame();
                }
                else if (ram[0x103C] == 0xFD)
                {
                    value = ExternalFlash.Transfer(value);
                }
            }
            ram[addr] = value;
        }
    }
}
