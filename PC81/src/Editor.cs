using System.Collections.Generic;
using System.Drawing;
using MetroFramework.Controls;

namespace PC81
{
    /// <summary>
    /// Palette editor: the six breakpoints and three colours of each of the five palettes, with a
    /// preview of Palette.getColor over amplitude (across) and speed (down), 0–255.
    /// </summary>
    class Editor : SlotEditor
    {
        /// <summary>
        /// One Palette per slot, replaced whole by import and load and never edited in place here.
        /// </summary>
        internal readonly Palette[] palettes = new Palette[SLOTS];
        private readonly MetroCheckBox underDepth = new MetroCheckBox();

        public Editor() : base("Редактор палитр", Main.SectionType.Palettes, "В файле нет палитр.")
        {
            for (int i = 0; i < SLOTS; i++)
            {
                palettes[i] = new Palette(i);
            }

            // Байты точки в блоке: a, rv, gv, bv, rv2, gv2, bv2, a1
            string[] titles = { "Порог А", "R", "G", "B", "Порог С", "R", "G", "B" };
            // Column j edits byte offsets[j] of a point. The C threshold is byte 7 (a1) but is
            // shown after the first colour, so the columns do not follow byte order.
            int[] offsets = { 0, 1, 2, 3, 7, 4, 5, 6 };
            label("Амплитуда", 210, 40);
            label("Скорость", 442, 40);
            for (int j = 0; j < 8; j++)
            {
                label(titles[j], 210 + j * 58, 60);
                for (int i = 0; i < 6; i++)
                {
                    // Each of the six points takes 8 bytes, so point 2's G is byte 2*8 + 2 = 18,
                    // and the points fill bytes 0–47.
                    field(i * 8 + offsets[j], 210 + j * 58, 80 + i * 28);
                }
            }
            string[] colours = { "Шрифт толщины", "Шрифт тона", "Деления шкалы" };
            for (int i = 0; i < 3; i++)
            {
                label(colours[i], 210, 258 + i * 28);
                for (int j = 0; j < 3; j++)
                {
                    // The three colours start after the points at byte 48, four bytes apiece with
                    // three edited. Colour 1's B is 48 + 4 + 2 = 54.
                    field(48 + i * 4 + j, 326 + j * 58, 256 + i * 28);
                }
            }

            preview.SetBounds(690, 60, 256, 256);
            underDepth.SetBounds(690, 326, 256, 20);
            underDepth.Text = "Ниже дна (UnderDepth)";
            underDepth.Theme = MetroFramework.MetroThemeStyle.Dark;
            // The checkbox feeds getColor, so the preview must be redrawn when it changes.
            underDepth.CheckedChanged += (s, e) => preview.Invalidate();
            Controls.Add(underDepth);
            label("Амплитуда 0–255 слева направо, скорость 0–255 сверху вниз", 560, 352);
            ClientSize = new Size(966, 380);
            showSlots();
        }

        protected override byte[] export(int slot)
        {
            return palettes[slot].export();
        }

        protected override string nameOf(int slot)
        {
            return palettes[slot].nameOfPalette;
        }

        protected override bool activeOf(int slot)
        {
            return palettes[slot].isActive;
        }

        protected override void import(int slot, byte[] raw, string name, bool active)
        {
            // A new Palette is built from the raw block, and name and active flag are set
            // afterwards on that new object.
            palettes[slot] = new Palette(raw) { nameOfPalette = name, isActive = active };
        }

        protected override void load(PncObject pnc)
        {
            Dictionary<int, Palette> read = pnc.getPalettes();
            for (int i = 0; i < SLOTS; i++)
            {
                // The dictionary must hold every slot from 0 to SLOTS-1. An absent key throws
                // KeyNotFoundException and leaves earlier slots already replaced.
                palettes[i] = read[i];
            }
        }

        protected override void drawPreview(Graphics g, int slot)
        {
            // A negative slot means none is selected, and the preview stays empty.
            if (slot < 0)
            {
                return;
            }
            // Amplitude is x and speed is y, matching the 256×256 preview bounds. Each repaint
            // makes 65536 getColor calls.
            using (Bitmap bitmap = new Bitmap(256, 256))
            {
                for (int amplitude = 0; amplitude < 256; amplitude++)
                {
                    for (int speed = 0; speed < 256; speed++)
                    {
                        bitmap.SetPixel(amplitude, speed, palettes[slot].getColor(amplitude, speed, underDepth.Checked));
                    }
                }
                g.DrawImage(bitmap, 0, 0);
            }
        }
    }
}
