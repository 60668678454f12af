using System.Windows;
using System.Windows.Controls;

namespace EvneVel.Client
{
    /// <summary>
    /// Interaction logic for ShowProcessing.xaml
    /// </summary>
    public partial class ShowProcessing : Window
    {
        public ShowProcessing()
        {
            InitializeComponent();
        }
    }
}
