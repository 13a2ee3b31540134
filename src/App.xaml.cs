using System.Windows;

namespace zalviNix
{
    public partial class App : Application
    {
    }
}
