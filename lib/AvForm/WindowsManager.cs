using System.Windows.Forms;

namespace AvForm
{
    /// <summary>Le gestionnaire des fenêtres de l'application : sa fenêtre principale, à laquelle s'attachent les aperçus et les traitements sans fenêtre.</summary>
    public class WindowsManager
    {
        /// <summary>Le gestionnaire de l'application.</summary>
        public static readonly WindowsManager Manager = new WindowsManager();

        Form _MainWindow;

        /// <summary>
        /// La fenêtre principale : celle que l'hôte a donnée (la fenêtre qu'il a ouverte), tant qu'elle est ouverte ;
        /// sinon la première fenêtre ouverte de l'application (null s'il n'y en a pas).
        /// </summary>
        public Form MainWindow
        {
            get
            {
                if (_MainWindow != null && !_MainWindow.IsDisposed) return _MainWindow;
                foreach (Form f in Application.OpenForms)
                    if (!f.IsDisposed) return f;
                return null;
            }
            set { _MainWindow = value; }
        }
    }
}
