// Stand-in for the echo sounder (no device is here): answers PC81's frames on one end of a serial
// link, with a 1 MiB flash kept in a file. It is not the device's firmware: the PRO image's
// encryption is not modelled, and it writes what it gets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PC81;
using Pc81 = PC81.Main;

namespace device
{
    class Program
    {
        const int FLASH_SIZE = 0x100000;
        const int BLOCK = 8192;
        const int PAGE = CommandFrame.DATA_COMMAND_LENGHT;

        static byte[] memory;
        static FileStream flash;
        static Stream input;
        static Stream output;
        static readonly byte[] board = new byte[3];
        static string firmwareVersion;
        static byte[] key;
        static bool updated = false;
        static DateTime rebootUntil = DateTime.MinValue;

        // Области разделов (начало, конец) и сколько в них записано после стирания
        static readonly Dictionary<Pc81.SectionType, int[]> areas = new Dictionary<Pc81.SectionType, int[]>()
        {
            { Pc81.SectionType.Logo, new[] { (int)Pc81.AddressMap.logo, (int)Pc81.AddressMap.font } },
            { Pc81.SectionType.Font, new[] { (int)Pc81.AddressMap.font, (int)Pc81.AddressMap.currentState } },
            { Pc81.SectionType.CurrentState, new[] { (int)Pc81.AddressMap.currentState, FLASH_SIZE } },
        };
        static readonly Dictionary<Pc81.SectionType, int> written = new Dictionary<Pc81.SectionType, int>();

        // device LINK FLASH_FILE BOARD_VERSION FIRMWARE_VERSION
        static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: device LINK FLASH_FILE BOARD_VERSION FIRMWARE_VERSION");
                Environment.Exit(2);
            }
            string[] parts = args[2].Split('.');
            for (int i = 0; i < board.Length; i++)
            {
                board[i] = byte.Parse(parts[i]);
            }
            firmwareVersion = args[3];

            bool fresh = !File.Exists(args[1]);
            flash = new FileStream(args[1], FileMode.OpenOrCreate, FileAccess.ReadWrite);
            memory = new byte[FLASH_SIZE];
            if (fresh)
            {
                fill(0, FLASH_SIZE);
            }
            else
            {
                flash.Read(memory, 0, FLASH_SIZE);
            }

            string keyFile = args[1] + ".key";
            if (!File.Exists(keyFile))
            {
                key = new byte[64];
                new Random().NextBytes(key);
                File.WriteAllBytes(keyFile, key);
            }
            key = File.ReadAllBytes(keyFile);

