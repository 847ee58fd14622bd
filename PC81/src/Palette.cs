/*
 * Holds one colour palette as a fixed 98-byte record and maps an amplitude and a speed value to a
 * screen colour. A palette is built from one of the built-in presets chosen by number, or from raw
 * bytes read in a fixed field order. export writes that same order back, so the byte constructor
 * and export must stay in step. The record has six breakpoint entries of eight bytes, five
 * four-byte colours and a 30-byte name. getColor interpolates two colours between neighbouring
 * breakpoints, one for amplitude and one for speed, and blends them.
 */
using System;
using System.Drawing;
using System.Text;

namespace PC81
{
    class Palette
    {
        /// <summary>
        /// One breakpoint of the palette curve. getColor uses a as the amplitude threshold with
        /// colour rv, gv, bv, and a1 as the speed threshold with colour rv2, gv2, bv2,
        /// interpolating between entry i and entry i + 1.
        /// </summary>
        public struct Palette_interval_t
        {
            public byte a;    //старший байт амплитуды
            public byte rv;   //red
            public byte gv;   //green
            public byte bv;   //blue
            public byte rv2;   //red
            public byte gv2;  //green
            public byte bv2;  //blue
            public byte a1;   //младший байт амплитуды
        };
        public struct rgb_t
        {
            //4 байта цвет, применяются только первые 3 байта (r,g,b)
            public byte r;    //red
            public byte g;    //green
            public byte b;    //blue
            public byte reserve;
        };
        /// <summary>
        /// In-memory form of the record. The arrays stay null until a constructor allocates them
        /// with lengths 6, 2 and 30, which the byte layout and export rely on.
        /// </summary>
        public struct Palette_t
        {
            public Palette_interval_t[] interval;    //6 палитр амплитуд
            public rgb_t fontDepthColor;            //Цвет шрифта толщины
            public rgb_t fontBackColor;              //Цвет шрифта тона
            public rgb_t scaleColor;                //Цвет делений шкалы
            public rgb_t[] reserve;
            public Byte[] name;
        };
        /// <summary>
        /// Bytes per record: 6 x 8 interval bytes plus 5 x 4 colour bytes give 68, and 30 name
        /// bytes bring it to 98. PncObject.getPalettes steps through stored palettes by this size,
        /// with two more bytes after each.
        /// </summary>
        public const int SIZE_PLT = 98;
        public Palette.Palette_t plt;
        /// <summary>
        /// Not part of the 98-byte record: export leaves it out, and PncObject.getPalettes sets it
        /// from the byte that follows each stored record.
        /// </summary>
        public bool isActive = false;
        /// <summary>
        /// Display name; export stores it in the 30 name bytes as UTF-8.
        /// </summary>
        public string nameOfPalette = "";


        /// <summary>
        /// The arrays are allocated first because the Create methods write into them. Numbers 0, 1
        /// and 2 pick the three presets and mark them active. Numbers 3 and 4 get the classic curve
        /// with a user name and stay inactive. Any other number leaves every breakpoint and colour
        /// zero, the name empty and the palette inactive.
        /// </summary>
        public Palette(int numPlt)
        {
            plt.interval = new Palette_interval_t[6];
            plt.reserve = new rgb_t[2];
            plt.name = new Byte[30];
            switch (numPlt)
            {
                case 0:
                    CreateClassic();
                    isActive = true;
                    break;
                case 1:
                    CreateBW();
                    isActive = true;
                    break;
                case 2:
                    CreateWB();
                    isActive = true;
                    break;
                case 3:
                case 4:
                    CreateClassic();
                    nameOfPalette = "Пользовательская";
                    isActive = false;
                    break;
            }
        }

