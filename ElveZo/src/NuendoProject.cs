using System.ComponentModel;

namespace ElveZo
{
    /// <summary>
    /// The project open in Nuendo, as far as ElveZo follows it: its name, with a change
    /// notification when it changes.
    /// </summary>
    public class NuendoProject : INotifyPropertyChanged
    {
        private string projectName = "";

        public event PropertyChangedEventHandler PropertyChanged;

        public string ProjectName
        {
            get { return projectName; }
            set
            {
                if (projectName == value)
                    return;
                projectName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProjectName"));
            }
        }
    }
}
