// Stand-in for MetroFramework.Forms (no registry serves MetroFramework): MetroForm on a plain Form.
using System.Windows.Forms;

namespace MetroFramework.Forms
{
    public class MetroForm : Form
    {
        private MetroThemeStyle theme = MetroThemeStyle.Light;

        public MetroForm()
        {
            // Верхнее поле под заголовок и меню, как у формы Metro
            Padding = new Padding(20, 60, 20, 20);
            MetroPaint.apply(this, theme);
        }

        public MetroThemeStyle Theme
        {
            get { return theme; }
            set { theme = value; MetroPaint.apply(this, value); }
        }

        public bool Resizable
        {
            get { return FormBorderStyle == FormBorderStyle.Sizable; }
            set { FormBorderStyle = value ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle; }
        }
    }
}
