using System.Windows;

namespace JalveVik
{
    public partial class App : Application
    {
    }
}
