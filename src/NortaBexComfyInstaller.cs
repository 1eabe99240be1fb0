/*
 * Main parses the command-line switches, sets the process-wide HTTP settings, picks a fallback
 * Base folder when the I: drive is missing, and then runs Run() inside a catch-all that logs any
 * failure. Main waits for ENTER afterwards, so the output stays on screen. The L, GB and
 * EspacoLivreGB helpers write timestamped log lines, format byte counts, and report free space.
 * The constants fix download locations, folder names and model paths.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Collections.Concurrent;
using System.IO.Compression;

partial class NortaBexComfyInstaller
{
    const string SrvSources     = "https://downloads.example/comfy/sources.txt";
    const string PortableDir    = "ComfyUI_windows_portable";
    const string NomeAtalho     = "ComfyUI H3";
    const string VlPasta        = @"models\text_encoders\Qwen3-VL-4B-Instruct-abliterated";
    const string VlFinal        = @"models\text_encoders\qwen3vl_4b_instruct_abliterated_bf16.safetensors";
    const long   VlMinimo       = 8860000000L;
    /// <summary>
    /// Each line is an indented YAML-style "key: folder" pair ending in CRLF, and each key maps to
    /// a folder of the same name.
    /// </summary>
    const string TiposModelo    = "    checkpoints: checkpoints\r\n"
                                + "    diffusion_models: diffusion_models\r\n"
                                + "    text_encoders: text_encoders\r\n"
                                + "    loras: loras\r\n"
                                + "    vae: vae\r\n"
                                + "    vae_approx: vae_approx\r\n"
                                + "    text_cond: text_cond\r\n"
                                + "    model_patches: model_patches\r\n"
                                + "    detection: detection\r\n"
                                + "    clip_vision: clip_vision\r\n"
                                + "    sams: sams\r\n";

    const string NovaVersao     = "0.42.1";
    /// <summary>
    /// NovoDir is not derived from NovaVersao, so changing the version does not rename this folder
    /// unless it is edited too.
    /// </summary>
    const string NovoDir        = "ComfyUI_windows_portable_0421";
    const string NovaUrl        = "https://github.com/Comfy-Org/ComfyUI/releases/download/v" + NovaVersao
                                + "/ComfyUI_windows_portable_nvidia.7z";

    static string flagsComfy;

    /// <summary>
    /// Because SetLastError is set, Marshal.GetLastWin32Error reports why a failed link was
    /// refused. The new link's path comes first and the existing file second, and Win32 requires
    /// the reserved argument to be IntPtr.Zero.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CreateHardLink(string novo, string existente, IntPtr reservado);

    static void Main()
    {
        Console.Title = "NortaBex ComfyUI H3 - Instalador v3.122";

        foreach (string arg in Environment.GetCommandLineArgs())
        {
            // GetCommandLineArgs includes the executable path, which never matches. For example,
            // "--ALL" becomes "all" and "/VL" becomes "vl".
            string a = (arg ?? "").Trim().TrimStart('-', '/').ToLowerInvariant();
            // The flags are only ever set to true, so passing both kinds of switch enables both
            // modes.
            if (a == "tudo" || a == "all" || a == "full") ModoTudo = true;
            if (a == "vl" || a == "abliterated" || a == "qwenvl") ModoVl = true;
        }

        // These are the numeric values of Tls12 and Tls13, which .NET 4.5 has no enum names for.
        // If the runtime rejects TLS 1.3, the assignment throws and TLS 1.2 is set alone; if it
        // rejects that too, the default protocols stay.
        try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)(3072 | 12288); } // TLS 1.2 + 1.3
        catch { try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)3072; } catch { } }
        // This raises the per-host limit from the client default of 2, skips the 100-continue
        // handshake and sends small packets immediately.
        ServicePointManager.DefaultConnectionLimit = 64;
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.UseNagleAlgorithm = false;

        // When I:\ exists, Base keeps the value it already had.
        if (!Directory.Exists(@"I:\")) Base = @"C:\Apps\SalsaNOW\ComfyUI-H3";

        try { Run(); }
        catch (Exception ex) { L("ERRO GERAL: " + ex.Message); }

        Console.WriteLine();
        Console.WriteLine("Pressione ENTER para fechar.");
        Console.ReadLine();
    }

    static string LogFile;
    static void L(string msg)
    {
        string linha = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
        Console.WriteLine(linha);
        try { File.AppendAllText(LogFile, linha + Environment.NewLine); } catch { }
    }

    static string GB(long b)
    {
        // Anything below 1 GiB is shown in MB. For example, 1610612736 gives "1.50 GB" and
        // 524288000 gives "500.0 MB", using the current culture's decimal separator.
        return b >= (long)1024 * 1024 * 1024 ? ((double)b / (1024.0 * 1024 * 1024)).ToString("0.00") + " GB"
                                             : ((double)b / (1024.0 * 1024)).ToString("0.0") + " MB";
    }

    // GB livres do volume onde o caminho existe; long.MaxValue quando nao da
    // pra saber.
    static long EspacoLivreGB(string caminho)
    {
        try
        {
            // The path itself need not exist, because only its root is used. A relative path is
            // resolved against the working directory.
            string raiz = Path.GetPathRoot(Path.GetFullPath(caminho));
            if (string.IsNullOrEmpty(raiz)) return long.MaxValue;
            DriveInfo d = new DriveInfo(raiz);
            if (!d.IsReady) return long.MaxValue;
            // Integer division rounds down, so 10.9 GiB free reports 10.
            return d.AvailableFreeSpace / (1024L * 1024 * 1024);
        }
        catch (Exception ex)
        {
            L("  AVISO: nao consegui ler o espaco livre (" + ex.Message + ")");
            return long.MaxValue;
        }
    }
}
