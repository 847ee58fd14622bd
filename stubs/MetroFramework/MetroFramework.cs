// Stand-in for the MetroFramework UI library (no registry serves it): the enums, theme colours
// and MetroMessageBox that PC81 calls, on plain Windows Forms.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MetroFramework
{
    public enum MetroColorStyle
    {
        Blue,
        Green,
        Red,
        Yellow,
    }

    public enum MetroThemeStyle
    {
        Light,
        Dark,
    }

    public enum MetroLinkWeight
    {
        Regular,
    }

    public enum MetroLabelSize
    {
        Small,
        Medium,
        Tall,
    }

    // Цвета тем и стилей
    internal static class MetroPaint
    {
        public static Color back(MetroThemeStyle theme)
        {
            return (theme == MetroThemeStyle.Dark) ? Color.FromArgb(17, 17, 17) : Color.White;
        }

        public static Color fore(MetroThemeStyle theme)
        {
            return (theme == MetroThemeStyle.Dark) ? Color.FromArgb(204, 204, 204) : Color.FromArgb(17, 17, 17);
        }

        public static Color style(MetroColorStyle style)
        {
            switch (style)
            {
                case MetroColorStyle.Green: return Color.FromArgb(0, 177, 89);
                case MetroColorStyle.Red: return Color.FromArgb(209, 17, 65);
                case MetroColorStyle.Yellow: return Color.FromArgb(255, 196, 37);
                default: return Color.FromArgb(0, 174, 219);
            }
        }

        public static void apply(Control control, MetroThemeStyle theme)
        {
            control.BackColor = back(theme);
            control.ForeColor = fore(theme);
            control.Invalidate();
        }
    }

    /// <summary>
    /// A modal message box in the dark theme; the answer is the button the user presses.
    /// </summary>
    public class MetroMessageBox : Form
    {
        private MetroMessageBox(string message, string title, MessageBoxButtons buttons)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            MetroPaint.apply(this, MetroThemeStyle.Dark);

            // Заголовок внутри окна, как у окна сообщения Metro
            Label caption = new Label() { Text = title, AutoSize = true, Location = new Point(20, 14), Font = new Font(Font.FontFamily, 16, FontStyle.Bold, GraphicsUnit.Pixel) };
            // Текст переносится по ширине окна, высота по тексту
            Label text = new Label() { Text = message, Location = new Point(20, 44) };
            text.Size = new Size(460, TextRenderer.MeasureText(message, text.Font, new Size(460, 0), TextFormatFlags.WordBreak).Height);
            FlowLayoutPanel panel = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 0) };
            Controls.Add(caption);
            Controls.Add(text);
            Controls.Add(panel);

            DialogResult[] answers;
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: answers = new[] { DialogResult.OK, DialogResult.Cancel }; break;
                case MessageBoxButtons.YesNo: answers = new[] { DialogResult.Yes, DialogResult.No }; break;
                case MessageBoxButtons.AbortRetryIgnore: answers = new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
                default: answers = new[] { DialogResult.OK }; break;
            }
            for (int i = answers.Length - 1; i >= 0; i--)
            {
                Button button = new Button() { Text = buttonText(answers[i]), DialogResult = answers[i], FlatStyle = FlatStyle.Flat, Width = 90 };
                panel.Controls.Add(button);
                if (i == 0)
                {
                    AcceptButton = button;
                    ActiveControl = button;
                }
            }
            ClientSize = new Size(500, text.Height + 64 + panel.Height);
        }

        private static string buttonText(DialogResult answer)
        {
            switch (answer)
            {
                case DialogResult.Cancel: return "Отмена";
                case DialogResult.Yes: return "Да";
                case DialogResult.No: return "Нет";
                case DialogResult.Abort: return "Прервать";
                case DialogResult.Retry: return "Повторить";
                case DialogResult.Ignore: return "Пропустить";
                default: return "ОК";
            }
        }

        public static DialogResult Show(IWin32Window owner, string message, string title)
        {
            return Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(IWin32Window owner, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // Окно показывается в потоке владельца, откуда бы ни вызывали
            Control control = owner as Control;
            if (control != null && control.InvokeRequired)
            {
                return (DialogResult)control.Invoke(new Func<DialogResult>(() => Show(owner, message, title, buttons, icon)));
            }
            using (MetroMessageBox box = new MetroMessageBox(message, title, buttons))
            {
                return box.ShowDialog(owner);
            }
        }
    }
}
