/*
 * Holds a session-local named mutex while the window runs, so a second launch only shows a notice
 * and exits. Creates the data folder under local app data, runs MainWindow and shows any escaping
 * error in a message box.
 */
namespace Lorlelio;
internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"AltaNo-2");
            using var single=new Mutex(true,"Local\\AltaNoLauncher2",out bool owner);if(!owner){MessageBox.Show("Лаунчер уже открыт.","AltaNo");return;}
            Directory.CreateDirectory(root);
            using var window=new MainWindow(root);Application.Run(window);
        }catch(Exception error){MessageBox.Show(error.Message,"AltaNo",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
}

/// <summary>
/// Newer .NET generates this class for Windows Forms programs; on net48 it does the same two calls.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