        // Создание палитры по набору байтов
        // На вход подается массив информации о палитре
        // На выход возвращается палитра для выбранного цвета
        // Прим.: rawPlt - набор байт
        public Palette(byte[] rawPlt)
        {
            // Same sizes as in the preset constructor, so the fixed read sequence below fills
            // every slot.
            plt.interval = new Palette_interval_t[6];
            plt.reserve = new rgb_t[2];
            plt.name = new Byte[30];
            // Read cursor. Each field takes exactly one byte, in the order export writes them, and
            // the cursor reaches 68 before the name. rawPlt needs at least 69 bytes, and 98 when a
            // name is present, or the reads throw.
            int indnum = 0;


            for (int i = 0; i < plt.interval.Length; i++)              //Изменения цвета линии происходит глобально, в зависимости от амлитуды.
            {
                plt.interval[i].a = rawPlt[indnum++];
                plt.interval[i].rv = rawPlt[indnum++];
                plt.interval[i].gv = rawPlt[indnum++];
                plt.interval[i].bv = rawPlt[indnum++];
                plt.interval[i].rv2 = rawPlt[indnum++];
                plt.interval[i].gv2 = rawPlt[indnum++];
                plt.interval[i].bv2 = rawPlt[indnum++];
                plt.interval[i].a1 = rawPlt[indnum++];
            }
            // The three colours and the two reserve colours follow, four bytes each with their
            // reserve byte, at offsets 48 to 67.
            plt.fontDepthColor.r = rawPlt[indnum++];
            plt.fontDepthColor.g = rawPlt[indnum++];
            plt.fontDepthColor.b = rawPlt[indnum++];
            plt.fontDepthColor.reserve = rawPlt[indnum++];
            plt.fontBackColor.r = rawPlt[indnum++];
            plt.fontBackColor.g = rawPlt[indnum++];
            plt.fontBackColor.b = rawPlt[indnum++];
            plt.fontBackColor.reserve = rawPlt[indnum++];
            plt.scaleColor.r = rawPlt[indnum++];
            plt.scaleColor.g = rawPlt[indnum++];
            plt.scaleColor.b = rawPlt[indnum++];
            plt.scaleColor.reserve = rawPlt[indnum++];
            plt.reserve[0].r = rawPlt[indnum++];
            plt.reserve[0].g = rawPlt[indnum++];
            plt.reserve[0].b = rawPlt[indnum++];
            plt.reserve[0].reserve = rawPlt[indnum++];
            plt.reserve[1].r = rawPlt[indnum++];
            plt.reserve[1].g = rawPlt[indnum++];
            plt.reserve[1].b = rawPlt[indnum++];
            plt.reserve[1].reserve = rawPlt[indnum++];

            // Offset 68 is the first name byte. A zero there means no name. Otherwise all 30 bytes
            // are decoded and the zero padding after a shorter name is dropped.
            if (rawPlt[indnum] != 0)
            {
                byte[] ar = new byte[30];
                Array.Copy(rawPlt, indnum, ar, 0, ar.Length);
                nameOfPalette = Encoding.UTF8.GetString(ar).TrimEnd('\0');
            }
            else
            {
                nameOfPalette = "";
            }
        }

