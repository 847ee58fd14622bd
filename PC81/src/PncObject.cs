using System;
using System.Collections.Generic;
using System.Text;

namespace PC81
{
    /// <summary>
    /// Parsed settings file. It holds the raw data of each section, keyed by section type, and
    /// packs palette and theme blocks back into the same framed format.
    /// </summary>
    class PncObject
    {
        private struct Section
        {
            public Byte id;
            public UInt32 length;
            public Byte[] crc;
            public Byte[] signOutputSection;
        };
        public bool validFile = false;
        private Section tempSection;
        public string nameVersion = "";
        /// <summary>
        /// Each section type may appear only once. Dictionary.Add throws on a duplicate, the catch
        /// turns that into error 3, and the whole file is rejected.
        /// </summary>
        private Dictionary<Main.SectionType, Byte[]> sections = new Dictionary<Main.SectionType, Byte[]>();//хранит распарсенные сигнатуры в формате Id-Data

        //
        // Создание объекта PncObject на основе существующих байт
        //
        public PncObject(byte[] filePnc, Main.SectionType loadSection)
        {
            int result = 1;                                                   // Итог разбора: -1 - ошибка
            bool isFirstId = true;                                            // Первая (требуемая) сигнатура?
            UInt32 SectionCmp = 0;                                            // Эталонное значение (представляет количество валидных намеренных сигнатур), которое сравнивается с количеством считанных валидных сигнатур,
                                                                              // для более сложной "проверки валидности" файла.
            int error;                                                        // Код ошибки
            UInt32 SectionControl = 0;
            crc32 crcGen = new crc32();
            Main.State_ValidFile_t State;

            // The checksum covers the buffer but its trailing CRC, and is compared
            // with that trailing value. A mismatch sends the state machine to FAILURE before the
            // first byte is looked at. A file shorter than 4 bytes throws here.
            UInt32 crcComputed = crcGen.ComputeChecksum(filePnc);
            State = ((BitConverter.ToUInt32(filePnc, (filePnc.Length - 4)) == crcComputed) ? Main.State_ValidFile_t.SOF : Main.State_ValidFile_t.FAILURE);
            error = (State == Main.State_ValidFile_t.FAILURE) ? 255 : 0;
            // Символьный алгоритм "парсинга"
            for (int i = 0; i < filePnc.Length; i++)                
            {
                switch (State)
                {
                    // Прослеживается начало файла, первый байт = 126 (0x7E)/Маркер сигнатуры палитры
                    case Main.State_ValidFile_t.SOF:            
                        State = ((filePnc[i] == Main.SOF_PACKAGE_IDENTIFICATOR) ? Main.State_ValidFile_t.SECTION_CONTROL : Main.State_ValidFile_t.FAILURE);
                        error = (State == Main.State_ValidFile_t.FAILURE) ? 1 : 0;

                        break;
                    // Прослеживается контроллируемый байт, который развернет или закроет конструктор файла
                    case Main.State_ValidFile_t.SECTION_CONTROL:
                        if (isFirstId)
                        {
                            SectionControl = filePnc[i];
                            State = ((SectionControl != 0) ? Main.State_ValidFile_t.SECTION_PARSE : Main.State_ValidFile_t.FAILURE);
                            error = (State == Main.State_ValidFile_t.FAILURE) ? 2 : 0;
                            isFirstId = false;
                        }
                        else
                        {
                            // Parsing stops once the number of sections read equals the count
                            // byte. Otherwise i is stepped back so that SECTION_PARSE reads this
                            // byte as the next id.
                            if (SectionControl == SectionCmp)
                                State = Main.State_ValidFile_t.FINISH;
                            else
                            {
                                State = Main.State_ValidFile_t.SECTION_PARSE;
                                // The second and later visits to SECTION_CONTROL consume no byte.
                                i--;
                            }
                        }
                        break;

                    // Прослеживаются этапы считывания информаций из секции, а так же проверки секции
                    case Main.State_ValidFile_t.SECTION_PARSE:

                        Main.SectionType id = (Main.SectionType)filePnc[i];                // Получаем id считываемой секции
                        i++;
                        try
                        {
                            // If the length runs past the buffer, ToUInt32 or Array.Copy throws
                            // and the catch turns it into error 3.
                            UInt32 length = BitConverter.ToUInt32(filePnc, i);          // Получаем длину считываемой секции
                            i += 4;
                            byte[] data = new byte[length];                             // Считаем секцию основы сигнатуры
                            Array.Copy(filePnc, i, data, 0, length);
                            // Skips the 4-byte section CRC, less one because the for loop adds 1.
                            // The per-section CRC is never checked here.
                            i += (int)length + 3;                                         // Смещаемся к след. сигнатуре (3 = crc4bytes + nextFirstByte)
                            switch (id)                                                                     // Распарсинг файла по блокам
                            {
                                //
                                // Версия ПО или оборудования
                                //
                                case Main.SectionType.Version:
                                    nameVersion = System.Text.Encoding.UTF8.GetString(data);
                                    goto case Main.SectionType.BASIC;
                                
                                //
                                // Базовый профиль
                                //
                                
                                case Main.SectionType.BASIC:
                                    
                                //
                                // Расширенный профиль
                                //
                                case Main.SectionType.PRO:

                                //
                                // Профили
                                //
                                case Main.SectionType.Profiles:

                                //
                                // Цветовые палитры
                                //
                                case Main.SectionType.Palettes:

                                //
                                // Цветовые темы
                                //
                                case Main.SectionType.Themes:

                                //
                                // Преобразователи
                                //
                                case Main.SectionType.Transducers:

                                //
                                // Настройки АРУ/ВРЧ
                                //
                                case Main.SectionType.Sense:

                                //
                                // Настройки мощности
                                //
                                case Main.SectionType.Power:

                                //
                                // Настройки сервисный параметров
                                //
                                case Main.SectionType.Service:

                                //
                                // Изображение логотипа типа MONO, 128х32
                                //
                                case Main.SectionType.Logo:

                                //
                                // Настройки шрифтов
                                //
                                case Main.SectionType.Font:

                                //
                                // Информация о текущем состоянии датчика
                                //
                                case Main.SectionType.CurrentState:
                                    //
                                    // Версия ПО
                                    //
                                    case Main.SectionType.VersionBoard:
                                    //
                                    // Глобальный идентификатор устрйоства
                                    //
                                    case Main.SectionType.DeviceId:
                                    if (id == loadSection) validFile = true;
                                    SectionCmp++;
                                    sections.Add(id, data);                 //добавляем в карту сигнатуру с её id
                                    error = 0;
                                    
                                    break;
                                default:
                                    // An unknown section id rejects the whole file.
                                    throw new Exception();                  // вылетаем в catch если id сигнатуры неожиданный
                            }

                        }
                         catch
                         {
                             error = 3;
                         }  
                        //
                        // Проверка ошибки
                        //
                        State = ((error == 0) ? Main.State_ValidFile_t.SECTION_CONTROL : Main.State_ValidFile_t.FAILURE);
                        break;
                    // Прослеживаются крайние случаи парсинга данных
                    case Main.State_ValidFile_t.FAILURE:
                        // Any failure clears every section already read, so a partly parsed file
                        // is never exposed.
                        result = -1;
                        break;

                    case Main.State_ValidFile_t.FINISH:
                       result = 1;
                        break;
                }
             
                if (result == -1)
                {
                    sections.Clear();
                    validFile = false;
                    return;
                }
            }
        }

