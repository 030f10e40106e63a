using System.Windows;

namespace TallaNor
{
    public partial class App : Application
    {
    }
}
