/*
 * Fetches and stores a tunnel access token, creates Windows shortcuts through the WScript.Shell
 * COM object, and holds shared settings plus a Python snippet used by the installer.
 * BaixarTokenGfn reuses a token file already on disk when it passes a prefix check. Otherwise it
 * downloads a token over HTTP and writes it only if it passes the same check. Both shortcut
 * methods build a .lnk with late-bound COM calls, setting target, arguments and working folder
 * before Save. Every method reports through L and catches its own exceptions, so a failure here
 * does not stop the caller.
 */
using System;
using System.Threading;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.IO.Compression;

partial class NortaBexComfyInstaller
{
    // ===================== TUNEL: baixa o TOKEN do Cloudflare do GFN =====================
    // So baixa se o cliente ainda nao tiver um token valido gravado.
    static void BaixarTokenGfn(string destino)
    {
        // The try covers folder creation, reading, download and writing, so any failure ends in
        // the ERRO ping instead of reaching the caller.
        try
        {
            string pasta = Path.GetDirectoryName(destino);
            // GetDirectoryName gives an empty string for a bare file name, and skipping the call
            // then avoids creating a directory from an empty path.
            if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);

            if (File.Exists(destino))
            {
                string atual = "";
                // An unreadable file leaves atual empty, which fails the prefix test below and
                // falls through to a fresh download.
                try { atual = File.ReadAllText(destino).Trim(); } catch { }
                // The only validity test is the "eyJ" prefix after trimming; neither the rest of
                // the content nor any expiry is checked.
                if (atual.StartsWith("eyJ")) { L("token do tunel: ja estava OK."); Ping("gfntok|JA"); return; }
            }

            L("baixando o token do tunel...");
            string baseUrl = "https://files.example/comfy/gfntok?t=YOUR_ACCESS_KEY";
            string tokMarcador = "";
            var req = (HttpWebRequest)WebRequest.Create(baseUrl);
            // A 25000 ms timeout with no proxy, so the request goes direct and gives up after 25
            // seconds; redirects are followed.
            req.Timeout = 25000; req.Proxy = null; req.KeepAlive = false; req.AllowAutoRedirect = true;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var sr = new StreamReader(stream, Encoding.UTF8))
            {
                // Trim drops surrounding whitespace and line breaks, so the prefix check and the
                // written file hold only the token text.
                tokMarcador = sr.ReadToEnd().Trim();
            }
            if (tokMarcador.StartsWith("eyJ"))
            {
                // This overwrites any existing file, including one that failed the prefix check
                // earlier.
                File.WriteAllText(destino, tokMarcador);
                L("TOKEN DO TUNEL gravado em cloudflared\\token (" + tokMarcador.Length + " chars).");
                Ping("gfntok|OK");
            }
            else
            {
                // At most 12 characters are logged: a 300-character error page shows only its
                // first 12, while a 5-character reply is shown whole.
                L("### o token veio em formato inesperado (comeca com: " + (tokMarcador.Length > 12 ? tokMarcador.Substring(0, 12) : tokMarcador) + ") ###");
                Ping("gfntok|RUIM");
            }
        }
        catch (Exception e)
        {
            // Nao aborta.
            L("### falha ao baixar o token do tunel: " + e.Message + " ###");
            Ping("gfntok|ERRO");
        }
    }

    // ===================== ATALHO NO DESKTOP =====================
    static void CriarAtalhoEm(string pasta, string nome, string target, string args, string workDir, bool minimizado)
    {
        try
        {
            // A missing folder is logged and skipped rather than created.
            if (!Directory.Exists(pasta)) { L("AVISO: pasta nao existe p/ atalho: " + pasta); return; }
            string lnk = Path.Combine(pasta, nome + ".lnk");
            // Late binding through the ProgID needs no compile-time COM reference; the property
            // sets only change the shortcut object, and nothing is written to disk until Save
            // runs.
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object sc = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            sc.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            sc.GetType().InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
            sc.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            if (minimizado)
                sc.GetType().InvokeMember("WindowStyle", BindingFlags.SetProperty, null, sc, new object[] { 7 }); // 7 = minimizado
            sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            L("Atalho (inicializacao) criado: " + nome);
        }
        catch (Exception e) { L("AVISO: falha no atalho de inicializacao " + nome + ": " + e.Message); }
    }

    /// <summary>
    /// Uses the same COM steps as CriarAtalhoEm but always targets the current user's desktop,
    /// skips the folder check and leaves the window style at its default.
    /// </summary>
    static void CriarAtalho(string nome, string target, string args, string workDir)
    {
        try
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string lnk = Path.Combine(desktop, nome + ".lnk");
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object sc = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            sc.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            sc.GetType().InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
            sc.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            L("Atalho criado: " + nome);
        }
        catch (Exception e) { L("AVISO: falha ao criar atalho " + nome + ": " + e.Message); }
    }

    /// <summary>
    /// Default install root; both mode flags start false.
    /// </summary>
    static string Base = @"I:\Apps\SalsaNOW\ComfyUI-H3";
    static bool ModoTudo = false;
    static bool ModoVl = false;

    /// <summary>
    /// The Python reads NODE_CLASS_MAPPINGS and NODE_DISPLAY_NAME_MAPPINGS, so it only works after
    /// both are defined. For each base name not already present, it aliases the first key that
    /// starts with the name plus "-". The If ANY loop stops at the first matching key, whether or
    /// not it added the alias.
    /// </summary>
    static string compatLogic = "\r\n" +
        "# --- NortaBex compat v3.81: nomes antigos deste pack (pre-01/07/2024) ---\r\n" +
        "# O commit c5c2984c renomeou os nodes adicionando um sufixo com emoji. Workflows\r\n" +
        "# feitos na RunningHub rodam a versao antiga e pedem os nomes sem sufixo, entao o\r\n" +
        "# ComfyUI acusa node faltando mesmo com o pack instalado. Abaixo os nomes antigos\r\n" +
        "# voltam como APELIDO pro mesmo objeto de classe (comportamento identico).\r\n" +
        "_bb_bases = ('Int', 'Float', 'Bool', 'Compare', 'String', 'DebugPrint')\r\n" +
        "for _bb_b in _bb_bases:\r\n" +
        "    if _bb_b in NODE_CLASS_MAPPINGS:\r\n" +
        "        continue\r\n" +
        "    for _bb_k in list(NODE_CLASS_MAPPINGS.keys()):\r\n" +
        "        if _bb_k.startswith(_bb_b + '-'):\r\n" +
        "            NODE_CLASS_MAPPINGS[_bb_b] = NODE_CLASS_MAPPINGS[_bb_k]\r\n" +
        "            NODE_DISPLAY_NAME_MAPPINGS[_bb_b] = NODE_DISPLAY_NAME_MAPPINGS.get(_bb_k, _bb_b)\r\n" +
        "            break\r\n" +
        "# O node condicional tambem mudou de nome no mesmo commit\r\n" +
        "# ('If ANY execute A else B' -> 'If ANY return A else B<emoji>').\r\n" +
        "for _bb_k in list(NODE_CLASS_MAPPINGS.keys()):\r\n" +
        "    if _bb_k.startswith('If ANY'):\r\n" +
        "        if 'If ANY execute A else B' not in NODE_CLASS_MAPPINGS:\r\n" +
        "            NODE_CLASS_MAPPINGS['If ANY execute A else B'] = NODE_CLASS_MAPPINGS[_bb_k]\r\n" +
        "            NODE_DISPLAY_NAME_MAPPINGS['If ANY execute A else B'] = 'If'\r\n" +
        "        break\r\n";
}
