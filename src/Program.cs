/*
 * Fetches a text manifest and downloads large files for an installer, resuming across runs with
 * marker files next to each destination: ".done" for a finished file and ".posNN" for the bytes
 * each parallel part has written. Baixar is the entry point. It checks what is already on disk,
 * asks ObterTamanho for the remote size, and then routes to BaixarSimples (one connection) or
 * BaixarSegmentado (parallel range requests). BaixarSegmentado falls back to BaixarSimples when
 * the server ignores ranges. ConverteVlAbliterado filters the manifest down to one model folder,
 * downloads each shard, joins the shards and deletes the sources only after a size check, while
 * Ping reports progress and swallows every error.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Collections.Generic;

partial class NortaBexComfyInstaller
{
    /// <summary>
    /// Manifest at a fixed location. Like BaixarTextoUrl, it returns null instead of throwing when
    /// the fetch fails.
    /// </summary>
    static List<string> BaixarTextoServidor()
    {
        return BaixarTextoUrl("https://downloads.example/comfy/sources.txt");
    }

    /// <summary>
    /// Returns the body split into lines with any trailing '\r' removed, or null on any failure, so
    /// callers must check for null. An empty body still yields a list holding one empty string.
    /// </summary>
    static List<string> BaixarTextoUrl(string urlManifesto)
    {
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(urlManifesto);
            // Times are in milliseconds: 20 s to get the response and 30 s for each read from the
            // stream.
            req.Timeout = 20000; req.ReadWriteTimeout = 30000;
            req.Proxy = null; req.KeepAlive = false;    // sem pool: nao reaproveita conexao morta
            req.AllowAutoRedirect = true;
            string txt;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
                txt = sr.ReadToEnd();
            // Reports only the body length and the mode flag, and only after a successful read.
            Ping("src|OK|" + txt.Length + "|" + (ModoTudo ? "tudo" : "min")); // telemetria
            List<string> l = new List<string>();
            // Splitting on '\n' and then trimming '\r' accepts both LF and CRLF files. A trailing
            // newline leaves a final empty entry, which ConverteVlAbliterado skips.
            foreach (string linha in txt.Split('\n')) l.Add(linha.TrimEnd('\r'));
            return l;
        }
        catch (Exception ex)
        {
            Console.WriteLine("ERRO baixando sources.txt: " + ex.Message);
            Ping("src|FAIL");
            return null;
        }
    }

    // Telemetria minima: quantos baixam o instalador e quem trava onde.
    static void Ping(string s)
    {
        try
        {
            // The payload is escaped into the query string so the '|' separators reach the server
            // intact. The response body is never read.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://downloads.example/comfy/ping.txt?s=" + Uri.EscapeDataString(s));
            req.Timeout = 8000; req.Proxy = null; req.KeepAlive = false; req.AllowAutoRedirect = true;
            // Opening and disposing the response is enough to send the request and release the
            // connection.
            using (HttpWebResponse r = (HttpWebResponse)req.GetResponse()) { }
        }
        catch (WebException wex)
        {   // o servidor pode responder 404, mas o ping FOI recebido -- so fecha a resposta
            try { if (wex.Response != null) wex.Response.Close(); } catch { }
        }
        catch { }         // telemetria nunca derruba a instalacao
    }

    // True quando o arquivo ja esta completo no disco (ou acabou de baixar ate o fim)
    static bool Baixar(string url, string dest, long minBytes)
    {
        try
        {
            // -1 means the file is missing, which keeps it distinct from a file that exists with 0
            // bytes.
            long tamAtual = File.Exists(dest) ? new FileInfo(dest).Length : -1L;
            bool temDone = File.Exists(dest + ".done"), temPos = false;
            // Checks all 16 marker slots, because BaixarSegmentado uses at most 16 parts and any
            // leftover marker means a segmented run was interrupted.
            for (int i = 0; i < 16; i++) if (File.Exists(MarkerPos(dest, i))) { temPos = true; break; }
            // ja no tamanho esperado e sem download segmentado pela metade (.pos sem .done)
            if (tamAtual >= minBytes && (temDone || !temPos)) { L("  JA OK: " + GB(tamAtual)); return true; }
            // MESMO tamanho que o servidor informa: e' o arquivo inteiro, so'
            // sem .done (poderia ter sido copiado a mao de outra maquina) -- grava o .done
            // e nao baixa 6 GB a toa. So vale com tamanho EXATO e sem .pos: download parcial
            // tem tamanho diferente, ou .pos (o segmentado pre-aloca o tamanho inteiro), e cai
            // no fluxo de retomada abaixo, que le os .pos.
            long tamServidor = ObterTamanho(url);
            // Only an exact byte match with no .pos marker counts. Any other file goes on to the
            // resume logic.
            if (tamAtual > 0 && tamServidor > 0 && tamAtual == tamServidor && !temPos)
            {
                // Removes any stale markers so the size match plus ".done" is the only state a
                // later run sees.
                for (int i = 0; i < 16; i++) { try { File.Delete(MarkerPos(dest, i)); } catch { } }
                // The ".done" file stores the byte count. Only its existence is tested elsewhere
                // in this code.
                try { File.WriteAllText(dest + ".done", tamServidor.ToString()); } catch { }
                L("  JA OK: " + GB(tamAtual) + " (tamanho identico ao do servidor)");
                return true;
            }
            // A 0-byte existing file gets no message and simply follows the same routing below.
            if (tamAtual < 0) L("  novo - nao esta na pasta");
            else if (tamAtual > 0) L("  incompleto: " + GB(tamAtual) + " de " + (tamServidor > 0 ? GB(tamServidor) : "?") + " - retomando");
            // Example: a reported size of 600,000,000 bytes gives 16 parts, 100,000,000 gives 6,
            // and 40,000,000 keeps 1 and goes to BaixarSimples.
            int nPart = 1;
            // Over 500 MB uses 16 connections, over 50 MB uses 6. Smaller or unknown sizes go to
            // the single-connection path, except an unknown size with .pos markers: that path
            // would take the pre-allocated file as complete, so it waits for a run with the size.
            if (tamServidor > 500000000L) nPart = 16;       // GGUF/safetensors grande: varias conexoes em paralelo
            else if (tamServidor > 50000000L) nPart = 6;   // modelos medios
            if (tamServidor <= 0 && temPos) { L("  INCOMPLETO - rode o instalador de novo (retoma)"); return false; }
            // An unknown size cannot be split into ranges, so only a single connection can handle
            // it.
            if (tamServidor <= 0 || nPart == 1) return BaixarSimples(url, dest, minBytes);
            L("  " + nPart + " conexoes paralelas (" + GB(tamServidor) + ", escrita direta)");
            return BaixarSegmentado(url, dest, minBytes, tamServidor, nPart);
        }
        catch (Exception ex)
        {
            // Overwrites the "\r" progress line with spaces before logging, so the error text does
            // not mix with the percentage.
            Console.Write("\r" + new string(' ', 110) + "\r");
            L("  ERRO: " + ex.Message);
            return false;
        }
    }

    // Tamanho do arquivo no servidor: pede so o byte 0 e le o total no Content-Range.
    static long ObterTamanho(string url)
    {
        // Requests only byte 0. A server that supports ranges replies with a Content-Range such as
        // "bytes 0-0/12345", and the number after the last '/' (12345) is the total. A server that
        // ignores the range replies with the whole body, so its Content-Length is used instead.
        try
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 30000; req.AllowAutoRedirect = true; req.Proxy = null;
            req.AddRange(0, 0);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                string faixa = resp.Headers["Content-Range"];
                if (faixa != null && faixa.Contains("/"))
                {
                    long tam;
                    if (long.TryParse(faixa.Substring(faixa.LastIndexOf('/') + 1), out tam)) return tam;
                }
                if (resp.ContentLength > 0) return resp.ContentLength;
            }
        }
        catch { }
        // Any failure or missing header gives -1, which Baixar treats as an unknown size.
        return -1L;
    }

    /// <summary>
    /// Starts the zip retry counter at 0.
    /// </summary>
    static bool BaixarSimples(string url, string dest, long minBytes)
    {
        return BaixarSimples(url, dest, minBytes, 0);
    }

    // Download em conexao unica, com retomada pelo tamanho do arquivo parcial.
    static bool BaixarSimples(string url, string dest, long minBytes, int tentativaZip)
    {
        if (File.Exists(dest))
        {
            long tamAtual = new FileInfo(dest).Length;
            // With a minBytes of 0 or less, any existing file passes here.
            if (tamAtual >= minBytes && File.Exists(dest + ".done")) { L("  JA OK: " + GB(tamAtual)); return true; }
            if (tamAtual >= minBytes)
            {
                // A file that reaches minBytes without ".done" is accepted as complete and marked,
                // so later runs take the first branch.
                try { File.WriteAllText(dest + ".done", tamAtual.ToString()); } catch { }
                L("  JA OK: " + GB(tamAtual));
                return true;
            }
            L("  continuando download (" + GB(tamAtual) + " ja baixados)");
        }
        // The resume offset is the length of the partial file, so the bytes on disk and the
        // requested range stay contiguous.
        long inicio = File.Exists(dest) ? new FileInfo(dest).Length : 0L;
        HttpWebResponse resp = null;
        // Up to 3 attempts. The loop stops as soon as a response is held.
        for (int tent = 0; tent < 3 && resp == null; tent++)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = 60000; req.ReadWriteTimeout = 300000; req.AllowAutoRedirect = true;
                req.Proxy = null;
                // AddRange with one argument asks for everything from that offset to the end.
                if (inicio > 0) req.AddRange(inicio);
                resp = (HttpWebResponse)req.GetResponse();
                if (inicio > 0 && resp.StatusCode == HttpStatusCode.OK)
                {   // servidor ignorou o Range: recomeca do zero
                    resp.Close(); resp = null; inicio = 0;
                    try { File.Delete(dest); } catch { }
                }
            }
            catch (WebException)
            {
                // A failure on a fresh download propagates to the caller; Baixar's catch logs it
                // and returns false. A refused resume drops the partial file and retries from
                // zero.
                if (inicio <= 0) throw;
                inicio = 0;   // retomada recusada: recomeca do zero
                try { File.Delete(dest); } catch { }
            }
        }
        if (resp == null) { L("  FALHOU: " + url); return false; }
        // For a 206 reply, ContentLength is only the remainder. Example: 300 MB already on disk
        // plus a 200 MB reply gives total = 500 MB. An unknown length (-1) makes total 0 or less,
        // and the percentage then stays at 0.
        long total = inicio + resp.ContentLength;
        int ultimoPct = -1;
        // Append mode continues exactly where the partial file ends, matching the Range offset
        // requested above.
        using (FileStream fs = new FileStream(dest, FileMode.Append, FileAccess.Write))
        using (Stream stream = resp.GetResponseStream())
        {
            byte[] buf = new byte[1048576]; int r;
            long baixado = inicio;
            while ((r = stream.Read(buf, 0, buf.Length)) > 0)
            {
                fs.Write(buf, 0, r);
                baixado += r;
                int pct = total > 0 ? (int)(baixado * 100 / total) : 0;
                // Redraws the console only when the whole-number percentage changes, not on every
                // 1 MiB buffer.
                if (pct != ultimoPct)
                {
                    ultimoPct = pct;
                    Console.Write("\r  " + Path.GetFileName(dest) + ": " + pct + "%  (" + GB(baixado) + " / " + GB(total) + ")          ");
                }
            }
        }
        Console.Write("\r" + new string(' ', 110) + "\r");
        try { resp.Close(); } catch { }
        long tam = new FileInfo(dest).Length;
        // A size mismatch leaves the file in place so the next run resumes from its length.
        if (total > 0 && tam != total) { L("  TAMANHO DIFERENTE: " + GB(tam) + " vs " + GB(total) + " - rode de novo"); return false; }
        if (total <= 0 && tam <= 0) { L("  INCOMPLETO: " + GB(tam) + " - rode o instalador de novo (retoma)"); return false; }
        // Applies only when the server gave no length. There is a one-byte tolerance, and minBytes
        // values of 50,000,000,000 or more skip the check. Example: minBytes 1000 deletes a
        // 998-byte file but keeps a 999-byte one.
        if (total <= 0 && minBytes > 1 && minBytes < 50000000000L && tam < minBytes - 1)
        {
            L("  TRUNCADO: " + tam + " bytes, esperado " + minBytes + " - apagando para baixar de novo");
            try { File.Delete(dest); } catch { }
            try { File.Delete(dest + ".done"); } catch { }
            return false;
        }
        // A ".zip" counts as whole only if ArquivosDoZip reads it without throwing. Any exception
        // marks it corrupt and deletes it together with its ".done".
        if (dest.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            bool zipRuim;
            try { ArquivosDoZip(dest); zipRuim = false; }
            catch { zipRuim = true; }
            if (zipRuim)
            {
                try { File.Delete(dest); } catch { }
                try { File.Delete(dest + ".done"); } catch { }
                if (tentativaZip < 1)
                {
                    L("  ZIP INCOMPLETO (" + tam + " bytes) - baixando de novo");
                    return BaixarSimples(url, dest, minBytes, tentativaZip + 1);
                }
                L("  ### ZIP INCOMPLETO mesmo depois de baixar de novo: " + Path.GetFileName(dest));
                return false;
            }
        }
        // ".done" is written last, after every size and zip check has passed.
        try { File.WriteAllText(dest + ".done", tam.ToString()); } catch { }
        L("  OK: " + GB(tam));
        return true;
    }

    // Quebra um arquivo grande em N partes que baixam ao mesmo tempo em conexoes separadas.
    // O servidor limita cada conexao; N conexoes multiplicam a velocidade. Cada parte escreve direto
    // na posicao certa do arquivo final (sem precisar remontar) e guarda um .pos com o progresso.
    static string MarkerPos(string dest, int i) { return dest + ".pos" + i.ToString("D2"); }

    // Diagnostico de leitura do disco: le o arquivo sequencialmente e mede a velocidade.
    static string VerificarLeitura(string path)
    {
        try
        {
            long total = 0;
            // TickCount is in milliseconds. The elapsed time is truncated to whole seconds below
            // and raised to at least 1 to avoid dividing by zero.
            long t0 = Environment.TickCount;
            byte[] buf = new byte[8 * 1024 * 1024];
            // FileShare.ReadWrite lets the read proceed while another handle has the file open for
            // writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 8 * 1024 * 1024, FileOptions.SequentialScan))
            { int n; while ((n = fs.Read(buf, 0, buf.Length)) > 0) total += n; }
            long segs = (Environment.TickCount - t0) / 1000;
            if (segs <= 0) segs = 1;
            // Example: 2 GiB read in 4 s returns "OK|2147483648|4s|512MB/s".
            return "OK|" + total + "|" + segs + "s|" + (total / 1048576.0 / segs).ToString("0") + "MB/s";
        }
        catch (Exception ex) { return "FALHA|" + ex.Message; }
    }

    /// <summary>
    /// A missing, unreadable or non-numeric marker returns 0, so that part restarts from the
    /// beginning of its range.
    /// </summary>
    static long LerMarkerPos(string dest, int i)
    {
        try { string f = MarkerPos(dest, i); if (!File.Exists(f)) return 0; long v; if (long.TryParse(File.ReadAllText(f).Trim(), out v)) return v; }
        catch { }
        return 0;
    }

    /// <summary>
    /// Write failures are ignored. The worst case is that the part restarts from an older offset on
    /// the next run.
    /// </summary>
    static void SalvarMarkerPos(string dest, int i, long valor)
    {
        try { File.WriteAllText(MarkerPos(dest, i), valor.ToString()); } catch { }
    }

    /// <summary>
    /// Splits [0, total) into n ranges, each written by its own thread straight into a
    /// pre-allocated file. Per-part ".posNN" markers record progress, and on full success the
    /// markers are replaced with ".done".
    /// </summary>
    static bool BaixarSegmentado(string url, string dest, long minBytes, long total, int n)
    {
        string fname = Path.GetFileName(dest);
        // parte i cobre [i*seg, min((i+1)*seg, total)). Ultimas partes podem ser vazias (total < n*tam).
        long seg = (total + n - 1) / n;
        // jaTem holds the bytes each part already had when this run started. alvoSeg is each
        // part's target length. contador counts the bytes each thread writes in this run and is
        // read with Interlocked by the monitor loop.
        long[] jaTem = new long[n], alvoSeg = new long[n], contador = new long[n];
        Exception[] erros = new Exception[n];
        ManualResetEvent[] done = new ManualResetEvent[n];
        for (int i = 0; i < n; i++)
        {
            long ini = (long)i * seg;
            alvoSeg[i] = ini >= total ? 0 : Math.Min(seg, total - ini);
        }
        // sem .pos: apaga partes do formato antigo (.pNN) e aproveita um download parcial de conexao unica
        bool migrou = false;
        for (int i = 0; i < n; i++) if (File.Exists(MarkerPos(dest, i))) migrou = true;
        if (!migrou)
        {
            for (int i = 0; i < n; i++) { try { File.Delete(dest + ".p" + i.ToString("D2")); } catch { } }
            long atual = File.Exists(dest) ? new FileInfo(dest).Length : 0;
            // A partial single-connection file holds a contiguous prefix, so each part is credited
            // with its overlap with that prefix.
            if (atual > 0 && atual < total)
            {
                L("  retomando: aproveitando " + GB(atual) + " ja baixados");
                for (int i = 0; i < n; i++)
                {
                    long ini = (long)i * seg;
                    // Example: atual 40 and seg 17 give part 0 17 bytes, part 1 17 bytes, part 2 6
                    // bytes and the rest 0. Parts with 0 get no marker.
                    long pos = Math.Min(Math.Max(atual - ini, 0), alvoSeg[i]);
                    if (pos > 0) SalvarMarkerPos(dest, i, pos);
                }
                migrou = true;
            }
        }
        for (int i = 0; i < n; i++)
        {
            jaTem[i] = LerMarkerPos(dest, i);
            // A value outside 0..target is treated as corrupt and that part restarts at 0.
            if (jaTem[i] < 0 || jaTem[i] > alvoSeg[i]) jaTem[i] = 0;
        }
        // pre-aloca o arquivo inteiro (uma vez) pra partes escreverem direto na posicao certa.
        // Os .pos de todas as partes vem antes: no tamanho inteiro sem .pos o Baixar o daria por pronto.
        if (!File.Exists(dest) || new FileInfo(dest).Length != total)
        {
            for (int i = 0; i < n; i++) SalvarMarkerPos(dest, i, jaTem[i]);
            // OpenOrCreate keeps existing bytes, and SetLength grows or shrinks the file to
            // exactly total.
            using (FileStream fs = new FileStream(dest, FileMode.OpenOrCreate, FileAccess.Write))
                fs.SetLength(total);
            L("  arquivo pre-alocado (" + GB(total) + ")");
        }
        long inicialTotal = 0; bool precisaBaixar = false;
        // When every part already reached its target, no threads start and the code goes straight
        // to verification.
        for (int i = 0; i < n; i++) { inicialTotal += jaTem[i]; if (jaTem[i] < alvoSeg[i]) precisaBaixar = true; }
        if (precisaBaixar)
        {
            DateTime inicio = DateTime.Now;
            for (int i = 0; i < n; i++)
            {
                // Copies the loop index so each delegate uses its own part number rather than the
                // shared loop variable.
                int idx = i;
                done[idx] = new ManualResetEvent(false);
                Thread t = new Thread(delegate()
                {
                    // Any exception is stored per part. The event is always set in finally, so the
                    // monitor loop below can end.
                    try { EscritorParte(url, dest, (long)idx * seg, alvoSeg[idx], jaTem[idx], contador, idx); }
                    catch (Exception ex) { erros[idx] = ex; }
                    finally { done[idx].Set(); }
                });
                // Background threads do not keep the process alive if the main thread exits.
                t.IsBackground = true; t.Start();
            }
            while (true)
            {
                Thread.Sleep(1000);
                bool tudo = true; long bytesAgora = 0;
                // Progress is the starting bytes plus the bytes written this run. The loop exits
                // only after every part's event is set.
                for (int i = 0; i < n; i++) { bytesAgora += jaTem[i] + Interlocked.Read(ref contador[i]); if (!done[i].WaitOne(0)) tudo = false; }
                double segs = Math.Max(0.5, (DateTime.Now - inicio).TotalSeconds);
                // Speed counts only bytes written in this run; the 0.5 s floor above prevents
                // dividing by zero.
                double mbps = (bytesAgora - inicialTotal) / segs / 1048576.0;
                int pct = total > 0 ? (int)(bytesAgora * 100 / total) : 0;
                Console.Write("\r  " + fname + ": " + pct + "%  (" + GB(bytesAgora) + " / " + GB(total) + ")  " + mbps.ToString("0.0") + " MB/s          ");
                if (tudo) break;
            }
            for (int i = 0; i < n; i++) done[i].Close();
            Console.Write("\r" + new string(' ', 110) + "\r");
        }
        for (int i = 0; i < n; i++)
        {
            // One part seeing a non-206 reply is enough to discard the pre-allocated file and all
            // markers, because a single connection cannot use them.
            if (erros[i] != null && erros[i].Message == "SEM_RANGE")
            {
                try { File.Delete(dest); } catch { }
                for (int j = 0; j < n; j++) { try { File.Delete(MarkerPos(dest, j)); } catch { } }
                L("  servidor sem suporte a Range - baixando em conexao unica");
                return BaixarSimples(url, dest, minBytes);
            }
        }
        bool tudoOk = true;
        for (int i = 0; i < n; i++)
        {
            if (erros[i] != null) { tudoOk = false; L("  falha segmento " + i + ": " + erros[i].Message); }
            // A part counts as done only when its marker equals its target. EscritorParte writes
            // that value only after finishing, so unfinished parts keep their markers for the next
            // run.
            if (LerMarkerPos(dest, i) != alvoSeg[i]) tudoOk = false;
        }
        if (!tudoOk) { L("  INCOMPLETO - rode o instalador de novo (retoma)"); return false; }
        long tam = new FileInfo(dest).Length;
        if (tam != total) { L("  TAMANHO INESPERADO: " + GB(tam) + " (esperado " + GB(total) + ")"); return false; }
        // Markers are removed before ".done" is written, matching what Baixar treats as a finished
        // file.
        for (int i = 0; i < n; i++) { try { File.Delete(MarkerPos(dest, i)); } catch { } }
        try { File.WriteAllText(dest + ".done", total.ToString()); } catch { }
        L("  OK: " + GB(tam));
        return true;
    }

    /// <summary>
    /// Each worker opens its own FileStream with FileShare.ReadWrite, so all parts write to the
    /// same file at separate offsets.
    /// </summary>
    static void EscritorParte(string url, string dest, long iniSeg, long tamSeg, long jaTem, long[] contador, int idx)
    {
        // Already-complete parts, including empty ones, just confirm their marker.
        if (jaTem >= tamSeg) { SalvarMarkerPos(dest, idx, tamSeg); return; }
        using (FileStream fs = new FileStream(dest, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            long baixado = jaTem, desdeUltimoSalvoPos = 0;
            fs.Seek(iniSeg + baixado, SeekOrigin.Begin);
            int tent = 0;
            // At most 4 requests per part, each resuming from baixado. The counter also rises
            // after a request that ended early without an error.
            while (tent < 4 && baixado < tamSeg)
            {
                try
                {
                    // The range end is inclusive. Example: iniSeg 34, tamSeg 17 and baixado 5
                    // request bytes 39–50.
                    long ini = iniSeg + baixado, fim = iniSeg + tamSeg - 1;
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 60000; req.ReadWriteTimeout = 600000; req.AllowAutoRedirect = true;
                    req.Proxy = null;
                    req.AddRange(ini, fim);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // A 200 reply means the server ignored the range. The "SEM_RANGE" message
                        // is what BaixarSegmentado checks for.
                        if (resp.StatusCode != HttpStatusCode.PartialContent) throw new Exception("SEM_RANGE");
                        using (Stream stream = resp.GetResponseStream())
                        {
                            byte[] buf = new byte[1048576]; int r;
                            while ((r = stream.Read(buf, 0, buf.Length)) > 0 && baixado < tamSeg)
                            {
                                // Clips any excess so a part never writes into the next part's
                                // range.
                                if (baixado + r > tamSeg) r = (int)(tamSeg - baixado);
                                fs.Write(buf, 0, r);
                                Interlocked.Add(ref contador[idx], r);
                                baixado += r; desdeUltimoSalvoPos += r;
                                // Saves the marker every 64 MiB, and only after a flush, so the
                                // marker never claims bytes that were not handed to the file. An
                                // interruption costs at most about 64 MiB of that part.
                                if (desdeUltimoSalvoPos >= 64 * 1024 * 1024) { fs.Flush(); SalvarMarkerPos(dest, idx, baixado); desdeUltimoSalvoPos = 0; }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any error other than "SEM_RANGE" is retried after flushing what was already
                    // written and waiting 3 s.
                    if (ex.Message == "SEM_RANGE") throw;
                    try { fs.Flush(); } catch { }
                    Thread.Sleep(3000);
                }
                tent++;
            }
            try { fs.Flush(); } catch { }
            // The full target is recorded only on completion. Otherwise the last periodic value
            // stays for the next run.
            if (baixado >= tamSeg) SalvarMarkerPos(dest, idx, tamSeg);
        }
    }

    /// <summary>
    /// Runs pip through the given interpreter and returns its exit code, or -1 if the process
    /// cannot start. The wait for pip has no time limit of its own.
    /// </summary>
    static int Pip(string py, string args)
    {
        // pip PyPI direto + timeout curto: se falhar offline, nao prende o instalador por minutos.
        try
        {
            // -s keeps user site-packages out of the interpreter's path. The caller's args are
            // appended as-is, so they must already be quoted.
            string pipArgs = "-s -m pip install --no-warn-script-location --disable-pip-version-check --timeout 15 --retries 2 " + args;
            ProcessStartInfo si = new ProcessStartInfo(py, pipArgs);
            // Without shell execute and with no redirection, pip's output shares this console.
            si.UseShellExecute = false;
            using (Process p = Process.Start(si))
            {
                p.WaitForExit();
                L("  pip exit code: " + p.ExitCode);
                return p.ExitCode;
            }
        }
        catch (Exception ex) { L("  ERRO pip: " + ex.Message); return -1; }
    }

    // Atualiza o pacote maverick (painel) nas instalações existentes.
    // Tolerante: se não achar nenhuma instalação, só avisa.
    static void AtualizaPainel(string szr)
    {
        InstalaPainelEmbutido(null);
        // The portable install is detected by the panel's script file being present.
        bool achei = File.Exists(Path.Combine(Base, @"ComfyUI_windows_portable\ComfyUI\custom_nodes\ComfyUI-Maverick\web\maverick.js"));
        string novoDir = Path.Combine(Base, NovoDir);
        // The new layout is detected by ComfyUI's main.py. LigaPainelNovo runs only in that case.
        if (File.Exists(Path.Combine(novoDir, @"ComfyUI\main.py"))) { LigaPainelNovo(); achei = true; }
        if (!achei)
        {
            L("AVISO: nenhuma instalacao do ComfyUI encontrada - painel nao atualizado.");
            return;
        }
        L("Painel maverick atualizado nas duas versoes do ComfyUI (se existirem).");
        L("  No navegador: Ctrl+F5 - o cabecalho do painel mostra a versao (v21).");
    }

    // === Qwen3-VL 4B Abliterated BF16 (uncensored) ===
    // Baixa os shards listados no manifesto e junta num unico .safetensors (copia de bytes,
    // sem torch). So apaga as origens quando o arquivo final tem o tamanho esperado.
    static void ConverteVlAbliterado()
    {
        // The shards are downloaded into tempDir. Only this folder is removed after a successful
        // join.
        string tempDir = Path.Combine(Base, VlPasta);
        string destinoFinal = Path.Combine(Base, VlFinal);

        L("");
        L("== Qwen3-VL 4B Abliterated (uncensored) ==");
        L("   baixa so este modelo -> junta os shards -> apaga as origens");

        // The panel refresh runs first, so it still happens when the conversion below is skipped.
        AtualizaPainel(Path.Combine(Base, @"tools\7zr.exe"));

        // Existing final files of at least VlMinimo bytes are accepted without further checks.
        if (File.Exists(destinoFinal) && new FileInfo(destinoFinal).Length >= VlMinimo)
        {
            L("JA CONVERTIDO: " + destinoFinal);
            L("   " + GB(new FileInfo(destinoFinal).Length) + " - nada a fazer.");
            L("   O painel maverick mostra esse arquivo como 'no disco'.");
            return;
        }

        List<string> linhas;
        try { linhas = BaixarTextoServidor(); }
        catch (Exception ex) { L("ERRO: nao consegui ler o manifesto: " + ex.Message); return; }
        if (linhas == null) { L("ERRO: nao consegui ler o manifesto."); return; }

        // caminho|url|tamanho -- so as linhas do repo abliterated
        List<string> abl = new List<string>();
        foreach (string lraw in linhas)
        {
            // Each manifest line is expected as path|url|size. Blank lines, "#" comments and lines
            // with fewer than three fields are skipped.
            string l = (lraw ?? "").Trim();
            if (l.Length == 0 || l.StartsWith("#")) continue;
            if (l.Split('|').Length < 3) continue;
            string r = l.Split('|')[0].Trim().Replace('/', '\\');
            // A line must pass both the text prefix and the full-path containment check, so a path
            // using ".." to leave the model folder is dropped.
            if (r.StartsWith(@"models\text_encoders\Qwen3-VL-4B-Instruct-abliterated\")
                && DentroDaPasta(Path.Combine(Base, @"models\text_encoders\Qwen3-VL-4B-Instruct-abliterated"), Path.Combine(Base, r)))
                abl.Add(l);
        }
        if (abl.Count == 0) { L("ERRO: nenhuma linha do abliterated no manifesto."); return; }

        long totalBytes = 0;
        foreach (string l in abl)
        {
            string[] p = l.Split('|');
            // An unparsable size becomes 0.
            long tam = 0; try { tam = long.Parse(p[2].Trim()); } catch { }
            string arq = Path.Combine(Base, p[0].Trim());
            // Counts only files that are missing or shorter than the manifest size.
            if (!File.Exists(arq) || new FileInfo(arq).Length < tam) totalBytes += tam;
        }
        long livreGB = EspacoLivreGB(destinoFinal);
        L("   arquivos: " + abl.Count + " | a baixar: " + GB(totalBytes)
            + " | livre no disco: " + (livreGB == long.MaxValue ? "?" : livreGB + " GB"));
        // long.MaxValue means free space is unknown, and the warning is skipped. Free gigabytes
        // are converted to bytes and compared against the download plus the final file size.
        if (livreGB != long.MaxValue && livreGB * 1024L * 1024L * 1024L < totalBytes + VlMinimo)
        {
            L("### AVISO: espaco apertado. A juncao grava um arquivo novo de " + GB(VlMinimo));
            L("###        ANTES de apagar as origens - precisa de download + 9 GB livres.");
        }

        Directory.CreateDirectory(tempDir);
        int falhas = 0;
        for (int i = 0; i < abl.Count; i++)
        {
            string l = abl[i];
            string[] p = l.Split('|');
            long tam = 0; try { tam = long.Parse(p[2].Trim()); } catch { }
            string arq = Path.Combine(Base, p[0].Trim());
            L("[" + (i + 1) + "/" + abl.Count + "] " + Path.GetFileName(arq));
            // A download failure and a file that is still short are both counted, and any failure
            // stops the run before joining.
            if (!Baixar(p[1].Trim(), arq, tam)) { falhas++; L("  FALHOU o download"); }
            else if (!File.Exists(arq) || new FileInfo(arq).Length < tam) { falhas++; L("  FALHOU: tamanho menor que o esperado"); }
        }
        if (falhas > 0)
        {
            L("ERRO: " + falhas + " arquivo(s) com problema. Rode o atalho de novo (retoma).");
            L("      Nada foi apagado.");
            return;
        }

        L("");
        L("Juntando os shards num arquivo unico (copia de bytes, sem torch)...");
        try { JuntaVlSafetensors(tempDir, destinoFinal); }
        catch (Exception ex)
        {
            L("ERRO na juncao: " + ex.Message);
            L("      Nada foi apagado - o .parcial e' descartado.");
            return;
        }

        long tamFinal = new FileInfo(destinoFinal).Length;
        L("CONVERTIDO: " + destinoFinal + "  (" + GB(tamFinal) + ")");

        // So apaga as origens depois de confirmar que o arquivo final veio inteiro
        if (tamFinal < VlMinimo)
        {
            L("### ATENCAO: saiu menor que o esperado (" + GB(VlMinimo) + ").");
            L("###          As origens foram MANTIDAS. Nao use o arquivo assim.");
            return;
        }
        long liberados = 0;
        // Sizes are summed before each delete so the freed total counts only files actually
        // removed. Directory.Delete then removes whatever remains.
        foreach (string arq in Directory.GetFiles(tempDir))
        {
            try { long t = new FileInfo(arq).Length; File.Delete(arq); liberados += t; }
            catch (Exception ex) { L("  nao consegui apagar " + Path.GetFileName(arq) + ": " + ex.Message); }
        }
        try { Directory.Delete(tempDir, true); } catch { }
        L("ORIGENS APAGADAS: " + GB(liberados) + " liberados. So ficou o arquivo convertido.");
        L("No ComfyUI: CLIPLoader com type = krea2 -> qwen3vl_4b_instruct_abliterated_bf16.safetensors");
    }

    // True quando o caminho (ja resolvido, sem '..') fica dentro da pasta indicada
    private static bool DentroDaPasta(string pasta, string caminho)
    {
        // Example: pasta C:\A\M and caminho C:\A\M\..\X resolve to C:\A\X, which lacks the prefix,
        // so the result is false. The added separator stops C:\A\M2 matching C:\A\M. Comparison
        // ignores case, and a path that cannot be resolved returns false.
        try
        {
            string b = Path.GetFullPath(pasta).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string c = Path.GetFullPath(caminho);
            return c.StartsWith(b, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Reads a safetensors header: an 8-byte length followed by that many bytes of UTF-8 JSON, with
    /// the tensor data right after.
    /// </summary>
    static Dictionary<string, object> LeCabecalhoSt(string arquivo, out long inicio)
    {
        inicio = 0;
        using (FileStream f = File.OpenRead(arquivo))
        {
            byte[] t = new byte[8];
            if (f.Read(t, 0, 8) != 8) throw new Exception("cabecalho curto: " + Path.GetFileName(arquivo));
            // BitConverter uses the machine's byte order, which matches the format's little-endian
            // length on little-endian hardware.
            long hlen = BitConverter.ToInt64(t, 0);
            // Accepts lengths from 2 bytes up to 64 MiB. Anything else is treated as a bad file
            // rather than allocated.
            if (hlen <= 1 || hlen > 64L * 1024 * 1024) throw new Exception("cabecalho invalido em " + Path.GetFileName(arquivo));
            byte[] cab = new byte[hlen];
            int got = 0;
            // Loops because a single Read may return fewer bytes than requested.
            while (got < hlen)
            {
                int n = f.Read(cab, got, (int)hlen - got);
                if (n <= 0) throw new Exception("cabecalho truncado: " + Path.GetFileName(arquivo));
                got += n;
            }
            // Offset where tensor data begins. Example: hlen 1000 gives 1008.
            inicio = 8 + hlen;
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raises the serializer's default length limit so large headers deserialize.
            js.MaxJsonLength = int.MaxValue;
            // The header's top level is a JSON object, so the result casts to a dictionary keyed
            // by tensor name.
            return (Dictionary<string, object>)js.DeserializeObject(Encoding.UTF8.GetString(cab));
        }
    }

}
