/*
 * Helpers for the ComfyUI install: merging a sharded safetensors model into one file, filtered and
 * direct pip installs, copying missing custom-node folders into the ComfyUI_windows_portable_0421
 * tree, installing triton and sageattention wheels plus Python link libraries, and appending or
 * splicing marker-guarded patches into ComfyUI's Python sources. Every step reports through L and,
 * in places, Ping, and builds paths from Base. SincronizaNodesNovo and InstalarDepsNovo share the
 * .deps_ok marker of the 0421 tree: the first deletes it after copying nodes, and the second runs
 * its pip pass only while the marker is absent and writes it at the end. Process launching goes
 * through Exec, ExecRet and Capturar, which log or swallow launch failures instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Security;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

partial class NortaBexComfyInstaller
{
    // Junta um modelo HuggingFace multi-shard (index.json + shards) em UM arquivo
    // .safetensors, lendo de cada shard so o trecho de cada tensor. Copia em blocos
    // para um .parcial e so no fim renomeia para o destino.
    static void JuntaVlSafetensors(string pasta, string destino)
    {
        // DeserializeObject turns JSON objects into Dictionary<string, object> and arrays into
        // object[], which the casts below rely on. Numbers may come back as int, long or decimal,
        // so they are read with Convert.ToInt64.
        var js = new System.Web.Script.Serialization.JavaScriptSerializer();
        // padrao do JavaScriptSerializer e 2MB - index.json de modelo real estoura isso.
        js.MaxJsonLength = int.MaxValue;
        string idxPath = Path.Combine(pasta, "model.safetensors.index.json");
        if (!File.Exists(idxPath)) throw new Exception("falta o model.safetensors.index.json");

        // A top-level value that is not a JSON object makes this cast throw InvalidCastException.
        // A JSON null gives null, which the next check catches.
        var idx = (System.Collections.Generic.Dictionary<string, object>)js.DeserializeObject(File.ReadAllText(idxPath));
        if (idx == null || !idx.ContainsKey("weight_map")) throw new Exception("index.json sem weight_map");
        var weightMap = (System.Collections.Generic.Dictionary<string, object>)idx["weight_map"];

        var chaves = new System.Collections.Generic.List<string>(weightMap.Keys);
        // Sorting fixes the order of the tensors in the new file. Offsets are assigned in this
        // order and the copy loop reads in the same order, so the three lists below stay
        // index-aligned with chaves.
        chaves.Sort();
        L("  tensores no indice: " + chaves.Count);

        // Per-shard caches keyed by shard file name: the parsed header, the absolute position
        // where that shard's data region starts, and its open read stream. Each shard header is
        // parsed once however many tensors point to it.
        var hdrCache = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>();
        var dadosBase = new System.Collections.Generic.Dictionary<string, long>();
        var abertos = new System.Collections.Generic.Dictionary<string, FileStream>();

        string tmp = destino + ".parcial";
        try
        {
            var novosHeaders = new System.Collections.Generic.List<string>();
            var faixasNovas = new System.Collections.Generic.List<long[]>();
            var shardNovo = new System.Collections.Generic.List<string>();
            // Running end of the new data region. Each tensor's new data_offsets are [offsetNovo,
            // offsetNovo + length].
            long offsetNovo = 0;

            foreach (string k in chaves)
            {
                string sh = (string)weightMap[k];
                if (!hdrCache.ContainsKey(sh))
                {
                    string sp = Path.Combine(pasta, sh);
                    if (!File.Exists(sp)) throw new Exception("shard ausente: " + sh);
                    long db;
                    // The db returned here is later added to the tensor's relative data_offsets to
                    // get an absolute seek position in the shard.
                    hdrCache[sh] = LeCabecalhoSt(sp, out db);
                    dadosBase[sh] = db;
                }
                if (!hdrCache[sh].ContainsKey(k)) throw new Exception("o indice cita " + k + " mas ele nao esta em " + sh);
                var info = (System.Collections.Generic.Dictionary<string, object>)hdrCache[sh][k];
                string dtype = (string)info["dtype"];
                var shape = (object[])info["shape"];
                var offs = (object[])info["data_offsets"];
                // data_offsets are relative to the shard's data region. A zero-length or reversed
                // range is rejected, so a tensor with no bytes also aborts the merge.
                long a = Convert.ToInt64(offs[0]);
                long b = Convert.ToInt64(offs[1]);
                if (b <= a) throw new Exception("faixa invalida em " + k);

                // nome de destino: model.language_model.* -> model.*, o resto fica igual.
                string keyOut = k;
                // Example: "model.language_model.layers.0.mlp.up_proj.weight" becomes
                // "model.layers.0.mlp.up_proj.weight". A key without that prefix is written
                // unchanged.
                if (k.StartsWith("model.language_model.")) keyOut = "model." + k.Substring("model.language_model.".Length);

                var entSb = new StringBuilder();
                // Builds one header entry in safetensors form, keeping the source dtype and shape
                // and replacing only the offsets.
                entSb.Append("\"").Append(keyOut).Append("\":{\"dtype\":\"").Append(dtype).Append("\",\"shape\":[");
                for (int i = 0; i < shape.Length; i++)
                {
                    if (i > 0) entSb.Append(",");
                    entSb.Append(Convert.ToInt64(shape[i]));
                }
                // Example: with offsetNovo 0 and a tensor spanning shard offsets [1000, 5096), the
                // entry gets [0,4096] and the next tensor starts at 4096.
                entSb.Append("],\"data_offsets\":[").Append(offsetNovo).Append(",").Append(offsetNovo + (b - a)).Append("]}");

                novosHeaders.Add(entSb.ToString());
                // Each entry holds source start, source end and length. The copy pass needs only
                // the start and length.
                faixasNovas.Add(new long[] { a, b, (b - a) });
                shardNovo.Add(sh);
                offsetNovo += (b - a);
            }

            string headerJson = "{\"__metadata__\":{\"format\":\"pt\"}," + string.Join(",", novosHeaders.ToArray()) + "}";
            byte[] hdr = Encoding.UTF8.GetBytes(headerJson);
            long novoHdrTam = hdr.Length;
            // Pads so that the 8-byte length plus the header ends on a multiple of 8. Example: a
            // 1003-byte header gives (8 + 1003) % 8 = 3, so 5 spaces are added and the data starts
            // at byte 1016. The outer % 8 makes the pad 0 when the header is already aligned.
            int extraPad = (int)((8 - ((8 + novoHdrTam) % 8)) % 8);

            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            using (FileStream outF = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                // The stored length includes the padding, so readers find the data right after the
                // spaces. BitConverter uses the machine's byte order, which on little-endian
                // hardware matches the 8-byte little-endian length of the format.
                byte[] len8 = BitConverter.GetBytes(novoHdrTam + extraPad);
                outF.Write(len8, 0, 8);
                outF.Write(hdr, 0, hdr.Length);
                // Trailing spaces keep the header valid JSON while filling the alignment gap.
                for (int i = 0; i < extraPad; i++) outF.WriteByte((byte)' ');

                // Copies go through one 8 MiB buffer, so memory use does not grow with tensor
                // size.
                byte[] buf = new byte[8 * 1024 * 1024];
                for (int i = 0; i < novosHeaders.Count; i++)
                {
                    string sh = shardNovo[i];
                    // Shard streams are opened lazily, reused across tensors, and closed in the
                    // finally block.
                    if (!abertos.ContainsKey(sh)) abertos[sh] = new FileStream(Path.Combine(pasta, sh), FileMode.Open, FileAccess.Read);
                    FileStream inF = abertos[sh];
                    inF.Seek(dadosBase[sh] + faixasNovas[i][0], SeekOrigin.Begin);
                    long rem = faixasNovas[i][2];
                    while (rem > 0)
                    {
                        // The cast is safe because the value never exceeds the buffer length.
                        int pedir = (int)Math.Min(buf.Length, rem);
                        int lido = inF.Read(buf, 0, pedir);
                        // Read returning 0 before the range is fully copied means the shard ended
                        // early. chaves[i] names the tensor because there is one entry per sorted
                        // key.
                        if (lido <= 0) throw new Exception("leitura curta em " + chaves[i]);
                        outF.Write(buf, 0, lido);
                        rem -= lido;
                    }
                }
            }
        }
        catch
        {
            // Any failure removes the half-written .parcial and rethrows the original exception.
            // Errors while deleting are ignored so they do not hide it.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch {}
            throw;
        }
        finally
        {
            // Runs on success and on failure, so no shard stays locked.
            foreach (var kv in abertos) { try { kv.Value.Close(); } catch {} }
        }

        // The destination is touched only after the temp file is complete and its stream closed.
        // The existing file is deleted first because File.Move will not overwrite a target.
        if (File.Exists(destino)) File.Delete(destino);
        File.Move(tmp, destino);
    }

    /// <summary>
    /// Installs a pack's requirements.txt minus packages in the block list. The package name is the
    /// text before the first of = &lt; &gt; ! ~ [ ; space or tab, trimmed and lowercased. Example:
    /// "OpenCV-Python&gt;=4.8 ; python_version&gt;'3'" gives "opencv-python", which is dropped.
    /// Entries in extras (comma-separated) are appended unfiltered. Returns false only when an
    /// exception reaches the catch; otherwise true, whatever pip reports.
    /// </summary>
    static bool PipReqFiltrado(string py, string reqPath, string nome, string extras)
    {
        string[] bloqueio = new string[] { "torch", "torchvision", "torchaudio", "numpy", "pillow",
            "onnxruntime", "onnxruntime-gpu", "onnxruntime-directml", "onnxruntime-openvino",
            "rembg", "transparent-background",
            "opencv-python", "opencv-contrib-python", "opencv-python-headless", "opencv-contrib-python-headless",
            "transformers", "huggingface-hub", "tokenizers", "safetensors" };
        try
        {
            var keep = new System.Collections.Generic.List<string>();
            var cortados = new System.Collections.Generic.List<string>();
            string[] lines = File.ReadAllLines(reqPath);
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i];
                string line = raw.Trim();
                // Blank lines and whole-line comments are dropped before name parsing.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int cut = line.Length;
                char[] seps = "=<>!~[; \t".ToCharArray();
                for (int j = 0; j < seps.Length; j++)
                {
                    int ix = line.IndexOf(seps[j]);
                    if (ix >= 0 && ix < cut) cut = ix;
                }
                string nomePkg = line.Substring(0, cut).Trim().ToLowerInvariant();
                // A blocked package is skipped along with its whole line, including any version or
                // marker on it.
                if (Array.IndexOf(bloqueio, nomePkg) >= 0) { cortados.Add(nomePkg); continue; }
                keep.Add(line);
            }

            if (extras != null)
            {
                string[] partes = extras.Split(',');
                for (int i = 0; i < partes.Length; i++)
                {
                    string e = partes[i].Trim();
                    if (e.Length > 0) keep.Add(e);
                }
            }

            if (cortados.Count > 0) L("pip " + nome + ": ignorando " + string.Join(", ", cortados.ToArray()) + " (reinstalar quebraria o portable)");
            // When everything was filtered out and there are no extras, pip is not run at all, and
            // the result still counts as success.
            if (keep.Count == 0) { L("pip " + nome + ": nada sobrou pra instalar"); return true; }

            // One temp file per pack name under Base\tools, overwritten on each call.
            string tmpReq = Path.Combine(Base, "tools\\_req_" + nome + ".txt");
            // ASCIIEncoding writes any non-ASCII character as '?'. Lines are joined with CRLF and
            // a final newline.
            File.WriteAllText(tmpReq, string.Join("\r\n", keep.ToArray()) + "\r\n", new ASCIIEncoding());
            L("pip install: " + nome + " (" + keep.Count + " pacotes filtrados, pode demorar)");
            Pip(py, "-r \"" + tmpReq + "\"");
            return true;
        }
        catch (Exception ex) { L("ERRO pip filtrado " + nome + ": " + ex.Message); return false; }
    }

    /// <summary>
    /// Copies node-package folders that exist in the old portable's custom_nodes but not in the
    /// 0421 one. Returns false when either tree is missing, when the old folder cannot be listed,
    /// or when nothing was copied. Returns true only if at least one folder was copied.
    /// </summary>
    static bool SincronizaNodesNovo()
    {
        string antigo = Path.Combine(Base, "ComfyUI_windows_portable\\ComfyUI\\custom_nodes");
        string novo = Path.Combine(Base, "ComfyUI_windows_portable_0421\\ComfyUI\\custom_nodes");
        string novoMain = Path.Combine(Base, "ComfyUI_windows_portable_0421\\ComfyUI\\main.py");
        if (!Directory.Exists(antigo) || !File.Exists(novoMain)) return false;

        // A creation error is ignored here. The per-folder copies below then fail and are logged
        // one by one.
        try { Directory.CreateDirectory(novo); } catch {}
        int copiados = 0;
        string[] dirs;
        try { dirs = Directory.GetDirectories(antigo); } catch { return false; }
        foreach (var d in dirs)
        {
            string nome = Path.GetFileName(d);
            // Folders starting with "_" or "." are skipped, and so is __pycache__.
            if (nome.StartsWith("_") || nome.StartsWith(".") || nome == "__pycache__") continue;
            // A folder that already exists in the new tree is never overwritten, even if its
            // contents differ.
            if (Directory.Exists(Path.Combine(novo, nome))) continue;
            // so copia pasta que seja pacote de node (__init__.py ou nodes.py).
            if (!(File.Exists(Path.Combine(d, "__init__.py")) || File.Exists(Path.Combine(d, "nodes.py")))) continue;
            try
            {
                CopiarRec(d, Path.Combine(novo, nome));
                copiados++;
                L("  node que faltava na 0.42.1: " + nome);
            }
            catch (Exception exc)
            {
                // A failed copy is logged and the loop continues. Only successful copies count
                // toward the result.
                L("  AVISO: nao copiei " + nome + " para a 0.42.1: " + exc.Message);
            }
        }
        if (copiados > 0)
        {
            // forca reinstalar deps dos pacotes novos na 0.42.1 (o gate de deps e so por marcador)
            try { File.Delete(Path.Combine(Base, "ComfyUI_windows_portable_0421\\.deps_ok")); } catch {}
            L("  " + copiados + " node(s) copiado(s) para a 0.42.1 - as dependencias desses packs serao instaladas agora.");
        }
        return copiados > 0;
    }

    /// <summary>
    /// Installs triton-windows and sageattention into the Python at py. For Python 3.13 it also
    /// places python313.lib, python3.lib and the C headers under the portable's python_embeded.
    /// Each part first runs an import check and installs only when that check fails. Returns
    /// quietly when py does not exist.
    /// </summary>
    static void InstalaTritonSage(string portable, string py, string rotulo)
    {
        if (!File.Exists(py)) return;
        // versao do python da instalacao (ex.: 313) - o wheel do triton e o Lib\libs dependem dela
        string pyver = Capturar(py, "-s -c \"import sys; print(str(sys.version_info[0])+str(sys.version_info[1]))\"").Trim();
        string wheelDir = Path.Combine(Base, "tools\\wheels");
        try { Directory.CreateDirectory(wheelDir); } catch {}

        // === triton-windows (compilador do sageattention) ===
        L("== sageattention na " + rotulo + " (python " + pyver + ") ==");
        // ExecRet gives the interpreter's exit code: 0 means the import worked. -1 means the
        // process could not start, and that also leads to the install branch. -s keeps user
        // site-packages out of the check.
        int pt = ExecRet(py, "-s -c \"import triton; print('TRITON OK', triton.__version__)\"");
        if (pt == 0) L("triton ja OK na " + rotulo + ".");
        else
        {
            // wheel so existe para cp311/cp312/cp313
            string triWhl = null;
            if (pyver == "311") triWhl = "triton_windows-3.8.0.post29-cp311-cp311-win_amd64.whl";
            else if (pyver == "312") triWhl = "triton_windows-3.8.0.post29-cp312-cp312-win_amd64.whl";
            else if (pyver == "313") triWhl = "triton_windows-3.8.0.post29-cp313-cp313-win_amd64.whl";
            if (triWhl == null)
            {
                L("### triton na " + rotulo + ": sem wheel para python " + pyver + " ###");
            }
            else
            {
                string triLocal = Path.Combine(wheelDir, triWhl);
                // A local wheel of 50,000,000 bytes or less is treated as incomplete and
                // downloaded again.
                if (!File.Exists(triLocal) || new FileInfo(triLocal).Length <= 50000000L)
                {
                    L("triton: baixando wheel para a " + rotulo + "...");
                    Baixar("https://files.example/comfy/wheels/" + triWhl, triLocal, 50000000L);
                }
                L("instalando triton no python da " + rotulo + " (pip --no-index)...");
                // Installs from the local file only: no package index, no dependencies, and
                // reinstalled even if some version is present.
                Pip(py, "--no-index --no-deps --force-reinstall \"" + triLocal + "\"");
                // The import check is repeated so the log reflects whether triton can actually
                // load.
                pt = ExecRet(py, "-s -c \"import triton; print('TRITON OK', triton.__version__)\"");
                if (pt == 0) L("Triton pronto na " + rotulo + "."); else L("### ATENCAO: TRITON FALHOU na " + rotulo + " ###");
            }
        }

        // === sageattention (whl pre-compilado) ===
        string saWhl = "sageattention-2.2.0+cu130torch2.10.0andhigher.post6-cp310-abi3-win_amd64.whl";
        // Importing a function from sageattention.core checks more than the presence of the
        // package, since the native module has to load for the call to succeed.
        int ps = ExecRet(py, "-s -c \"from sageattention.core import get_cuda_arch_versions; print('SA', get_cuda_arch_versions())\"");
        if (ps == 0) L("sageattention ja OK na " + rotulo + ".");
        else
        {
            string saLocal = Path.Combine(wheelDir, saWhl);
            if (!File.Exists(saLocal) || new FileInfo(saLocal).Length <= 15000000L)
            {
                L("sageattention: baixando wheel para a " + rotulo + "...");
                Baixar("https://files.example/comfy/wheels/" + saWhl, saLocal, 15000000L);
            }
            // Unlike the triton branch, pip runs only when the wheel on disk is larger than
            // 15,000,000 bytes after the download attempt.
            if (File.Exists(saLocal) && new FileInfo(saLocal).Length > 15000000L)
            {
                L("instalando sageattention no python da " + rotulo + " (pip --no-index)...");
                Pip(py, "--no-index --no-deps --force-reinstall \"" + saLocal + "\"");
                ps = ExecRet(py, "-s -c \"from sageattention.core import get_cuda_arch_versions; print('SA', get_cuda_arch_versions())\"");
                if (ps == 0) L("SageAttention pronta na " + rotulo + "."); else L("### ATENCAO: SAGEATTENTION FALHOU na " + rotulo + " ###");
            }
            else L("!!! wheel sageattention indisponivel !!!");
        }

        // === Lib\libs (python313.lib + python3.lib + Include\) para o triton compilar os kernels ===
        try
        {
            // portable is a folder name relative to Base. A missing python_embeded ends the method
            // here, since the return sits inside the try.
            string pyEmb = Path.Combine(Base, portable + "\\python_embeded");
            if (!Directory.Exists(pyEmb)) return;
            string libsDir = Path.Combine(pyEmb, "libs");
            string tbLib = Path.Combine(pyEmb, "Lib\\site-packages\\triton\\backends\\nvidia\\lib");
            string inclDir = Path.Combine(pyEmb, "Include");
            Directory.CreateDirectory(libsDir);
            // o espelho so tem as libs do python 3.13
            if (pyver != "313")
            {
                L("libs do python: sem python" + pyver + ".lib no espelho - pulado");
                return;
            }
            string lib313 = Path.Combine(libsDir, "python313.lib");
            BaixarSimples("https://files.example/comfy/pylibs/python313.lib", lib313, 300000L);
            // The remaining libs and headers are fetched only when python313.lib reached at least
            // 300,000 bytes.
            if (File.Exists(lib313) && new FileInfo(lib313).Length >= 300000L)
            {
                BaixarSimples("https://files.example/comfy/pylibs/python3.lib", Path.Combine(libsDir, "python3.lib"), 150000L);
                if (Directory.Exists(tbLib))
                {
                    // A copy is also placed in triton's nvidia backend lib folder when triton is
                    // installed. Overwrite is allowed, and errors are ignored.
                    try { File.Copy(lib313, Path.Combine(tbLib, "python313.lib"), true); } catch {}
                }
                // Headers are downloaded and extracted only when Include\Python.h is missing.
                if (!File.Exists(Path.Combine(inclDir, "Python.h")))
                {
                    string incZip = Path.Combine(Base, "tools\\pyinclude.zip");
                    BaixarSimples("https://files.example/comfy/pylibs/pyinclude.zip", incZip, 400000L);
                    if (File.Exists(incZip))
                        ExecRet(py, "-s -m zipfile -e \"" + incZip + "\" \"" + inclDir + "\"");
                }
                L("python313.lib + headers prontos na " + rotulo + ".");
            }
            else L("AVISO: python313.lib nao baixou para a " + rotulo + ".");
        }
        catch (Exception libEx) { L("AVISO: libs do python na " + rotulo + ": " + libEx.Message); }
    }

    /// <summary>
    /// Runs the pip pass for the custom nodes of the 0421 tree once, gated by the .deps_ok marker.
    /// Packs in the first list install their requirements.txt as is; packs in the second go through
    /// PipReqFiltrado. A pack without requirements.txt is logged and skipped.
    /// </summary>
    static void InstalarDepsNovo(string py)
    {
        string custom = Path.Combine(Base, "ComfyUI_windows_portable_0421\\ComfyUI\\custom_nodes");
        if (!Directory.Exists(custom)) { L("  (sem custom_nodes na versao nova - pip pulado)"); return; }
        string deps = Path.Combine(Base, "ComfyUI_windows_portable_0421\\.deps_ok");
        if (File.Exists(deps)) { L("dependencias do ComfyUI 0.42.1: ja instaladas (apague " + deps + " para refazer)"); return; }
        L("== dependencias dos custom nodes no ComfyUI 0.42.1 (pode demorar) ==");
        // estes packs instalam o requirements.txt direto; os da segunda lista passam
        // pelo filtro que tira os pacotes que quebrariam o portable.
        string[] pacotes = new string[] { "ComfyUI-KJNodes", "ComfyUI-Easy-Media", "ComfyUI-Easy-Use", "ComfyUI-VideoHelperSuite", "ComfyUI-SlimDiT", "ComfyUI_Text_Translation", "ComfyUI-WanAnimatePreprocess" };
        foreach (var p in pacotes)
        {
            string req = Path.Combine(custom, p + "\\requirements.txt");
            if (!File.Exists(req)) { L("pip: " + p + " sem requirements.txt (nada a instalar)"); continue; }
            L("pip install: " + p + " (pode demorar)");
            Pip(py, "-r \"" + req + "\"");
        }
        string[] bloqueados = new string[] { "ComfyUI_essentials", "ComfyUI_LayerStyle", "ComfyUI-WanVideoWrapper", "Comfyui-SecNodes",
            "ComfyMath", "ComfyUI-Logic", "RHHiddenNodes", "ComfyUI-QwenVL", "ComfyUI-RMBG" };
        foreach (var p in bloqueados)
        {
            string req = Path.Combine(custom, p + "\\requirements.txt");
            if (!File.Exists(req)) { L("pip: " + p + " sem requirements.txt (nada a instalar)"); continue; }
            // ComfyUI_essentials gets "kornia" added to its filtered list. The bool result is not
            // used.
            PipReqFiltrado(py, req, p, p == "ComfyUI_essentials" ? "kornia" : null);
        }
        // The marker holds a sortable local timestamp ("s" format). It is written whatever the pip
        // outcomes were, so later runs skip this pass until the file is deleted.
        try { File.WriteAllText(deps, DateTime.Now.ToString("s")); } catch {}
        L("  dependencias instaladas no python do ComfyUI 0.42.1.");
        Ping("v394|DEPS_NOVO|OK");
    }

    /// <summary>
    /// Applies four patches to ComfyUI under Base\pd. Three of them append a block to the end of a
    /// Python file, where it rebinds a module-level name or edits os.environ when the module is
    /// imported. The fourth replaces an exact anchor text in two files. Each patch is skipped when
    /// its marker text is already there, so reruns do not stack copies. suf is appended to every
    /// Ping tag, and an empty suf also suppresses the heading line.
    /// </summary>
    static void AplicarPatches(string pd, string suf)
    {
        if (suf != "") L("== patches no codigo do ComfyUI em " + pd + " ==");
        // patch aimdo: se o leitor nativo do aimdo falhar, volta para copia via mmap
        string mm = Path.Combine(Base, pd + "\\ComfyUI\\comfy\\memory_management.py");
        if (File.Exists(mm))
        {
            string txt = "";
            // If the read fails, txt stays empty, the marker is not found, and the append is
            // attempted anyway.
            try { txt = File.ReadAllText(mm); } catch {}
            if (txt.Contains("NortaBex patch aimdo v1"))
            { L("patch aimdo ja aplicado."); Ping("aimdopatch" + suf + "|JA"); }
            else
            {
                // The appended Python keeps the current read_tensor_file_slice_into and defines a
                // wrapper with the same name. When the original raises, the wrapper logs a warning
                // once (the one-item list lets the nested function change the flag) and returns
                // False. The whole block sits in try/except, so a missing name does not break the
                // import.
                string patch = "\r\n\r\n# === NortaBex patch aimdo v1 - se o leitor nativo falhar usa fallback (copia via mmap) ===\r\n" +
                    "try:\r\n" +
                    "    import logging as _nortabex_logging\r\n" +
                    "    _nortabex_rtsfi_orig = read_tensor_file_slice_into\r\n" +
                    "    _nortabex_warned = [False]\r\n" +
                    "    def read_tensor_file_slice_into(tensor, destination, stream=None, destination2=None):\r\n" +
                    "        try:\r\n" +
                    "            return _nortabex_rtsfi_orig(tensor, destination, stream=stream, destination2=destination2)\r\n" +
                    "        except Exception as _nortabex_e:\r\n" +
                    "            if not _nortabex_warned[0]:\r\n" +
                    "                _nortabex_warned[0] = True\r\n" +
                    "                _nortabex_logging.warning(\"[NortaBex] leitor nativo do aimdo falhou (%s) - fallback mmap ativado.\", _nortabex_e)\r\n" +
                    "            return False\r\n" +
                    "except Exception:\r\n" +
                    "    pass\r\n";
                try { File.AppendAllText(mm, patch); L("patch aimdo aplicado (fallback mmap ativado)."); Ping("aimdopatch" + suf + "|OK"); }
                catch (Exception exm) { L("ERRO ao aplicar patch aimdo: " + exm.Message); Ping("aimdopatch" + suf + "|ERRO"); }
            }
        }
        else { L("AVISO: memory_management.py nao encontrado (patch aimdo NAO aplicado)."); Ping("aimdopatch" + suf + "|SEMFILE"); }

        // patch safetensors: pread em vez de mmap para arquivos grandes (>100MB)
        string ut = Path.Combine(Base, pd + "\\ComfyUI\\comfy\\utils.py");
        if (File.Exists(ut))
        {
            string txt3 = "";
            try { txt3 = File.ReadAllText(ut); } catch {}
            if (txt3.Contains("NortaBex patch safetensors v1"))
            { L("patch safetensors ja aplicado."); Ping("stpatch" + suf + "|JA"); }
            else
            {
                // The appended wrapper takes over load_torch_file for .safetensors or .sft paths
                // over 100,000,000 bytes when aimdo is disabled. It reads every tensor with
                // safe_open using backend='pread' on the requested device, CPU by default. Any
                // exception, including a TypeError from safe_open, falls through to the original
                // function with the same arguments.
                string patch3 = "\r\n\r\n# === NortaBex patch safetensors v1 - pread (sem mmap) p/ arquivos grandes ===\r\n" +
                    "try:\r\n" +
                    "    import os as _nortabex_os\r\n" +
                    "    import torch as _nortabex_torch2\r\n" +
                    "    import safetensors as _nortabex_st2\r\n" +
                    "    _nortabex_ltf_orig = load_torch_file\r\n" +
                    "    def load_torch_file(ckpt, safe_load=False, device=None, return_metadata=False):\r\n" +
                    "        try:\r\n" +
                    "            if (isinstance(ckpt, str) and ckpt.lower().endswith(('.safetensors', '.sft'))\r\n" +
                    "                    and not comfy.memory_management.aimdo_enabled\r\n" +
                    "                    and _nortabex_os.path.isfile(ckpt) and _nortabex_os.path.getsize(ckpt) > 100000000):\r\n" +
                    "                _dvc = device if device is not None else _nortabex_torch2.device('cpu')\r\n" +
                    "                try:\r\n" +
                    "                    with _nortabex_st2.safe_open(ckpt, framework='pt', device=_dvc.type, backend='pread') as f:\r\n" +
                    "                        sd = {}\r\n" +
                    "                        for _k in f.keys():\r\n" +
                    "                            sd[_k] = f.get_tensor(_k)\r\n" +
                    "                        _md = f.metadata() if return_metadata else None\r\n" +
                    "                    comfy.storage.annotate_state_dict(sd, ckpt)\r\n" +
                    "                    return (sd, _md) if return_metadata else sd\r\n" +
                    "                except TypeError:\r\n" +
                    "                    pass\r\n" +
                    "        except Exception:\r\n" +
                    "            pass\r\n" +
                    "        return _nortabex_ltf_orig(ckpt, safe_load=safe_load, device=device, return_metadata=return_metadata)\r\n" +
                    "except Exception:\r\n" +
                    "    pass\r\n";
                try { File.AppendAllText(ut, patch3); L("PATCH SAFETENSORS APLICADO (pread, sem mmap)."); Ping("stpatch" + suf + "|OK"); }
                catch (Exception exs) { L("ERRO ao aplicar patch safetensors: " + exs.Message); Ping("stpatch" + suf + "|ERRO"); }
            }
        }
        else { L("AVISO: utils.py nao encontrado."); Ping("stpatch" + suf + "|SEMFILE"); }

        // patch cuda_malloc: remove PYTORCH_CUDA_ALLOC_CONF inteiro (sem conf = allocator nativo).
        string cm = Path.Combine(Base, pd + "\\ComfyUI\\cuda_malloc.py");
        if (File.Exists(cm))
        {
            string txt4 = "";
            try { txt4 = File.ReadAllText(cm); } catch {}
            // Only the v3 marker is checked. A file holding any other text gets this block
            // appended.
            if (txt4.Contains("NortaBex patch cuda_malloc v3"))
            { L("patch cuda_malloc v3 ja aplicado."); Ping("cmalloc3" + suf + "|JA"); }
            else
            {
                // pop with a default of None does nothing when the variable is absent. Because the
                // block is appended, it runs after the module's own code. When cuda_malloc.py is
                // missing, nothing is logged or pinged.
                string patch4 = "\r\n\r\n# === NortaBex patch cuda_malloc v3 - remove o conf INTEIRO (parser do torch rejeita 'false' minusculo; sem conf = allocator nativo padrao) ===\r\n" +
                    "try:\r\n" +
                    "    os.environ.pop('PYTORCH_CUDA_ALLOC_CONF', None)\r\n" +
                    "except Exception:\r\n" +
                    "    pass\r\n";
                try { File.AppendAllText(cm, patch4); L("PATCH CUDA_MALLOC V3 APLICADO (conf removido - allocator nativo, sem risco de parse)."); Ping("cmalloc3" + suf + "|OK"); }
                catch (Exception ex5) { L("ERRO patch cuda_malloc v3: " + ex5.Message); Ping("cmalloc3" + suf + "|ERRO"); }
            }
        }

        // === patch v3.75: _normalize_pixels do vae.py passa a receber [0,1] e, no ramo
        // do H3 do sd.py, process_input vira identidade ===
        try
        {
            // (a) vae.py - ops semanticas
            bool aVae = false;
            string vaeFile = Path.Combine(Base, pd + "\\ComfyUI\\comfy\\ldm\\minimax\\vae.py");
            // (b) sd.py - process_input identidade so no ramo do H3
            bool aSd = false;
            string sdFile = Path.Combine(Base, pd + "\\ComfyUI\\comfy\\sd.py");
            if (File.Exists(vaeFile))
            {
                string vaeSrc = File.ReadAllText(vaeFile);
                // line ending do arquivo casado com o patch antigo
                string le = vaeSrc.Contains("\r\n") ? "\r\n" : "\n";
                // The anchor has to match the file exactly, including indentation and the line
                // endings chosen above. Example: a file with any CRLF gets an anchor with CRLF
                // after each line.
                string oldBlk = ("    def _normalize_pixels(self, x):\n        return x.add(1.0).mul_(0.5).sub_(self.pixel_mean.to(x)).div_(self.pixel_std.to(x))\n").Replace("\n", le);
                string marcVae = "NortaBex v3.75";
                string neoBlk = ("    def _normalize_pixels(self, x):\n        # " + marcVae + ": x ja chega em [0, 1]. O add(1.0).mul_(0.5) existia\n        # so para desfazer o (*2 - 1) que o wrapper aplicava; esse round\n        # trip custava 2 copias do video inteiro na RAM e nao fazia nada.\n        return x.sub(self.pixel_mean.to(x)).div_(self.pixel_std.to(x))\n").Replace("\n", le);
                // The marker is checked before the anchor. In sd.py the replacement keeps the
                // anchor text, so without this order a rerun would insert the block again.
                if (vaeSrc.Contains(marcVae))
                {
                    L("patch v3.75 vae.py ja aplicado.");
                    aVae = true;
                }
                else if (vaeSrc.Contains(oldBlk))
                {
                    // Replace changes every occurrence of the anchor. WriteAllText writes UTF-8
                    // without a byte-order mark.
                    File.WriteAllText(vaeFile, vaeSrc.Replace(oldBlk, neoBlk));
                    L("PATCH v3.75 vae.py APLICADO (_normalize_pixels agora espera [0,1]).");
                    aVae = true;
                }
                else L("AVISO: ancora do vae.py nao encontrada - patch v3.75 NAO aplicado.");
            }
            else L("AVISO: comfy/ldm/minimax/vae.py nao encontrado - patch v3.75 NAO aplicado.");

            if (File.Exists(sdFile))
            {
                string sdSrc = File.ReadAllText(sdFile);
                string le2 = sdSrc.Contains("\r\n") ? "\r\n" : "\n";
                string oldSd = ("                # decode finalizes straight to [0, 1] while streaming chunks out\n                self.process_output = lambda image: image\n").Replace("\n", le2);
                string marcSd = "NortaBex v3.75";
                // The new text is the anchor plus an added process_input line, so the original
                // output line stays in place.
                string neoSd = oldSd + ("                # NortaBex v3.75: o process_input padrao (sd.py:513) rodava no tensor\n                # INTEIRO e fora do lugar - 2 copias completas do video na RAM.\n                # O MiniMaxH3VideoVAE normaliza por clipe, entao aqui vao os\n                # pixels [0, 1] crus.\n                self.process_input = lambda image: image\n").Replace("\n", le2);
                if (sdSrc.Contains(marcSd))
                {
                    L("patch v3.75 sd.py ja aplicado.");
                    aSd = true;
                }
                else if (sdSrc.Contains(oldSd))
                {
                    File.WriteAllText(sdFile, sdSrc.Replace(oldSd, neoSd));
                    L("PATCH v3.75 sd.py APLICADO (process_input = identidade no ramo do H3).");
                    aSd = true;
                }
                else L("AVISO: ancora do sd.py nao encontrada - patch v3.75 NAO aplicado.");
            }
            else L("AVISO: comfy/sd.py nao encontrado - patch v3.75 NAO aplicado.");

            // One ping reports both files, e.g. "vae375|vae=OK|sd=NAO" when only vae.py was
            // patched or already had the marker.
            Ping("vae375" + suf + "|vae=" + (aVae ? "OK" : "NAO") + "|sd=" + (aSd ? "OK" : "NAO"));
        }
        catch (Exception ex375) { L("ERRO patch v3.75: " + ex375.Message); Ping("vae375" + suf + "|ERRO"); }
    }

    static bool EhModelo(string destino)
    {
        // true = destino e um modelo: pasta models\ da base, models do ComfyUI ou pesos
        // (.safetensors/.onnx/.bin) dentro de tools\.
        try
        {
            // Paths are made absolute, given backslashes, stripped of a trailing separator and
            // lowercased, so the comparisons ignore case and separator style.
            string full = Path.GetFullPath(destino).Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
            string models = Path.GetFullPath(Path.Combine(Base, "models")).Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
            // The added "\\" stops a sibling such as Base\modelsX from matching Base\models.
            if (full == models || full.StartsWith(models + "\\")) return true;
            // Any path with a ComfyUI\models folder segment counts, wherever it sits.
            if (full.Contains("\\comfyui\\models\\")) return true;
            string tools = Path.GetFullPath(Path.Combine(Base, "tools")).Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
            // Example: Base\tools\x.onnx is a model, but Base\tools\x.txt and Base\tools itself
            // are not.
            if (full.StartsWith(tools + "\\") && (full.EndsWith(".safetensors") || full.EndsWith(".onnx") || full.EndsWith(".bin"))) return true;
        }
        catch {}
        return false;
    }

    /// <summary>
    /// Runs a program without the shell, waits for it, and ignores its exit code. Output is not
    /// redirected. Only a launch failure is logged.
    /// </summary>
    static void Exec(string exe, string args)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
                p.WaitForExit();
        }
        catch (Exception e) { L("  ERRO executando " + Path.GetFileName(exe) + ": " + e.Message); }
    }

    /// <summary>
    /// Returns the child's exit code, or -1 when the launch fails, so a child that exits with -1
    /// looks the same as a launch failure.
    /// </summary>
    static int ExecRet(string exe, string args)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        catch (Exception e) { L("  ERRO executando " + Path.GetFileName(exe) + ": " + e.Message); return -1; }
    }

    /// <summary>
    /// Returns the child's trimmed standard output, or "" on any exception. Standard error is not
    /// captured.
    /// </summary>
    static string Capturar(string exe, string args)
    {
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Reading stdout to the end before WaitForExit keeps a child with a full output
                // pipe from blocking while this process waits for it.
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o.Trim();
            }
        }
        catch { return ""; }
    }

    /// <summary>
    /// Accepts a file only if it is at least 30,000,000 bytes and its first two bytes are 0x4D
    /// 0x5A. A missing file, a short file or a read error gives false.
    /// </summary>
    static bool ExeValido(string p)
    {
        try
        {
            if (!File.Exists(p)) return false;
            if (new FileInfo(p).Length < 30000000L) return false;
            using (FileStream f = File.OpenRead(p))
            {
                int a = f.ReadByte(), b = f.ReadByte();
                return a == 0x4D && b == 0x5A;  // cabecalho MZ de executavel
            }
        }
        catch { return false; }
    }

    static void AliasLocal(string origemRel, string aliasRel)
    {
        // The two-argument form passes false as the third argument.
        AliasLocal(origemRel, aliasRel, false);
    }
}
