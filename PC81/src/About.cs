using System.Drawing;
using System.Windows.Forms;
using MetroFramework.Controls;

namespace PC81
{
    /// <summary>
    /// Справка → "О программе": the program's name and version.
    /// </summary>
    class About : MetroFramework.Forms.MetroForm
    {
        public About()
        {
            MetroLabel label = new MetroLabel()
            {
                AutoSize = true,
                Location = new Point(20, 60),
                Text = "Обновление Практик 8\r\n" + Application.ProductName + ", версия " + Application.ProductVersion,
                Theme = MetroFramework.MetroThemeStyle.Dark,
            };
            Controls.Add(label);
            // The client area is fixed and cannot be resized or maximized, so the label placed at
            // (20, 60) always fits.
            ClientSize = new Size(340, 130);
            MaximizeBox = false;
            MinimizeBox = false;
            Resizable = false;
            Text = "О программе";
            Theme = MetroFramework.MetroThemeStyle.Dark;
        }
    }
}