        /// <summary>
        /// Amplitude picks a colour on the a breakpoints and speed picks one on the a1 breakpoints.
        /// The speed colour is then added with a weight that falls as amplitude rises. A component
        /// stays 0 when no segment contains its value, for example a negative input when the first
        /// breakpoint is 0.
        /// </summary>
        public Color getColor(int amplitude, int speed, bool UnderDepth)
        {
            int amplitudeR = 0, amplitudeG = 0, amplitudeB = 0;
            int speedR = 0, speedG = 0, speedB = 0;
            int red = 0, green = 0, blue = 0;

            // Speed counts double before the cap, so 150 becomes 300 and is then capped to 254.
            if (UnderDepth == true)
                speed *= 2;

            // Capping at 254 keeps the value below a last breakpoint of 255, so with the presets
            // the top values still fall into the last segment. There is no lower clamp.
            if (amplitude > 254) amplitude = 254;
            if (speed > 254) speed = 254;

            // Walks the five segments between the six breakpoints. If the breakpoints are out of
            // order and several segments match, the last match wins.
            for (byte i = 0; i < 5; i++)
            {
                // The half-open test a[i] <= amplitude < a[i+1] can only pass when a[i+1] > a[i].
                // The division below therefore always has a positive width, and a zero-width
                // segment such as 79 to 79 never matches.
                if ((amplitude >= plt.interval[i].a) && (amplitude < plt.interval[i + 1].a))
                {
                    // Linear interpolation anchored at the right breakpoint: the offset (amplitude
                    // - a[i+1]) is zero or negative, and integer division truncates toward zero.
                    // Classic palette, amplitude 75 in 50..100: red (50 - 0) * (75 - 100) / 50 +
                    // 50 = 25, green (250 - 0) * -25 / 50 + 250 = 125, blue (250 - 200) * -25 / 50
                    // + 250 = 225.
                    amplitudeR = ((plt.interval[i + 1].rv - plt.interval[i].rv)
                                      * (amplitude - plt.interval[i + 1].a)
                                      / (plt.interval[i + 1].a - plt.interval[i].a)
                                      + plt.interval[i + 1].rv);

                    amplitudeG = ((plt.interval[i + 1].gv - plt.interval[i].gv)
                                      * (amplitude - plt.interval[i + 1].a)
                                      / (plt.interval[i + 1].a - plt.interval[i].a)
                                      + plt.interval[i + 1].gv);

                    amplitudeB = ((plt.interval[i + 1].bv - plt.interval[i].bv)
                                      * (amplitude - plt.interval[i + 1].a)
                                      / (plt.interval[i + 1].a - plt.interval[i].a)
                                      + plt.interval[i + 1].bv);

                }

                // Same test and interpolation for speed, using the a1 breakpoints and the second
                // colour set.
                if ((speed >= plt.interval[i].a1) && (speed < plt.interval[i + 1].a1))
                {
                    speedR = ((plt.interval[i + 1].rv2 - plt.interval[i].rv2)
                                  * (speed - plt.interval[i + 1].a1)
                                  / (plt.interval[i + 1].a1 - plt.interval[i].a1)
                                  + plt.interval[i + 1].rv2);

                    speedG = ((plt.interval[i + 1].gv2 - plt.interval[i].gv2)
                                   * (speed - plt.interval[i + 1].a1)
                                   / (plt.interval[i + 1].a1 - plt.interval[i].a1)
                                   + plt.interval[i + 1].gv2);

                    speedB = ((plt.interval[i + 1].bv2 - plt.interval[i].bv2)
                                  * (speed - plt.interval[i + 1].a1)
                                  / (plt.interval[i + 1].a1 - plt.interval[i].a1)
                                  + plt.interval[i + 1].bv2);
                }
            }
            // Multiplication binds tighter than >>, so the speed colour is scaled by (254 -
            // amplitude) / 256. At amplitude 254 it adds nothing. A speed component of 100 at
            // amplitude 75 adds 100 * 179 >> 8 = 69.
            red = amplitudeR + (speedR * (254 - amplitude) >> 8);
            green = amplitudeG + (speedG * (254 - amplitude) >> 8);
            blue = amplitudeB + (speedB * (254 - amplitude) >> 8);

            // The sum can pass 255 when both colours are bright, and Color.FromArgb throws for
            // components outside 0..255, hence the clamps on both sides.
            if (red < 0)
                red = 0;
            if (green < 0)
                green = 0;
            if (blue < 0)
                blue = 0;

            if (red > 255)
                red = 255;
            if (green > 255)
                green = 255;
            if (blue > 255)
                blue = 255;

            return (Color.FromArgb(red, green, blue));

        }

