using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MetroFramework;
using MetroFramework.Controls;

namespace PC81
{
    /// <summary>
    /// What the palette and theme editors share: five slots, each with a name, an active flag and
    /// number fields bound to bytes of its export() block; a preview drawn again after each edit;
    /// opening a .pnc and saving the five slots as one packed block.
    /// </summary>
    abstract class SlotEditor : MetroFramework.Forms.MetroForm
    {
        protected const int SLOTS = 5;
        private readonly Main.SectionType section;
        private readonly string noSectionText;
        private readonly ListBox slotList = new ListBox();
        private readonly TextBox slotName = new TextBox();
        private readonly MetroCheckBox slotActive = new MetroCheckBox();
        protected readonly PictureBox preview = new PictureBox();
        private readonly List<KeyValuePair<NumericUpDown, int>> fields = new List<KeyValuePair<NumericUpDown, int>>();
        private bool filling = false;

        protected SlotEditor(string title, Main.SectionType section, string noSectionText)
        {
            this.section = section;
            this.noSectionText = noSectionText;
            Text = title;
            Theme = MetroThemeStyle.Dark;
            Resizable = false;
            MaximizeBox = false;

            slotList.SetBounds(20, 60, 170, 90);
            slotList.SelectedIndexChanged += (s, e) => showSlot();
            label("Имя", 20, 160);
            slotName.SetBounds(20, 180, 170, 22);
            slotName.TextChanged += (s, e) => edited();
            slotActive.SetBounds(20, 212, 170, 20);
            slotActive.Text = "Активна";
            slotActive.Theme = MetroThemeStyle.Dark;
            slotActive.CheckedChanged += (s, e) => edited();
            MetroButton open = new MetroButton() { Text = "Открыть...", Theme = MetroThemeStyle.Dark };
            open.SetBounds(20, 250, 170, 30);
            open.Click += (s, e) => openDialog();
            MetroButton save = new MetroButton() { Text = "Сохранить...", Theme = MetroThemeStyle.Dark };
            save.SetBounds(20, 290, 170, 30);
            save.Click += (s, e) => saveDialog();
            preview.Paint += (s, e) => drawPreview(e.Graphics, slotList.SelectedIndex);
            Controls.AddRange(new Control[] { slotList, slotName, slotActive, open, save, preview });
        }

        protected abstract byte[] export(int slot);
        protected abstract string nameOf(int slot);
        protected abstract bool activeOf(int slot);
        // Слот заново из байтов export(), с именем и флагом
        protected abstract void import(int slot, byte[] raw, string name, bool active);
        // Слоты из файла
        protected abstract void load(PncObject pnc);
        protected abstract void drawPreview(Graphics g, int slot);

        protected void label(string text, int x, int y)
        {
            Controls.Add(new MetroLabel() { Text = text, AutoSize = true, Location = new Point(x, y), FontSize = MetroLabelSize.Small, Theme = MetroThemeStyle.Dark });
        }

        // Поле 0–255, связанное с байтом offset блока export()
        protected void field(int offset, int x, int y)
        {
            NumericUpDown number = new NumericUpDown() { Minimum = 0, Maximum = 255 };
            number.SetBounds(x, y, 48, 22);
            number.ValueChanged += (s, e) => edited();
            fields.Add(new KeyValuePair<NumericUpDown, int>(number, offset));
            Controls.Add(number);
        }

        // Список слотов по именам, выбран первый
        protected void showSlots()
        {
            filling = true;
            slotList.Items.Clear();
            for (int i = 0; i < SLOTS; i++)
            {
                slotList.Items.Add(nameOf(i));
            }
            filling = false;
            slotList.SelectedIndex = 0;
            showSlot();
        }

        private void showSlot()
        {
            int slot = slotList.SelectedIndex;
            if (filling || slot < 0)
            {
                return;
            }
            filling = true;
            byte[] raw = export(slot);
            foreach (KeyValuePair<NumericUpDown, int> f in fields)
            {
                f.Key.Value = raw[f.Value];
            }
            slotName.Text = nameOf(slot);
            slotActive.Checked = activeOf(slot);
            filling = false;
            preview.Invalidate();
        }

        protected void edited()
        {
            int slot = slotList.SelectedIndex;
            if (filling || slot < 0)
            {
                return;
            }
            byte[] raw = export(slot);
            foreach (KeyValuePair<NumericUpDown, int> f in fields)
            {
                raw[f.Value] = (byte)f.Key.Value;
            }
            import(slot, raw, slotName.Text, slotActive.Checked);
            filling = true;
            slotList.Items[slot] = slotName.Text;
            filling = false;
            preview.Invalidate();
        }

        private void openDialog()
        {
            OpenFileDialog dialog = new OpenFileDialog() { Filter = "PC81 files (*.pnc)|*.pnc" };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                openFile(File.ReadAllBytes(dialog.FileName));
            }
        }

        internal void openFile(byte[] bytes)
        {
            try
            {
                PncObject pnc = new PncObject(bytes, section);
                if (pnc.validFile)
                {
                    load(pnc);
                    showSlots();
                    return;
                }
            }
            catch
            {
            }
            MetroMessageBox.Show(this, noSectionText, "Внимание");
        }

        private void saveDialog()
        {
            SaveFileDialog dialog = new SaveFileDialog() { Filter = "PC81 files (*.pnc)|*.pnc" };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                File.WriteAllBytes(dialog.FileName, packFile());
                MetroMessageBox.Show(this, "Файл сохранён.", "Готово");
            }
        }

        // Пять слотов одним блоком: export() слота и два байта флагов, бит 0 первого - isActive
        internal byte[] packFile()
        {
            int size = export(0).Length + 2;
            byte[] block = new byte[SLOTS * size];
            for (int i = 0; i < SLOTS; i++)
            {
                Array.Copy(export(i), 0, block, i * size, size - 2);
                block[i * size + size - 2] = (byte)(activeOf(i) ? 1 : 0);
            }
            PncObject pnc = new PncObject();
            return (section == Main.SectionType.Palettes) ? pnc.packPalette(block) : pnc.packTheme(block);
        }
    }
}
