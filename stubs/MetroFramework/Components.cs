// Stand-in for MetroFramework.Components (no registry serves MetroFramework): the style manager
// hands its theme to the form that owns it.
using System.ComponentModel;
using System.Windows.Forms;
using MetroFramework.Forms;

namespace MetroFramework.Components
{
    public class MetroStyleManager : Component, ISupportInitialize
    {
        private MetroThemeStyle theme = MetroThemeStyle.Light;

        public MetroStyleManager(IContainer container)
        {
            container.Add(this);
        }

        public ContainerControl Owner { get; set; }

        public MetroThemeStyle Theme
        {
            get { return theme; }
            set
            {
                theme = value;
                MetroForm form = Owner as MetroForm;
                if (form != null)
                {
                    form.Theme = value;
                }
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}
