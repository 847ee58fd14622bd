/*
 * Checks the palette and theme editors by setting one slot through their private controls, packing
 * a file and reopening it in a fresh window, then comparing each of the five slots' exported bytes
 * and active flags and the changed slot's name. Other tests read the packed palette file through
 * PncObject, feed the palette editor a file with no palettes and a corrupted one, and work through
 * Palette.getColor's interpolation, clamping and depth rule.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PC81;
using Xunit;

namespace Tests
{
    public class EditorTests
    {
        // Edits the chosen slot through the editor's own fields
        private static void edit(SlotEditor editor, int slot, string name, bool active, Dictionary<int, byte> bytes)
        {
            // The slot is selected first so the name, flag and values set next apply to it; fields
            // pairs each NumericUpDown with its byte index in the slot's export, and only indices
            // in bytes are changed.
            Ui.run(() =>
            {
                ((ListBox)Ui.get(editor, "slotList")).SelectedIndex = slot;
                ((TextBox)Ui.get(editor, "slotName")).Text = name;
                ((CheckBox)Ui.get(editor, "slotActive")).Checked = active;
                foreach (KeyValuePair<NumericUpDown, int> f in (List<KeyValuePair<NumericUpDown, int>>)Ui.get(editor, "fields"))
                {
                    if (bytes.ContainsKey(f.Value))
                    {
                        f.Key.Value = bytes[f.Value];
                    }
                }
            });
        }

        [Fact]
        public void paletteChangedAndSavedOpensAgainWithTheSameValues()
        {
            Editor editor = Ui.run(() => { Editor e = new Editor(); e.Show(); return e; });
            // With 8 bytes per interval, byte 8 is offset 0 of interval 1 (a), byte 9 offset 1
            // (rv) and byte 15 offset 7 (a1), as the asserts below read them; byte 57 becomes the
            // scale colour's green.
            edit(editor, 3, "Ночная", true, new Dictionary<int, byte>() { { 8, 40 }, { 9, 123 }, { 15, 45 }, { 57, 7 } });
            byte[] file = Ui.run(() => editor.packFile());

            // The file holds the five slots as getPalettes reads them
            PncObject pnc = new PncObject(file, Main.SectionType.Palettes);
            Assert.True(pnc.validFile);
            Dictionary<int, Palette> read = pnc.getPalettes();
            Assert.Equal(40, read[3].plt.interval[1].a);
            Assert.Equal(123, read[3].plt.interval[1].rv);
            Assert.Equal(45, read[3].plt.interval[1].a1);
            Assert.Equal(7, read[3].plt.scaleColor.g);

            Editor opened = Ui.run(() => { Editor e = new Editor(); e.Show(); e.openFile(file); return e; });
            // export() holds the name too, cut to its 30-byte field
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(editor.palettes[i].export(), opened.palettes[i].export());
                Assert.Equal(editor.palettes[i].isActive, opened.palettes[i].isActive);
            }
            Assert.Equal("Ночная", opened.palettes[3].nameOfPalette);
            Assert.True(opened.palettes[3].isActive);
            Assert.False(opened.palettes[4].isActive);
            Ui.run(() => { editor.Close(); opened.Close(); });
        }

        [Fact]
        public void fileWithoutPalettesOrCorruptedShowsMessageAndChangesNothing()
        {
            Editor editor = Ui.run(() => { Editor e = new Editor(); e.Show(); return e; });
            byte[][] before = editor.palettes.Select(p => p.export()).ToArray();
            // The first file is a theme file with no palette section; the second has a palette
            // section with one bit flipped at byte 100.
            byte[] themes = new PncObject().packTheme(new byte[330]);
            byte[] corrupted = new PncObject().packPalette(new byte[500]);
            corrupted[100] ^= 1;

            foreach (byte[] file in new[] { themes, corrupted })
            {
                // openFile does not return while its message box is open, so it is posted and the
                // box answered afterwards; the palettes must then match their exports from before.
                Ui.post(() => editor.openFile(file));
                Assert.Contains("В файле нет палитр.", Ui.answer(DialogResult.OK));
                Assert.Equal(before, editor.palettes.Select(p => p.export()).ToArray());
            }
            Ui.run(() => editor.Close());
        }

        [Fact]
        public void themeChangedAndSavedOpensAgainWithTheSameValues()
        {
            EditorMenu editor = Ui.run(() => { EditorMenu e = new EditorMenu(); e.Show(); return e; });
            // Byte 13 comes back as FocusBackColorUp's green and byte 26 as FocusBorderColor's
            // blue; byte 0 is set but not checked.
            edit(editor, 4, "Моя тема", true, new Dictionary<int, byte>() { { 0, 10 }, { 13, 20 }, { 26, 30 } });
            byte[] file = Ui.run(() => editor.packFile());

            EditorMenu opened = Ui.run(() => { EditorMenu e = new EditorMenu(); e.Show(); e.openFile(file); return e; });
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal(editor.themes[i].export(), opened.themes[i].export());
                Assert.Equal(editor.themes[i].isActive, opened.themes[i].isActive);
            }
            Assert.Equal("Моя тема", opened.themes[4].nameOfTheme);
            Assert.True(opened.themes[4].isActive);
            Assert.Equal(20, opened.themes[4].thm.FocusBackColorUp.g);
            Assert.Equal(30, opened.themes[4].thm.FocusBorderColor.b);
            Ui.run(() => { editor.Close(); opened.Close(); });
        }

        [Fact]
        public void getColorInterpolatesBetweenBreakpoints()
        {
            Palette classic = new Palette(0);
            // Blue runs 0 → 200 over amplitude 0 → 50; the speed colour is black below 50
            Assert.Equal(Color.FromArgb(0, 0, 100), classic.getColor(25, 0, false));
            // Speed red runs 0 → 100 over speed 50 → 100, weighted by (254 - amplitude) / 256
            Assert.Equal(Color.FromArgb(50 * 254 >> 8, 0, 0), classic.getColor(0, 75, false));
        }

        [Fact]
        public void getColorClampsInputsAndChannels()
        {
            Palette classic = new Palette(0);
            // 255 is taken as 254 and still falls in the last interval
            Assert.Equal(classic.getColor(254, 0, false), classic.getColor(255, 0, false));
            Assert.NotEqual(Color.FromArgb(0, 0, 0), classic.getColor(255, 0, false));

            // Amplitude red 250 plus speed red 250 * 254 / 256 is clamped to 255
            byte[] raw = new Palette(0).export();
            for (int i = 0; i < 6; i++)
            {
                // In each of the six intervals byte 1 is amplitude red and byte 4 speed red, both
                // set to 250.
                raw[i * 8 + 1] = 250;
                raw[i * 8 + 4] = 250;
            }
            // At amplitude 10 the speed term is 250 × 244 / 256 = 238, so the sum 488 is clamped
            // to 255.
            Assert.Equal(255, new Palette(raw).getColor(10, 10, false).R);
        }

        [Fact]
        public void getColorDoublesTheSpeedUnderDepth()
        {
            Palette classic = new Palette(0);
            // Under depth speed 60 counts as 120, and 200 becomes 400, which is clamped to 254 and
            // so matches speed 254.
            Assert.Equal(classic.getColor(30, 120, false), classic.getColor(30, 60, true));
            Assert.Equal(classic.getColor(30, 254, false), classic.getColor(30, 200, true));
        }
    }
}
