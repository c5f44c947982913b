/*
 * Starts one Python process per call, writes a single JSON request line to its standard input, and
 * collects its non-blank standard output lines and its full standard error once it exits. RunAsync
 * checks its inputs, builds the start info, starts the process, begins both stream reads before
 * writing the request, then closes input and waits for exit. ReadStandardOutputLinesAsync runs
 * alongside that wait and can pass each line to a caller callback as it arrives. On cancellation
 * TryKillProcess ends the process tree, the runner waits for the real exit, and the cancellation
 * is rethrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// Python helperを1回だけ起動し、標準入力からJSON requestを渡して
/// 標準出力を非同期で受け取るプロセス実行担当クラスです。
/// </summary>
internal sealed class PythonHelperProcessRunner
{
    /// <summary>
    /// Returns the exit code, the kept stdout lines and the stderr text whatever the exit code is.
    /// A blank path or request, or a path that does not exist, throws before any process is
    /// started.
    /// </summary>
    public async Task<PythonHelperProcessResult> RunAsync(
        string pythonExePath,
        string helperScriptPath,
        string requestJson,
        CancellationToken cancellationToken,
        Action<string>? standardOutputLineReceived = null)
    {
        if (string.IsNullOrWhiteSpace(pythonExePath))
        {
            throw new ArgumentException(
                "The Python executable path is empty.",
                nameof(pythonExePath));
        }

        if (!File.Exists(pythonExePath))
        {
            throw new FileNotFoundException(
                "The Python executable was not found.",
                pythonExePath);
        }

        if (string.IsNullOrWhiteSpace(helperScriptPath))
        {
            throw new ArgumentException(
                "The Python helper path is empty.",
                nameof(helperScriptPath));
        }

        if (!File.Exists(helperScriptPath))
        {
            throw new FileNotFoundException(
                "The Python helper was not found.",
                helperScriptPath);
        }

        if (string.IsNullOrWhiteSpace(requestJson))
        {
            throw new ArgumentException(
                "The JSON request to send to the Python helper is empty.",
                nameof(requestJson));
        }

        // Absolute paths matter because the working directory is changed below, so a relative
        // helper path would otherwise resolve against the helper folder instead of the caller's
        // current directory.
        var fullPythonExePath = Path.GetFullPath(pythonExePath);
        var fullHelperScriptPath = Path.GetFullPath(helperScriptPath);

        // The helper's own folder becomes the working directory; the base-directory fallback is
        // used only when GetDirectoryName returns null, as it does for a root path.
        var helperDirectory =
            Path.GetDirectoryName(fullHelperScriptPath)
            ?? AppContext.BaseDirectory;

        var processStartInfo = new ProcessStartInfo
        {
            FileName = fullPythonExePath,
            WorkingDirectory = helperDirectory,

            // C# から標準入力・標準出力・標準エラーを直接制御するため、
            // シェルを経由せず自身でStreamを生成して読み書きします。
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,

            // コンソールウィンドウを生成しません。
            CreateNoWindow = true,

            // JSONは常にUTF-8で送受信します。
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        // Pythonの標準出力・標準エラー出力をバッファリングせずに即座に流し、
        // 長い処理の進捗をリアルタイムに表示できる様にします。
        processStartInfo.ArgumentList.Add("-u");

        // ヘルパースクリプトの絶対パスはArgumentListで個別の引数として渡し、
        // 空白や引用符を含むパスでも分割されないようにします。
        processStartInfo.ArgumentList.Add(fullHelperScriptPath);

        // Python側でもUTF-8入出力を明示します。
        processStartInfo.Environment["PYTHONUTF8"] = "1";
        processStartInfo.Environment["PYTHONIOENCODING"] = "utf-8";

        // Disposing the Process at the end of this scope releases its handle on every exit path,
        // including the rethrow after cancellation.
        using var process = new Process
        {
            StartInfo = processStartInfo,
            EnableRaisingEvents = true
        };

        // A false result is turned into an exception so that no unstarted process is waited on.
        if (!process.Start())
        {
            throw new InvalidOperationException(
                "The Python helper process could not be started.");
        }

        // 標準出力と標準エラーは、プロセス終了待ちと競合しないように先に読み始めます。
        var standardOutputTask =
            ReadStandardOutputLinesAsync(
                process.StandardOutput,
                standardOutputLineReceived);

        // Standard error is buffered whole rather than line by line, so its text is available only
        // after the helper closes that stream.
        var standardErrorTask =
            process.StandardError.ReadToEndAsync();

        try
        {
            // Python側は標準入力から
            // UTF-8のJSON requestを1回だけ読み取ります。
            await process.StandardInput.WriteLineAsync(requestJson);
            await process.StandardInput.FlushAsync();

            // Python側が入力終端を検出できるようにします。
            process.StandardInput.Close();

            // Only this wait watches the token; the writes above take no token, and the two reads
            // finish on their own once the process closes its streams.
            await process.WaitForExitAsync(cancellationToken);

            // Both reads are awaited only after exit, when the pipes have reached end of stream,
            // so nothing written by the helper is lost.
            var standardOutputLines =
                await standardOutputTask;
            var standardError = await standardErrorTask;

            return new PythonHelperProcessResult
            {
                ExitCode = process.ExitCode,
                StandardOutputLines = standardOutputLines,
                StandardError = standardError
            };
        }
        catch (OperationCanceledException)
        {
            // Kill runs on a pool thread; the second wait takes no token so the cancellation is
            // rethrown only after the process has actually exited.
            await Task.Run(() => TryKillProcess(process));
            await process.WaitForExitAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Python helper の標準出力を1行単位で読み取ります。
    /// 空行は無視し、届いた順序で返します。
    /// 必要な場合は、1行受信ごとに通知先へ渡します。
    /// </summary>
    private static async Task<List<string>> ReadStandardOutputLinesAsync(
        StreamReader reader,
        Action<string>? standardOutputLineReceived)
    {
        var lines = new List<string>();

        while (true)
        {
            // A null line marks end of stream and ends the loop. Whitespace-only lines are dropped
            // from both the list and the callback; for output "a", "", " b" the result is "a" and
            // " b".
            var line = await reader.ReadLineAsync();

            if (line == null)
                break;

            if (string.IsNullOrWhiteSpace(line))
                continue;

            lines.Add(line);
            standardOutputLineReceived?.Invoke(line);
        }

        return lines;
    }

    /// <summary>
    /// プロセス終了時、すでに終了している場合、
    /// または強制終了が拒否された場合でも、処理を継続できるようにします。
    /// </summary>
    private static void TryKillProcess(Process process)
    {
        try
        {
            // The process can still exit between this check and Kill, which is why
            // InvalidOperationException is caught below.
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // すでに終了している場合は何もしません。
        }
        catch (Win32Exception)
        {
            // 権限不足などで終了処理ができない場合でも、
            // キャンセルやエラー通知を優先します。
        }
    }
}