        //
        // Создание пустого файла
        //
        public PncObject()
        {

        }

        //
        // Формирование байтов палитр для записи в профиль
        //
        public Byte[] packPalette(byte[] plt)
        {
            Byte[] pncPalette = null;
            int num;

            // Буфер
            tempSection.signOutputSection = new Byte[plt.Length + 1 + 4 + 4];

            // Длина раздела (сигнатуры) | размер подпрофилей
            tempSection.length = (UInt32)plt.Length;

            // Переводим длину раздела в байты
            Byte[] bytesLength = BitConverter.GetBytes(tempSection.length);

            // Внедряем длину раздела в буфер
            Array.Copy(bytesLength, 0, tempSection.signOutputSection, 1, bytesLength.Length);

            // Внедряем тело сингатуры в буфер
            Array.Copy(plt, 0, tempSection.signOutputSection, 5, plt.Length);  // plt to tempSection

            // Внедряем ID сигнатуры в буфер
             tempSection.signOutputSection[0] = Convert.ToByte(Main.SectionType.Palettes);

            // Подсчитываем контрольную сумму буфера
            crc32 crc32gen = new crc32();
            // The CRC is computed over all but the last 4 bytes and is then written into them.
            // The reader checks the whole file the same way, leaving its trailing CRC out.
            tempSection.crc = crc32gen.ComputeChecksumBytes(tempSection.signOutputSection);

            //Внедряем crc буфера
            Array.Copy(tempSection.crc, 0, tempSection.signOutputSection, (tempSection.signOutputSection.Length - 4), tempSection.crc.Length);

            pncPalette = new Byte[6 + tempSection.signOutputSection.Length];

            num = 0;
            pncPalette[num++] = Main.SOF_PACKAGE_IDENTIFICATOR;   // DIRECTION LEN DATA CRC LEN

            pncPalette[num++] = 0x01;
            // Копируем секции в нашу сигнатуру      
            Array.Copy(tempSection.signOutputSection, 0, pncPalette, num, tempSection.signOutputSection.Length);
            num += tempSection.signOutputSection.Length;

            // Подсчитываем контрольную сумму секций
            crc32 crc_32 = new crc32();
            // The outer CRC covers the framing and the section, with its own last 4 bytes still
            // zero.
            bytesLength = crc_32.ComputeChecksumBytes(pncPalette);

            // Внедряем crc секции
            Array.Copy(bytesLength, 0, pncPalette, (pncPalette.Length - 4), bytesLength.Length);

            return pncPalette;
        }

