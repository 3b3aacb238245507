/*
 * The application: it opens MainWindow, which reads the mode from the command line itself.
 */
namespace Update
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
