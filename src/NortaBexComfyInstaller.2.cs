/*
 * Runs a complete ComfyUI portable installation on Windows from one static Run method, with a
 * helper that keeps paths inside the install folder. It draws a banner, creates the model folder
 * tree under Base, then chooses a path: when ModoVl is set it only calls ConverteVlAbliterado.
 * Otherwise it sends privilege, pagefile and ComfyUI-log diagnostics through Ping and downloads a
 * pipe-separated manifest, walking it with Baixar. Next it extracts ComfyUI and node zips with
 * 7zr, installs pip requirements plus the Triton and sageattention wheels, and patches node
 * sources. It also converts two safetensors files with generated Python scripts, writes the yaml,
 * workflows and shortcuts, and finally calls InstalarComfyNova. Steps run in a fixed order because
 * later ones test files that earlier ones produce, and most are wrapped in try/catch so one broken
 * step is reported and the run goes on; the falhas and pulados counters from the manifest loop
 * decide the closing verdict.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;

// =============== NortaBex ComfyUI H3 - instalador v3.122 ===============
internal partial class NortaBexComfyInstaller
{
    /// <summary>
    /// Nothing is returned, so the outcome shows only through the messages passed to L and the tags
    /// passed to Ping. ModoVl is tested before ModoTudo, so when both are set only the VL
    /// conversion runs and the full manifest is never read.
    /// </summary>
    private static void Run()
    {
        // The banner is built by concatenation. Every row but the last ends in CRLF, because
        // Console.WriteLine adds the final line break itself.
        string ascii = "";
        ascii += " ____    ___     ___     ___     ____    ____\r\n";
        ascii += "| __ )  / _ \\   / __|   / __|   | __ )  |  _ \\\r\n";
        ascii += "|  _ \\  | | | | \\__ \\   \\__ \\   |  _ \\  | |_) |\r\n";
        ascii += "| |_) | | |_| | |___/   |___/   | |_) | |  _ <\r\n";
        ascii += "|____/  \\___/                   |____/  |_| \\_\\";
        Console.WriteLine();
        Console.WriteLine(ascii);
        Console.WriteLine();

        // This is only a notice: the run goes on either way, and the real install location is
        // whatever Base holds, which is created right after regardless of this drive test.
        if (!Directory.Exists(@"I:\"))
        {
            Console.WriteLine("AVISO: drive I: nao encontrado - instalando em C:\\Apps\\SalsaNOW");
        }

        // Base must exist before LogFile points into it, and LogFile is assigned before the first
        // call to L below. CreateDirectory does nothing for folders that already exist, so
        // rerunning the installer is harmless here.
        Directory.CreateDirectory(Base);
        // The log sits directly in Base, so it survives every mode, including the ModoVl path that
        // skips everything else.
        LogFile = Path.Combine(Base, "instalacao.log");

        // pastas de modelo (ComfyUI portable já traz models, mas garantimos)
        foreach (string pasta in new string[] { "models", @"models\diffusion_models", @"models\text_encoders",
            @"models\loras", @"models\vae", @"models\vae_approx", "tools" })
            Directory.CreateDirectory(Path.Combine(Base, pasta));

        // Both calls run before the mode split, so they also run when ModoVl is set.
        autoCorrigirCopiasAntigas();
        RecuperaNodesPerdidos();
        L("==== NortaBex ComfyUI H3 - instalador v3.122 ====");
        // The message mirrors the branch order below: ModoVl first, then ModoTudo, and the default
        // mode, which downloads no model files at all.
        L(ModoVl ? "modo: Qwen3-VL ABLITERATED - baixa SO esse modelo, converte e apaga as origens"
            : (ModoTudo ? "modo: COMPLETO (~323 GB) - baixa o sources.txt inteiro, servidor dedicado"
            : "modo: PADRAO - instala o ComfyUI e os nodes; NENHUM modelo sera baixado"));
        // Every Ping in this method uses a short name, a pipe, then values separated by further
        // pipes, so the receiving side can split them the same way.
        Ping("start|v404");

        // espaco em disco
        try { DriveInfo dr = new DriveInfo(Base.Substring(0, 1)); L("Espaco livre em " + dr.Name + ": " + (dr.AvailableFreeSpace / 1073741824.0).ToString("0.0") + " GB"); } catch { }

        // In this mode only the model conversion runs: no diagnostics, no manifest, no nodes, no
        // shortcuts, and no final verdict line.
        if (ModoVl)
        {
            // so o modelo de codificacao de prompt - sem baixar ComfyUI/nodes/os outros modelos
            ConverteVlAbliterado();
        }
        else
        {

        // diagnostico de privilegio (admin, UAC, escrita no HKLM) e pagefile configurado
        try
        {
            // IsInRole(Administrator) is true only when the current token is elevated. An
            // administrator running under a UAC-filtered token gets false here even though the
            // account belongs to the group.
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            // elev is the real test for being able to change machine-wide settings; grp only tells
            // the two non-elevated cases apart.
            bool elev = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            // grupo Administradores (mesmo com o token filtrado pelo UAC)
            bool grp = false;
            // A filtered token still lists the built-in Administrators SID S-1-5-32-544 among its
            // groups. Scanning for it separates "admin but not elevated" from "standard account"
            // in the hints below.
            foreach (IdentityReference g in id.Groups)
            {
                if (g.Value == "S-1-5-32-544") grp = true;
            }
            // pode escrever no Memory Management?
            string memOk = "N";
            try
            {
                // Opening the key with write access is the probe itself. Without rights OpenSubKey
                // throws, the empty catch leaves memOk at N, and when the key does open it is
                // closed right away without any change.
                RegistryKey km = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", true);
                if (km != null) { memOk = "Y"; km.Close(); }
            }
            catch { }

            // pfRegistro stays "?" when the key cannot be opened or read, which is distinct from
            // the NULO result for a missing value.
            string pfRegistro = "?";
            try
            {
                // The key is reopened read-only to report PagingFiles, a multi-string value.
                // Several entries are joined with " + ", a non-array value falls back to ToString,
                // and a missing value gives NULO.
                RegistryKey km = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
                if (km != null)
                {
                    object pf = km.GetValue("PagingFiles");
                    string[] pfs = pf as string[];
                    if (pfs != null) pfRegistro = string.Join(" + ", pfs);
                    else if (pf != null) pfRegistro = pf.ToString();
                    else pfRegistro = "NULO";
                    km.Close();
                }
            }
            catch { }

            // Example: elev false with grp true produces "elevado=NAO |
            // grupo-Administradores=SIM", followed by the hint to run elevated.
            L("PRIVILEGIO: elevado=" + (elev ? "SIM" : "NAO") + " | grupo-Administradores=" + (grp ? "SIM" : "NAO")
              + " | HKLM-escrita=" + memOk);
            L("pagefile configurado no registro: " + pfRegistro);
            // The two hints cover only the non-elevated cases. An elevated run gets no extra line.
            if (!elev && grp) L("  -> voce E admin, mas com token filtrado pelo UAC. Precisa rodar elevado.");
            else if (!elev && !grp) L("  -> conta comum. Pagefile NAO pode sair do C: por este caminho.");
            // S/N flags keep the Ping tag short. Any exception anywhere in this block ends up as
            // the single priv|ERRO tag.
            Ping("priv|adm=" + (elev ? "S" : "N") + "|g544=" + (grp ? "S" : "N") + "|hk=" + memOk);
            // Backslashes, spaces and slashes are replaced so the pagefile text fits in one Ping
            // field. For example, "C:\pagefile.sys 0 0" becomes "C:_pagefile.sys-0-0".
            Ping("pfv|" + pfRegistro.Replace(@"\", "_").Replace(" ", "-").Replace("/", "_"));
        }
        catch (Exception e) { L("aviso: diagnostico de privilegio falhou: " + e.Message); Ping("priv|ERRO"); }

        // DIAGNOSTICO: ultimo log do ComfyUI. Remoto, sem precisar abrir a VM.
        try
        {
            // Only the tail of ComfyUI's own log is read. FileShare.ReadWrite lets the open
            // succeed while a running ComfyUI still holds the file for writing.
            string logComfy = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\user\comfyui.log");
            if (File.Exists(logComfy))
            {
                string fim = "";
                using (FileStream fs = new FileStream(logComfy, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // n is capped at 3000 bytes and at the file length, so Seek(-n, End) never
                    // moves before the start; a 1200-byte log is read whole.
                    int n = (int)Math.Min(3000, fs.Length);
                    fs.Seek(-n, SeekOrigin.End);
                    byte[] bufLog = new byte[n];
                    // lidos, not n, bounds the decode, so a short read decodes only the bytes
                    // actually returned.
                    int lidos = fs.Read(bufLog, 0, n);
                    fim = Encoding.UTF8.GetString(bufLog, 0, lidos);
                }
                // manda em pedacos curtos
                Ping("lt0|len=" + fim.Length);
                // The text goes out in at most 5 chunks of 650 characters, 3250 in total, which
                // covers the decoded 3000-byte tail. A 2000-character tail is sent as lt1 to lt3
                // with 650 characters each and lt4 with the remaining 50.
                int pos = 0, pedaco = 0;
                while (pos < fim.Length && pedaco < 5)
                {
                    pedaco++;
                    int tam = Math.Min(650, fim.Length - pos);
                    Ping("lt" + pedaco + "|" + fim.Substring(pos, tam));
                    pos += tam;
                }
                // The message is written only when the log existed; a missing log gets its own
                // line and no Ping.
                L("final do comfyui.log enviado pro servidor (diagnostico remoto).");
            }
            else L("comfyui.log ainda nao existe.");
        }
        catch (Exception e) { L("aviso: nao li o comfyui.log: " + e.Message); Ping("lt|ERRO"); }

        // diagnóstico de imports do ComfyUI
        try
        {
            // This second pass reads the same log with a much larger 500000-byte tail, so the
            // import summary of the most recent startup is likely inside the buffer.
            string logComfyImp = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\user\comfyui.log");
            if (File.Exists(logComfyImp))
            {
                string t = "";
                using (FileStream fs = new FileStream(logComfyImp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int n = (int)Math.Min(500000, fs.Length);
                    fs.Seek(-n, SeekOrigin.End);
                    byte[] buf = new byte[n];
                    int lidos = fs.Read(buf, 0, n);
                    t = Encoding.UTF8.GetString(buf, 0, lidos);
                }
                // CR and LF are both turned into LF before splitting, so each CRLF produces an
                // empty entry between real lines. Those empty entries match no keyword and are
                // ignored.
                string[] ln = t.Replace("\r", "\n").Split('\n');
                int inicio = 0;
                // The search runs backwards for the most recent "Import times" line. If none is
                // found, inicio stays 0 and the forward scan starts at the top of the buffer.
                for (int i = ln.Length - 1; i >= 0; i--)
                    if (ln[i].IndexOf("Import times", StringComparison.OrdinalIgnoreCase) >= 0) { inicio = i; break; }
                int enviados = 0;
                // At most 16 matching lines are sent. The start line itself matches "Import
                // times", so it is normally imp1.
                for (int i = inicio; i < ln.Length && enviados < 16; i++)
                {
                    string L2 = ln[i];
                    if (L2.IndexOf("slimdit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        L2.IndexOf("Viggle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        L2.IndexOf("VideoHelper", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        L2.IndexOf("Import times", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        L2.IndexOf("Traceback", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        L2.IndexOf("Cannot import", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        L2.IndexOf("ModuleNotFound", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The counter goes up before the length test, and each tag carries it,
                        // giving imp1, imp2 and so on up to imp16.
                        enviados++;
                        string seg = L2.Trim();
                        // Each line is trimmed and then cut to 380 characters so a long traceback
                        // line fits in one Ping.
                        if (seg.Length > 380) seg = seg.Substring(0, 380);
                        if (seg.Length > 0) Ping("imp" + enviados + "|" + seg);
                    }
                }
                // The count is logged even when it is 0. An exception in this block is swallowed
                // without any message.
                L("diagnostico de imports enviado (" + enviados + " linhas).");
            }
        }
        catch { }

        // diagnóstico: existe o SlimDiT/Viggle fisicamente agora?
        try
        {
            // This probe only checks for three node folders. VideoHelperSuite counts as present
            // under either folder-name casing, and nothing is installed or changed here.
            string ccx = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes");
            Ping("vigcheck|SlimDiT=" + (File.Exists(Path.Combine(ccx, @"ComfyUI-SlimDiT\__init__.py")) ? "Y" : "N")
                + "|slimdit=" + (File.Exists(Path.Combine(ccx, @"slimdit\__init__.py")) ? "Y" : "N")
                + "|vhs=" + ((File.Exists(Path.Combine(ccx, @"ComfyUI-VideoHelperSuite\__init__.py")) || File.Exists(Path.Combine(ccx, @"comfyui-videohelpersuite\__init__.py"))) ? "Y" : "N"));
        }
        catch { }

        // 1) baixar o manifesto (lista de tudo que precisa baixar)
        List<string> linhas = BaixarTextoServidor();
        // Without the manifest nothing after this point runs: no extraction, no nodes, no pip, no
        // ffmpeg, no shortcuts and no final verdict, only this error line.
        if (linhas == null)
        {
            L("ERRO: nao consegui baixar a lista de downloads (sources.txt). Verifique a internet e rode de novo.");
        }
        else
        {
            // PADRAO: instala ComfyUI + nodes; os modelos ficam com o painel maverick.
            // COMPLETO (--tudo): baixa o manifesto inteiro.
            if (!ModoTudo)
            {
                // In the default mode the manifest is rebuilt. Headers, comments, blank and short
                // lines are kept, and each full entry whose destination EhModelo accepts is
                // dropped and counted in jaTemOpc. For example,
                // "models\loras\x.safetensors|url|1000" is dropped when EhModelo returns true for
                // Base\models\loras\x.safetensors, while an entry for a zip under tools is kept if
                // it does not.
                List<string> manEssencial = new List<string>();
                int jaTemOpc = 0;
                foreach (string ln in linhas)
                {
                    string lxx = ln.Trim();
                    // A full entry needs at least three pipe-separated fields: path, URL and
                    // minimum size. Anything shorter is kept untouched here, and the download loop
                    // skips it later.
                    if (lxx.Length == 0 || lxx.StartsWith("#") || lxx.Split('|').Length < 3)
                    {
                        manEssencial.Add(ln);          // cabeçalhos / tools / packs
                        continue;
                    }
                    // EhModelo receives the path already combined with Base, not the raw manifest
                    // field.
                    if (EhModelo(Path.Combine(Base, lxx.Split('|')[0].Trim())))
                    {
                        jaTemOpc++;                      // modelo
                        continue;                        // NÃO baixa modelo - fica com o maverick
                    }
                    manEssencial.Add(ln);                // nao e modelo: baixa normalmente
                }
                // From here on linhas is the filtered list, so both the counting pass and the
                // download loop see only non-model entries.
                linhas = manEssencial;
                L("modelos: " + jaTemOpc + " NAO serao baixados nesta etapa.");
                L("  Quem baixa modelo/LoRA/VAE e o painel 'maverick', dentro do ComfyUI,");
                L("  lendo este mesmo sources.txt e pegando so o que o workflow pede.");
                L("  Para baixar tudo de uma vez (servidor dedicado): atalho 'Baixar tudo (servidor)'.");
            }

            // nodes novos só quando INSTALA de verdade (flags vN)
            string flagEasy = Path.Combine(Base, @"tools\_easy_v14.flag");
            // The older flag file is removed so that only the current flag name decides whether
            // Easy-Media is force-installed.
            try { File.Delete(Path.Combine(Base, @"tools\_easy_v13.flag")); } catch { }
            string zipEasy = Path.Combine(Base, @"tools\easy.zip");
            // When the flag is missing, deleting the zip and its .done marker makes the download
            // loop fetch easy.zip again. The flag is written only after the extracted node is
            // found on disk further down.
            if (!File.Exists(flagEasy))
            {
                try { File.Delete(zipEasy); } catch { }
                try { File.Delete(zipEasy + ".done"); } catch { }
                // This is sent each time the flag is missing, so it repeats on every run until an
                // Easy-Media install succeeds.
                Ping("easy|rebuscar");
            }
            // Easy-Use follows the same scheme with its own flag. Both flags also feed
            // InstalarNodeZip's last argument later, which is true while the flag is missing.
            string flagEasyUse = Path.Combine(Base, @"tools\_easyuse_v141.flag");
            string zipEasyUse = Path.Combine(Base, @"tools\easyuse.zip");
            if (!File.Exists(flagEasyUse))
            {
                try { File.Delete(zipEasyUse); } catch { }
                try { File.Delete(zipEasyUse + ".done"); } catch { }
                Ping("easyuse|rebuscar");
            }

            // zip cortado/parcial (download quebrou no meio): apaga pra re-baixar
            try
            {
                // A zip that exists but fails ZipCompleto is removed, together with its .done
                // marker, before the download loop. That way the loop can fetch it again in the
                // same run. The reported size shows how far the broken download got.
                if (File.Exists(zipEasy) && !ZipCompleto(zipEasy))
                {
                    // tamE stays 0 if FileInfo throws, so the message and Ping still go out.
                    long tamE = 0; try { tamE = new FileInfo(zipEasy).Length; } catch { }
                    L("easy.zip incompleto/invalido (" + tamE + " bytes) - deletando p/ re-baixar");
                    // A failed delete is reported but does not stop the run; the zip is then still
                    // checked again before extraction.
                    try { File.Delete(zipEasy); } catch (Exception ex2) { L("AVISO: falha ao apagar easy.zip: " + ex2.Message); }
                    try { File.Delete(zipEasy + ".done"); } catch { }
                    Ping("easy|zipruim|" + tamE);
                }
            }
            catch { }

            // pacotes de nodes mudam SEM mudar o nome (o .done guarda só o caminho do zip):
            // apaga o cache para baixar a versão atual do servidor.
            foreach (string nz in new string[] { "kj.zip", "kreamulti.zip", "krea2edit.zip", "contexloop.zip", "rgthree.zip", "spectrum.zip", "lbhupscaler.zip" })
            {
                // These packs are deleted on every run, with their .done markers, because a .done
                // marker identifies the file only by path. Without the delete, a pack changed on
                // the server under the same name would not be fetched again. This has to happen
                // before the download loop below.
                string p = Path.Combine(Base, @"tools\" + nz);
                try { if (File.Exists(p)) { File.Delete(p); File.Delete(p + ".done"); } } catch { }
            }
            L("packs de nodes: cache limpo (baixa a versao atual do servidor).");

            // percorrer o manifesto: baixar cada arquivo (engole erro, continua)
            int totalItens = 0;
            // This first pass counts the entries with three or more fields for the (n/total)
            // progress labels. The maverick.zip entry is counted here but not in itemAtual, so a
            // manifest that contains it ends with itemAtual one below totalItens.
            foreach (string ln in linhas)
            {
                string lx = ln.Trim();
                if (lx.Length > 0 && !lx.StartsWith("#") && lx.Split('|').Length >= 3) totalItens++;
            }
            int itemAtual = 0, falhas = 0, pulados = 0;
            // espaco livre no inicio E durante a instalacao (nao derruba o item - registra e segue)
            long livre = EspacoLivreGB(Base);
            L("Espaco livre em " + Path.GetPathRoot(Path.GetFullPath(Base)) + ": " + livre + " GB");
            Ping("disk|livre=" + livre);
            foreach (string ln in linhas)
            {
                string l = ln.Trim();
                // Blank and comment lines are skipped before splitting, and entries with fewer
                // than three fields right after.
                if (l.Length == 0 || l.StartsWith("#")) continue;
                string[] f = l.Split('|');
                if (f.Length < 3) continue;
                // Only this exact backslash spelling, compared case-insensitively, is skipped. The
                // panel comes from InstalaPainelEmbutido further down instead.
                if (f[0].Trim().ToLowerInvariant() == @"tools\maverick.zip")
                {
                    // o painel maverick vem embutido no instalador (InstalaPainelEmbutido)
                    L("maverick.zip: nao baixa mais - o painel agora vem dentro do instalador.");
                    continue;
                }
                itemAtual++;

                // Path.Combine returns the second path unchanged when it is rooted, and a path
                // with ".." can climb out of Base. Each destination is therefore checked with
                // DentroDaBase. A rejected entry counts as a failure, which later turns the
                // verdict into INCOMPLETA.
                string destino = Path.Combine(Base, f[0].Trim());
                if (!DentroDaBase(destino))
                {
                    L("(" + itemAtual + "/" + totalItens + ") IGNORADO: destino fora da pasta de instalacao: " + f[0].Trim());
                    falhas++;
                    continue;
                }
                // The URL is used exactly as written after trimming; no checking is done on it
                // here.
                string url = f[1].Trim();
                long minimo = 1;
                // minimo starts at 1, but long.TryParse writes 0 to its out parameter when parsing
                // fails. A non-numeric third field therefore yields 0, not 1.
                long.TryParse(f[2].Trim(), out minimo);
                long precisaGB = 0;
                // The optional fourth field is the free space in GB the item needs. A value of 0,
                // a missing field or an unparsable field disables the check.
                if (f.Length >= 4) long.TryParse(f[3].Trim(), out precisaGB);
                string pasta = Path.GetDirectoryName(destino);
                // The destination folder is created before Baixar runs, so nested manifest paths
                // need no pre-existing tree.
                if (pasta.Length > 0) Directory.CreateDirectory(pasta);
                // The label uses itemAtual, which skips the maverick entry, against totalItens,
                // which includes it.
                L("(" + itemAtual + "/" + totalItens + ") " + Path.GetFileName(destino));

                // espaco livre ESPECIFICO desse item, medido no proprio drive dele
                if (precisaGB > 0)
                {
                    // Free space is measured on the destination's own drive. With precisaGB 40 and
                    // 35 GB free, the item is skipped and counted in pulados, not in falhas.
                    long livreAqui = EspacoLivreGB(destino);
                    if (livreAqui < precisaGB)
                    {
                        L("  PULADO: precisa de " + precisaGB + " GB livres e so tem " + livreAqui + " GB.");
                        L("  (libere espaco no " + Path.GetPathRoot(Path.GetFullPath(destino)) + " e rode de novo - este item volta sozinho)");
                        pulados++;
                        continue;
                    }
                }

                // Baixar gets the resolved destination and the minimum size. A false result counts
                // as a failure, but the loop goes on with the next entry.
                if (!Baixar(url, destino, minimo)) falhas++;
            }
            // The summary goes out once, after the whole list, in the form failures, skips and
            // items done out of counted.
            Ping("loop|falhas=" + falhas + "|pulados=" + pulados + "|itens=" + itemAtual + "/" + totalItens);

            // 2) extrair o ComfyUI
            string sevenz = Path.Combine(Base, @"tools\7zr.exe");
            // Both tools come from the manifest; if either is missing, the extraction and node
            // steps below are skipped instead of failing.
            string ultra = Path.Combine(Base, "ComfyUI.7z");
            // Extraction runs only when main.py is absent, so an existing ComfyUI tree is not
            // re-extracted over itself, and only when both the archive and 7zr.exe were obtained.
            if (!File.Exists(Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\main.py")) && File.Exists(ultra) && File.Exists(sevenz))
            {
                L("Extraindo ComfyUI (pode demorar alguns minutos)...");
                // The 7zr arguments "x -y -o<dir>" extract with full paths into Base and answer
                // yes to every overwrite prompt. Base is quoted in case it contains spaces.
                Exec(sevenz, "x -y -o\"" + Base + "\" \"" + ultra + "\"");
                L("Extracao do ComfyUI concluida.");
            }

            // 3) nodes custom (KJNodes, Easy-Use, VideoHelperSuite) via 7zr
            if (File.Exists(sevenz))
            {
                // py may point to a file that does not exist. It is passed on as is, and the
                // Viggle step tests File.Exists(py) on its own.
                string py = EncontrarPython(Path.Combine(Base, PortableDir));
                // This is the first KJNodes pass, with forced install off. The same zip is
                // installed again further down with forced install on, after the dependent packs.
                InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\kj.zip"), "ComfyUI-KJNodes", false);
                // Easy-Media SEMPRE (o Easy-Use depende dele - dependencias incompletas quebram TUDO)
                string zipEz = Path.Combine(Base, @"tools\easy.zip");
                // The zip is re-tested here because the download loop may have replaced or failed
                // to fetch it since the check before the loop.
                bool zipEzOk = File.Exists(zipEz) && ZipCompleto(zipEz);
                // Easy-Media is installed only from a zip that passes ZipCompleto. The forced flag
                // is true while _easy_v14.flag is missing.
                if (zipEzOk) InstalarNodeZip(py, sevenz, zipEz, "ComfyUI-Easy-Media", !File.Exists(flagEasy));
                else
                {
                    // NAO chama InstalarNodeZip com zip ausente/invalido.
                    // Mostra no log o tamanho real do arquivo pra diagnóstico.
                    long tzz = -1; try { tzz = File.Exists(zipEz) ? new FileInfo(zipEz).Length : -1; } catch { }
                    // -1 in the message means the zip is absent, and any other number is the size
                    // of a file that failed ZipCompleto.
                    L("easy.zip invalido/ausente (" + tzz + " bytes) - extracao pulada (rode de novo)");
                    Ping("ez|pos|" + tzz);
                }
                // Despite its name, miDir holds a file path. Success is judged by this single file
                // inside the extracted node.
                string miDir = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes\ComfyUI-Easy-Media\nodes\project.py");
                // The flag is written only on success, so a failed extraction leaves it absent,
                // and the next run deletes and refetches easy.zip.
                if (File.Exists(miDir)) { Ping("easy|OK"); try { File.WriteAllText(flagEasy, "ok"); } catch { } }
                else Ping("easy|FALHOU");
                // Easy-Use follows the same rule: install only from a complete zip, judge success
                // by its __init__.py, and write the flag only on success.
                if (File.Exists(zipEasyUse) && ZipCompleto(zipEasyUse))
                {
                    InstalarNodeZip(py, sevenz, zipEasyUse, "ComfyUI-Easy-Use", !File.Exists(flagEasyUse));
                    string euPath = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes\ComfyUI-Easy-Use\__init__.py");
                    if (File.Exists(euPath)) { Ping("easyuse|OK"); try { File.WriteAllText(flagEasyUse, "ok"); } catch { } }
                    else Ping("easyuse|FALHOU");
                }
                else
                {
                    long tEU = -1; try { tEU = File.Exists(zipEasyUse) ? new FileInfo(zipEasyUse).Length : -1; } catch { }
                    L("easyuse.zip invalido/ausente (" + tEU + " bytes) - extracao pulada (rode de novo)");
                    Ping("easyuse|pos|" + tEU);
                }
                // VideoHelperSuite is installed without forcing. It has no flag and no
                // completeness pre-check in this method.
                InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\vhs.zip"), "ComfyUI-VideoHelperSuite", false);
                // Nodes Viggle/SlimDiT: extrai via python zipfile (7zr de reserva)
                // e valida pelo __init__.py do ComfyUI-SlimDiT.
                try
                {
                    string ccDir = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes");
                    string sd = Path.Combine(ccDir, @"ComfyUI-SlimDiT\__init__.py");
                    // If ComfyUI-SlimDiT\__init__.py already exists, the Viggle zip is not touched
                    // at all.
                    if (File.Exists(sd))
                    {
                        L("Nodes Viggle ja OK.");
                        Ping("viggle|JA");
                    }
                    else
                    {
                        // This step needs both the zip and 7zr.exe, even though the first attempt
                        // uses Python.
                        string vigZip = Path.Combine(Base, @"tools\viggle_nodes.zip");
                        if (File.Exists(vigZip) && File.Exists(sevenz))
                        {
                            L("Instalando nodes Viggle/SlimDiT...");
                            bool okV = false;
                            if (File.Exists(py))
                            {
                                // The first attempt uses the portable Python's zipfile module ("-m
                                // zipfile -e archive target"). Success is judged by the
                                // __init__.py appearing, not by the exit code rcV, which is only
                                // reported.
                                int rcV = ExecRet(py, "-s -m zipfile -e \"" + vigZip + "\" \"" + ccDir + "\"");
                                okV = File.Exists(sd);
                                L("  extracao python: rc=" + rcV + " ok=" + okV);
                            }
                            // 7zr is the fallback when Python is missing or its extraction did not
                            // produce the file.
                            if (!okV)
                            {
                                L("  fallback 7zr...");
                                Exec(sevenz, "x -y -o\"" + ccDir + "\" \"" + vigZip + "\"");
                            }
                            // The check is made again after either path, so the final status
                            // reflects the file on disk and not which tool ran.
                            if (File.Exists(sd)) { L("Nodes Viggle OK."); Ping("viggle|OK"); }
                            else { L("### ATENCAO: nodes Viggle nao instalaram ###"); Ping("viggle|FALHOU"); }
                        }
                        else { L("aviso: viggle_nodes.zip ausente."); Ping("viggle|SEMZIP"); }
                    }
                }
                catch (Exception e) { L("erro viggle: " + e.Message); Ping("viggle|ERRO"); }

                // 3b) dev nodes do SlimDiT (ocultos por padrao)
                try
                {
                    // The hidden developer nodes are turned on by text substitution in nodes.py.
                    // The replacement line carries a marker comment, so on a later run the first
                    // test below matches and nothing is written.
                    string dnPath = Path.Combine(Base,
                        @"ComfyUI_windows_portable\ComfyUI\custom_nodes\ComfyUI-SlimDiT\nodes.py");
                    if (File.Exists(dnPath))
                    {
                        string dnTxt = File.ReadAllText(dnPath);
                        // The marker is tested before the variable name because the patched file
                        // no longer contains the original environment-variable test.
                        if (dnTxt.Contains("NortaBex patch dev nodes v1"))
                        {
                            L("dev nodes ja ligados.");
                            Ping("devnodes|JA");
                        }
                        else if (dnTxt.Contains("SLIMDIT_DEV_NODES"))
                        {
                            // troca a checagem da variavel de ambiente por True (liga sempre)
                            dnTxt = dnTxt.Replace("if os.environ.get(\"SLIMDIT_DEV_NODES\", \"0\") not in (\"\", \"0\", \"false\", \"False\"):",
                                "if True:  # NortaBex patch dev nodes v1 (SlimDiT Convert ligado)");
                            try
                            {
                                // The whole file is rewritten with File.WriteAllText's default
                                // UTF-8 encoding.
                                File.WriteAllText(dnPath, dnTxt);
                                L("DEV NODES LIGADOS (SlimDiT Convert visivel).");
                                Ping("devnodes|OK");
                            }
                            catch (Exception e) { L("erro ao ligar dev nodes: " + e.Message); Ping("devnodes|ERRO"); }
                        }
                        else
                        {
                            // SEMSTR means nodes.py exists but contains neither the marker nor the
                            // variable name; the file is left untouched.
                            L("aviso: marcador dev nodes nao encontrado.");
                            Ping("devnodes|SEMSTR");
                        }
                    }
                    else
                    {
                        Ping("devnodes|SEMFILE");
                    }
                }
                catch (Exception e) { L("erro dev nodes: " + e.Message); Ping("devnodes|ERRO"); }
                // AVISO: ComfyUI com os nodes ja aberto NAO pega nodes novos
                try
                {
                    // This is only a warning. Installation goes on while ComfyUI is running, and
                    // the log text tells the user the new nodes load after it is closed.
                    if (ComfyUIRodando())
                    {
                        L("### AVISO: o ComfyUI esta ABERTO. Feche a janela preta para os nodes novos carregarem ###");
                        Ping("comfy|ABERTO");
                    }
                    // KJNodes SEMPRE por cima (versao atual do servidor)
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\kj.zip"), "ComfyUI-KJNodes", true);
                    // check: KJNodes precisa ter minimax_nodes.py (3 nodes)
                    string mmCheck = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes\ComfyUI-KJNodes\nodes\minimax_nodes.py");
                    // KJNodes is judged by nodes\minimax_nodes.py, and the message ties a missing
                    // file to three missing nodes.
                    if (File.Exists(mmCheck)) { L("KJNodes OK (minimax_nodes.py presente)."); Ping("kj|OK"); }
                    else { L("### ATENCAO: KJNodes sem minimax_nodes.py - 3 nodes vao faltar ###"); Ping("kj|FALTA"); }
                    // node do prompt multi-shot (MultiShot-Plan)
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\kreamulti.zip"), "ComfyUI-MultiShot-Plan", true);
                    // nodes do Krea-2-Edit
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\krea2edit.zip"), "comfyui-krea2edit", true);
                    // Anti-loop de contexto
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\contexloop.zip"), "ComfyUI-MiniMaxH3-Context-Loop", true);
                    // Grupos Fast/Bypass no painel do ComfyUI (rgthree)
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\rgthree.zip"), "rgthree-comfy", true);
                    // Spectrum + latent upscaler
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\spectrum.zip"), "ComfyUI-Spectrum-MiniMax-H3", true);
                    // Each pack in this block passes true as the last argument. Several of their
                    // zips are among those deleted from the cache before the download loop, so
                    // they arrive freshly downloaded.
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\lbhupscaler.zip"), "Comfyui_Minimax_h3_latent_Upscaler", true);
                    // audio T8, traducao de texto, obvpm, Turbo, X2-Detailed e decode de VAE
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\t8h3audio.zip"), "comfyui-minimax-h3-audio-T8", true);
                    // A pack whose zip is absent is left to InstalarNodeZip to handle; no
                    // existence test is made here.
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\texttranslation.zip"), "ComfyUI_Text_Translation", true);
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\obvpm.zip"), "comfyui-obvpm", true);
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\obvpm-timeline.zip"), "comfyui-obvpm-timeline", true);
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\lh3turbo.zip"), "ComfyUI-MiniMax-H3-Turbo", true);
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\h3x2detailed.zip"), "ComfyUI-H3-X2-Detailed", true);
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\h3vaedecodefast.zip"), "ComfyUI-MiniMaxH3_LatentUpscaler", true);
                    // pack Wan Animate
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\wananimate.zip"), "ComfyUI-WanAnimatePreprocess", true);
                    // v3.79: packs essentials, LayerStyle e Logic
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\essentials.zip"), "ComfyUI_essentials", true);
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\layerstyle.zip"), "ComfyUI_LayerStyle", true);
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\logic.zip"), "ComfyUI-Logic", true);
                    // painel maverick (embutido no instalador)
                    InstalaPainelEmbutido(null);
                    // packs v3.36-39
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\qwenvl.zip"), "ComfyUI-QwenVL", true);
                    // RMBG: remocao de fundo
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\rmbg.zip"), "ComfyUI-RMBG", true);
                    // Qwen Reference Video Merger (caption unificado foto+video)
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\qwenref.zip"), "ComfyUI-QwenReferenceVideoMerger", true);
                    // v3.121 MiniMax H3 Unified - node do workflow direct-ai-actor-performance
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\mmh3unified.zip"), "ComfyUI-Yusu-MiniMaxH3-Unified", true);
                    // WanVideoWrapper, SecNodes e ComfyMath
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\wanvideowrapper.zip"), "ComfyUI-WanVideoWrapper", true);
                    // These three packs get their Python dependencies later through the filtered
                    // pip list.
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\secnodes.zip"), "Comfyui-SecNodes", true);
                    InstalarNodeZip(py, sevenz, Path.Combine(Base, @"tools\comfymath.zip"), "ComfyMath", true);
                    L("");
                    // This is text only: nothing is installed for RHHiddenNodes, although its name
                    // still appears in the filtered pip list below, where its missing
                    // requirements.txt is reported.
                    L("### RHHiddenNodes: NAO instalado de proposito.");
                    L("###   Nome real = \"Group Nodes(Password)\" da RunningHub (grupo cifrado).");
                    L("###   So roda no servidor deles. Nao ha o que baixar. Ver sources.txt.");
                    // o workflow usa os nomes ANTIGOS dos nodes do ComfyUI-Logic
                    // (Int, Float, Bool, Compare, String): aqui eles viram APELIDOS.
                    string cc2 = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes");
                    try
                    {
                        // compatLogic is appended to ComfyUI-Logic's nodes.py once. The marker
                        // comment is tested first, and the append happens only when both mapping
                        // dictionaries are named in the file, so an unexpected layout is reported
                        // and left untouched.
                        string logic = Path.Combine(cc2, @"ComfyUI-Logic\nodes.py");
                        if (!File.Exists(logic)) L("AVISO: nodes.py do ComfyUI-Logic nao encontrado - compat v3.81 NAO aplicada.");
                        else
                        {
                            // UTF-8 without a BOM is used for the read and the write, so the
                            // rewrite does not put a byte-order mark at the start of the Python
                            // file.
                            UTF8Encoding utf8nb = new UTF8Encoding(false);
                            string cs = File.ReadAllText(logic, utf8nb);
                            // The marker is assumed to be part of compatLogic, which is what makes
                            // the second run a no-op.
                            if (cs.Contains("# --- NortaBex compat v3.81"))
                            {
                                L("ComfyUI-Logic: compat v3.81 ja estava aplicada.");
                                Ping("logcompat|JA");
                            }
                            else if (cs.Contains("NODE_CLASS_MAPPINGS") && cs.Contains("NODE_DISPLAY_NAME_MAPPINGS"))
                            {
                                // compatLogic is appended after a CRLF so it starts on its own
                                // line even when the file has no trailing newline.
                                File.WriteAllText(logic, cs + "\r\n" + compatLogic, utf8nb);
                                L("ComfyUI-Logic: apelidos ANTIGOS aplicados (Int, Float, Bool, Compare, String).");
                                L("  Agora valem os dois nomes - o workflow da RunningHub acha os nodes.");
                                Ping("logcompat|OK");
                            }
                            else { L("AVISO: nodes.py do ComfyUI-Logic com formato inesperado - compat v3.81 NAO aplicada."); Ping("logcompat|FORMATO"); }
                        }
                    }
                    catch (Exception e) { L("ERRO compat ComfyUI-Logic: " + e.Message); Ping("logcompat|ERRO"); }
                    // One Y/N flag per expected pack, mostly judged by __init__.py; the vdf entry
                    // checks vae_decode.py instead. ext reports PROIBIDO whenever the
                    // ComfyUI-MiniMax-H3-Extend folder exists at all.
                    Ping("packs39|ms=" + (File.Exists(cc2 + @"\ComfyUI-MultiShot-Plan\__init__.py") ? "Y" : "N")
                        + "|k2e=" + (File.Exists(cc2 + @"\comfyui-krea2edit\__init__.py") ? "Y" : "N")
                        + "|cl=" + (File.Exists(cc2 + @"\ComfyUI-MiniMaxH3-Context-Loop\__init__.py") ? "Y" : "N")
                        + "|rgt=" + (File.Exists(cc2 + @"\rgthree-comfy\__init__.py") ? "Y" : "N")
                        + "|spc=" + (File.Exists(cc2 + @"\ComfyUI-Spectrum-MiniMax-H3\__init__.py") ? "Y" : "N")
                        + "|lbh=" + (File.Exists(cc2 + @"\Comfyui_Minimax_h3_latent_Upscaler\__init__.py") ? "Y" : "N")
                        + "|ob=" + (File.Exists(cc2 + @"\comfyui-obvpm\__init__.py") ? "Y" : "N")
                        + "|obtl=" + (File.Exists(cc2 + @"\comfyui-obvpm-timeline\__init__.py") ? "Y" : "N")
                        + "|lh3=" + (File.Exists(cc2 + @"\ComfyUI-MiniMax-H3-Turbo\__init__.py") ? "Y" : "N")
                        + "|x2d=" + (File.Exists(cc2 + @"\ComfyUI-H3-X2-Detailed\__init__.py") ? "Y" : "N")
                        + "|vdf=" + (File.Exists(cc2 + @"\ComfyUI-MiniMaxH3_LatentUpscaler\vae_decode.py") ? "Y" : "N")
                        + "|wan=" + (File.Exists(cc2 + @"\ComfyUI-WanAnimatePreprocess\__init__.py") ? "Y" : "N")
                        + "|ess=" + (File.Exists(cc2 + @"\ComfyUI_essentials\__init__.py") ? "Y" : "N")
                        + "|lys=" + (File.Exists(cc2 + @"\ComfyUI_LayerStyle\__init__.py") ? "Y" : "N")
                        + "|log=" + (File.Exists(cc2 + @"\ComfyUI-Logic\__init__.py") ? "Y" : "N")
                        + "|wvw=" + (File.Exists(cc2 + @"\ComfyUI-WanVideoWrapper\__init__.py") ? "Y" : "N")
                        + "|sec=" + (File.Exists(cc2 + @"\Comfyui-SecNodes\__init__.py") ? "Y" : "N")
                        + "|cma=" + (File.Exists(cc2 + @"\ComfyMath\__init__.py") ? "Y" : "N")
                        + "|rhh=PROPRIETARIO|ext=" + (Directory.Exists(cc2 + @"\ComfyUI-MiniMax-H3-Extend") ? "PROIBIDO" : "ok"));
                }
                catch (Exception e) { L("erro packs v3.36: " + e.Message); Ping("packs36|ERRO"); }
            }

            // py2 is looked up again outside the 7zr branch because py exists only inside that
            // branch. The rest of the run still needs Python when 7zr was missing.
            string py2 = EncontrarPython(Path.Combine(Base, PortableDir));
            // Both folder spellings are named in the warning because EncontrarPython is given only
            // the portable root.
            if (File.Exists(py2)) L("Python encontrado: " + py2);
            else L("AVISO: python.exe nao encontrado no portable (procurei python_embeded e python_embedded).");
            // diagnóstico: qual pasta de python achou + versão
            string pyNome = File.Exists(py2) ? Path.GetFileName(Path.GetDirectoryName(py2)) : "NAO_ACHOU";
            // NAO_ACHOU replaces the folder name when no interpreter exists, so the tag is never
            // empty.
            Ping("py|" + pyNome);
            // Everything pip-related below, including Triton and sageattention, is skipped when
            // py2 is missing.
            if (File.Exists(py2))
            {
                L("versao do python:");
                Exec(py2, "--version");
                // verPy joins the major and minor version, so Python 3.12 gives "312" and 3.13
                // gives "313". Empty output becomes NAO_SEI, which matches no Triton wheel below.
                string verPy = Capturar(py2, "-s -c \"import sys; print(str(sys.version_info[0])+str(sys.version_info[1]))\"");
                if (verPy.Length == 0) verPy = "NAO_SEI";
                L("python code: " + verPy);
                Ping("pver|" + verPy);
                // dependencias dos custom_nodes
                string cc = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes");
                // These node folders get an unfiltered "pip -r". A folder without requirements.txt
                // is skipped silently.
                foreach (string nm in new string[] { "ComfyUI-KJNodes", "ComfyUI-Easy-Media", "ComfyUI-Easy-Use", "ComfyUI-VideoHelperSuite", "ComfyUI-SlimDiT", "ComfyUI_Text_Translation", "ComfyUI-WanAnimatePreprocess" })
                {
                    string rq = Path.Combine(cc, nm + @"\requirements.txt");
                    // Quoting the requirements path keeps paths with spaces intact on pip's
                    // command line.
                    if (File.Exists(rq)) { L("pip install: " + nm + " (pode demorar)"); Pip(py2, "-r \"" + rq + "\""); }
                }
                // packs v3.36-39: requirements pelo pip FILTRADO (versoes fixas de pacotes
                // do proprio ambiente, como torch/transformers, sao puladas).
                foreach (string nm in new string[] { "ComfyUI_essentials", "ComfyUI_LayerStyle", "ComfyUI-WanVideoWrapper", "Comfyui-SecNodes", "ComfyMath", "ComfyUI-Logic", "RHHiddenNodes", "ComfyUI-QwenVL", "ComfyUI-RMBG" })
                {
                    // These packs go through PipReqFiltrado instead, and a missing
                    // requirements.txt is reported and skipped.
                    string rq = Path.Combine(cc, nm + @"\requirements.txt");
                    // The last argument is "kornia" only for ComfyUI_essentials and null for every
                    // other pack.
                    if (!File.Exists(rq)) { L("pip: " + nm + " sem requirements.txt (nada a instalar)"); continue; }
                    // ComfyUI_essentials: kornia fica de fora
                    PipReqFiltrado(py2, rq, nm, nm == "ComfyUI_essentials" ? "kornia" : null);
                }
                // This check only warns. A failed transformers import does not stop or undo
                // anything.
                int cQwTf = ExecRet(py2, "-s -c \"import transformers as t; print('transformers', t.__version__)\"");
                if (cQwTf != 0)
                    L("### ATENCAO: 'import transformers' falhou - o ComfyUI-QwenVL nao vai carregar ###");
                // sageattention: download do nosso servidor + pip --no-index offline
                string saWhl = "sageattention-2.2.0+cu130torch2.10.0andhigher.post6-cp310-abi3-win_amd64.whl";
                // The probe imports sageattention.core and calls get_cuda_arch_versions, so exit
                // code 0 means the whole chain loaded. cTest0 keeps this result for the retry
                // after Triton.
                int cTest0 = ExecRet(py2, "-s -c \"from sageattention.core import get_cuda_arch_versions; print('SA', get_cuda_arch_versions())\"");
                if (cTest0 == 0) { L("sageattention ja OK."); Ping("sa|JA"); }
                else
                {
                    string wdir = Path.Combine(Base, @"tools\wheels");
                    Directory.CreateDirectory(wdir);
                    // A cached wheel is reused only when it is larger than 15000000 bytes, the
                    // same floor that Baixar receives as its minimum. A truncated file at or below
                    // that size is downloaded again.
                    string saWhlLocal = Path.Combine(wdir, saWhl);
                    // reaproveita só download BOM (>15 MB). Não usa "> 0".
                    if (!File.Exists(saWhlLocal) || new FileInfo(saWhlLocal).Length <= 15000000)
                    {
                        L("sageattention: baixando wheel pelo METODO SALSA (nosso servidor)...");
                        if (!Baixar("https://files.example/comfy/wheels/" + saWhl, saWhlLocal, 15000000)) L("falha no download do wheel sageattention");
                    }
                    // The install is offline, from the local wheel: --no-index keeps pip off the
                    // package index, --no-deps leaves the environment's other packages alone, and
                    // --force-reinstall replaces any broken copy.
                    if (File.Exists(saWhlLocal) && new FileInfo(saWhlLocal).Length > 15000000)
                    {
                        L("instalando sageattention offline (pip --no-index)...");
                        int pSa = Pip(py2, "--no-index --no-deps --force-reinstall \"" + saWhlLocal + "\"");
                        // The new probe result overwrites cTest0, so the retry after Triton runs
                        // only if this one still fails.
                        cTest0 = ExecRet(py2, "-s -c \"from sageattention.core import get_cuda_arch_versions; print('SA', get_cuda_arch_versions())\"");
                        if (cTest0 == 0) L("SageAttention pronta (sm120 OK)."); else L("### ATENCAO: SAGEATTENTION FALHOU ###");
                        // The tag carries both the probe result and pip's own exit code, so a pip
                        // failure and an import failure can be told apart.
                        Ping("sa|" + (cTest0 == 0 ? "OK" : "FALHOU") + "|pip=" + pSa);
                    }
                    else { L("!!! wheel sageattention indisponivel !!!"); Ping("sa|DLFAIL"); }
                }
                // diagnostico remoto: o que existe no embedded de fato (atributos + torch)
                Ping("diag|primeiro=" + Path.GetFileName(Path.GetDirectoryName(py2)));
                // For each of the two folder spellings, the directory attributes are sent with
                // spaces removed, for example "Directory, Hidden" becomes "Directory,Hidden",
                // along with whether torch's __init__.py is present.
                foreach (string pnome in new string[] { "python_embedded", "python_embeded" })
                {
                    string pp = Path.Combine(Path.Combine(Base, PortableDir), pnome);
                    if (Directory.Exists(pp))
                    {
                        // A failure to read the attributes gives "?", so the tag is still sent.
                        string at = ""; try { at = new DirectoryInfo(pp).Attributes.ToString().Replace(" ", ""); } catch { at = "?"; }
                        Ping("diag|" + pnome + "|" + at + "|torch=" + (File.Exists(Path.Combine(pp, @"Lib\site-packages\torch\__init__.py")) ? "S" : "N"));
                    }
                    else Ping("diag|" + pnome + "|NAOEXISTE");
                }
                // TRITON: wheel por versao do python
                string trWhl = null;
                // The wheel is chosen from verPy: 311, 312 and 313 each map to one file. Any other
                // value leaves trWhl null, and each Python that lacks Triton is reported as
                // SEMWHEEL.
                if (verPy == "311") trWhl = "triton_windows-3.8.0.post29-cp311-cp311-win_amd64.whl";
                else if (verPy == "312") trWhl = "triton_windows-3.8.0.post29-cp312-cp312-win_amd64.whl";
                else if (verPy == "313") trWhl = "triton_windows-3.8.0.post29-cp313-cp313-win_amd64.whl";
                // todos os pythons do portable recebem o triton
                List<string> pythons = new List<string>();
                // The list starts with py2 and then adds python.exe from the other folder
                // spellings, each only if the same path string is not already listed.
                pythons.Add(py2);
                foreach (string pnome in new string[] { "python_embedded", "python_embeded", "python", "Python" })
                {
                    string pp = Path.Combine(Path.Combine(Base, PortableDir), pnome + @"\python.exe");
                    if (File.Exists(pp) && !pythons.Contains(pp)) pythons.Add(pp);
                }
                string trDir = Path.Combine(Base, @"tools\wheels");
                // trWhlLocal is null only when trWhl is null, and that case never reaches the
                // download code.
                string trWhlLocal = (trWhl == null) ? null : Path.Combine(trDir, trWhl);
                foreach (string pyT in pythons)
                {
                    string pyNomeT = Path.GetFileName(Path.GetDirectoryName(pyT));
                    // Each interpreter is probed on its own. One that already imports triton is
                    // left alone.
                    int cTr = ExecRet(pyT, "-s -c \"import triton; print('TRITON OK', triton.__version__)\"");
                    if (cTr != 0)
                    {
                        if (trWhl == null) { L("python " + pyNomeT + ": sem wheel mapeado"); Ping("t2|" + pyNomeT + "|SEMWHEEL"); }
                        else
                        {
                            // The 50000000-byte floor works like the sageattention one. A failed
                            // download skips only this interpreter through continue, and the next
                            // interpreter tries the download again.
                            Directory.CreateDirectory(trDir);
                            // reaproveita só download BOM (>50 MB). Não usa "> 0".
                            if (!File.Exists(trWhlLocal) || new FileInfo(trWhlLocal).Length <= 50000000)
                            {
                                L("triton: baixando wheel pelo METODO SALSA (nosso servidor)...");
                                if (!Baixar("https://files.example/comfy/wheels/" + trWhl, trWhlLocal, 50000000))
                                {
                                    L("falha no download do wheel"); Ping("t2|" + pyNomeT + "|DLFAIL");
                                    continue;
                                }
                            }
                            L("instalando triton offline em " + pyNomeT + " (pip --no-index)...");
                            // The wheel was chosen from py2's version, so every interpreter in the
                            // list is given a wheel tagged for that one version.
                            int pTri = Pip(pyT, "--no-index --no-deps --force-reinstall \"" + trWhlLocal + "\"");
                            cTr = ExecRet(pyT, "-s -c \"import triton; print('TRITON OK', triton.__version__)\"");
                            if (cTr == 0) L("Triton pronto em " + pyNomeT + "."); else L("### ATENCAO: TRITON FALHOU em " + pyNomeT + " ###");
                            // Each interpreter reports separately under its folder name, with the
                            // pip exit code attached.
                            Ping("t2|" + pyNomeT + "|" + (cTr == 0 ? "OK" : "FALHOU") + "|pip=" + pTri);
                        }
                    }
                    else { L("triton ja OK em " + pyNomeT + "."); Ping("t2|" + pyNomeT + "|JA"); }
                }
                // SageAttention: refaz depois do triton (que ele importa) se ainda falhava
                if (cTest0 != 0)
                {
                    // This runs only when the sageattention probe still failed. The probe depends
                    // on triton, so reinstalling and probing again after the Triton step can
                    // succeed where the first attempt failed.
                    string saWhlLocal = Path.Combine(Base, @"tools\wheels", saWhl);
                    // reaproveita só download BOM (>15 MB). Não usa "> 0".
                    if (File.Exists(saWhlLocal) && new FileInfo(saWhlLocal).Length > 15000000)
                    {
                        L("sageattention: refazendo agora que o triton esta no lugar...");
                        // The same offline, no-deps, forced reinstall as the first attempt, from
                        // the same local wheel.
                        int pSa2 = Pip(py2, "--no-index --no-deps --force-reinstall \"" + saWhlLocal + "\"");
                        int cTest2 = ExecRet(py2, "-s -c \"from sageattention.core import get_cuda_arch_versions; print('SA', get_cuda_arch_versions())\"");
                        if (cTest2 == 0) L("SageAttention pronta (sm120 OK)."); else L("### ATENCAO: SAGEATTENTION continua falhando - veja o erro acima ###");
                        // OK2 and FALHOU2 mark results from this second attempt, apart from the
                        // first attempt's OK and FALHOU.
                        Ping("sa|" + (cTest2 == 0 ? "OK2" : "FALHOU2") + "|pip=" + pSa2);
                    }
                    else L("sageattention: wheel ausente - sem como refazer (rode de novo)");
                }
                L("parte pip concluida.");
            }

            // ffmpeg (para nodes Easy-Media)
            try
            {
                // ffmpeg and ffprobe go under the user's LocalApplicationData\Programs, each in
                // its own bin folder. Both folders are created first so Baixar has a target
                // directory.
                string lap = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string pffBin = Path.Combine(lap, @"Programs\ffmpeg\bin");
                string pfpBin = Path.Combine(lap, @"Programs\ffprobe\bin");
                Directory.CreateDirectory(pffBin);
                Directory.CreateDirectory(pfpBin);
                string dstFf = Path.Combine(pffBin, "ffmpeg.exe");
                string dstFp = Path.Combine(pfpBin, "ffprobe.exe");
                // An executable that ExeValido rejects is deleted before Baixar runs, so the
                // download starts from a missing file.
                if (!ExeValido(dstFf))
                {
                    try { File.Delete(dstFf); } catch { }
                    // Both downloads pass a 30000000-byte minimum. Their results are not checked
                    // here; only the sizes below are reported.
                    Baixar("https://files.example/comfy/ffmpeg/ffmpeg.exe", dstFf, 30000000);
                }
                if (!ExeValido(dstFp))
                {
                    try { File.Delete(dstFp); } catch { }
                    Baixar("https://files.example/comfy/ffmpeg/ffprobe.exe", dstFp, 30000000);
                }
                // A missing file counts as size 0.
                long ffTam = File.Exists(dstFf) ? new FileInfo(dstFf).Length : 0;
                long fpTam = File.Exists(dstFp) ? new FileInfo(dstFp).Length : 0;
                // Sizes are reported in whole MiB by integer division. For example, 83886080 bytes
                // prints as 80 MB.
                L("ffmpeg: " + (ffTam / 1048576) + " MB | ffprobe: " + (fpTam / 1048576) + " MB");
                Ping("ffm|" + ffTam + "|" + fpTam);
            }
            catch (Exception e) { L("aviso ffmpeg: " + e.Message); Ping("ffm|ERRO"); }

            // 4) aplicar patches
            AplicarPatches(PortableDir, "");

            // 5) extra_model_paths.yaml (aponta os modelos para a pasta models
            //    junto do instalador - sem isso o ComfyUI nao acha nada)
            string yaml = YamlModelos();
            // The yaml is written only when the ComfyUI folder exists, that is after extraction,
            // and it replaces any existing file.
            string yPath = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\extra_model_paths.yaml");
            if (Directory.Exists(Path.GetDirectoryName(yPath)))
            {
                File.WriteAllText(yPath, yaml);
                L("extra_model_paths.yaml gravado.");
            }

            // 6) colocar o workflow MiniMax H3 na pasta de workflows do ComfyUI
            string wf = Path.Combine(Base, "workflow.json");
            // The first workflow copy tests the parent of wfDir and then creates wfDir. The later
            // copies test wfDir itself, so they run only if that folder already existed or was
            // just created here.
            string wfDir = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\user\default\workflows");
            if (File.Exists(wf) && Directory.Exists(Path.GetDirectoryName(wfDir)))
            {
                Directory.CreateDirectory(wfDir);
                // Overwrite is on, so a workflow saved under this target name is replaced on every
                // run.
                File.Copy(wf, Path.Combine(wfDir, "MiniMax H3 Motion Context V2.json"), true);
                L("Workflow MiniMax H3 instalado.");
            }
            // Each optional workflow is copied only if its source JSON was downloaded into Base. A
            // missing one is skipped without any message.
            string wfV = Path.Combine(Base, "viggle-workflow.json");
            if (File.Exists(wfV) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfV, Path.Combine(wfDir, "Viggle Animate H3.json"), true); L("Workflow Viggle Animate instalado."); }
            string wfVC = Path.Combine(Base, "viggle-convert.json");
            if (File.Exists(wfVC) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfVC, Path.Combine(wfDir, "Viggle - Converter (O Maior).json"), true); L("Workflow Viggle Converter instalado."); }
            // Short Film Director Pipeline
            string wfSD = Path.Combine(Base, "shortfilm-workflow.json");
            if (File.Exists(wfSD) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfSD, Path.Combine(wfDir, "Short Film Director Pipeline (Krea + MiniMax H3).json"), true); L("Workflow Short Film Director instalado."); }
            string wfAC = Path.Combine(Base, "acasa-workflow.json");
            if (File.Exists(wfAC) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfAC, Path.Combine(wfDir, "A Casa Que Tinha Fome (Krea + MiniMax H3).json"), true); L("Workflow A Casa Que Tinha Fome instalado."); }
            // workflow QUALIDADE (Spectrum/EasyCache OFF, 12 steps)
            string wfQ = Path.Combine(Base, "acasa-qualidade-workflow.json");
            if (File.Exists(wfQ) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfQ, Path.Combine(wfDir, "A Casa Que Tinha Fome (QUALIDADE - sem aceleradores).json"), true); L("Workflow A Casa QUALIDADE instalado (Spectrum/EasyCache off, 12 steps)."); }
            // Singularity DualSampling + DualPass HyperReal + Pele Realista + Timeline (obvpm)
            string wfSing = Path.Combine(Base, "singularity-workflow.json");
            if (File.Exists(wfSing) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfSing, Path.Combine(wfDir, "MiniMax H3 Singularity DualSampling.json"), true); L("Workflow Singularity DualSampling instalado."); }
            string wfDp = Path.Combine(Base, "dualpass-workflow.json");
            if (File.Exists(wfDp) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfDp, Path.Combine(wfDir, "MiniMax H3 DualPass HyperReal.json"), true); L("Workflow DualPass HyperReal instalado."); }
            string wfPele = Path.Combine(Base, "pele-realista-workflow.json");
            if (File.Exists(wfPele) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfPele, Path.Combine(wfDir, "Minimax H3 - Pele Realista.json"), true); L("Workflow Pele Realista instalado."); }
            string wfObv = Path.Combine(Base, "obvpm-timeline-workflow.json");
            if (File.Exists(wfObv) && Directory.Exists(wfDir)) { Directory.CreateDirectory(wfDir); File.Copy(wfObv, Path.Combine(wfDir, "H3 Timeline (obvpm) - Video Longo.json"), true); L("Workflow Timeline (obvpm) instalado."); }

            // aliases exigidos por workflows (nomes mudam entre autores)
            AliasLocal(@"models\loras\h3-realism-people-t2v-i2v-r2v.safetensors", @"models\loras\minimax-h3-people.safetensors");
            // LMS NO_ADALN REAL (remove as chaves de adaln do LoRA)
            try
            {
                string srcNa = Path.Combine(Base, @"models\loras\minimax_h3_lms_v1.0_r64.safetensors");
                string dstNa = Path.Combine(Base, @"models\loras\minimax_h3_lms_v1.0_r64_no_adaln.safetensors");
                string conNa = Path.Combine(Base, @"tools\tirar_adaln_lora.py");
                // The embedded script rewrites a safetensors file without any tensor whose name
                // contains ".adaln_proj.". It reads the 8-byte little-endian header length and the
                // JSON header, keeps the other tensors in their original data order with new
                // contiguous data_offsets, and copies their bytes in 8 MiB blocks. If the
                // destination already exists and has no such key, it prints OK and exits without
                // rewriting.
                string py2src =
                    "import json,struct,sys,os\r\n" + "src,dst=sys.argv[1],sys.argv[2]\r\n"
                    + "DROP='.adaln_proj.'\r\n" + "if os.path.exists(dst):\r\n"
                    + "    try:\r\n" + "        f=open(dst,'rb'); n2=struct.unpack('<Q',f.read(8))[0]\r\n"
                    + "        h2=json.loads(f.read(n2).decode('utf-8')); f.close()\r\n"
                    + "        if not any(DROP in k for k in h2 if k!='__metadata__'):\r\n"
                    + "            print('ja OK: destino sem chaves de adaln'); print('OK'); sys.exit(0)\r\n"
                    + "    except SystemExit: raise\r\n" + "    except Exception: pass\r\n"
                    + "f=open(src,'rb'); n=struct.unpack('<Q',f.read(8))[0]\r\n"
                    + "h=json.loads(f.read(n).decode('utf-8')); f.close()\r\n" + "d0=8+n\r\n"
                    + "it=sorted(((k,v) for k,v in h.items() if k!='__metadata__' and DROP not in k),key=lambda x:x[1]['data_offsets'][0])\r\n"
                    + "nDrop=len([k for k in h if k!='__metadata__' and DROP in k])\r\n"
                    + "novo={}\r\n" + "if '__metadata__' in h: novo['__metadata__']=h['__metadata__']\r\n"
                    + "off=0\r\n" + "for k,v in it:\r\n"
                    + "    o=v['data_offsets']; t=o[1]-o[0]\r\n"
                    + "    novo[k]={'dtype':v['dtype'],'shape':v['shape'],'data_offsets':[off,off+t]}\r\n"
                    + "    off+=t\r\n" + "hd=json.dumps(novo,separators=(',',':')).encode('utf-8')\r\n"
                    + "hd+=b' '*((8-(8+len(hd))%8)%8)\r\n" + "fi=open(src,'rb'); fo=open(dst,'wb')\r\n"
                    + "fo.write(struct.pack('<Q',len(hd))); fo.write(hd)\r\n" + "tot=0\r\n"
                    + "for k,v in it:\r\n"
                    + "    o=v['data_offsets']; fi.seek(d0+o[0]); rest=o[1]-o[0]\r\n"
                    + "    while rest>0:\r\n"
                    + "        blk=fi.read(min(8388608,rest))\r\n"
                    + "        if not blk: raise SystemExit('ERRO leitura curta em '+k)\r\n"
                    + "        fo.write(blk); rest-=len(blk); tot+=len(blk)\r\n"
                    + "fi.close(); fo.close()\r\n"
                    + "print('lora no_adaln: '+str(len(it))+' chaves mantidas, '+str(nDrop)+' de adaln removidas')\r\n"
                    + "print('dados: '+str(tot)+' bytes')\r\n" + "print('OK')\r\n";
                // Generation needs both the source LoRA and py2, and each missing prerequisite has
                // its own Ping reason, SEMSRC or SEMPY.
                if (!File.Exists(srcNa)) { L("AVISO: LoRA LMS ausente - no_adaln nao gerado."); Ping("noadaln|SEMSRC"); }
                else if (!File.Exists(py2)) { L("AVISO: python ausente - no_adaln nao gerado."); Ping("noadaln|SEMPY"); }
                else
                {
                    try { Directory.CreateDirectory(Path.GetDirectoryName(conNa)); } catch { }
                    // The script is regenerated on every run as UTF-8 without a BOM, so it always
                    // matches the text above. A write failure is only reported.
                    try { File.WriteAllText(conNa, py2src, new UTF8Encoding(false)); }
                    catch (Exception e) { L("aviso: nao escrevi o tira-adaln: " + e.Message); }
                    L("LMS: gerando o no_adaln de verdade (remove as chaves de adaln do LoRA)...");
                    // Arguments are the script, the source and the destination, each quoted for
                    // paths with spaces.
                    int rcNa = ExecRet(py2, "-s \"" + conNa + "\" \"" + srcNa + "\" \"" + dstNa + "\"");
                    // Success needs exit code 0 and a destination larger than 400000000 bytes. A
                    // smaller file counts as an error even with exit 0.
                    if (rcNa == 0 && File.Exists(dstNa) && new FileInfo(dstNa).Length > 400000000)
                    {
                        L("LMS no_adaln OK: " + GB(new FileInfo(dstNa).Length) + " (origem " + GB(new FileInfo(srcNa).Length) + ")");
                        Ping("noadaln|OK|" + new FileInfo(dstNa).Length);
                    }
                    else { L("ERRO ao gerar o no_adaln (exit " + rcNa + ") - o pass 2 pode sair branco."); Ping("noadaln|ERRO|" + rcNa); }
                }
            }
            catch (Exception e) { L("ERRO no_adaln: " + e.Message); Ping("noadaln|EXC"); }
            AliasLocal(@"ComfyUI_windows_portable\ComfyUI\models\latent_upscale_models\minimax_h3_latent_upscaler_3d_fp16.safetensors", @"ComfyUI_windows_portable\ComfyUI\models\latent_upscale_models\minimax_h3_latent_upscaler_3d_conv_v1_fp16.safetensors");

            // CONVERSAO DO CONTROLNET H3 - VideoX-Fun -> formato ComfyUI (copia de bytes, sem torch)
            try
            {
                // The converter is rewritten every run, and the source is read from tools rather
                // than from the models tree.
                string convCn = Path.Combine(Base, @"tools\converter_controlnet.py");
                string srcCn = Path.Combine(Base, @"tools\controlnet_h3_fun_orig.safetensors");
                string dstCn = Path.Combine(Base, @"models\model_patches\minimax_h3_fun_controlnet_union_full_adaln_bf16.safetensors");
                try { Directory.CreateDirectory(Path.GetDirectoryName(dstCn)); } catch { }
                // The embedded converter renames five key suffixes through mapa, for example
                // ".ff.net.0.proj.weight" becomes ".mlp.fc1.weight". It also fuses each block's
                // to_q, to_k and to_v weights into one qkv_proj tensor, whose shape is to_q's with
                // the first dimension tripled, say [64, 32] to [192, 32], and whose bytes are the
                // q, k and v ranges copied in that order. vis records each block prefix, so the
                // fusion happens once even though three keys trigger it.
                string py2cn =
                    "import json,struct,sys\r\n" + "src,dst=sys.argv[1],sys.argv[2]\r\n"
                + "PRE=(('.attn.norm_q.weight','.attn.q_norm.weight'),\r\n"
                + "     ('.attn.norm_k.weight','.attn.k_norm.weight'),\r\n"
                + "     ('.attn.to_out.0.weight','.attn.out_proj.weight'),\r\n"
                + "     ('.ff.net.0.proj.weight','.mlp.fc1.weight'),\r\n"
                + "     ('.ff.net.2.weight','.mlp.fc2.weight'))\r\n"
                + "def mapa(k):\r\n"
                + "    for p,n0 in PRE:\r\n"
                + "        if k.endswith(p):\r\n"
                + "            return k[:-len(p)]+n0\r\n"
                + "    return k\r\n"
                + "f=open(src,'rb')\r\n"
                + "n=struct.unpack('<Q',f.read(8))[0]\r\n"
                + "h=json.loads(f.read(n).decode('utf-8'))\r\n" + "f.close()\r\n" + "d0=8+n\r\n"
                + "it=sorted(((k,v) for k,v in h.items() if k!='__metadata__'),key=lambda x:x[1]['data_offsets'][0])\r\n"
                + "out=[]\r\n" + "vis=set()\r\n" + "for k,v in it:\r\n"
                + "    if k.endswith('.attn.to_q.weight') or k.endswith('.attn.to_k.weight') or k.endswith('.attn.to_v.weight'):\r\n"
                + "        b=k.rsplit('.attn.',1)[0]\r\n" + "        if b in vis:\r\n" + "            continue\r\n"
                + "        vis.add(b)\r\n" + "        rg=[]\r\n"
                + "        for t in ('to_q','to_k','to_v'):\r\n"
                + "            o=h[b+'.attn.'+t+'.weight']['data_offsets']\r\n"
                + "            rg.append((d0+o[0],d0+o[1]))\r\n"
                + "        q=h[b+'.attn.to_q.weight']\r\n" + "        sh=list(q['shape'])\r\n"
                + "        sh[0]=sh[0]*3\r\n"
                + "        out.append((b+'.attn.qkv_proj.weight',q['dtype'],sh,rg))\r\n"
                + "        continue\r\n" + "    o=v['data_offsets']\r\n"
                + "    out.append((mapa(k),v['dtype'],v['shape'],[(d0+o[0],d0+o[1])]))\r\n"
                + "novo={}\r\n"
                + "if '__metadata__' in h:\r\n    novo['__metadata__']=h['__metadata__']\r\n"
                + "off=0\r\n" + "for nome,dt,sh,rg in out:\r\n"
                + "    t=sum(b-a for a,b in rg)\r\n"
                + "    novo[nome]={'dtype':dt,'shape':sh,'data_offsets':[off,off+t]}\r\n"
                + "    off+=t\r\n" + "hd=json.dumps(novo,separators=(',',':')).encode('utf-8')\r\n"
                + "hd+=b' '*((8-(8+len(hd))%8)%8)\r\n" + "fi=open(src,'rb')\r\n" + "fo=open(dst,'wb')\r\n"
                + "fo.write(struct.pack('<Q',len(hd)))\r\n" + "fo.write(hd)\r\n" + "tot=0\r\n"
                + "for nome,dt,sh,rg in out:\r\n"
                + "    for a,b in rg:\r\n"
                + "        fi.seek(a)\r\n" + "        rest=b-a\r\n" + "        while rest>0:\r\n"
                + "            blk=fi.read(min(8388608,rest))\r\n"
                + "            if not blk:\r\n"
                + "                raise SystemExit('ERRO leitura curta em '+nome)\r\n"
                + "            fo.write(blk)\r\n" + "            rest-=len(blk)\r\n" + "            tot+=len(blk)\r\n"
                + "fi.close()\r\n" + "fo.close()\r\n" + "print('tensores: '+str(len(it))+' -> '+str(len(out)))\r\n"
                + "print('dados: '+str(tot)+' bytes')\r\n" + "print('OK')\r\n";
                // Line endings are normalized by turning CRLF into LF and then every LF into CRLF.
                // For example, "a\r\nb\n" becomes "a\r\nb\r\n", with no doubled CR.
                try { File.WriteAllText(convCn, py2cn.Replace("\r\n", "\n").Replace("\n", "\r\n")); }
                catch (Exception e) { L("aviso: nao escrevi o conversor: " + e.Message); }
                // The 6000000000-byte threshold is used both to skip an existing conversion and to
                // reject a short source, so a partially downloaded source is not converted. The
                // checks run in the order: already done, source, Python.
                if (File.Exists(dstCn) && new FileInfo(dstCn).Length > 6000000000)
                {
                    L("controlnet FULL (adaln 2688) ja convertido - pulando."); Ping("convcn|JA");
                }
                else if (!File.Exists(srcCn) || new FileInfo(srcCn).Length < 6000000000)
                {
                    L("AVISO: controlnet ORIGINAL ausente (tools\\controlnet_h3_fun_orig.safetensors) - conversao nao feita.");
                    Ping("convcn|SEMSRC");
                }
                else if (!File.Exists(py2))
                {
                    L("AVISO: python ausente - conversao do controlnet nao feita."); Ping("convcn|SEMPY");
                }
                else
                {
                    // Both scripts pad the JSON header with spaces so the header plus its 8-byte
                    // length prefix is a multiple of 8. A 1234-byte header gives 1242, remainder
                    // 2, so 6 spaces bring it to 1248. A 1240-byte header gets (8-0)%8 = 0 spaces.
                    L("Convertendo o controlnet H3 (VideoX-Fun -> ComfyUI, adaln FULL). Copia de bytes, sem torch...");
                    int rcCn = ExecRet(py2, "-s \"" + convCn + "\" \"" + srcCn + "\" \"" + dstCn + "\"");
                    // The result counts only when the exit code is 0 and the output again exceeds
                    // 6000000000 bytes.
                    if (rcCn == 0 && File.Exists(dstCn) && new FileInfo(dstCn).Length > 6000000000)
                    {
                        L("CONTROLNET FULL OK: " + GB(new FileInfo(dstCn).Length));
                        Ping("convcn|OK|" + new FileInfo(dstCn).Length);
                    }
                    else { L("ERRO na conversao do controlnet (exit " + rcCn + ").");
                        Ping("convcn|ERRO|" + rcCn); }
                }
            }
            catch (Exception e) { L("ERRO conversor controlnet: " + e.Message); Ping("convcn|EXC"); }

            // Both calls give the converted FULL controlnet file as the first path and pass a
            // third argument of true, which the earlier AliasLocal calls omit.
            AliasLocal(@"models\model_patches\minimax_h3_fun_controlnet_union_full_adaln_bf16.safetensors", @"models\model_patches\minimax_h3_fun_controlnet_union_pruned_int8_control.safetensors", true);
            AliasLocal(@"models\model_patches\minimax_h3_fun_controlnet_union_full_adaln_bf16.safetensors", @"models\model_patches\minimax_h3_fun_controlnet_union_pruned_int8_convrot.safetensors", true);

            // 7) atalho
            if (File.Exists(py2))
            {
                // dynamic-vram + pinned OFF + reservas + compress
                flagsComfy = "-s ComfyUI\\main.py --windows-standalone-build --disable-auto-launch" +
                    " --enable-dynamic-vram --disable-pinned-memory --vram-headroom 0.2 --reserve-vram 0.3" +
                    " --enable-compress-response-body";
                // caches do Triton/TorchInductor no I:
                try
                {
                    // The cache, TMP/TEMP and LIB values are written to the user environment. They
                    // affect processes started later, not this one. The Triton and TorchInductor
                    // caches go under Base\cache.
                    string cacheRoot = Path.Combine(Base, "cache");
                    Directory.CreateDirectory(Path.Combine(cacheRoot, "triton"));
                    Directory.CreateDirectory(Path.Combine(cacheRoot, "torchinductor"));
                    Environment.SetEnvironmentVariable("TRITON_CACHE_DIR", Path.Combine(cacheRoot, "triton"), EnvironmentVariableTarget.User);
                    Environment.SetEnvironmentVariable("TORCHINDUCTOR_CACHE_DIR", Path.Combine(cacheRoot, "torchinductor"), EnvironmentVariableTarget.User);
                    // TMP/TEMP no I: (o Triton compila o helper na pasta temporaria)
                    string tempDir = Path.Combine(cacheRoot, "temp");
                    Directory.CreateDirectory(tempDir);
                    // TMP and TEMP are overridden for the whole user account, not only for
                    // ComfyUI.
                    Environment.SetEnvironmentVariable("TMP", tempDir, EnvironmentVariableTarget.User);
                    Environment.SetEnvironmentVariable("TEMP", tempDir, EnvironmentVariableTarget.User);
                    // LIB: libs\ do python embedded, para o linker do Triton/tcc achar o python3*.lib
                    string plib = Path.Combine(Base, @"ComfyUI_windows_portable\python_embeded\libs");
                    bool plibShow = false;
                    try
                    {
                        // LIB is changed only when the libs folder holds a python3*.lib. plib is
                        // prepended once: an existing "D:\sdk\lib" becomes plib + ";D:\sdk\lib",
                        // and a LIB that already contains plib, compared without case, is left as
                        // is.
                        if (Directory.Exists(plib) && Directory.GetFiles(plib, "python3*.lib").Length > 0)
                        {
                            plibShow = true;
                            string libCur = Environment.GetEnvironmentVariable("LIB", EnvironmentVariableTarget.User);
                            if (libCur == null || libCur.IndexOf(plib, StringComparison.OrdinalIgnoreCase) < 0)
                                Environment.SetEnvironmentVariable("LIB", string.IsNullOrEmpty(libCur) ? plib : (plib + ";" + libCur), EnvironmentVariableTarget.User);
                        }
                    }
                    catch { }
                    // expandable_segments - REMOVIDO
                    Environment.SetEnvironmentVariable("PYTORCH_CUDA_ALLOC_CONF", null, EnvironmentVariableTarget.User);
                    // Setting a variable to null deletes it from the user environment, so both
                    // allocator settings are removed rather than emptied.
                    Environment.SetEnvironmentVariable("PYTORCH_ALLOC_CONF", null, EnvironmentVariableTarget.User);
                    L("Caches de compilacao no I: (TRITON/TORCHINDUCTOR/TEMP). expandable_segments REMOVIDO.");
                    L("TMP/TEMP -> " + tempDir);
                    L("LIB     -> " + (plibShow ? plib + " (linker do Triton/tcc)" : "NAO configurada: " + plib + " nao tem python3*.lib"));
                    Ping("cachecfg|" + cacheRoot + "|tmp=OK|lib=" + (plibShow ? "OK" : "NAO"));
                }
                catch (Exception e) { L("AVISO: nao consegui configurar os caches: " + e.Message); Ping("cachecfg|ERRO"); }
                // v3.91: python313.lib e headers do Python, para o tcc do Triton linkar (SageAttention)
                try
                {
                    // python313.lib is downloaded into python_embeded\libs with a 300000-byte
                    // minimum. Everything after it depends on a file of at least that size
                    // existing: python3.lib, the copy into Triton's nvidia lib folder and the
                    // header archive.
                    string libsDir = Path.Combine(Base, @"ComfyUI_windows_portable\python_embeded\libs");
                    Directory.CreateDirectory(libsDir);
                    string plib313NoDirTriton = Path.Combine(libsDir, "python313.lib");
                    // reaproveita só arquivo de verdade (>300 KB de python313.lib). Não usa "> 0".
                    BaixarSimples("https://files.example/comfy/pylibs/python313.lib", plib313NoDirTriton, 300000);
                    if (File.Exists(plib313NoDirTriton) && new FileInfo(plib313NoDirTriton).Length >= 300000)
                    {
                        BaixarSimples("https://files.example/comfy/pylibs/python3.lib", Path.Combine(libsDir, "python3.lib"), 150000);
                        string tritonLib = Path.Combine(Base, @"ComfyUI_windows_portable\python_embeded\Lib\site-packages\triton\backends\nvidia\lib");
                        if (Directory.Exists(tritonLib))
                        {
                            try
                            {
                                // The copy overwrites any older python313.lib in the Triton
                                // folder. If the copy fails, the rest of the block still runs.
                                File.Copy(plib313NoDirTriton, Path.Combine(tritonLib, "python313.lib"), true);
                                L("python313.lib tambem em triton\\backends\\nvidia\\lib (ja era um -L do tcc).");
                            }
                            catch (Exception e) { L("AVISO: nao copiei para a pasta do triton: " + e.Message); }
                        }
                        else L("AVISO: pasta do triton nao existe: " + tritonLib);
                        // headers do Python (Include\Python.h) a partir do pyinclude.zip
                        string includeCheck = Path.Combine(Base, @"ComfyUI_windows_portable\python_embeded\Include\Python.h");
                        // Headers are fetched only when Include\Python.h is missing. pyinclude.zip
                        // is extracted with the portable Python's zipfile module into
                        // python_embeded\Include, and the exit code is not checked.
                        if (!File.Exists(includeCheck))
                        {
                            string zipInc = Path.Combine(Base, @"tools\pyinclude.zip");
                            BaixarSimples("https://files.example/comfy/pylibs/pyinclude.zip", zipInc, 400000);
                            if (File.Exists(zipInc))
                            {
                                ExecRet(py2, "-s -m zipfile -e \"" + zipInc + "\" \"" + Path.Combine(Base, @"ComfyUI_windows_portable\python_embeded\Include") + "\"");
                                L("Headers do Python extraidos em python_embeded\\Include.");
                            }
                        }
                        else L("python_embeded\\Include\\Python.h ja existe.");
                        L("python313.lib instalado - o tcc do Triton deve conseguir linkar.");
                        Ping("pylibs|OK");
                    }
                    else { L("AVISO: python313.lib nao baixou - o SageAttention continua caindo para pytorch."); Ping("pylibs|FALHOU"); }
                }
                catch (Exception e) { L("AVISO: falha ao instalar o python313.lib: " + e.Message); Ping("pylibs|ERRO"); }
                // Each of the four ComfyUI shortcuts runs py2 with the portable folder as working
                // directory, so the relative ComfyUI\main.py in the arguments resolves there.
                CriarAtalho(NomeAtalho, py2, flagsComfy, Path.Combine(Base, PortableDir));
                // atalho sem o cache de nodes (--cache-none), para comparacao A/B
                CriarAtalho("ComfyUI H3 (sem cache)", py2, flagsComfy + " --cache-none", Path.Combine(Base, PortableDir));
                L("Atalho extra: 'ComfyUI H3 (sem cache)' = mesmo ComfyUI + --cache-none.");
                // atalho de PERFORMANCE (teste): --highvram --fast --use-sage-attention --force-fp16,
                // --cache-ram 2 4 e sem pinned memory.
                string flagsComfyPerf = "-s ComfyUI\\main.py --windows-standalone-build --disable-auto-launch"
                    + " --highvram --fast --use-sage-attention --force-fp16 --cache-ram 2 4"
                    + " --disable-pinned-memory";
                // The performance flags replace dynamic VRAM with --highvram, and the log text
                // says these two cancel each other out.
                CriarAtalho("ComfyUI H3 (performance - teste)", py2, flagsComfyPerf,
                    Path.Combine(Base, PortableDir));
                L("Atalho extra: 'ComfyUI H3 (performance - teste)' = --highvram --fast --use-sage-attention --force-fp16 --cache-ram 2 4 --disable-pinned-memory.");
                L("  AVISO: o --highvram desliga o Dynamic VRAM (cli_args.py:321) - os dois se anulam.");
                L("  --cache-ram 2 4: cache ativo 2 GB e inativo 4 GB, em vez do default de 10%/100% da RAM.");
                L("    O default (100% = 56 GB nesta VM) nunca e atingivel, entao o ComfyUI limpa a cada no,");
                L("    evicta o modelo e rele 32 GB do disco. E a origem do 'segundo video mais lento' e do 1455.");
                Ping("atalho3|perf=ON|cache=2-4");

                // atalho de MAX HARDWARE (teste): dynamic-vram + cache-ram 4 8 + sage + fast,
                // SEM --highvram e sem pinned memory.
                string flagsComfyMax = "-s ComfyUI\\main.py --windows-standalone-build --disable-auto-launch"
                    + " --enable-dynamic-vram --vram-headroom 0.2 --reserve-vram 0.3"
                    + " --cache-ram 4 8 --fast --use-sage-attention"
                    + " --enable-compress-response-body --disable-pinned-memory";
                // The max-hardware flags keep the default shortcut's dynamic-VRAM and reserve
                // settings and add --cache-ram 4 8, --fast and --use-sage-attention.
                CriarAtalho("ComfyUI H3 (max hardware)", py2, flagsComfyMax,
                    Path.Combine(Base, PortableDir));
                L("Atalho extra: 'ComfyUI H3 (max hardware)' = dynamic-vram + cache-ram 4 8 + pinned OFF + --fast.");
                L("  Objetivo: manter o modelo na RAM (evita o evict) e liberar o commit, sem pinned.");
                Ping("atalho4|max=ON");

                // atalho "Baixar tudo (servidor)" = re-executa o mesmo .exe com --tudo
                // (manifesto COMPLETO); atalho Qwen3-VL = --vl.
                try
                {
                    // The shortcuts for the other modes rerun this same executable with --tudo or
                    // --vl. Location can be empty when the assembly was not loaded from a file,
                    // and then both shortcuts are skipped.
                    string self = Assembly.GetExecutingAssembly().Location;
                    if (!string.IsNullOrEmpty(self) && File.Exists(self))
                    {
                        CriarAtalho("Baixar tudo (servidor)", self, "--tudo", Path.GetDirectoryName(self));
                        L("Atalho 'Baixar tudo (servidor)' criado - baixa o manifesto COMPLETO (~323 GB).");
                        L("  O atalho normal instala o ESSENCIAL; o painel maverick completa o resto.");
                        CriarAtalho("Qwen3-VL Abliterated (baixar + converter)", self, "--vl", Path.GetDirectoryName(self));
                        L("Atalho 'Qwen3-VL Abliterated (baixar + converter)' criado.");
                        L("  Baixa SO esse modelo (8,9 GB), converte pra text_encoders e apaga as origens.");
                    }
                }
                catch (Exception e) { L("AVISO: atalho 'Baixar tudo' nao criado: " + e.Message); }
                // This tag is fixed text. It does not depend on any flag value.
                Ping("cache2|NONE");

                // The flag summary is derived from flagsComfy by substring tests. For the default
                // flags above it yields comp=ON, pinned=OFF, attn=BASIC, cache=DEF, vram=NORMAL,
                // mem=0.2-0.3 and nodecache=DEF. "--fast " includes the trailing space so that
                // "--fast-disk" alone is not read as perf=ON.
                Ping("flags|fastdisk=" + (flagsComfy.Contains("--fast-disk") ? "ON" : "OFF") + "|perf="
                    + (flagsComfy.Contains("--fast ") ? "ON" : "OFF") + "|fp16="
                    + (flagsComfy.Contains("--force-fp16") ? "ON" : "OFF") + "|comp="
                    + (flagsComfy.Contains("--enable-compress-response-body") ? "ON" : "OFF")
                    + "|pinned=" + (flagsComfy.Contains("--disable-pinned-memory") ? "OFF" : "ON")
                    + "|attn=" + (flagsComfy.Contains("--use-sage-attention") ? "SAGE"
              : (flagsComfy.Contains("--use-flash-attention") ? "FLASH" : "BASIC"))
                    + "|cache=" + (flagsComfy.Contains("--cache-ram") ? "ON" : "DEF")
                    + "|vram=" + (flagsComfy.Contains("--highvram") ? "HIGH" : "NORMAL")
                    + "|mem=" + (flagsComfy.Contains("--reserve-vram 0.2") ? "0-0.2"
              : (flagsComfy.Contains("--reserve-vram 0.3") ? "0.2-0.3" : "0.5-700"))
                    + "|nodecache=" + (flagsComfy.Contains("--cache-lru 10") ? "LRU10"
              : (flagsComfy.Contains("--cache-none") ? "NONE" : "DEF"))
                    + "|alloc=" + (flagsComfy.Contains("expandable_segments") ? "EXP" : "PADRAO")
                    + "|v385");
                // The remaining lines of this block only emit fixed text. Nothing here reads or
                // changes state.
                L("Atalho: v3.91 - reservas 500 MB + patch v3.75 + pose + controlnet FULL convertido.");
                L("        v3.79: + 6 packs (essentials/LayerStyle/Logic/WanVideoWrapper/SecNodes/ComfyMath)");
                L("               + clip_vision no yaml + clip_vision_h + ViTPose Huge + yolov10m na raiz.");
                L("        v3.80: + Wan 2.2 Animate (42 GiB: modelo, umt5, VAE, SeC-4B fp16, 5 LoRAs)");
                L("               + pasta sams no yaml + checagem de espaco livre em disco.");
                L("        v3.81: + compat dos nomes antigos do ComfyUI-Logic (Int/Float/Bool/Compare/String).");
                L("        v3.82: + umt5 fp8 (-4,3 GB) + atalho 'sem cache' (--cache-none).");
                L("        v3.83: + CORRECAO do alias do controlnet (entregava o CURVE no lugar do FULL).");
                L("        v3.84: + alias TAMBEM no nome 'convrot' - era ESSE o nome que o workflow");
                L("               SDPose FunControlNet carrega (o v3.83 consertou um nome que ninguem usava).");
                L("        v3.85: + 'no_adaln' GERADO de verdade (remove as chaves de adaln do LMS);");
                L("        v3.86: + 3o atalho 'performance - teste' (--highvram --fast --use-sage-attention --force-fp16).");
                L("        v3.87: + --cache-ram 2 4 no atalho de performance (mata o 1455 e o 'segundo video lento').");
                L("        v3.88: + 4o atalho 'max hardware' (dynamic-vram + cache-ram 4 8 + pinned ON + --fast isolado).");
                L("        v3.89: + TMP/TEMP e LIB no I:, para o Triton compilar o helper do SageAttention.");
                L("        v3.90: + --disable-pinned-memory de VOLTA nos atalhos novos (NUNCA pinar nesta VM).");
                L("        v3.91: + python313.lib e headers do Python, para o tcc do Triton linkar (SageAttention).");
                L("        v3.92: + ComfyUI 0.42.1 EM PARALELO em ComfyUI_windows_portable_0421 (atalho proprio, porta 8188).");
                L("               o 0.38 nao e tocado; os modelos sao compartilhados pelo yaml.");
                L("        v3.93: + NUNCA rebaixa arquivo completo: tamanho igual ao do servidor basta,");
                L("               mesmo com marcador .pos velho sobrando. E retoma download parcial");
                L("               em vez de recomecar do zero (o log diz 'retomando: aproveitando X').");
                L("        v3.94: + pip dos custom nodes TAMBEM no python do ComfyUI 0.42.1.");
                L("               copiar custom_nodes leva o codigo, nao as bibliotecas: sem isso o");
                L("               boot enche de ModuleNotFoundError (peft, cv2, accelerate, ffmpeg).");
                L("        v3.95: + os 5 patches de CODIGO tambem na 0.42.1 (antes so no 0.38) -");
                L("               inclusive o v3.75, que baixa o pico de RAM do decode de 9,2 p/ 1,5 GB.");
                L("               + o painel ComfyUI-Maverick nas DUAS instalacoes (baixar/apagar");
                L("               modelo e re-extrair nodes pelo navegador, sem rodar o instalador).");
                L("        v3.96: + DOIS manifestos, igual ao 'install.sh min' do Linux:");
                L("                 padrao = sources-min.txt (~110 GB, o workflow H3 roda inteiro)");
                L("                 atalho 'Baixar tudo (servidor)' = sources.txt (~323 GB)");
                L("               o painel maverick completa o que faltar, arquivo por arquivo.");
                L("        v3.97: CORRIGIDO - a instalacao padrao NAO baixa modelo nenhum.");
                L("               instala so o ComfyUI + nodes + patches; modelo/LoRA/VAE fica");
                L("               com o painel maverick, que le o sources.txt e baixa o que o");
                L("               workflow pede. 'Baixar tudo (servidor)' segue baixando os 323 GB.");
                L("               antes era so um rename, e 100 chaves nao carregavam -> pass 2 branco.");
                L("        v3.98: + pack ComfyUI-QwenVL (nodes AILab_OpenVL / AILab_OpenVL_Advanced).");
                L("               O requirements dele pede transformers/torch SEM versao: vai pelo");
                L("               pip filtrado, senao trocaria o transformers do core. O painel");
                L("               maverick tambem mostra a versao dele (v20) e tem busca de modelo.");
                L("        v3.99: + atalho 'Qwen3-VL Abliterated (baixar + converter)': baixa SO");
                L("               esse modelo, junta os 2 shards num .safetensors e apaga as origens.");
                L("        v3.100: CORRIGIDO - o atalho --vl NAO atualizava o painel maverick (ele");
                L("                sai antes da instalacao de nodes). Agora ele baixa e troca o");
                L("                node nas DUAS instalacoes, inclusive a 0.42.1.");
                L("        v3.101: CORRIGIDO - a troca da pasta do node podia DEIXAR O NODE");
                L("                FORA (ComfyUI aberto): ele ficava em tools/_old_<nome> e a");
                L("                execucao seguinte apagava esse backup. Agora o backup e");
                L("                restaurado antes de qualquer coisa, e a pasta nova so vale");
                L("                com o __init__.py dentro.");
                L("        v3.102: CORRIGIDO - na 0.42.1 o painel agora e COPIADO, nunca");
                L("                trocado por rename: com o ComfyUI 0.42.1 aberto a troca");
                L("                falhava e era a unica razao de o painel nao aparecer la.");
                L("        v3.103: CORRIGIDO - a copia para a 0.42.1 podia sair PELA METADE");
                L("                com o ComfyUI aberto (ficava sem web/maverick.js, e sem o");
                L("                .js o painel nao existe). Agora o instalador CONFERE os 3");
                L("                arquivos e avisa em vermelho se faltar algum.");
                L("        v3.104: a 0.42.1 nao recebe mais uma copia do painel: recebe uma");
                L("                JUNCAO para a pasta da 0.38 (uma copia so do codigo - nao");
                L("                existe mais como uma das duas ficar pela metade).");
                L("        v3.105: zip de node baixado cortado agora e' DETECTADO: o instalador");
                L("                abre o indice antes de extrair e confere arquivo por arquivo");
                L("                depois. Faltando um so, nao troca nada.");
                L("        v3.106: o painel maverick viaja DENTRO do .exe (resource). ELE NAO");
                L("                DEPENDE MAIS DE DOWNLOAD - que era a origem do zip cortado");
                L("                que deixava o node sem o web/maverick.js e sumia com ele.");
                L("        v3.107: CORRIGIDO - a 0.42.1 so recebia custom_nodes na PRIMEIRA");
                L("                extracao. Todo pack instalado depois nunca chegava la (o");
                L("                ComfyUI-QwenVL, da v3.98, e' o caso): o workflow abria com");
                L("                esses nodes em vermelho/UNKNOWN. Agora cada execucao copia");
                L("                o que falta e refaz o pip desses packs.");
                L("        v3.108: o teste do sageattention rodava ANTES da instalacao do triton");
                L("                (que ele importa): em instalacao nova ele aparecia sempre");
                L("                como FALHOU e so ficava certo na execucao seguinte. Agora");
                L("                e' refeito na mesma execucao, depois do triton.");
                L("        v3.111: triton + sageattention + python313.lib TAMBEM no python do");
                L("                ComfyUI 0.42.1. Antes so o 0.38 recebia, e o node do KJNodes");
                L("                'MiniMax H3 Mem Eff Sage Attention Patch' abortava com");
                L("                'sageattention is not new enough version or could not");
                L("                determine CUDA architecture' - o import de");
                L("                sageattention.core falha e o KJNodes traduz QUALQUER");
                L("                excecao nessa mensagem (pacote, triton ou lib ausente).");
                L("        v3.112: + pack ComfyUI-RMBG (1038lab): o dialogo pedia");
                L("                'comfyui-rmbg', que e' o nome do pyproject dele. O");
                L("                requirements pede torch/torchvision/numpy/pillow/");
                L("                onnxruntime/opencv/transformers SEM versao: vai pelo pip");
                L("                FILTRADO, senao trocaria o build CUDA do portable.");
                L("        v3.113: + ComfyUI-QwenReferenceVideoMerger (node escrito por nos):");
                L("                junta a analise da FOTO (identidade) com a do VIDEO (cena/");
                L("                acao) num prompt unico. Saida 0 = unified_json_prompt,");
                L("                saida 1 = minimax_caption.");
                L("        v3.114: + Singularity V2 INT8 (ref2va) no manifesto. Mesma");
                L("                arquitetura do 1.3 (FULL adaln 2688), entao o LoRA turbo");
                L("                aplica 259/259 modulos. O painel agora tem o botao ~ para");
                L("                recarregar a lista do espelho sem esperar os 10 min.");
                L("        v3.115: + Wan 2.2 I2V A14B (o par MoE high/low noise, 14,29 GB");
                L("                cada) no manifesto. O VAE e o umt5 voce JA tinha com outro");
                L("");
                L("        v3.116: + ALIAS dos nomes do tutorial (umt5_xxl_fp8_e4m3fn_scaled e");
                L("                wan_2.1_vae) por HARDLINK: mesmo arquivo, dois nomes, zero");
                L("                disco extra. O painel tambem cria por copia local.");
                L("        v3.117: + umt5_xxl_fp8_e4m3fn_scaled e wan_2.1_vae como ARQUIVOS de");
                L("                verdade no manifesto (6,74 GB + 254 MB): sao os nomes que o");
                L("                template oficial do Wan 2.2 carrega. Sem eles o CLIP sai");
                L("                invalido e o CLIPTextEncode falha com mensagem generica.");
                L("                Tirei o alias por hardlink: se o arquivo oficial existe, ele");
                L("                nunca deve ser trocado por link a outro arquivo.");
                L("        v3.118: o atalho da 0.42.1 agora leva --disable-dynamic-vram. Com o");
                L("                Dynamic VRAM ligado o CLIP text encoder era preparado para");
                L("                dynamic VRAM loading e o position_embedding ficava meta:");
                L("                o CLIPTextEncode morria com Cannot copy out of meta tensor.");
                L("                O 0.38 continua como estava - assim da pra comparar A/B.");
                L("        v3.120: DESFEITO. O atalho da 0.42.1 volta a levar");
                L("                --enable-dynamic-vram. Tirar o dynamic vram quebrou tudo:");
                L("                o patch safetensors v1 (em comfy/utils.py) so le com");
                L("                backend='pread' quando aimdo_enabled e' True; sem ele cai");
                L("                no safe_open com mmap e a VM (sem pagefile) estoura com");
                L("                OSError 1455 em qualquer modelo > 100 MB. Nao existe");
                L("                caminho sem mmap fora do dynamic vram. Nao desligar mais.");
                L("        v3.121: + pack ComfyUI-Yusu-MiniMaxH3-Unified (dev-exemplo). O workflow");
                L("                MiniMax H3 direct-ai-actor-performance pede o node");
                L("                MiniMaxH3Unified, que nao esta no registry (Manager nao");
                L("                encontra) - so por git/zip. Repackado com raiz limpa e");
                L("                entrando tambem na sincronizacao de nodes da 0.42.1.");
                L("        v3.122: + atalho 'ComfyUI 0.42.1 (sem cache)' (--cache-none),");
                L("                igual ao que o 0.38 tem desde a v3.82. A 0.42.1 so");
                L("                tinha o atalho normal. Sem --cache-none o ComfyUI");
                L("                guarda resultado de node ate encher a RAM inteira");
                L("                (cache_ram_inactive = 100% da RAM) - e com H3 34 GB +");
                L("                text encoder 18 GB nao sobra nada: foi a origem do");
                L("                'Unable to allocate 7.35 MiB' no _resize do");
                L("                MiniMaxH3ImageToVideo. Tambem corrigido o texto do");
                L("                log que ainda dizia 'SEM Dynamic VRAM' (v3.118).");
            }

            // ferramenta de sincronizacao de pastas (sistema do cliente - instala aqui)
            string rshExe = Path.Combine(Base, "RuntimeSyncHost.exe");
            // The shortcut and the default config are made only when the executable is present.
            // The ini is written only when absent, so edited settings survive reruns.
            if (File.Exists(rshExe))
            {
                CriarAtalho("RuntimeSyncHost", rshExe, "", Base);
                L("Atalho 'RuntimeSyncHost' criado (sincroniza pastas PC <-> VM).");
                // config minima se nao existir
                if (!File.Exists(Path.Combine(Base, "RuntimeSyncHost.ini")))
                {
                    try
                    {
                        // The default config sets the receive folder to ComfyUI's input folder,
                        // the send folder to Base\compartilhado, and the interval to 3.
                        File.WriteAllText(Path.Combine(Base, "RuntimeSyncHost.ini"),
                            "# RuntimeSyncHost - configuracao\r\nServidor=https://files.example\r\nToken=<TOKEN>\r\nPastaReceber="
                            + Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\input")
                            + "\r\nPastaEnviar=" + Path.Combine(Base, "compartilhado")
                            + "\r\nIntervalo=3\r\nSilencioso=0\r\n");
                        L("RuntimeSyncHost.ini gravado.");
                    }
                    catch { }
                }
                // The send folder is created even when the ini already existed, in case it was
                // deleted.
                try { Directory.CreateDirectory(Path.Combine(Base, "compartilhado")); } catch { }
                Ping("synchost|OK");
            }
            else
            {
                L("aviso: RuntimeSyncHost.exe nao baixou (pulado).");
                Ping("synchost|SEMEXE");
            }

            // ---- ComfyUI Web: tunel Cloudflare (cloudflared + token) ----
            string comfyGfnExe = Path.Combine(Base, @"cloudflared\cloudflared.exe");
            // Web access depends on three files: the tunnel client under Base\cloudflared, the
            // COMFY_WEB.bat launcher and a token file.
            string comfyGfnBat = Path.Combine(Base, @"COMFY_WEB.bat");
            string comfyGfnTok = Path.Combine(Base, @"cloudflared\token");
            // atalho na area de trabalho + autorun no logon
            if (File.Exists(comfyGfnBat))
            {
                CriarAtalho("ComfyUI Web (gfn)", comfyGfnBat, "", Base);
                // The second shortcut goes into the user's Startup folder, so the batch file runs
                // at each logon. Only this call passes the final argument true.
                CriarAtalhoEm(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    "ComfyUI Web (gfn)", comfyGfnBat, "", Base, true);
                L("ComfyUI Web: atalho na area de trabalho + autorun no logon.");
            }
            else L("### COMFY_WEB.bat nao baixou - o ComfyUI Web nao vai subir ###");
            // The client is only reported, never downloaded here, and its size is shown in whole
            // MiB.
            if (File.Exists(comfyGfnExe)) L("cloudflared OK (" + (new FileInfo(comfyGfnExe).Length / 1048576) + " MB).");
            else L("### cloudflared.exe nao baixou - sem ele nao tem tunel ###");
            // The token is fetched only when the file is missing. After that, a file of 100 bytes
            // or less is reported as a missing token.
            if (!File.Exists(comfyGfnTok))
            {
                BaixarTokenGfn(comfyGfnTok);
            }
            if (File.Exists(comfyGfnTok) && new FileInfo(comfyGfnTok).Length > 100) L("Token do tunel OK.");
            else
            {
                L("### FALTA O TOKEN do tunel - o ComfyUI Web nao vai subir ###");
                L("Rode este instalador de novo com internet, ou cole o token em:");
                L("  " + comfyGfnTok);
            }
            // The tag reports presence only; it does not carry the 100-byte token check.
            Ping("comfyweb|cfd=" + (File.Exists(comfyGfnExe) ? "Y" : "N")
                + "|bat=" + (File.Exists(comfyGfnBat) ? "Y" : "N")
                + "|tok=" + (File.Exists(comfyGfnTok) ? "Y" : "N"));

            // ComfyUI 0.42.1 em paralelo (pasta propria)
            InstalarComfyNova(sevenz);

            // fim
            bool okFinal = File.Exists(py2) && File.Exists(Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\main.py")) && falhas == 0 && pulados == 0;
            // okFinal needs py2, ComfyUI's main.py, and zero failures and zero skips from the
            // manifest loop; errors reported by later steps do not count. With 2 failures and 1
            // skipped item the message reads "(3 falha(s))".
            if (okFinal)
            {
                L("==== FIM - INSTALACAO COMPLETA ====");
                L("Para usar: atalho 'ComfyUI H3' na area de trabalho.");
            }
            else
            {
                L("==== FIM - INSTALACAO INCOMPLETA (" + (falhas + pulados) + " falha(s)). Corrija os erros e rode de novo (retoma). ====");
            }
        }
        } // fim do modo padrao (!ModoVl)
    }

    // o caminho (ja resolvido) fica dentro da pasta de instalacao?
    private static bool DentroDaBase(string caminho)
    {
        // GetFullPath resolves ".." and relative parts first. Any exception, such as invalid
        // characters in a manifest path, returns false, so that entry counts as a failure.
        try
        {
            // The root gets exactly one trailing separator, so a sibling folder sharing the prefix
            // is rejected. With Base C:\Apps\X, C:\Apps\X\models\a passes, while C:\Apps\XY\a and
            // C:\Apps\X\..\Y\a fail.
            string raiz = Path.GetFullPath(Base).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string alvo = Path.GetFullPath(caminho);
            // The comparison ignores case, matching Windows paths, so C:\APPS\x\models\a is
            // accepted for Base C:\Apps\X.
            return alvo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
