/*
 * Drives an embedded controller and its flash from the host with raw port I/O through IoManager.
 * The 8042-style keyboard ports and a second status/data pair (PM1) carry byte-wide command
 * handshakes. A five-port host window at 0x200 carries framed flash commands, and config
 * index/data pairs reach SIO registers and EC RAM. PM1 commands select flash or forward SPI bytes,
 * while the flash read, write and erase routines frame commands with WriteSMIMAR3100 and poll a
 * status bit. Enable_EC_Flash maps the controller's index ports to 0202h and 0206h, the addresses
 * the PM1 helpers use, and EC_EnterKey changes the static config ports for every later LPC and EC
 * RAM access.
 */
using System;

namespace IxriVex
{
    public class RWIo
    {
        /// <summary>
        /// Status and command share port 0x64: reads return status and writes issue a command,
        /// while data goes through 0x60; OBF and IBF are the bit masks the wait loops test.
        /// </summary>
        const Byte KB_STATUS_port = 0x64;
        const Byte KB_CMD_port = 0x64;
        const Byte KB_DATA_port = 0x60;
        const Byte KB_OBF = 0x01;
        const Byte KB_IBF = 0x02;

        /// <summary>
        /// Same layout as the keyboard ports, at the addresses Enable_EC_Flash assigns: status and
        /// command share 0x206, and data uses 0x202.
        /// </summary>
        const UInt16 PM1_STATUS_port = 0x206;
        const UInt16 PM1_CMD_port = 0x206;
        const UInt16 PM1_DATA_port = 0x202;
        const Byte PM1_OBF = 0x01;
        const Byte PM1_IBF = 0x02;

        /// <summary>
        /// EC RAM addresses of four address bytes and a data byte; WriteSMIMAR3100EC writes them as
        /// the EC-side counterpart of the host window at Host_Indirect_Port.
        /// </summary>
        const UInt32 ECINDAR0 = 0x103B;
        const UInt32 ECINDAR1 = 0x103C;
        const UInt32 ECINDAR2 = 0x103D;
        const UInt32 ECINDAR3 = 0x103E;
        const UInt32 ECINDDR = 0x103F;

        /// <summary>
        /// WriteSMIMAR3100EC writes this into ECINDAR3 where the host-window version writes 0xff
        /// into byte 3.
        /// </summary>
        const byte extspi = 0x0f;

        /// <summary>
        /// Mutable statics, not consts: EC_EnterKey overwrites them, and every LPC_Write_Byte,
        /// LPC_Read_Byte and EC RAM access uses whichever pair was set last.
        /// </summary>
        public static UInt16 CFG_PORT_Address = 0x2e;
        public static UInt16 CFG_PORT_Data = 0x2f;
        

        /// <summary>
        /// Base of the host window: +0 to +3 hold address bytes 0 to 3, and +4 is the data port
        /// that flash commands and their operands stream through.
        /// </summary>
        const UInt16 Host_Indirect_Port = 0x200;

        /// <summary>
        /// Spins until the controller has put a byte in the output buffer; there is no timeout, so
        /// a controller that never answers blocks the caller.
        /// </summary>
        public static void wait_KB_OBF()
        {
            Byte bTemp;

            do
            {
                bTemp = IoManager.ReadIoPortByte(KB_STATUS_port);
                bTemp = (Byte)(bTemp & KB_OBF);
            } while (bTemp == 0);	// PMC Status register-Output Buffer Full:  BIT0=1 --> Output Buffer Full
        }

        /// <summary>
        /// Spins until the output buffer is empty without reading it, so a byte that nobody reads
        /// keeps this loop, and every send that calls it, waiting.
        /// </summary>
        public static void wait_KB_OBE()
        {
            Byte bTemp;

            do
            {
                bTemp = IoManager.ReadIoPortByte(KB_STATUS_port);
                bTemp = (Byte)(bTemp & KB_OBF);
            } while (bTemp != 0);	// PMC Status register-Output Buffer Full:  BIT0=1 --> Output Buffer Full
        }