        //Экспорт палитры в массив байтов
        public byte[] export()
        {
            // Writes in exactly the byte constructor's read order; any byte not written stays
            // zero.
            byte[] ret = new byte[SIZE_PLT];
            byte[] nameBytes = new byte[30];
            Int32 indnum = 0;

            for (int i = 0; i < plt.interval.Length; i++)              //Изменения цвета линии происходит глобально, в зависимости от амлитуды.
            {
                ret[indnum++] = plt.interval[i].a;
                ret[indnum++] = plt.interval[i].rv;
                ret[indnum++] = plt.interval[i].gv;
                ret[indnum++] = plt.interval[i].bv;
                ret[indnum++] = plt.interval[i].rv2;
                ret[indnum++] = plt.interval[i].gv2;
                ret[indnum++] = plt.interval[i].bv2;
                ret[indnum++] = plt.interval[i].a1;
            }
            ret[indnum++] = plt.fontDepthColor.r;
            ret[indnum++] = plt.fontDepthColor.g;
            ret[indnum++] = plt.fontDepthColor.b;
            ret[indnum++] = plt.fontDepthColor.reserve;
            ret[indnum++] = plt.fontBackColor.r;
            ret[indnum++] = plt.fontBackColor.g;
            ret[indnum++] = plt.fontBackColor.b;
            ret[indnum++] = plt.fontBackColor.reserve;
            ret[indnum++] = plt.scaleColor.r;
            ret[indnum++] = plt.scaleColor.g;
            ret[indnum++] = plt.scaleColor.b;
            ret[indnum++] = plt.scaleColor.reserve;
            ret[indnum++] = plt.reserve[0].r;
            ret[indnum++] = plt.reserve[0].g;
            ret[indnum++] = plt.reserve[0].b;
            ret[indnum++] = plt.reserve[0].reserve;
            ret[indnum++] = plt.reserve[1].r;
            ret[indnum++] = plt.reserve[1].g;
            ret[indnum++] = plt.reserve[1].b;
            ret[indnum++] = plt.reserve[1].reserve;


            // A null name gives 30 zero bytes, which the byte constructor reads back as an empty
            // name.
            if (this.nameOfPalette != null)
            {
                Byte[] stringBytes = Encoding.UTF8.GetBytes(this.nameOfPalette);

                // Up to 29 UTF-8 bytes fit and leave room for a terminating zero. An empty name
                // puts a zero in the first name byte.
                if (stringBytes.Length <= nameBytes.Length - 1)
                {
                    Array.Copy(stringBytes, 0, nameBytes, 0, stringBytes.Length);
                    nameBytes[stringBytes.Length] = 0;
                }
                else
                {
                    // A longer name is cut to at most 28 bytes, then "." and a final zero are
                    // added. The cut steps back to the start of a UTF-8 character.
                    Byte[] dotBytes = Encoding.UTF8.GetBytes(".");
                    int cut = nameBytes.Length - 1 - dotBytes.Length;
                    // A continuation byte has 10 as its top two bits. Example: 20 two-byte
                    // Cyrillic letters make 40 bytes, and byte 28 is a lead byte, so cut stays 28.
                    // That keeps 14 letters, puts '.' at 28 and zero at 29.
                    while ((stringBytes[cut] & 0xC0) == 0x80)
                    {
                        cut--;
                    }

                    Array.Copy(stringBytes, 0, nameBytes, 0, cut);
                    Array.Copy(dotBytes, 0, nameBytes, cut, dotBytes.Length);
                    nameBytes[nameBytes.Length - 1] = 0;
                }
            }
            else
            {
                for (int i = 0; i < nameBytes.Length; i++)
                {
                    nameBytes[i] = 0;
                }
            }

            // The name starts at offset 68 and fills the record up to SIZE_PLT.
            Array.Copy(nameBytes, 0, ret, indnum, nameBytes.Length);

            return ret;
        }

