using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PC81
{
    /// <summary>
    /// Menu theme editor: the seven colours of each of the five themes, with a preview of a menu
    /// drawn in them.
    /// </summary>
    class EditorMenu : SlotEditor
    {
        /// <summary>
        /// One Themes object per slot, replaced whole by import and load.
        /// </summary>
        internal readonly Themes[] themes = new Themes[SLOTS];

        public EditorMenu() : base("Редактор темы меню", Main.SectionType.Themes, "В файле нет тем меню.")
        {
            for (int i = 0; i < SLOTS; i++)
            {
                themes[i] = new Themes(i);
            }

            // Цвет k занимает байты k*4 .. k*4+2 блока
            string[] colours = { "Фон", "Текст", "Рамка", "Фокус: фон сверху", "Фокус: фон снизу", "Фокус: текст", "Фокус: рамка" };
            string[] rgb = { "R", "G", "B" };
            for (int j = 0; j < 3; j++)
            {
                label(rgb[j], 350 + j * 52, 60);
            }
            for (int k = 0; k < colours.Length; k++)
            {
                label(colours[k], 210, 82 + k * 28);
                for (int j = 0; j < 3; j++)
                {
                    // Colour k's R, G and B sit at bytes k*4 to k*4+2, and the fourth byte is not
                    // edited. "Фокус: текст" (k = 5) uses bytes 20, 21 and 22.
                    field(k * 4 + j, 350 + j * 52, 80 + k * 28);
                }
            }

            preview.SetBounds(530, 60, 200, 190);
            ClientSize = new Size(750, 340);
            showSlots();
        }

        protected override byte[] export(int slot)
        {
            return themes[slot].export();
        }

        protected override string nameOf(int slot)
        {
            return themes[slot].nameOfTheme;
        }

        protected override bool activeOf(int slot)
        {
            return themes[slot].isActive;
        }

        protected override void import(int slot, byte[] raw, string name, bool active)
        {
            themes[slot] = new Themes(raw) { nameOfTheme = name, isActive = active };
        }

        protected override void load(PncObject pnc)
        {
            Dictionary<int, Themes> read = pnc.getThemes();
            for (int i = 0; i < SLOTS; i++)
            {
                // Every slot from 0 to SLOTS-1 must be present in the result. An absent key throws
                // and leaves earlier slots replaced.
                themes[i] = read[i];
            }
        }

        // Пункты меню на фоне темы; второй пункт в фокусе
        protected override void drawPreview(Graphics g, int slot)
        {
            if (slot < 0)
            {
                return;
            }
            Themes.Theme_t t = themes[slot].thm;
            // The whole preview takes the background first. Unfocused items get no fill of their
            // own, so they show it.
            g.Clear(color(t.BackColor));
            for (int i = 0; i < 5; i++)
            {
                // Five 30-pixel items every 35 pixels: the last ends at 10 + 4*35 + 30 = 180,
                // inside the 190-pixel preview. The right edge at 189 stays inside 200.
                Rectangle item = new Rectangle(10, 10 + i * 35, 179, 30);
                bool focus = (i == 1);
                if (focus)
                {
                    // At 90 degrees the gradient runs top to bottom, from FocusBackColorUp to
                    // FocusBackColorDown.
                    using (LinearGradientBrush fill = new LinearGradientBrush(item, color(t.FocusBackColorUp), color(t.FocusBackColorDown), 90f))
                    {
                        g.FillRectangle(fill, item);
                    }
                }
                using (Pen border = new Pen(color(focus ? t.FocusBorderColor : t.BorderColor)))
                {
                    g.DrawRectangle(border, item);
                }
                TextRenderer.DrawText(g, "Пункт меню " + (i + 1), Font, item, color(focus ? t.FocusFontColor : t.ForeColor), TextFormatFlags.VerticalCenter);
            }
        }

        private static Color color(Themes.rgb_t c)
        {
            // Alpha is always 255, so every theme colour is drawn opaque.
            return Color.FromArgb(c.r, c.g, c.b);
        }
    }
}