            input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            output = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            Console.WriteLine("device: " + args[2] + ", " + firmwareVersion + " on " + args[0]);
            while (true)
            {
                CommandFrame frame = receive();
                if (frame != null && DateTime.Now >= rebootUntil)
                {
                    answer(frame);
                }
            }
        }

        static int next()
        {
            int b = input.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }
            return b;
        }

        // Один кадр, или null, если CRC не сошлась
        static CommandFrame receive()
        {
            while (next() != Pc81.SOF_PACKAGE_IDENTIFICATOR)
            {
            }
            CommandFrame frame = new CommandFrame();
            frame.field.lenghtDataCommand = (ushort)(next() | (next() << 8));
            frame.field.command = (byte)next();
            frame.field.address = (ushort)(next() | (next() << 8));
            if (frame.field.lenghtDataCommand > PAGE)
            {
                return null;
            }
            for (int i = 0; i < frame.field.lenghtDataCommand; i++)
            {
                frame.field.dataCommand[i] = (byte)next();
            }
            return frame.CheckCRC((byte)next()) ? frame : null;
        }

        static void send(byte command, ushort address, byte[] data)
        {
            CommandFrame frame = new CommandFrame();
            frame.field.command = command;
            frame.field.address = address;
            frame.field.lenghtDataCommand = (ushort)data.Length;
            Array.Copy(data, frame.field.dataCommand, data.Length);
            frame.MakeByteArr();
            output.Write(frame.pack, 0, frame.fullLengh);
            output.Flush();
        }

        static void answer(CommandFrame frame)
        {
            ushort address = frame.field.address;
            byte[] data = frame.field.dataCommand;
            try
            {
                switch (frame.field.command)
                {
                    case Pc81.CMD_REQ_DESCRIPTOR:
                        byte[] version = Encoding.UTF8.GetBytes(firmwareVersion);
                        byte[] descriptor = new byte[version.Length + 5];
                        descriptor[0] = (byte)Pc81.Device_ID.Практик_8;
                        Array.Copy(board, 0, descriptor, 1, 3);
                        Array.Copy(version, 0, descriptor, 4, version.Length);
                        // Флаг "обновление только что завершено" сообщается один раз
                        descriptor[descriptor.Length - 1] = (byte)(updated ? 1 : 0);
                        updated = false;
                        send(Pc81.CMD_RESP_DESCRIPTOR, 0, descriptor);
                        break;

                    case Pc81.CMD_ERASE_BLOCK:
                        fill(address * BLOCK, BLOCK);
                        foreach (KeyValuePair<Pc81.SectionType, int[]> area in areas)
                        {
                            if (area.Value[0] == address * BLOCK)
                            {
                                written[area.Key] = 0;
                            }
                        }
                        send(Pc81.CMD_ACCEPT_ERASE, address, new byte[0]);
                        break;

                    case Pc81.CMD_REQ_READ_PAGE:
                        byte[] page = new byte[PAGE];
                        Array.Copy(memory, address * PAGE, page, 0, PAGE);
                        send(Pc81.CMD_RESP_RW_PAGE, address, page);
                        break;

                    case Pc81.CMD_WRITE_PAGE:
                    case Pc81.CMD_WRITE_PAGE_BASIC:
                    case Pc81.CMD_WRITE_PAGE_PRO:
                        int start = address * PAGE;
                        if (frame.field.lenghtDataCommand != PAGE || !erased(start))
                        {
                            send(Pc81.CMD_FAIL_COMPLETE, address, new byte[0]);
                            break;
                        }
                        Array.Copy(data, 0, memory, start, PAGE);
                        save(start, PAGE);
                        foreach (KeyValuePair<Pc81.SectionType, int[]> area in areas)
                        {
                            if (start >= area.Value[0] && start < area.Value[1])
                            {
                                int length;
                                written.TryGetValue(area.Key, out length);
                                written[area.Key] = Math.Max(length, start + PAGE - area.Value[0]);
                            }
                        }
                        send(Pc81.CMD_RESP_RW_PAGE, address, new byte[0]);
                        break;

                    case Pc81.CMD_REQ_CHECK_CRC:
                        bool firmwareOk = checkCrc((int)Pc81.AddressMap.firmware, BitConverter.ToInt32(data, 0));
                        send(Pc81.CMD_RESP_CHECK_CRC, 0, new byte[] { (byte)(firmwareOk ? 0xA5 : 0x5A) });
                        break;

                    case Pc81.CMD_REQ_CHECK_CRC_SEC:
                        Pc81.SectionType section = (Pc81.SectionType)address;
                        bool sectionOk = areas.ContainsKey(section) && written.ContainsKey(section) &&
                                         checkCrc(areas[section][0], written[section]);
                        send(Pc81.CMD_RESP_CHECK_CRC_SEC, address, new byte[] { (byte)(sectionOk ? 0xA5 : 0x5A) });
                        break;

                    case Pc81.CMD_REQ_KEY:
                        send(Pc81.CMD_RESP_KEY, 0, key);
                        break;

                    case Pc81.CMD_RUN_BOOT:
                        // Перезагрузка: около двух секунд молчания
                        updated = true;
                        rebootUntil = DateTime.Now.AddSeconds(2);
                        break;

                    default:
                        send(Pc81.CMD_UNKNOWN_CMD, address, new byte[0]);
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
            {
                // Адрес за пределами флеш-памяти
                send(Pc81.CMD_FAIL_COMPLETE, address, new byte[0]);
            }
        }

        static bool erased(int start)
        {
            for (int i = start; i < start + PAGE; i++)
            {
                if (memory[i] != 0xFF)
                {
                    return false;
                }
            }
            return true;
        }

        // crc32 всех байт, кроме последних четырёх, равна этим четырём
        static bool checkCrc(int start, int length)
        {
            if (length < 4 || start + length > FLASH_SIZE)
            {
                return false;
            }
            byte[] part = new byte[length];
            Array.Copy(memory, start, part, 0, length);
            return new crc32().ComputeChecksum(part) == BitConverter.ToUInt32(part, length - 4);
        }

        static void fill(int start, int length)
        {
            for (int i = start; i < start + length; i++)
            {
                memory[i] = 0xFF;
            }
            save(start, length);
        }

        static void save(int start, int length)
        {
            flash.Seek(start, SeekOrigin.Begin);
            flash.Write(memory, start, length);
            flash.Flush();
        }
    }
}
