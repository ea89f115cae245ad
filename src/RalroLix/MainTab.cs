/*
 * The tabs of MainWindow, in XAML order: MainWindow.SelectTab uses the value as the tab index.
 */
namespace RalroLix
{
    public enum MainTab
    {
        WallMiddle = 0,
        WallHeight = 1,
        WallFinish = 2
    }
}