        /// <summary>
        /// Classic preset on breakpoints 0, 50, 100, 150, 200 and 255 for both amplitude and speed.
        /// The reserve colours and each colour's reserve byte stay zero.
        /// </summary>
        private void CreateClassic()
        {

            plt.interval[0].a = 0;
            plt.interval[0].a1 = 0;
            plt.interval[0].rv = 0x0;
            plt.interval[0].gv = 0x0;
            plt.interval[0].bv = 0x0;
            plt.interval[0].rv2 = 0x0;
            plt.interval[0].gv2 = 0x0;
            plt.interval[0].bv2 = 0x0;
            plt.interval[1].a = 50;
            plt.interval[1].a1 = 50;
            plt.interval[1].rv = 0x0;
            plt.interval[1].gv = 0x0;
            plt.interval[1].bv = 0xc8;
            plt.interval[1].rv2 = 0x0;
            plt.interval[1].gv2 = 0x0;
            plt.interval[1].bv2 = 0x0;
            plt.interval[2].a = 100;
            plt.interval[2].a1 = 100;
            plt.interval[2].rv = 0x32;
            plt.interval[2].gv = 0xfa;
            plt.interval[2].bv = 0xfa;
            plt.interval[2].rv2 = 0x64;
            plt.interval[2].gv2 = 0x0;
            plt.interval[2].bv2 = 0x0;
            plt.interval[3].a = 150;
            plt.interval[3].a1 = 150;
            plt.interval[3].rv = 0x32;
            plt.interval[3].gv = 0xc8;
            plt.interval[3].bv = 0x64;
            plt.interval[3].rv2 = 0x0;
            plt.interval[3].gv2 = 0xc8;
            plt.interval[3].bv2 = 0x0;
            plt.interval[4].a = 200;
            plt.interval[4].a1 = 200;
            plt.interval[4].rv = 0xfa;
            plt.interval[4].gv = 0x32;
            plt.interval[4].bv = 0x32;
            plt.interval[4].rv2 = 0x0;
            plt.interval[4].gv2 = 0x0;
            plt.interval[4].bv2 = 0xc8;
            plt.interval[5].a = 255;
            plt.interval[5].a1 = 255;
            plt.interval[5].rv = 0xfa;
            plt.interval[5].gv = 0xfa;
            plt.interval[5].bv = 0x00;
            plt.interval[5].rv2 = 0xc8;
            plt.interval[5].gv2 = 0x0;
            plt.interval[5].bv2 = 0x0;
            plt.scaleColor.r = 0xff;
            plt.scaleColor.g = 0xff;
            plt.scaleColor.b = 0x00;
            plt.fontBackColor.r = 0x00;
            plt.fontBackColor.g = 0x00;
            plt.fontBackColor.b = 0x00;
            plt.fontDepthColor.r = 0xa0;
            plt.fontDepthColor.g = 0xff;
            plt.fontDepthColor.b = 0x10;

            nameOfPalette = "Стандартная";
        }