        /// <summary>
        /// Same framing as packPalette, but tagged with the Themes section id.
        /// </summary>
        public Byte[] packTheme(byte[] thm)
        {
            Byte[] pncTheme = null;
            int num;

            // Буфер
            tempSection.signOutputSection = new Byte[thm.Length + 1 + 4 + 4];

            // Длина раздела (сигнатуры) | размер подпрофилей
            tempSection.length = (UInt32)thm.Length;

            // Переводим длину раздела в байты
            Byte[] bytesLength = BitConverter.GetBytes(tempSection.length);

            // Внедряем длину раздела в буфер
            Array.Copy(bytesLength, 0, tempSection.signOutputSection, 1, bytesLength.Length);

            // Внедряем тело сингатуры в буфер
            Array.Copy(thm, 0, tempSection.signOutputSection, 5, thm.Length);  // thm to tempSection

            // Внедряем ID сигнатуры в буфер
            tempSection.signOutputSection[0] = Convert.ToByte(Main.SectionType.Themes);

            // Подсчитываем контрольную сумму буфера
            crc32 crc32gen = new crc32();
            tempSection.crc = crc32gen.ComputeChecksumBytes(tempSection.signOutputSection);

            //Внедряем crc буфера
            Array.Copy(tempSection.crc, 0, tempSection.signOutputSection, (tempSection.signOutputSection.Length - 4), tempSection.crc.Length);

            pncTheme = new Byte[6 + tempSection.signOutputSection.Length];

            num = 0;
            pncTheme[num++] = Main.SOF_PACKAGE_IDENTIFICATOR;   // DIRECTION LEN DATA CRC LEN

            pncTheme[num++] = 0x01;
            // Копируем секции в нашу сигнатуру      
            Array.Copy(tempSection.signOutputSection, 0, pncTheme, num, tempSection.signOutputSection.Length);
            num += tempSection.signOutputSection.Length;

            // Подсчитываем контрольную сумму секций
            crc32 crc_32 = new crc32();
            bytesLength = crc_32.ComputeChecksumBytes(pncTheme);

            // Внедряем crc секции
            Array.Copy(bytesLength, 0, pncTheme, (pncTheme.Length - 4), bytesLength.Length);

            return pncTheme;
        }

        /// <summary>
        /// Expects the Palettes section to hold five records, each 98 palette bytes followed by 2
        /// bytes, in which bit 0 of the first is the active flag. Five records need 500 bytes. A
        /// missing section throws KeyNotFoundException.
        /// </summary>
        public Dictionary<int, Palette> getPalettes()
        {
            Byte[] bytesPalettes = sections[Main.SectionType.Palettes];
            Dictionary<int, Palette> PalettesNew = new Dictionary<int, Palette>();

            byte[] onePaletteRaw = new byte[Palette.SIZE_PLT];
            Palette newPalette;
            int i = 0;
            for (int j = 0; j < 5; j++)
            {
                Array.Copy(bytesPalettes, i, onePaletteRaw, 0, Palette.SIZE_PLT);

                i += Palette.SIZE_PLT;

                newPalette = new Palette(onePaletteRaw);
                newPalette.isActive = Convert.ToBoolean((bytesPalettes[i++]) & 1);
                i++;

                // Slots 0 to 2 always get the preset names, whatever name is stored. User slots
                // fall back to the default name when none is stored.
                switch (j)
                {
                    case 0:
                        newPalette.nameOfPalette = "Стандартная";
                        break;
                    case 1:
                        newPalette.nameOfPalette = "Чёрно-белая";
                        break;
                    case 2:
                        newPalette.nameOfPalette = "Бело-чёрная";
                        break;
                    default:
                        newPalette.nameOfPalette = (newPalette.nameOfPalette == "") ? "Пользовательская" : newPalette.nameOfPalette;
                        break;
                }
                PalettesNew.Add(j, newPalette);
            }

            return PalettesNew;

        }

        /// <summary>
        /// Same record layout as getPalettes, but with 64-byte themes followed by 2 flag bytes, so
        /// five records need 330 bytes.
        /// </summary>
        public Dictionary<int, Themes> getThemes()
        {
            Byte[] bytesThemes = sections[Main.SectionType.Themes];
            Dictionary<int, Themes> ThemesNew = new Dictionary<int, Themes>();

            byte[] oneThemeRaw = new byte[Themes.SIZE_THM];
            Themes newThemes;
            int i = 0;
            for (int j = 0; j < 5; j++)
            {
                Array.Copy(bytesThemes, i, oneThemeRaw, 0, Themes.SIZE_THM);

                i += Themes.SIZE_THM;

                newThemes = new Themes(oneThemeRaw);
                newThemes.isActive = Convert.ToBoolean((bytesThemes[i++]) & 1);
                i++;

                switch (j)
                {
                    case 0:
                        newThemes.nameOfTheme = "Стандартная";
                        break;
                    case 1:
                        newThemes.nameOfTheme = "Чёрно-белая";
                        break;
                    case 2:
                        newThemes.nameOfTheme = "Бело-чёрная";
                        break;
                    default:
                        newThemes.nameOfTheme = (newThemes.nameOfTheme == "") ? "Пользовательская" : newThemes.nameOfTheme;
                        break;
                }
                ThemesNew.Add(j, newThemes);
            }

            return ThemesNew;

        }
    }
}
