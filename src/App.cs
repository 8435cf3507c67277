using App.Resources;

using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Windows;

#nullable enable
namespace 錄音程式2
{
  public class App : System.Windows.Application
  {
    protected override void OnStartup(StartupEventArgs e)
    {
      AppDomain.CurrentDomain.UnhandledException += (s, args) =>
      {
        try
        {
          File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString227()), args.ExceptionObject.ToString());
        }
        catch
        {
        }
      };
      this.DispatcherUnhandledException += (s, args) =>
      {
        try
        {
          File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString227()), args.Exception.ToString());
        }
        catch
        {
        }
        args.Handled = true;
      };
      base.OnStartup(e);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.27.0")]
    public void InitializeComponent() => this.StartupUri = new Uri(StringTable.GetString1(), UriKind.Relative);

    [STAThread]
    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "8.0.27.0")]
    public static void Main()
    {
      App app = new App();
      app.InitializeComponent();
      app.Run();
    }
  }
}
