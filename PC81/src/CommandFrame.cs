using System;

namespace PC81
{
    /// <summary>
    /// One USB CDC frame: SOF 0x7E, data length (2 bytes, low first), command, address (2 bytes,
    /// low first), the data bytes and a CRC-8 (polynomial 0x07, initial 0) over all bytes before it.
    /// </summary>
    public class CommandFrame
    {
        // Одна страница флеш-памяти
        public const int DATA_COMMAND_LENGHT = 512;

        public Frame_t field;
        public byte[] pack = new byte[DATA_COMMAND_LENGHT + 7];
        public int fullLengh = 0;

        public CommandFrame()
        {
            field.sof = Main.SOF_PACKAGE_IDENTIFICATOR;
            field.dataCommand = new byte[DATA_COMMAND_LENGHT];
        }

        // Заполнение pack кадром из field
        public void MakeByteArr()
        {
            int i = 0;
            pack[i++] = Main.SOF_PACKAGE_IDENTIFICATOR;
            pack[i++] = (byte)field.lenghtDataCommand;
            pack[i++] = (byte)(field.lenghtDataCommand >> 8);
            pack[i++] = field.command;
            pack[i++] = (byte)field.address;
            pack[i++] = (byte)(field.address >> 8);
            Array.Copy(field.dataCommand, 0, pack, i, field.lenghtDataCommand);
            i += field.lenghtDataCommand;

            byte crc = 0;
            for (int j = 0; j < i; j++)
            {
                crc ^= pack[j];
                for (int k = 0; k < 8; k++)
                {
                    crc = (byte)(((crc & 0x80) != 0) ? ((crc << 1) ^ 0x07) : (crc << 1));
                }
            }
            field.crc = crc;
            pack[i++] = crc;
            fullLengh = i;
        }

        // Является ли b контрольной суммой кадра, который сейчас в field
        public bool CheckCRC(byte b)
        {
            MakeByteArr();
            return field.crc == b;
        }
    }
}
