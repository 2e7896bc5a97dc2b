using System.Windows;

namespace tesla_windows
{
    public partial class App : Application
    {
    }
}
