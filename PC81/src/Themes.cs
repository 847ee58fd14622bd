/*
 * Holds a color theme made of seven RGB colors and a name, and converts it to and from a fixed
 * 64-byte layout. An instance is built either from a preset number, where private helpers fill in
 * the colors, or from a raw byte array that is read in the same order export writes it. Each color
 * takes four bytes (r, g, b, then a spare byte), so the colors fill bytes 0–31 and the name starts
 * at byte 32. Only the numbered constructor sets isActive; the raw constructor leaves it false.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace PC81
{
    class Themes
    {
        /// <summary>
        /// Field order matches the byte order of export, and the reserve color is the eighth 4-byte
        /// slot.
        /// </summary>
        public struct Theme_t
        {
            public rgb_t BackColor;
            public rgb_t ForeColor;
            public rgb_t BorderColor;
            public rgb_t FocusBackColorUp;
            public rgb_t FocusBackColorDown;
            public rgb_t FocusFontColor;
            public rgb_t FocusBorderColor;
            public rgb_t reserve;
            /// <summary>
            /// Both constructors allocate 32 bytes here, but the name text itself is kept in
            /// nameOfTheme.
            /// </summary>
            public byte[] name;
        };
        /// <summary>
        /// Four bytes per color, so each one maps onto one 4-byte slot; reserve is exported but
        /// skipped on import.
        /// </summary>
        public struct rgb_t
        {
            public byte r;
            public byte g;
            public byte b;
            public byte reserve;
        }

        public Theme_t thm;
        public string nameOfTheme = "";
        /// <summary>
        /// Length of the export buffer: 32 color bytes, then 30 name bytes, with the last two bytes
        /// left zero.
        /// </summary>
        public const int SIZE_THM = 64;
        public bool isActive;

        /// <summary>
        /// Numbers 0–2 give active presets and 3–4 give inactive user slots; any other number
        /// leaves every color at zero, the name empty and isActive false.
        /// </summary>
        public Themes(int numThm)
        {
            thm.name = new byte[32];
            switch (numThm)
            {
                case 0:
                    CreateClassic();
                    nameOfTheme = "Стандартная";
                    isActive = true;
                    break;

                case 1:
                    CreateBW();
                    nameOfTheme = "Чёрно-белая";
                    isActive = true;
                    break;

                case 2:
                    CreateWB();
                    nameOfTheme = "Бело-чёрная";
                    isActive = true;
                    break;

                // User slots start from the classic colors and stay inactive until something else
                // changes them.
                case 3:
                case 4:
                    CreateClassic();
                    nameOfTheme = "Пользовательская";
                    isActive = false;
                    break;
            }
        }
        /// <summary>
        /// Needs at least 33 bytes, and 64 when byte 32 is non-zero. The spare byte of each color
        /// and the whole reserve color are skipped, so they stay zero.
        /// </summary>
        public Themes(byte[] rawThm)
        {
            thm.name = new byte[32];
            int i = 0;
            thm.BackColor.r = rawThm[i++];
            thm.BackColor.g = rawThm[i++];
            thm.BackColor.b = rawThm[i++];
            // Skips the spare byte of each color, which sits at offsets 3, 7, 11 and so on.
            i++;
            thm.ForeColor.r = rawThm[i++];
            thm.ForeColor.g = rawThm[i++];
            thm.ForeColor.b = rawThm[i++];
            i++;
            thm.BorderColor.r = rawThm[i++];
            thm.BorderColor.g = rawThm[i++];
            thm.BorderColor.b = rawThm[i++];
            i++;
            thm.FocusBackColorUp.r = rawThm[i++];
            thm.FocusBackColorUp.g = rawThm[i++];
            thm.FocusBackColorUp.b = rawThm[i++];
            i++;
            thm.FocusBackColorDown.r = rawThm[i++];
            thm.FocusBackColorDown.g = rawThm[i++];
            thm.FocusBackColorDown.b = rawThm[i++];
            i++;
            thm.FocusFontColor.r = rawThm[i++];
            thm.FocusFontColor.g = rawThm[i++];
            thm.FocusFontColor.b = rawThm[i++];
            i++;
            thm.FocusBorderColor.r = rawThm[i++];
            thm.FocusBorderColor.g = rawThm[i++];
            thm.FocusBorderColor.b = rawThm[i++];
            i++;
            // After FocusBorderColor i is 28; adding 4 skips the reserve color, so the name is
            // read from offset 32.
            i += 4;
            // A zero first name byte means an empty name; otherwise 32 bytes from offset 32 are
            // decoded.
            if (rawThm[i] != 0)
            {
                byte[] str = new byte[32];
                Array.Copy(rawThm, i, str, 0, str.Length);
                // All 32 bytes are decoded and the zero padding after the name is dropped.
                nameOfTheme = Encoding.UTF8.GetString(str).TrimEnd('\0');
            }
            else
                nameOfTheme = "";
        }
        /// <summary>
        /// Classic colors, which are also the starting point for user slots 3 and 4.
        /// </summary>
        private void CreateClassic()
        {
            thm.BackColor.r = 15;
            thm.BackColor.g = 15;
            thm.BackColor.b = 15;

            thm.ForeColor.r = 255;
            thm.ForeColor.g = 165;
            thm.ForeColor.b = 0;

            thm.BorderColor.r = 0;
            thm.BorderColor.g = 0;
            thm.BorderColor.b = 0;

            thm.FocusBackColorUp.r = 192;
            thm.FocusBackColorUp.g = 192;
            thm.FocusBackColorUp.b = 192;

            thm.FocusBackColorDown.r = 255;
            thm.FocusBackColorDown.g = 255;
            thm.FocusBackColorDown.b = 0;

            thm.FocusFontColor.r = 128;
            thm.FocusFontColor.g = 0;
            thm.FocusFontColor.b = 128;

            thm.FocusBorderColor.r = 255;
            thm.FocusBorderColor.g = 255;
            thm.FocusBorderColor.b = 0;
        }
        private void CreateBW()
        {
            thm.BackColor.r = 0;
            thm.BackColor.g = 0;
            thm.BackColor.b = 0;

            thm.ForeColor.r = 255;
            thm.ForeColor.g = 255;
            thm.ForeColor.b = 255;

            thm.BorderColor.r = 255;
            thm.BorderColor.g = 255;
            thm.BorderColor.b = 255;

            thm.FocusBackColorUp.r = 255;
            thm.FocusBackColorUp.g = 255;
            thm.FocusBackColorUp.b = 255;

            thm.FocusBackColorDown.r = 0;
            thm.FocusBackColorDown.g = 0;
            thm.FocusBackColorDown.b = 0;

            thm.FocusFontColor.r = 255;
            thm.FocusFontColor.g = 255;
            thm.FocusFontColor.b = 255;

            thm.FocusBorderColor.r = 0;
            thm.FocusBorderColor.g = 0;
            thm.FocusBorderColor.b = 0;
        }
        private void CreateWB()
        {
            thm.BackColor.r = 255;
            thm.BackColor.g = 255;
            thm.BackColor.b = 255;

            thm.ForeColor.r = 0;
            thm.ForeColor.g = 0;
            thm.ForeColor.b = 0;

            thm.BorderColor.r = 180;
            thm.BorderColor.g = 180;
            thm.BorderColor.b = 180;

            thm.FocusBackColorUp.r = 0;
            thm.FocusBackColorUp.g = 0;
            thm.FocusBackColorUp.b = 0;

            thm.FocusBackColorDown.r = 255;
            thm.FocusBackColorDown.g = 255;
            thm.FocusBackColorDown.b = 255;

            thm.FocusFontColor.r = 0;
            thm.FocusFontColor.g = 0;
            thm.FocusFontColor.b = 0;

            thm.FocusBorderColor.r = 0;
            thm.FocusBorderColor.g = 0;
            thm.FocusBorderColor.b = 0;
        }

        /// <summary>
        /// Writes all eight colors, reserve included, as four bytes each into bytes 0–31, then the
        /// name buffer at offset 32, matching what the raw constructor reads.
        /// </summary>
        public byte[] export()
        {
            byte[] _bufArr = new byte[SIZE_THM];
            int i = 0;
            
            _bufArr[i++] = thm.BackColor.r;
            _bufArr[i++] = thm.BackColor.g;
            _bufArr[i++] = thm.BackColor.b;
            _bufArr[i++] = thm.BackColor.reserve;

            _bufArr[i++] = thm.ForeColor.r;
            _bufArr[i++] = thm.ForeColor.g;
            _bufArr[i++] = thm.ForeColor.b;
            _bufArr[i++] = thm.ForeColor.reserve;

            _bufArr[i++] = thm.BorderColor.r;
            _bufArr[i++] = thm.BorderColor.g;
            _bufArr[i++] = thm.BorderColor.b;
            _bufArr[i++] = thm.BorderColor.reserve;

            _bufArr[i++] = thm.FocusBackColorUp.r;
            _bufArr[i++] = thm.FocusBackColorUp.g;
            _bufArr[i++] = thm.FocusBackColorUp.b;
            _bufArr[i++] = thm.FocusBackColorUp.reserve;

            _bufArr[i++] = thm.FocusBackColorDown.r;
            _bufArr[i++] = thm.FocusBackColorDown.g;
            _bufArr[i++] = thm.FocusBackColorDown.b;
            _bufArr[i++] = thm.FocusBackColorDown.reserve;

            _bufArr[i++] = thm.FocusFontColor.r;
            _bufArr[i++] = thm.FocusFontColor.g;
            _bufArr[i++] = thm.FocusFontColor.b;
            _bufArr[i++] = thm.FocusFontColor.reserve;

            _bufArr[i++] = thm.FocusBorderColor.r;
            _bufArr[i++] = thm.FocusBorderColor.g;
            _bufArr[i++] = thm.FocusBorderColor.b;
            _bufArr[i++] = thm.FocusBorderColor.reserve;

            _bufArr[i++] = thm.reserve.r;
            _bufArr[i++] = thm.reserve.g;
            _bufArr[i++] = thm.reserve.b;
            _bufArr[i++] = thm.reserve.reserve;

            /* Name */
            byte[] buf = new byte[30];
            // The name gets 30 bytes (offsets 32–61). A name of up to 29 UTF-8 bytes is copied
            // whole and followed by a zero; for example "Стандартная" is 11 two-byte letters,
            // which is 22 bytes and fits.
            if (nameOfTheme != null)
            {
                var str = Encoding.UTF8.GetBytes(nameOfTheme);
                if (str.Length <= buf.Length - 1)
                {
                    Array.Copy(str, buf, str.Length);
                    buf[str.Length] = 0;
                }
                else
                {
                    // Longer names become at most 28 bytes plus "." plus the terminator. Cyrillic
                    // letters take 2 UTF-8 bytes each, so the 16-letter "Пользовательская" (32
                    // bytes) keeps its first 14 letters.
                    var end = Encoding.UTF8.GetBytes(".");
                    // The cut steps back to the start of a UTF-8 character.
                    int cut = buf.Length - 1 - end.Length;
                    // cut starts at 28. While the byte there has the form 10xxxxxx it is a
                    // continuation byte, so the loop steps back to avoid splitting a character.
                    // Index 28 always exists, because this branch runs only for names longer than
                    // 29 bytes.
                    while ((str[cut] & 0xC0) == 0x80)
                    {
                        cut--;
                    }
                    // The first cut bytes are copied and "." goes at position cut. If cut stepped
                    // back, the bytes between the dot and index 29 remain zero.
                    Array.Copy(str, buf, cut);
                    Array.Copy(end, 0, buf, cut, end.Length);
                    buf[buf.Length - 1] = 0;
                }
            }
            else
            {
                // A null name exports as 30 zero bytes, which the raw constructor reads back as an
                // empty name.
                for (int j = 0; j < buf.Length; j++)
                {
                    buf[j] = 0;
                }
            }
            // i is 32 here, right after the reserve color's four bytes.
            Array.Copy(buf, 0, _bufArr, i, buf.Length);
            return _bufArr;
        }
    }
}
