/*
 * Installer helpers that place files under Base: model aliases made as hard links or copies,
 * custom-node folders unpacked from zips, and a second, newer portable tree set up beside the
 * existing one. Node installs share one pattern. They extract into a scratch folder under tools
 * and check the result. They then move the live folder to tools\_old_<name>, move the new one in,
 * and move the backup back on failure; RecuperaNodesPerdidos returns any leftover _old_ folder.
 * InstalarComfyNova downloads and extracts the new tree, points its model yaml at both model
 * folders, copies content, then links the panel node by junction.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;

partial class NortaBexComfyInstaller {

    /// <summary>
    /// Makes aliasRel a second name for origemRel, both relative to Base, preferring a hard link so
    /// no extra disk is used and falling back to a full copy. Equal length counts as done: a 6 GB
    /// source and an existing 6 GB alias end here with no write. Every failure is logged, never
    /// thrown.
    /// </summary>
    static void AliasDuro(string origemRel, string aliasRel) {
        try {
            string src = Path.Combine(Base, origemRel);
            string dst = Path.Combine(Base, aliasRel);
            // A missing source only skips, so a later run can create the alias once the source has
            // arrived.
            if (!File.Exists(src)) { L("alias " + Path.GetFileName(dst) + ": origem ainda nao existe - pulado"); return; }
            long n = new FileInfo(src).Length;
            if (File.Exists(dst)) {
                if (new FileInfo(dst).Length == n) { L("alias ja OK: " + Path.GetFileName(dst) + " (" + GB(n) + ")"); return; }
                // conteudo diferente: se ninguem usa, apaga p/ recriar
                try { File.Delete(dst); } catch { }
                // The delete error is swallowed, so the file still existing afterwards is the sign
                // that it is held open; the alias is then left as is.
                if (File.Exists(dst)) { L("alias " + Path.GetFileName(dst) + ": em uso - pulado"); return; }
            }
            try { File.Delete(dst); } catch { }
            // CreateHardLink takes the new name first and the existing file second; the
            // File.Exists check confirms the link really appeared before reporting success.
            if (CreateHardLink(dst, src, IntPtr.Zero) && File.Exists(dst)) {
                L("ALIAS (hardlink, sem gastar disco): " + Path.GetFileName(dst) + "  <-  " + Path.GetFileName(src));
                return;
            }
            // fallback: copia comum
            File.Copy(src, dst, true);
            L("ALIAS (copia): " + Path.GetFileName(dst) + "  <-  " + Path.GetFileName(src));
        } catch (Exception ex) { L("AVISO: alias " + aliasRel + ": " + ex.Message); }
    }

    /// <summary>
    /// Always copies, never links, and creates the alias folder first. forcar decides what happens
    /// to an existing alias of another size: false keeps it, true deletes it and copies the source
    /// over it. A size match counts as up to date, so a same-length file with other content is not
    /// replaced.
    /// </summary>
    static void AliasLocal(string origemRel, string aliasRel, bool forcar) {
        try {
            string src = Path.Combine(Base, origemRel);
            string dst = Path.Combine(Base, aliasRel);
            if (!File.Exists(src)) { L("alias: origem ainda nao existe (" + Path.GetFileName(src) + ") - pulado"); return; }
            long tamSrc = new FileInfo(src).Length;
            if (File.Exists(dst)) {
                long tamDst = new FileInfo(dst).Length;
                if (tamDst == tamSrc) { L("alias ja OK: " + Path.GetFileName(dst) + " (" + GB(tamDst) + ")"); return; }
                if (!forcar) { L("alias mantido (tamanho difere, forcar=false): " + Path.GetFileName(dst)); return; }
                // A failed delete is not fatal here: File.Copy with overwrite below replaces the
                // file anyway, or throws into the catch and is logged.
                try { File.Delete(dst); } catch { }
                L("alias SUBSTITUIDO: " + Path.GetFileName(dst) + " (" + GB(tamDst) + " -> " + GB(tamSrc) + ")");
            }
            // GetDirectoryName of the combined path gives the alias folder, so an aliasRel in a
            // subfolder that does not exist yet still works.
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(src, dst, true);
            L("ALIAS CRIADO: " + Path.GetFileName(dst) + "  <-  " + Path.GetFileName(src));
        } catch (Exception ex) { L("erro no alias " + Path.GetFileName(aliasRel) + ": " + ex.Message); }
    }

    /// <summary>
    /// Scans every process for one whose name contains python and whose main module path begins
    /// with Base.
    /// </summary>
    static bool ComfyUIRodando() {
        try {
            // Each Process from GetProcesses is disposed in the finally, whether it matched or
            // not.
            foreach (Process p in Process.GetProcesses()) {
                try {
                    if (p.ProcessName.IndexOf("python", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string mod = null;
                    // Reading MainModule can throw for processes this one may not inspect; those
                    // are treated as not matching.
                    try { mod = p.MainModule.FileName; } catch { }
                    if (mod != null && mod.StartsWith(Base, StringComparison.OrdinalIgnoreCase)) return true;
                } catch { } finally { try { p.Dispose(); } catch { } }
            }
        } catch { }
        // A failure in the scan itself also ends as false, so callers read an error as not
        // running.
        return false;
    }

    /// <summary>
    /// Returns false for files under 22 bytes, the size of the smallest end record, and for any
    /// read error.
    /// </summary>
    static bool ZipCompleto(string p) {
        // zip termina com o "End of Central Directory" (EOCD): zip cortado por queda de
        // rede nao o tem. Varre o fim do arquivo (EOCD + comentario ate 64 KB).
        try {
            long tam = new FileInfo(p).Length;
            if (tam < 22) return false;
            // The window is the whole file when it is shorter; otherwise the last 66560 bytes,
            // which covers the 22-byte record plus the largest 65535-byte comment. A 10 MB zip
            // reads only its tail; a 30 KB zip is read whole.
            long janela = Math.Min(tam, 66560);
            byte[] b = new byte[janela];
            FileStream fs = new FileStream(p, FileMode.Open, FileAccess.Read);
            try {
                fs.Seek(tam - janela, SeekOrigin.Begin);
                // Read may return fewer bytes than asked, so it loops until the window is full or
                // the stream ends.
                int k = 0, r;
                while (k < janela && (r = fs.Read(b, k, (int)(janela - k))) > 0) k += r;
            } finally { if (fs != null) fs.Dispose(); }
            // Searches backwards from the last offset where all four signature bytes fit, so b[i +
            // 3] stays inside the buffer and the match nearest the end is found first.
            for (long i = janela - 4; i >= 0; i--) {
                if (b[i] == 0x50 && b[i + 1] == 0x4B && b[i + 2] == 5 && b[i + 3] == 6) return true;
            }
        } catch { }
        return false;
    }

    // liga o painel da 0.42.1 na pasta do painel da 0.38: juncao, ou copia se a juncao falhar
    static void LigaPainelNovo() {
        // Does nothing until the new tree has ComfyUI\main.py, and nothing when the old tree's
        // panel lacks __init__.py, since there is then nothing to point at.
        string novo = Path.Combine(Base, NovoDir);
        if (!File.Exists(Path.Combine(novo, @"ComfyUI\main.py"))) return;
        string nodesNovo = Path.Combine(novo, @"ComfyUI\custom_nodes");
        string viaArvore = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes\ComfyUI-Maverick");
        string viaNova = Path.Combine(nodesNovo, "ComfyUI-Maverick");
        if (!File.Exists(Path.Combine(viaArvore, "__init__.py"))) {
            L("  (a 0.38 esta sem o painel - nada a ligar na 0.42.1)");
            return;
        }
        try {
            Directory.CreateDirectory(nodesNovo);
        } catch { }
        bool juncao = false;
        try {
            // A reparse point attribute on the existing folder marks a junction made by an earlier
            // run; it is only verified, not rebuilt.
            if (Directory.Exists(viaNova)) juncao = (new DirectoryInfo(viaNova).Attributes & FileAttributes.ReparsePoint) != 0;
        } catch { }
        if (juncao) {
            L("  painel da 0.42.1: juncao para a pasta da 0.38 (uma copia so).");
            ConfereNode(viaNova, "ComfyUI 0.42.1");
            return;
        }
        try {
            // Anything else at that path is a plain copy from an earlier fallback; it is removed
            // so the junction can take its place.
            if (Directory.Exists(viaNova)) Directory.Delete(viaNova, true);
        } catch (Exception e) { L("  AVISO: nao consegui apagar a copia antiga do painel: " + e.Message); }
        // Still existing after the delete means files were locked, so the method stops with
        // instructions instead of mixing old and new files.
        if (Directory.Exists(viaNova)) {
            L("### a pasta do painel na 0.42.1 esta EM USO (ComfyUI aberto). ###");
            L("### feche a 0.42.1 e rode o instalador de novo. ###");
            return;
        }
        // mklink runs through cmd because it is a shell built-in; /J makes a directory junction,
        // which needs no admin rights.
        int rc = ExecRet("cmd.exe", "/c mklink /J \"" + viaNova + "\" \"" + viaArvore + "\"");
        // Exit code 0 alone is not enough: web\maverick.js must also be reachable through the new
        // path.
        if (rc == 0 && File.Exists(Path.Combine(viaNova, @"web\maverick.js"))) {
            L("  painel da 0.42.1 ligado na pasta da 0.38 (juncao, nao copia).");
        } else {
            L("  juncao falhou (rc " + rc + ") - caindo para copia...");
            // The fallback gives the new tree its own copy, which a later run finds without the
            // reparse attribute and so deletes and retries as a junction.
            CopiarPasta(viaArvore, viaNova, "no do painel (ComfyUI-Maverick)");
        }
        ConfereNode(viaNova, "ComfyUI 0.42.1");
    }

    /// <summary>
    /// Checks the three files the panel needs and logs each missing one, returning false if any is
    /// absent; LigaPainelNovo ignores the result and relies on the log.
    /// </summary>
    static bool ConfereNode(string pastaNode, string rotulo) {
        bool ok = true;
        foreach (string arq in new string[] { "__init__.py", "maverick.py", @"web\maverick.js" }) {
            if (!File.Exists(Path.Combine(pastaNode, arq))) {
                L("### FALTA " + arq + " no node de " + rotulo + " - o painel NAO vai aparecer ###");
                ok = false;
            }
        }
        if (!ok) {
            L("###   1) feche o ComfyUI 0.42.1");
            L("###   2) rode o instalador de novo (a copia e' refeita)");
        }
        return ok;
    }

    /// <summary>
    /// Same as the overload below with portable null, which installs into PortableDir.
    /// </summary>
    static void InstalarNodeZip(string py, string szr, string zip, string nome, bool forcar) {
        InstalarNodeZip(py, szr, zip, nome, forcar, null);
    }
    /// <summary>
    /// Lists the file entries of a zip as backslash relative paths; entries ending in / are folders
    /// and are skipped. Opening a damaged archive throws, which InstalarNodeZip uses as its
    /// corruption test.
    /// </summary>
    static string[] ArquivosDoZip(string zip) {
        List<string> l = new List<string>();
        using (ZipArchive za = System.IO.Compression.ZipFile.OpenRead(zip)) {
            foreach (ZipArchiveEntry e in za.Entries) {
                if (e.FullName.EndsWith("/")) continue; // so entradas de arquivo
                l.Add(e.FullName.Replace('/', '\\'));
            }
        }
        return l.ToArray();
    }

    /// <summary>
    /// Installs the panel node from the maverick_ns.zip resource in this executable into the given
    /// portable folder, or into PortableDir when portable is null or empty.
    /// </summary>
    static void InstalaPainelEmbutido(string portable) {
        // painel do Maverick (node ComfyUI-Maverick) vem EMBUTIDO no proprio .exe
        // (recurso maverick_ns.zip). Se for juncao p/ a outra instalacao, nao toca.
        // Troca SO depois do conteudo extraido/validado (web\maverick.js) - se o
        // embutido estiver incompleto, o node antigo fica intacto.
        string p = string.IsNullOrEmpty(portable) ? PortableDir : portable;
        // tmp is a scratch folder; the exit paths below that get past the junction check try to
        // delete it.
        string tmp = Path.Combine(Base, @"tools\_e_maverick");
        try {
            string rootNodes = Path.Combine(Base, p + @"\ComfyUI\custom_nodes");
            Directory.CreateDirectory(rootNodes);
            string vivo = Path.Combine(rootNodes, "ComfyUI-Maverick");
            try {
                // A junction here means the node lives in the other tree and is updated there, so
                // it is left untouched.
                if (Directory.Exists(vivo) && (new DirectoryInfo(vivo).Attributes & FileAttributes.ReparsePoint) != 0) {
                    L("painel: " + p + " usa juncao para a outra instalacao - nada a fazer aqui");
                    return;
                }
            } catch { }
            // The resource name must match exactly as embedded; null means it is not in this
            // executable.
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("maverick_ns.zip");
            if (s == null) { L("### painel: recurso embutido nao encontrado no exe"); return; }
            // Clearing tmp first keeps files from an earlier, interrupted run out of the new
            // extraction.
            if (Directory.Exists(tmp)) { try { Directory.Delete(tmp, true); } catch { } }
            Directory.CreateDirectory(tmp);
            int n = 0;
            using (ZipArchive za = new ZipArchive(s, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry e in za.Entries) {
                    if (e.FullName.EndsWith("/")) continue;
                    // Entry paths are joined under tmp with / turned into backslashes, and each
                    // file creates its own folder, so the archive needs no folder entries.
                    string destF = Path.Combine(tmp, e.FullName.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(destF));
                    e.ExtractToFile(destF, true);
                    n++;
                }
            }
            s.Close();
            string nso = Path.Combine(tmp, "ComfyUI-Maverick");
            // The archive must hold a top-level ComfyUI-Maverick folder; without __init__.py and
            // web\maverick.js in it, the live node is not replaced.
            if (!File.Exists(Path.Combine(nso, "__init__.py")) || !File.Exists(Path.Combine(nso, @"web\maverick.js"))) {
                L(string.Concat("### painel: embutido incompleto (", n, " arquivo(s)) - nada foi trocado"));
                try { Directory.Delete(tmp, true); } catch { }
                return;
            }
            string bak = Path.Combine(Base, @"tools\_old_ComfyUI-Maverick");
            // If an earlier swap left the node only in the backup, it is put back first, so the
            // next step never deletes the only copy.
            if (!Directory.Exists(vivo) && Directory.Exists(bak)) {
                try { Directory.Move(bak, vivo); } catch { }
            }
            // Any older backup is discarded so the live folder can be moved to that name below.
            if (Directory.Exists(bak)) { try { Directory.Delete(bak, true); } catch { } }
            bool tinha = Directory.Exists(vivo);
            // This move throws when the live folder is locked; that reaches the outer catch with
            // nothing swapped.
            if (tinha) Directory.Move(vivo, bak);
            try {
                Directory.Move(nso, vivo);
                L("NODE OK: ComfyUI-Maverick embutido no instalador (" + p + ", " + n + " arquivos)");
                if (tinha) { try { Directory.Delete(bak, true); } catch { } }
                // The downloaded maverick.zip and its .done marker are deleted once the embedded
                // node is in place; failures are ignored.
                try { File.Delete(Path.Combine(Base, @"tools\maverick.zip")); } catch { }
                try { File.Delete(Path.Combine(Base, @"tools\maverick.zip.done")); } catch { }
            } catch (Exception e) {
                // rollback SO se o _old_ ainda tem a pasta
                if (!Directory.Exists(vivo) && Directory.Exists(bak)) {
                    // The backup is moved back only when the live path is empty, so a new folder
                    // that did arrive is never overwritten.
                    try { Directory.Move(bak, vivo); } catch { }
                }
                L("### painel (" + p + "): troca falhou - " + e.Message);
                L("###   feche o ComfyUI e rode o instalador de novo (o node antigo ficou no lugar).");
            }
            try { Directory.Delete(tmp, true); } catch { }
        } catch (Exception e) {
            L("### painel (" + p + "): " + e.Message);
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>
    /// Installs node nome from a zip into portable's custom_nodes, or PortableDir's when portable
    /// is empty. With forcar false an existing __init__.py ends the call; with true the node is
    /// rebuilt. The live folder is only replaced after the extraction matches the zip's own file
    /// list, and errors end in a log line, not an exception.
    /// </summary>
    static void InstalarNodeZip(string py, string szr, string zip, string nome, bool forcar, string portable) {
        try {
            string p = string.IsNullOrEmpty(portable) ? PortableDir : portable;
            string customNodes = Path.Combine(Base, p + @"\ComfyUI\custom_nodes");
            Directory.CreateDirectory(customNodes);
            string nodeDir = Path.Combine(customNodes, nome);
            if (!forcar && File.Exists(Path.Combine(nodeDir, "__init__.py"))) { L("NODE JA OK: " + nome); return; }
            if (!File.Exists(zip)) { L("NODE: zip nao encontrado: " + zip); return; }

            string[] esperados;
            // A listing failure counts as a corrupted download: the zip and its .done marker are
            // deleted so the next run does not find them.
            try { esperados = ArquivosDoZip(zip); }
            catch (Exception ez) {
                L("### zip corrompido: " + Path.GetFileName(zip) + " (" + ez.GetType().Name + ") - apagado, rode o instalador de novo");
                try { File.Delete(zip); } catch { }
                try { File.Delete(zip + ".done"); } catch { }
                return;
            }
            // An archive with only folder entries gives an empty list and is rejected before
            // anything is extracted.
            if (esperados.Length == 0) { L("### zip vazio: " + Path.GetFileName(zip)); return; }

            string extractDir = Path.Combine(Base, @"tools\_x_" + nome);
            // Leftovers from an earlier attempt are removed so the manifest check below sees only
            // this extraction.
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
            L("Extraindo node " + nome + " (via python)...");
            // zipfile do python primeiro; 7zr e' so o caminho de reserva.
            bool extraiu = false;
            if (File.Exists(py)) {
                // python -m zipfile -e extracts the archive into the target folder; -s keeps the
                // user site-packages folder off sys.path.
                int rc = ExecRet(py, "-s -m zipfile -e \"" + zip + "\" \"" + extractDir + "\"");
                extraiu = rc == 0 && Directory.Exists(extractDir);
            }
            if (!extraiu) {
                L("  fallback 7zr...");
                // Exec's exit code is not read, so success is judged only by extractDir existing;
                // the manifest check below catches partial output.
                Exec(szr, "x -y -o\"" + extractDir + "\" \"" + zip + "\"");
                extraiu = Directory.Exists(extractDir);
            }
            if (!extraiu) { L("ERRO node " + nome + ": extracao falhou"); return; }

            // manifesto: se faltar arquivo, nada e trocado - o node antigo segue funcionando
            List<string> faltando = new List<string>();
            foreach (string rel in esperados) {
                if (File.Exists(Path.Combine(extractDir, rel))) continue;
                int bsl = rel.IndexOf('\\');
                // An entry also counts when found with its first path segment dropped:
                // pkg\web\a.js is accepted as extractDir\web\a.js. An entry with no backslash
                // gives bsl -1, so only the direct check applies.
                if (bsl > 0 && File.Exists(Path.Combine(extractDir, rel.Substring(bsl + 1)))) continue;
                faltando.Add(rel);
            }
            if (faltando.Count > 0) {
                L("### extracao incompleta: faltaram " + faltando.Count + " de " + esperados.Length + " arquivo(s)");
                L("    ex.: " + faltando[0]);
                L("    nada foi trocado - o node atual continua. Rode o instalador de novo.");
                try { Directory.Delete(extractDir, true); } catch { }
                return;
            }

            // The first subfolder of the extraction becomes the node; with several top-level
            // folders, GetDirectories order decides which.
            string[] folders = Directory.GetDirectories(extractDir);
            if (folders.Length > 0) {
                // troca com backup: o node antigo vai para tools\_old_ e volta se a troca falhar
                string bak = Path.Combine(Base, @"tools\_old_" + nome);
                // A node left only in tools\_old_<name> by an interrupted swap is restored first,
                // so that backup is never deleted while it is the only copy.
                if (!Directory.Exists(nodeDir) && Directory.Exists(bak)) {
                    try { Directory.Move(bak, nodeDir); L("NODE: " + nome + " restaurado do backup"); } catch { }
                }
                if (Directory.Exists(bak)) { try { Directory.Delete(bak, true); } catch { } }
                bool tinha = Directory.Exists(nodeDir);
                // From here the live node exists only as bak until the move below succeeds.
                if (tinha) Directory.Move(nodeDir, bak);
                try {
                    Directory.Move(folders[0], nodeDir);
                    // Throwing here sends a folder without __init__.py into the rollback path even
                    // though the move itself worked.
                    if (!File.Exists(Path.Combine(nodeDir, "__init__.py"))) throw new Exception("pasta nova sem __init__.py");
                    L("NODE OK: " + nome + (tinha ? "  (atualizado)" : ""));
                    try { Directory.Delete(extractDir, true); } catch { }
                    // The backup is deleted only after a verified swap.
                    if (tinha) { try { Directory.Delete(bak, true); } catch { } }
                } catch (Exception e) {
                    // rollback SO se o _old_ ainda tem a pasta original.
                    if (!File.Exists(Path.Combine(nodeDir, "__init__.py")) && Directory.Exists(bak)) {
                        // Whatever partial folder reached nodeDir is removed before the backup
                        // takes its place again.
                        try { if (Directory.Exists(nodeDir)) Directory.Delete(nodeDir, true); } catch { }
                        try { Directory.Move(bak, nodeDir); L("NODE: " + nome + " voltou para a versao anterior"); } catch { }
                    }
                    // Rethrown with context so the outer catch logs a single ERRO line for the
                    // node.
                    throw new Exception("falha ao trocar a pasta (ComfyUI aberto?): " + e.Message);
                }
            } else {
                L("NODE: extracao vazia: " + nome);
            }
        } catch(Exception e) { L("ERRO node " + nome + ": " + e.Message); }
    }

    /// <summary>
    /// Same as the overload below with forcar false.
    /// </summary>
    static void InstalarNode(string szr, string zip, string nome) {
        InstalarNode(szr, zip, nome, false);
    }
    /// <summary>
    /// Simpler variant of InstalarNodeZip: extracts with szr only, always into PortableDir, checks
    /// no file list and deletes the live folder before moving the new one in, keeping no backup.
    /// </summary>
    static void InstalarNode(string szr, string zip, string nome, bool forcar) {
        try {
            string customNodes = Path.Combine(Base, PortableDir + @"\ComfyUI\custom_nodes");
            Directory.CreateDirectory(customNodes);
            string nodeDir = Path.Combine(customNodes, nome);
            if (!forcar && File.Exists(Path.Combine(nodeDir, "__init__.py"))) { L("NODE JA OK: " + nome); return; }
            if (!File.Exists(zip)) { L("NODE: zip nao encontrado: " + zip); return; }
            string extractDir = Path.Combine(Base, @"tools\_x_" + nome);
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
            L("Extraindo node " + nome + "...");
            Exec(szr, "x -y -o\"" + extractDir + "\" \"" + zip + "\"");
            // GetDirectories throws when extraction created no folder at all; the catch logs that
            // as ERRO.
            string[] folders = Directory.GetDirectories(extractDir);
            if (folders.Length > 0) {
                if (Directory.Exists(nodeDir)) Directory.Delete(nodeDir, true);
                Directory.Move(folders[0], nodeDir);
                L("NODE OK: " + nome);
            } else {
                L("NODE: extracao vazia: " + nome);
            }
        } catch(Exception e) { L("ERRO node " + nome + ": " + e.Message); }
    }

    /// <summary>
    /// Looks for python.exe first in the known embedded folder names, in the listed order, then in
    /// each direct subfolder of pd.
    /// </summary>
    static string EncontrarPython(string pd) {
        // nomes conhecidos da pasta do python embedded
        string[] candidatos = { "python_embedded", "python_embeded", "python", "Python" };
        foreach (var c in candidatos) {
            try {
                string p = Path.Combine(pd, c + @"\python.exe");
                if (File.Exists(p)) return p;
            } catch { }
        }
        // fallback: varre as sub-pastas da raiz
        try {
            if (Directory.Exists(pd)) {
                foreach (string sub in Directory.GetDirectories(pd)) {
                    string p = Path.Combine(sub, "python.exe");
                    if (File.Exists(p)) return p;
                }
            }
        } catch { }
        // When nothing is found, the python_embeded path is returned even though it does not
        // exist, so callers check File.Exists, as InstalarComfyNova does.
        return Path.Combine(pd, @"python_embeded\python.exe"); // default
    }

    /// <summary>
    /// Model yaml for this install only, with no second section.
    /// </summary>
    static string YamlModelos() { return YamlModelos(null); }

    static string YamlModelos(string baseExtra) {
        // Base becomes a forward-slash path with one trailing slash: C:\AI\ gives C:/AI/, and
        // base_path C:/AI/models/.
        string bp = Base.Replace(@"\", "/").TrimEnd('/') + "/";
        string yaml =
            "comfyui:\r\n" +
            "    base_path: " + bp + "models/\r\n" +
            "    checkpoints: checkpoints\r\n" +
            "    diffusion_models: diffusion_models\r\n" +
            "    text_encoders: text_encoders\r\n" +
            "    loras: loras\r\n" +
            "    vae: vae\r\n" +
            "    vae_approx: vae_approx\r\n" +
            "    text_cond: text_cond\r\n" +
            "    model_patches: model_patches\r\n" +
            "    detection: detection\r\n" +
            "    clip_vision: clip_vision\r\n" +
            "    sams: sams\r\n";
        // baseExtra adds a comfyui_038 section whose base_path is that folder itself, with no
        // models/ appended, mapping the same model type names.
        if (!string.IsNullOrEmpty(baseExtra)) {
            string ebp = baseExtra.Replace(@"\", "/").TrimEnd('/') + "/";
            yaml += "comfyui_038:\r\n" +
                "    base_path: " + ebp + "\r\n" +
                "    checkpoints: checkpoints\r\n" +
                "    diffusion_models: diffusion_models\r\n" +
                "    text_encoders: text_encoders\r\n" +
                "    loras: loras\r\n" +
                "    vae: vae\r\n" +
                "    vae_approx: vae_approx\r\n" +
                "    text_cond: text_cond\r\n" +
                "    model_patches: model_patches\r\n" +
                "    detection: detection\r\n" +
                "    clip_vision: clip_vision\r\n" +
                "    sams: sams\r\n";
        }
        return yaml;
    }

    // ComfyUI 0.42.1 instalado EM PARALELO: o ComfyUI_windows_portable atual nao e tocado.
    // Usa os mesmos modelos e recebe uma copia dos nodes, settings e imagens de entrada.
    static void InstalarComfyNova(string szr) {
        // Download, extraction and content copy run only while ComfyUI\main.py is missing in
        // NovoDir; the steps from finding python onward run on every call, so later runs refresh
        // nodes, dependencies, patches and shortcuts.
        string dir = Path.Combine(Base, NovoDir);
        string main = Path.Combine(dir, @"ComfyUI\main.py");
        string comfyFlags = flagsComfy;
        // flagsComfy, when set, replaces this whole default command line, including -s and the
        // main.py path.
        if (string.IsNullOrEmpty(comfyFlags)) comfyFlags = @"-s ComfyUI\main.py --windows-standalone-build --disable-auto-launch --enable-dynamic-vram --disable-pinned-memory --vram-headroom 0.2 --reserve-vram 0.3 --enable-compress-response-body";
        try {
            if (!File.Exists(main)) {
                L("== ComfyUI 0.42.1 em paralelo (o ComfyUI_windows_portable atual NAO e tocado) ==");
                // Each early return logs why and sends a Ping tag, leaving the existing tree
                // untouched.
                if (!File.Exists(szr)) { L("  PULADO: sem o 7zr.exe nao da para extrair."); Ping("v392|SEM7ZR"); return; }
                long livreGB = EspacoLivreGB(Base);
                // When EspacoLivreGB reports under 11 the step is skipped; for example 9 returns
                // with the tag SEMESPACO|9.
                if (livreGB < 11L) {
                    L("  PULADO: a versao nova precisa de ~" + 11L + " GB livres e ha " + livreGB + " GB.");
                    L("  (libere espaco e rode o instalador de novo - so esta etapa roda)");
                    Ping("v392|SEMESPACO|" + livreGB); return;
                }

                string arq = Path.Combine(Base, "ComfyUI_0421.7z");
                if (!Baixar(NovaUrl, arq, 1900000000L)) { L("  ERRO: nao baixou o ComfyUI 0.42.1 - rode de novo depois."); Ping("v392|DOWNLOAD_FALHOU"); return; }

                // Extraction goes into _nova0421 first, so a failed or partial extraction never
                // lands in NovoDir.
                string ext = Path.Combine(Base, "_nova0421");
                try { if (Directory.Exists(ext)) Directory.Delete(ext, true); } catch { }
                Directory.CreateDirectory(ext);
                L("  extraindo o ComfyUI 0.42.1 (pode demorar alguns minutos)...");
                int rc = ExecRet(szr, "x -y -o\"" + ext + "\" \"" + arq + "\"");

                // o 7z recria a pasta interna (qualquer que seja o nome dela)
                string realDir = AcharPortableComMainPy(ext);
                if (rc != 0 || realDir == null) {
                    L("  ERRO: extracao falhou (7zr exit " + rc + "). Nada foi movido.");
                    try { Directory.Delete(ext, true); } catch { }
                    Ping("v392|EXTRACAO_FALHOU|" + rc);
                    return;
                }
                // An older NovoDir without main.py is removed so Directory.Move has a free target.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
                Directory.Move(realDir, dir);
                try { Directory.Delete(ext, true); } catch { }
                L("  extraido em: " + dir);

                // os MESMOS modelos: o yaml aponta tambem para a pasta de modelos da 0.38
                string base0038 = Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\models");
                // The yaml lists this tree's models under Base plus the old tree's models folder,
                // so both trees load the same files.
                File.WriteAllText(Path.Combine(dir, @"ComfyUI\extra_model_paths.yaml"), YamlModelos(base0038));
                L("  extra_model_paths.yaml gravado - mesmos modelos dos dois lados.");

                // conteudo: nodes + settings + workflows + imagens
                string velho = Path.Combine(Base, PortableDir);
                // Copies are additive, so files the new tree ships stay unless the old tree has
                // the same path.
                CopiarPasta(Path.Combine(velho, @"ComfyUI\custom_nodes"), Path.Combine(dir, @"ComfyUI\custom_nodes"), "custom_nodes");
                CopiarPasta(Path.Combine(velho, @"ComfyUI\user\default"), Path.Combine(dir, @"ComfyUI\user\default"), "user\\default (settings + workflows)");
                CopiarPasta(Path.Combine(velho, @"ComfyUI\input"), Path.Combine(dir, @"ComfyUI\input"), "input (imagens do workflow)");

                L("  o " + Path.GetFileName(arq) + " fica em " + Base + " - pode apagar depois.");
                Ping("v392|NOVA_OK");
            } else {
                L("ComfyUI " + NovaVersao + " ja esta em " + dir + " (nao baixa de novo).");
            }

            string py = EncontrarPython(dir);
            if (!File.Exists(py)) { L("  AVISO: nao achei o python do ComfyUI 0.42.1 - atalho nao criado."); Ping("v392|SEMPYTHON"); return; }

            // LigaPainelNovo runs after the custom_nodes copy above, which on a first install
            // gives it a plain panel folder to replace with a junction.
            SincronizaNodesNovo();
            InstalarDepsNovo(py);
            InstalaTritonSage(NovoDir, py, NovaVersao);
            AplicarPatches(NovoDir, "421");
            LigaPainelNovo();
            CriarAtalho("ComfyUI " + NovaVersao, py, comfyFlags, dir);
            L("Atalho 'ComfyUI " + NovaVersao + "' criado - abre em http://127.0.0.1:8188");
            // The second shortcut differs only by --cache-none appended to the same flags.
            CriarAtalho("ComfyUI " + NovaVersao + " (sem cache)", py, comfyFlags + " --cache-none", dir);
            L("Atalho extra: 'ComfyUI " + NovaVersao + " (sem cache)' = mesmo ComfyUI + --cache-none.");
            L("  Use esse primeiro: e' o que segura a RAM nesta VM sem pagefile grande.");
            L("  O atalho 'ComfyUI H3' tambem usa a 8188: rode UM por vez.");
            L("  Para desistir da versao nova: apague a pasta " + dir + " e o atalho.");
            Ping("v392|ATALHO|8188");

        } catch (Exception e) { L("  AVISO: falha na versao " + NovaVersao + ": " + e.Message); Ping("v392|EXC"); }
    }
    // acha onde o 7z colocou o ComfyUI (nao depende do nome da pasta interna)
    static string AcharPortableComMainPy(string raiz) {
        try {
            // Handles both archive layouts, tree at the root or wrapped in one folder; null when
            // neither holds main.py.
            if (File.Exists(Path.Combine(raiz, @"ComfyUI\main.py"))) return raiz;     // extrai solto
            foreach (string s in Directory.GetDirectories(raiz)) {
                if (File.Exists(Path.Combine(s, @"ComfyUI\main.py"))) return s;       // extrai embrulhado
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// An unreadable folder contributes what was summed before the error, so the result can be low;
    /// in CopiarPasta it only feeds the log line.
    /// </summary>
    static long TamanhoPasta(string dir) {
        // soma recursiva dos arquivos
        long total = 0;
        try {
            foreach (string f in Directory.GetFiles(dir)) total += new FileInfo(f).Length;
            foreach (string d in Directory.GetDirectories(dir)) total += TamanhoPasta(d);
        } catch { }
        return total;
    }

    /// <summary>
    /// Recursive copy that overwrites same-named files and leaves extra destination files alone;
    /// errors throw to the caller.
    /// </summary>
    static void CopiarRec(string de, string para) {
        Directory.CreateDirectory(para);
        foreach (string f in Directory.GetFiles(de)) File.Copy(f, Path.Combine(para, Path.GetFileName(f)), true);
        foreach (string d in Directory.GetDirectories(de)) CopiarRec(d, Path.Combine(para, Path.GetFileName(d)));
    }

    // copia ADITIVA: so acrescenta/sobrescreve os arquivos que existem na fonte.
    // Nunca remove nada do destino. Erro vira AVISO no log.
    static void CopiarPasta(string de, string para, string rotulo) {
        try {
            // A missing source is a normal skip, not a warning.
            if (!Directory.Exists(de)) { L("  " + rotulo + ": nao existe no 0.38 - pulado"); return;
            }

            L("  copiando " + rotulo + " (" + GB(TamanhoPasta(de)) + ")...");
            CopiarRec(de, para);
        } catch (Exception e) { L("  AVISO: falha copiando " + rotulo + ": " + e.Message); }
    }

    // auto-cura do node perdido: se uma troca falhou no meio, o node pode ter
    // ficado em pasta _old_. Devolve o node que FALTA para o lugar.
    static void RecuperaNodesPerdidos() {
        try {
            string tools = Path.Combine(Base, "tools");
            if (!Directory.Exists(tools)) return;
            // Each tools\_old_<name> folder is a backup left by a failed swap;
            // _old_ComfyUI-Maverick gives the name ComfyUI-Maverick.
            foreach (string old in Directory.GetDirectories(tools, "_old_*")) {
                string nome = Path.GetFileName(old).Substring("_old_".Length);
                // PortableDir is tried before NovoDir; the folder goes to the first tree that has
                // custom_nodes but lacks that node, then break stops because it has moved. If both
                // trees already have it, the backup stays.
                foreach (string porta in new string[] { PortableDir, NovoDir }) {
                    string customNodes = Path.Combine(Base, porta + @"\ComfyUI\custom_nodes");
                    if (!Directory.Exists(customNodes)) continue;
                    string onde = Path.Combine(customNodes, nome);
                    if (Directory.Exists(onde)) continue;      // ja ta: nao toca
                    try {
                        Directory.Move(old, onde);
                        L("RECUPERADO: node '" + nome + "' voltou para " + porta);
                        L("  (estava em tools\\" + Path.GetFileName(old) + " - troca que falhou)");
                        break;
                    } catch { }
                }
            }
        } catch { }

    }

    // atualiza os EXE de versao menor com mesmo nome base (NortaBex-ComfyUI-Instalar-v*.exe) na
    // pasta deste exe e cria o atalho
    static void autoCorrigirCopiasAntigas() {
        try {
            // Copies this executable over older installer copies in its own folder, then creates a
            // shortcut to it.
            string me = Assembly.GetExecutingAssembly().Location;
            if (me==null||me.Length==0) return;
            string dir = Path.GetDirectoryName(me);
            foreach (string alvo in Directory.GetFiles(dir, "NortaBex-ComfyUI-Instalar-v*.exe")) {
                if (alvo.Equals(me, StringComparison.OrdinalIgnoreCase)) continue;
                // Copies named with this version (3.122) or a newer one, or with no version, stay.
                Version va;
                // The text after the -v prefix must parse as a Version. For example, -v3.121 gives
                // 3.121, older than 3.122, so it is overwritten, and -v3.2 parses as minor 2 and
                // is overwritten too. -v3.122 and -v3.130 are kept, and -v3 or -vbeta fail to
                // parse and are kept.
                if (!Version.TryParse(Path.GetFileNameWithoutExtension(alvo).Substring("NortaBex-ComfyUI-Instalar-v".Length), out va)
                    || va >= new Version(3, 122)) continue;
                // A copy that is running or locked fails silently and stays as it was.
                try { File.Copy(me, alvo, true); L("copia antiga atualizada: " + Path.GetFileName(alvo)); } catch { }
            }
            // The shortcut starts this executable with no arguments, working in its folder.
            try { CriarAtalho("NortaBex ComfyUI", me, "", dir); } catch { }
        } catch { }
    }
}