        /// <summary>
        /// Breakpoints 0, 21, 52, 79, 79, 255. Amplitude goes from black at 0 through grey 192 at
        /// 21 to white from 52 up. Speed colours run 0, 0, 192 and then 255. The repeated 79 forms
        /// a zero-width segment that getColor never selects.
        /// </summary>
        private void CreateBW()
        {
            plt.interval[0].a = 0;
            plt.interval[0].a1 = 0;
            plt.interval[0].bv = 0;
            plt.interval[0].bv2 = 0;
            plt.interval[0].gv = 0;
            plt.interval[0].gv2 = 0;
            plt.interval[0].rv = 0;
            plt.interval[0].rv2 = 0;
            plt.interval[1].a = 21;
            plt.interval[1].a1 = 21;
            plt.interval[1].bv = 192;
            plt.interval[1].bv2 = 0;
            plt.interval[1].gv = 192;
            plt.interval[1].gv2 = 0;
            plt.interval[1].rv = 192;
            plt.interval[1].rv2 = 0;
            plt.interval[2].a = 52;
            plt.interval[2].a1 = 52;
            plt.interval[2].bv = 255;
            plt.interval[2].bv2 = 192;
            plt.interval[2].gv = 255;
            plt.interval[2].gv2 = 192;
            plt.interval[2].rv = 255;
            plt.interval[2].rv2 = 192;
            plt.interval[3].a = 79;
            plt.interval[3].a1 = 79;
            plt.interval[3].bv = 255;
            plt.interval[3].bv2 = 255;
            plt.interval[3].gv = 255;
            plt.interval[3].gv2 = 255;
            plt.interval[3].rv = 255;
            plt.interval[3].rv2 = 255;
            plt.interval[4].a = 79;
            plt.interval[4].a1 = 79;
            plt.interval[4].bv = 255;
            plt.interval[4].bv2 = 255;
            plt.interval[4].gv = 255;
            plt.interval[4].gv2 = 255;
            plt.interval[4].rv = 255;
            plt.interval[4].rv2 = 255;
            plt.interval[5].a = 255;
            plt.interval[5].a1 = 255;
            plt.interval[5].bv = 255;
            plt.interval[5].bv2 = 255;
            plt.interval[5].gv = 255;
            plt.interval[5].gv2 = 255;
            plt.interval[5].rv = 255;
            plt.interval[5].rv2 = 255;
            plt.scaleColor.r = 255;
            plt.scaleColor.g = 255;
            plt.scaleColor.b = 255;
            plt.fontDepthColor.r = 255;
            plt.fontDepthColor.g = 255;
            plt.fontDepthColor.b = 255;
            plt.fontBackColor.r = 0;
            plt.fontBackColor.g = 0;
            plt.fontBackColor.b = 0;
            nameOfPalette = "Чёрно-белая";
        }
        /// <summary>
        /// Inverse of the black-and-white preset on the same breakpoints: amplitude goes from white
        /// at 0 through 63 at 21 to black from 52 up. Scale and depth text are black on a white
        /// back colour.
        /// </summary>
        private void CreateWB()
        {
            plt.interval[0].a = 0;
            plt.interval[0].a1 = 0;
            plt.interval[0].bv = 255;
            plt.interval[0].bv2 = 255;
            plt.interval[0].gv = 255;
            plt.interval[0].gv2 = 255;
            plt.interval[0].rv = 255;
            plt.interval[0].rv2 = 255;
            plt.interval[1].a = 21;
            plt.interval[1].a1 = 21;
            plt.interval[1].bv = 63;
            plt.interval[1].bv2 = 255;
            plt.interval[1].gv = 63;
            plt.interval[1].gv2 = 255;
            plt.interval[1].rv = 63;
            plt.interval[1].rv2 = 255;
            plt.interval[2].a = 52;
            plt.interval[2].a1 = 52;
            plt.interval[2].bv = 0;
            plt.interval[2].bv2 = 63;
            plt.interval[2].gv = 0;
            plt.interval[2].gv2 = 63;
            plt.interval[2].rv = 0;
            plt.interval[2].rv2 = 63;
            plt.interval[3].a = 79;
            plt.interval[3].a1 = 79;
            plt.interval[3].bv = 0;
            plt.interval[3].bv2 = 0;
            plt.interval[3].gv = 0;
            plt.interval[3].gv2 = 0;
            plt.interval[3].rv = 0;
            plt.interval[3].rv2 = 0;
            plt.interval[4].a = 79;
            plt.interval[4].a1 = 79;
            plt.interval[4].bv = 0;
            plt.interval[4].bv2 = 0;
            plt.interval[4].gv = 0;
            plt.interval[4].gv2 = 0;
            plt.interval[4].rv = 0;
            plt.interval[4].rv2 = 0;
            plt.interval[5].a = 255;
            plt.interval[5].a1 = 255;
            plt.interval[5].bv = 0;
            plt.interval[5].bv2 = 0;
            plt.interval[5].gv = 0;
            plt.interval[5].gv2 = 0;
            plt.interval[5].rv = 0;
            plt.interval[5].rv2 = 0;
            plt.scaleColor.r = 0;
            plt.scaleColor.g = 0;
            plt.scaleColor.b = 0;
            plt.fontDepthColor.r = 0;
            plt.fontDepthColor.g = 0;
            plt.fontDepthColor.b = 0;
            plt.fontBackColor.r = 255;
            plt.fontBackColor.g = 255;
            plt.fontBackColor.b = 255;
            nameOfPalette = "Бело-чёрная";
        }
    }
}
