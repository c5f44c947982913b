namespace TdmsLite;

internal static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread for COM-based features such as
    /// the clipboard and common dialogs.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // .NET 10 の WinForms テンプレートから生成される起動コードです。
        // 高DPI設定・描画設定を初期化してからメイン画面を起動します。
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}

/// <summary>
/// .NET 10 の WinForms テンプレートから生成される
/// ApplicationConfiguration相当のクラスです。
///
/// 自動生成側に依存せずコンパイルできるよう、
/// テンプレート相当の定義を手動で補っています。
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