        public static void wait_KB_IBE()
        {
            Byte bTemp;

            do
            {
                bTemp = IoManager.ReadIoPortByte(KB_STATUS_port);
                bTemp = (Byte)(bTemp & KB_IBF);
            } while (bTemp != 0);	// PMC Status register-  BIT1=1 --> Input Buffer Full
        }
        /// <summary>
        /// Requires an empty output buffer and input buffer before writing, then waits again so the
        /// method returns only after the controller has taken the command.
        /// </summary>
        public static void send_KB_cmd(Byte KBCmd)
        {
            wait_KB_OBE();
            wait_KB_IBE();
            IoManager.WriteIoPortByte(KB_CMD_port, KBCmd);
            wait_KB_IBE();
        }

        /// <summary>
        /// Same handshake as send_KB_cmd, but the byte goes to the data port.
        /// </summary>
        public static void send_KB_data(Byte KBData)
        {
            wait_KB_OBE();
            wait_KB_IBE();
            IoManager.WriteIoPortByte(KB_DATA_port, KBData);
            wait_KB_IBE();
        }

        public static Byte Read_KB_data()
        {
            wait_KB_OBF();
            return IoManager.ReadIoPortByte(KB_DATA_port);
        }

        // PMC1 para
        public static void wait_PM1_OBF()
        {
            Byte bTemp;

            do
            {
                bTemp = IoManager.ReadIoPortByte(PM1_STATUS_port);
                bTemp = (Byte)(bTemp & PM1_OBF);
            } while (bTemp == 0);	// PMC Status register-Output Buffer Full:  BIT0=1 --> Output Buffer Full
        }

        public static void wait_PM1_OBE()
        {
            Byte bTemp;

            do
            {
                bTemp = IoManager.ReadIoPortByte(PM1_STATUS_port);
                bTemp = (Byte)(bTemp & PM1_OBF);
            } while (bTemp != 0);	// PMC Status register-Output Buffer Full:  BIT0=1 --> Output Buffer Full
        }

        public static void wait_PM1_IBE()
        {
            Byte bTemp;

            do
            {
                bTemp = IoManager.ReadIoPortByte(PM1_STATUS_port);
                bTemp = (Byte)(bTemp & PM1_IBF);
            } while (bTemp != 0);	// PMC Status register-  BIT1=1 --> Input Buffer Full
        }

        /// <summary>
        /// Same handshake as send_KB_cmd on the PM1 ports; vSendSPICommand and vSendSPIByte route
        /// even their payload bytes through this command port rather than send_PM1_data.
        /// </summary>
        public static void send_PM1_cmd(Byte PM1Cmd)
        {
            wait_PM1_OBE();
            wait_PM1_IBE();
            IoManager.WriteIoPortByte(PM1_CMD_port, PM1Cmd);
            wait_PM1_IBE();
        }

        public static void send_PM1_data(Byte PM1Data)
        {
            wait_PM1_OBE();
            wait_PM1_IBE();
            IoManager.WriteIoPortByte(PM1_DATA_port, PM1Data);
            wait_PM1_IBE();
        }

        public static Byte Read_PM1_data()
        {
            wait_PM1_OBF();
            return IoManager.ReadIoPortByte(PM1_DATA_port);
        }

        /// <summary>
        /// Writes only address byte 1 (0xfd) and then the data, so it relies on bytes 0, 2 and 3
        /// still holding what an earlier WriteSMIMAR3100 left there.
        /// </summary>
        public static void toggle_SI(Byte data)
        {
            IoManager.WriteIoPortByte(Host_Indirect_Port + 1, 0xfd);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, data);
        }

