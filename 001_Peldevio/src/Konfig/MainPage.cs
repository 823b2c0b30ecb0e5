/*
 * The program's main page, shown in the main window's browser.
 */
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class MainPage : Page
    {
        public MainPage(string aViewFolder)
            : base("main", aViewFolder)
        {
        }
    }
}