        /// <summary>
        /// Same shortcut as toggle_SI, with address byte 1 set to 0xfe and data 0, the write the
        /// flash routines issue before each command and at the end of a sequence.
        /// </summary>
        public static void CSE_high()
        {
            IoManager.WriteIoPortByte(Host_Indirect_Port + 1, 0xfe);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, 0x0);
        }

        /// <summary>
        /// Sends 0xdc, then discards PM1 output bytes until one equals 0x33; each read waits on
        /// OBF, so this blocks until that byte arrives.
        /// </summary>
        public static void EC_Write_Enable()
        {
            send_PM1_cmd(0xdc);
            while (Read_PM1_data() != 0x33) ;
        }

        /// <summary>
        /// Index/data mailbox at 0x300/0x301: the index is written first and selects which mailbox
        /// byte the following data access touches; RWIoI2C builds its transfers on this pair.
        /// </summary>
        public static void WriteRzEcMbox(Byte index, Byte data)
        {
            IoManager.WriteIoPortByte(0x300, index);
            IoManager.WriteIoPortByte(0x301, data);
        }

        public static Byte ReadRzEcMbox(Byte index)
        {
            IoManager.WriteIoPortByte(0x300, index);
            return IoManager.ReadIoPortByte(0x301);
        }

        /// <summary>
        /// Each of these selectors is a single PM1 command byte, with no data sent and no reply
        /// read.
        /// </summary>
        public static void vSelectInterna_flash()
        {
            send_PM1_cmd(0x90);
        }

        public static void vSelectExternal_flash()
        {
            send_PM1_cmd(0x91);
        }

        public static void vESPI_MAP_EN()
        {
            send_PM1_cmd(0x92);
        }

        public static void vEnterFollowMode()
        {
            send_PM1_cmd(0x01);
        }

        public static void vExitFollowMode()
        {
            send_PM1_cmd(0x05);
        }

        /// <summary>
        /// Two steps: command 0x02 announces a SPI command, then the SPI command byte itself goes
        /// out as a second PM1 command, not as data.
        /// </summary>
        public static void vSendSPICommand(Byte cmd)
        {
            send_PM1_cmd(0x02);
            send_PM1_cmd(cmd);
        }

        public static void vSendSPIByte(Byte data)
        {
            send_PM1_cmd(0x03);
            send_PM1_cmd(data);
        }

        /// <summary>
        /// Command 0x04 requests the next SPI byte, which is read from the PM1 data port once OBF
        /// is set.
        /// </summary>
        public static Byte BReadByteFromSPI()
        {
            send_PM1_cmd(0x04);
            return Read_PM1_data();
        }

        /// <summary>
        /// The data register sits at ioindex + 1; the sum is cast back to 16 bits, so ioindex
        /// 0xffff pairs with port 0.
        /// </summary>
        public static Byte IoIndexRead(UInt16 ioindex, Byte adr)
        {
            IoManager.WriteIoPortByte(ioindex, adr);
            return (IoManager.ReadIoPortByte((UInt16)(ioindex + 1)));
        }

        public static void IoIndexWrite(UInt16 ioindex, Byte adr, Byte data)
        {
            IoManager.WriteIoPortByte(ioindex, adr);
            IoManager.WriteIoPortByte((ushort)(ioindex + 1), data);
        }

        /// <summary>
        /// Address bytes 3, 2 and 0 of the host window are set to 0xff and byte 1 to AR1; DR goes to
        /// the data port at Host_Indirect_Port + 4.
        /// </summary>
        public static void WriteSMIMAR3100(Byte AR1 , Byte DR)
        {
            // All four address bytes are written before DR reaches the data port.
            IoManager.WriteIoPortByte(Host_Indirect_Port + 3, 0xff);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 2, 0xff);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 1, AR1);
            IoManager.WriteIoPortByte(Host_Indirect_Port, 0xff);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, DR);
        }
        
        /// <summary>
        /// Mirrors WriteSMIMAR3100 through EC RAM, except that byte 3 gets extspi; each step is a
        /// full three-register Embedded_Controller_Set_Ram_Byte sequence.
        /// </summary>
        public static void WriteSMIMAR3100EC(Byte AR1, Byte DR)
        {
            Embedded_Controller_Set_Ram_Byte(ECINDAR3, extspi);

            Embedded_Controller_Set_Ram_Byte(ECINDAR2, 0xff);
            Embedded_Controller_Set_Ram_Byte(ECINDAR1, AR1);
            Embedded_Controller_Set_Ram_Byte(ECINDAR0, 0xff);
            Embedded_Controller_Set_Ram_Byte(ECINDDR, DR);
        }

        /// <summary>
        /// Clears only address bytes 3 and 2; bytes 1 and 0 keep the last values WriteSMIMAR3100EC
        /// wrote.
        /// </summary>
        public static void WriteSMIMAR3100EC_EXIT()
        {
            Embedded_Controller_Set_Ram_Byte(ECINDAR3, 0);

            Embedded_Controller_Set_Ram_Byte(ECINDAR2, 0);
        }

        /// <summary>
        /// Command 6 goes in its own frame, then command 215 is followed by FA2, FA1 and FA0
        /// written straight to the data port, which works because address byte 1 still holds 0xfd
        /// from the previous call.
        /// </summary>
        public static void Erase_Eflash_1K(Byte FA2,Byte FA1,Byte FA0)
        {
            WriteSMIMAR3100(0xfe, 0);
            WriteSMIMAR3100(0xfd, 6);

            WriteSMIMAR3100(0xfe, 0);
            WriteSMIMAR3100(0xfd, 215);

            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA2);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA1);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA0);

            WriteSMIMAR3100(0xfe, 0);
            // Command 5 reads the flash status; it is polled on the data port until bit0 clears, then
            // the frame is closed.
            WriteSMIMAR3100(0xfd, 5);
            Byte bRet;
            do
            {
                bRet = IoManager.ReadIoPortByte(Host_Indirect_Port + 4);
                bRet = (Byte)(bRet & 0x01);
            } while (bRet != 0);
            WriteSMIMAR3100(0xfe, 0);
        }

        /// <summary>
        /// Same frame pattern through the EC RAM window: after command 0x9f, each result byte is
        /// obtained by writing 0 to ECINDDR and reading ECINDDR back into val1, val2 and val3 in
        /// turn, and the closing frame is followed by WriteSMIMAR3100EC_EXIT.
        /// </summary>
        public static void Read_spi_id(ref Byte val1, ref Byte val2, ref Byte val3)
        {
            WriteSMIMAR3100EC(0xfe, 0);
            WriteSMIMAR3100EC(0xfd, 0x9f);
            
            Embedded_Controller_Set_Ram_Byte(ECINDDR, 0);
            val1 = Embedded_Controller_Get_Ram_Byte(ECINDDR);
            Embedded_Controller_Set_Ram_Byte(ECINDDR, 0);
            val2 = Embedded_Controller_Get_Ram_Byte(ECINDDR);
            Embedded_Controller_Set_Ram_Byte(ECINDDR, 0);
            val3 = Embedded_Controller_Get_Ram_Byte(ECINDDR);
            WriteSMIMAR3100EC(0xfe, 0);
            WriteSMIMAR3100EC_EXIT();
        }

        /// <summary>
        /// Command 11 sends three address bytes and one dummy byte of 0 before data; the read of
        /// the data port returns the byte at that address.
        /// </summary>
        public static Byte Read_Eflash_1Byte(Byte FA2, Byte FA1, Byte FA0)
        {
            // Unlike write and erase, there is no separate command 6 frame and no closing 0xfe
            // write, so address byte 1 is left at 0xfd after the read.
            WriteSMIMAR3100(0xfe, 0);
            WriteSMIMAR3100(0xfd, 11);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA2);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA1);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA0);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, 0);
            return IoManager.ReadIoPortByte(Host_Indirect_Port + 4);
        }

        /// <summary>
        /// Same read as Read_Eflash_1Byte over the PM1 follow-mode path: command 0x0b, three
        /// address bytes and one dummy 0, then BReadByteFromSPI; the method does not call
        /// vExitFollowMode.
        /// </summary>
        public static Byte Read_Eflash_1Byte_IFU(Byte FA2, Byte FA1, Byte FA0)
        {
            vEnterFollowMode();
            vSendSPICommand(0x0b);
            vSendSPIByte(FA2);
            vSendSPIByte(FA1);
            vSendSPIByte(FA0);
            vSendSPIByte(0x00);
            return BReadByteFromSPI();
        }

        /// <summary>
        /// Like Erase_Eflash_1K, with command 2 in place of 215 and the data byte Da sent after the
        /// three address bytes, then the same bit0 status poll.
        /// </summary>
        public static void Write_Eflash_1Byte(Byte FA2, Byte FA1, Byte FA0, Byte Da)
        {
            WriteSMIMAR3100(0xfe, 0);
            WriteSMIMAR3100(0xfd, 6);
            WriteSMIMAR3100(0xfe, 0);
            WriteSMIMAR3100(0xfd, 2);

            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA2);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA1);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, FA0);
            IoManager.WriteIoPortByte(Host_Indirect_Port + 4, Da);

            WriteSMIMAR3100(0xfe, 0);
            WriteSMIMAR3100(0xfd, 5);
            Byte bRet;
            do
            {
                bRet = IoManager.ReadIoPortByte(Host_Indirect_Port + 4);
                bRet = (Byte)(bRet & 0x01);
            } while (bRet != 0);
            WriteSMIMAR3100(0xfe, 0);
        }

        public static void EC_Exit_Idle()
        {
            send_PM1_cmd(0xFC);
        }

        /// <summary>
        /// Read-modify-write of the 8259 interrupt mask at port 0x21: setting bit 1 masks IRQ1, and
        /// every other mask bit keeps its value.
        /// </summary>
        public static void DisableIrq1()
        {
            Byte bRet = IoManager.ReadIoPortByte(0x21);
            bRet = (Byte)(bRet | 0x2);
            IoManager.WriteIoPortByte(0x21, bRet);
        }


        /// <summary>
        /// Same on the slave controller's mask at 0xa1, where bit 4 is IRQ12 (8 + 4).
        /// </summary>
        public static void DisableIrq12()
        {
            Byte bRet = IoManager.ReadIoPortByte(0xa1);
            bRet = (Byte)(bRet | 0x10);
            IoManager.WriteIoPortByte(0xa1, bRet);
        }

        /// <summary>
        /// Uses write_sio, which always addresses 0x2e/0x2f, so EC_EnterKey has no effect here; it
        /// returns 1 on every path and reads nothing back. LDN 0x11 is disabled before its index
        /// ports change to 0202h and 0206h and is enabled afterwards.
        /// </summary>
        public static Byte Enable_EC_Flash()
        {
            //LDN=F
            write_sio(7, 0x0f);
            write_sio(0x60, 0x00);
            write_sio(0x61, 0x00);
            // 30h : CEh=1
            write_sio(0x30, 0x01);
            // 23h : DEC_WT=1
            write_sio(0x23, 0x01);
            //LDN=11
            write_sio(0x7, 0x11);
            //30h : CEh=0
            write_sio(0x30, 0x0);
            write_sio(0x60, 0x2); //60h, 61h - Index Port 1 Address = 0202h
            write_sio(0x61, 0x2);
            write_sio(0x62, 0x02); //62h, 63h - Index Port 2 Address = 0206h
            write_sio(0x63, 0x06);
            write_sio(0x30, 0x01); //30h : CEh=1

            return 1;
        }

        /// <summary>
        /// Reverses the LDN 0x11 part of Enable_EC_Flash, in the same disable, reprogram, enable
        /// order, moving the index ports to 0062h and 0066h; LDN 0x0f is left as Enable_EC_Flash
        /// set it.
        /// </summary>
        public static void Disable_EC_Flash()
        {
            write_sio(0x7, 0x11);
            write_sio(0x30, 0x0);
            write_sio(0x60, 0x0);
            write_sio(0x61, 0x62);
            write_sio(0x62, 0x00);
            write_sio(0x63, 0x66);
            write_sio(0x30, 0x01);
        }
        
        /// <summary>
        /// Fixed ports, unlike LPC_Write_Byte, which follows CFG_PORT_Address and CFG_PORT_Data.
        /// </summary>
        public static void write_sio(Byte adr, Byte dat)
        {
            IoManager.WriteIoPortByte(0x2e, adr); //register select
            IoManager.WriteIoPortByte(0x2f, dat); //register data
        }

        public static Byte Read_sio(Byte adr)
        {
            IoManager.WriteIoPortByte(0x2e, adr); //register select
            return IoManager.ReadIoPortByte(0x2f); //register data
        }

        /// <summary>
        /// Only stores the two port numbers and writes nothing to hardware; every later LPC_* and
        /// Embedded_Controller_* call uses them until the next call here.
        /// </summary>
        public static void EC_EnterKey(UInt16 addr,UInt16 data)
        {
            CFG_PORT_Address = addr;
            CFG_PORT_Data = data;
        }
        
        public static void LPC_Write_Byte(Byte index, Byte data)
        {
            IoManager.WriteIoPortByte(CFG_PORT_Address, index); //register select
            IoManager.WriteIoPortByte(CFG_PORT_Data, data); //register data
        }

        public static Byte LPC_Read_Byte(Byte index)
        {
            IoManager.WriteIoPortByte(CFG_PORT_Address, index); //register select
            return IoManager.ReadIoPortByte(CFG_PORT_Data); //register data
        }

        /// <summary>
        /// Two levels deep: each LPC_Write_Byte writes config register 0x2e or 0x2f, which act as a
        /// select/data pair for registers 0x11, 0x10 and 0x12. Only the low 16 bits of addr are
        /// used; e.g. ECINDDR 0x103F gives hByte 0x10 and lbyte 0x3F.
        /// </summary>
        public static Byte Embedded_Controller_Get_Ram_Byte(UInt32 addr)
        {
            Byte hByte = (Byte)((addr >> 8) & 0xff);
            Byte lbyte = (Byte)(addr & 0xff);

            LPC_Write_Byte(0x2e, 0x11);  //EC_RAM_ADDR_H
            LPC_Write_Byte(0x2f, hByte); //EC_RAM_ADDR_H

            LPC_Write_Byte(0x2e, 0x10);  //EC_RAM_ADDR_L
            LPC_Write_Byte(0x2f, lbyte); //EC_RAM_ADDR_L

            LPC_Write_Byte(0x2e, 0x12);  //EC_RAM_DATA
            return LPC_Read_Byte(0x2f);
        }

        /// <summary>
        /// Same sequence as Embedded_Controller_Get_Ram_Byte: both address bytes are loaded before
        /// register 0x12, the access that stores the byte.
        /// </summary>
        public static void Embedded_Controller_Set_Ram_Byte(UInt32 addr, Byte data)
        {
            Byte hByte = (Byte)((addr >> 8) & 0xff);
            Byte lbyte = (Byte)(addr & 0xff);

            LPC_Write_Byte(0x2e, 0x11);  //EC_RAM_ADDR_H
            LPC_Write_Byte(0x2f, hByte); //EC_RAM_ADDR_H

            LPC_Write_Byte(0x2e, 0x10); //EC_RAM_ADDR_L
            LPC_Write_Byte(0x2f, lbyte); //EC_RAM_ADDR_L

            LPC_Write_Byte(0x2e, 0x12); //EC_RAM_DATA
            LPC_Write_Byte(0x2f, data); //EC_RAM_DATA
        }
    }
}
