/*
 * Unit tests drive installer steps that need no download server. Each one starts from NovaBase's
 * fresh folder and calls private methods through Instalador.Chama. EscreveShard and Bytes build
 * safetensors shards with recognisable payloads, so the merge test can check both the header and
 * where every byte lands. The other tests cover patching that can run twice, rejecting broken
 * zips, classifying paths, YAML output, alias copying, keeping a saved token, and updating older
 * copies of the installer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// Passos do instalador que trabalham so com os nomes que ele mesmo monta (sem servidor).
public class PassosTests
{
    /// <summary>
    /// Counts occurrences by how much the text shrinks when they are removed. For example, "abab"
    /// loses 4 chars when "ab" is removed, and 4 / 2 = 2.
    /// </summary>
    static int Conta(string texto, string trecho) { return (texto.Length - texto.Replace(trecho, "").Length) / trecho.Length; }

    // shard safetensors: 8 bytes de tamanho, cabecalho JSON e os dados na ordem dada
    static void EscreveShard(string arq, params object[] tensores)
    {
        var cab = new List<string>(); var dados = new MemoryStream();
        // Tensors arrive as flat groups of four: name, dtype, shape as JSON text, and bytes.
        // Offsets are relative to the data section and run back to back, so 8 then 12 bytes give
        // [0,8] and [8,20].
        for (int i = 0; i < tensores.Length; i += 4)
        {
            byte[] b = (byte[])tensores[i + 3];
            cab.Add("\"" + tensores[i] + "\":{\"dtype\":\"" + tensores[i + 1] + "\",\"shape\":" + tensores[i + 2]
                + ",\"data_offsets\":[" + dados.Length + "," + (dados.Length + b.Length) + "]}");
            dados.Write(b, 0, b.Length);
        }
        byte[] h = Encoding.UTF8.GetBytes("{" + string.Join(",", cab) + "}");
        using (var f = File.Create(arq))
        {
            // The 8-byte prefix holds the header's UTF-8 byte length, not its character count.
            f.Write(BitConverter.GetBytes((long)h.Length), 0, 8); f.Write(h, 0, h.Length); dados.WriteTo(f);
        }
    }

    /// <summary>
    /// Byte i is (i*7 + semente) truncated to a byte, so buffers with different seeds differ and a
    /// tensor copied to the wrong place fails the comparison.
    /// </summary>
    static byte[] Bytes(int n, int semente) { return Enumerable.Range(0, n).Select(i => (byte)(i * 7 + semente)).ToArray(); }

    [Fact]
    public void JuntaVlSafetensors_juntaOsShardsNumArquivoSo()
    {
        string b = Instalador.NovaBase(), pasta = Path.Combine(b, "vl"), destino = Path.Combine(b, "final.safetensors");
        Directory.CreateDirectory(pasta);
        // Each size matches dtype times shape: F32 [2] is 8 bytes, BF16 [2,3] is 12, BF16 [2,2] is
        // 8, and F32 [4] is 16.
        byte[] mlp = Bytes(12, 1), visual = Bytes(8, 2), lm = Bytes(16, 3), emb = Bytes(8, 4);
        // The shards hold tensors out of name order, so the test also checks that the merge
        // reorders them.
        EscreveShard(Path.Combine(pasta, "s1.safetensors"), "model.visual.proj.weight", "F32", "[2]", visual,
            "model.language_model.layers.0.mlp.weight", "BF16", "[2,3]", mlp);
        EscreveShard(Path.Combine(pasta, "s2.safetensors"), "model.language_model.embed_tokens.weight", "BF16", "[2,2]", emb,
            "lm_head.weight", "F32", "[4]", lm);
        File.WriteAllText(Path.Combine(pasta, "model.safetensors.index.json"), "{\"metadata\":{},\"weight_map\":{"
            + "\"model.visual.proj.weight\":\"s1.safetensors\",\"model.language_model.layers.0.mlp.weight\":\"s1.safetensors\","
            + "\"model.language_model.embed_tokens.weight\":\"s2.safetensors\",\"lm_head.weight\":\"s2.safetensors\"}}");

        Instalador.Chama("JuntaVlSafetensors", pasta, destino);

        byte[] tudo = File.ReadAllBytes(destino);
        long hlen = BitConverter.ToInt64(tudo, 0);
        // The data section must start on an 8-byte boundary, so the header must be padded until 8
        // + hlen is a multiple of 8.
        Assert.Equal(0, (8 + hlen) % 8);
        var cab = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(tudo, 8, (int)hlen));
        Assert.Equal("pt", ((Dictionary<string, object>)cab["__metadata__"])["format"]);
        // Expected entries are in sorted name order, with the model.language_model. prefix
        // shortened to model. The offsets are checked back to back in this order, so the merged
        // data must follow the same order.
        var esperado = new[] {
            Tuple.Create("lm_head.weight", "F32", "4", lm), Tuple.Create("model.embed_tokens.weight", "BF16", "2,2", emb),
            Tuple.Create("model.layers.0.mlp.weight", "BF16", "2,3", mlp), Tuple.Create("model.visual.proj.weight", "F32", "2", visual) };
        // The extra entry is __metadata__.
        Assert.Equal(esperado.Length + 1, cab.Count);
        long fim = 0;
        foreach (var t in esperado)
        {
            var info = (Dictionary<string, object>)cab[t.Item1];
            Assert.Equal(t.Item2, info["dtype"]);
            Assert.Equal(t.Item3, string.Join(",", (object[])info["shape"]));
            var offs = ((object[])info["data_offsets"]).Select(Convert.ToInt64).ToArray();
            // Each tensor must start where the previous one ended. Here that gives [0,16],
            // [16,24], [24,36] and [36,44].
            Assert.Equal(new[] { fim, fim + t.Item4.Length }, offs);
            Assert.Equal(t.Item4, tudo.Skip((int)(8 + hlen + offs[0])).Take(t.Item4.Length).ToArray());
            fim = offs[1];
        }
        // No trailing bytes are allowed: the file must end at 8 + hlen + 44.
        Assert.Equal(8 + hlen + fim, tudo.Length);
        // A finished merge leaves no .parcial work file behind.
        Assert.False(File.Exists(destino + ".parcial"));
    }

    [Fact]
    public void JuntaVlSafetensors_indiceComTensorAusenteFalhaSemTocarNoDestino()
    {
        string b = Instalador.NovaBase(), pasta = Path.Combine(b, "vl"), destino = Path.Combine(b, "final.safetensors");
        Directory.CreateDirectory(pasta);
        // The index below maps model.norm.weight to s1, but s1 does not store that tensor.
        EscreveShard(Path.Combine(pasta, "s1.safetensors"), "lm_head.weight", "F32", "[2]", Bytes(8, 1));
        File.WriteAllText(Path.Combine(pasta, "model.safetensors.index.json"),
            "{\"weight_map\":{\"lm_head.weight\":\"s1.safetensors\",\"model.norm.weight\":\"s1.safetensors\"}}");
        // The assertions below require this old content to survive the failed merge and the
        // .parcial file to be removed.
        File.WriteAllText(destino, "antigo");

        // Assert.Throws matches the exact type, so the failure must surface as a plain Exception.
        Assert.Throws<Exception>(() => Instalador.Chama("JuntaVlSafetensors", pasta, destino));

        Assert.False(File.Exists(destino + ".parcial"));
        Assert.Equal("antigo", File.ReadAllText(destino));
    }

    [Fact]
    public void PipReqFiltrado_tiraOsPacotesDoAmbienteEAcrescentaOsExtras()
    {
        string b = Instalador.NovaBase(), req = Path.Combine(b, "requirements.txt");
        // Comments, blank lines and packages the environment already has are dropped, even with
        // extras, version specs, markers or different letter case. einops keeps its spec, scipy
        // loses its leading spaces, and the extra kornia is appended last.
        File.WriteAllLines(req, new[] { "# dependencias", "", "torch==2.1", "opencv-python[contrib]>=4.8", "Pillow",
            "numpy ; python_version>\"3\"", "einops>=0.6", "  scipy", "Transformers" });

        // um python que so anota os argumentos do pip
        string py = Path.Combine(b, "python.exe");
        // The fake interpreter is a shell script that writes its arguments to python.exe.args, so
        // the test can read the pip command line.
        File.WriteAllText(py, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        System.Diagnostics.Process.Start("chmod", "+x " + py).WaitForExit();
        // The "pack" argument gives the generated list its name, _req_pack.txt.
        Assert.True((bool)Instalador.Chama("PipReqFiltrado", py, req, "pack", "kornia"));

        Assert.Equal(new[] { "einops>=0.6", "scipy", "kornia" }, File.ReadAllLines(Path.Combine(b, @"tools\_req_pack.txt")));
        string pip = File.ReadAllText(py + ".args");
        // The call must pass -s, go through pip install, and carry no --trusted-host flag.
        Assert.StartsWith("-s -m pip install ", pip);
        Assert.DoesNotContain("--trusted-host", pip);
    }

    [Fact]
    public void AplicarPatches_aplicaCadaBlocoUmaVezSo()
    {
        string b = Instalador.NovaBase(), raiz = Path.Combine(b, @"ComfyUI_windows_portable\ComfyUI\");
        // Each stub holds just the code text the patches look for. The sd.py stub uses CRLF line
        // endings on purpose.
        var arquivos = new Dictionary<string, string> {
            { @"comfy\memory_management.py", "def read_tensor_file_slice_into(tensor, destination, stream=None, destination2=None):\n    return True\n" },
            { @"comfy\utils.py", "def load_torch_file(ckpt, safe_load=False, device=None, return_metadata=False):\n    return {}\n" },
            { "cuda_malloc.py", "import os\n" },
            { @"comfy\ldm\minimax\vae.py", "class V:\n    def _normalize_pixels(self, x):\n        return x.add(1.0).mul_(0.5).sub_(self.pixel_mean.to(x)).div_(self.pixel_std.to(x))\n\n" },
            { @"comfy\sd.py", "if h3:\r\n                # decode finalizes straight to [0, 1] while streaming chunks out\r\n                self.process_output = lambda image: image\r\n" } };
        // raiz ends with a backslash, so each key is appended by plain concatenation.
        foreach (var a in arquivos) File.WriteAllText(raiz + a.Key, a.Value);

        Instalador.Chama("AplicarPatches", "ComfyUI_windows_portable", "");

        // Every patch marker must appear exactly once after the first run.
        Assert.Equal(1, Conta(File.ReadAllText(raiz + @"comfy\memory_management.py"), "NortaBex patch aimdo v1"));
        Assert.Equal(1, Conta(File.ReadAllText(raiz + @"comfy\utils.py"), "NortaBex patch safetensors v1"));
        Assert.Equal(1, Conta(File.ReadAllText(raiz + "cuda_malloc.py"), "NortaBex patch cuda_malloc v3"));
        string vae = File.ReadAllText(raiz + @"comfy\ldm\minimax\vae.py"), sd = File.ReadAllText(raiz + @"comfy\sd.py");
        Assert.Equal(1, Conta(vae, "NortaBex v3.75"));
        // The old normalisation chain in the vae stub must be gone, not merely commented next to
        // the new code.
        Assert.DoesNotContain("x.add(1.0)", vae);
        Assert.Equal(1, Conta(sd, "self.process_input = lambda image: image"));
        // Every newline in sd.py must still be CRLF, so patching must keep the file's line
        // endings.
        Assert.Equal(Conta(sd, "\n"), Conta(sd, "\r\n"));

        // A second run must leave every file byte-for-byte identical, which is what keeps each
        // marker count at one.
        var antes = arquivos.Keys.Select(k => File.ReadAllBytes(raiz + k)).ToList();
        Instalador.Chama("AplicarPatches", "ComfyUI_windows_portable", "");
        Assert.Equal(antes, arquivos.Keys.Select(k => File.ReadAllBytes(raiz + k)).ToList());
    }

    [Fact]
    public void EhModelo_separaModelosDoResto()
    {
        string b = Instalador.NovaBase();
        // Files under models, whether at the base or inside the portable tree, count as models,
        // and so do safetensors in tools. A zip in tools, a root file and a folder only starting
        // with "models" do not count.
        foreach (string m in new[] { @"models\loras\a.safetensors", @"ComfyUI_windows_portable\ComfyUI\models\vae\v.pt", @"tools\x.safetensors" })
            Assert.True((bool)Instalador.Chama("EhModelo", Path.Combine(b, m)), m);
        foreach (string n in new[] { @"tools\kj.zip", "workflow.json", @"models2\x" })
            Assert.False((bool)Instalador.Chama("EhModelo", Path.Combine(b, n)), n);
    }

    [Fact]
    public void ZipCompleto_eInstalarNodeZip_descartamZipCortadoOuFalso()
    {
        string b = Instalador.NovaBase(), zip = Path.Combine(b, @"tools\pack.zip");
        // 4000 repeated characters compress well, so the archive is small. Cutting it in half
        // drops the central directory at the end of the zip, and ZipCompleto must detect that.
        using (var za = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            using (var w = new StreamWriter(za.CreateEntry("Pack/__init__.py").Open())) w.Write(new string('#', 4000));
        Assert.True((bool)Instalador.Chama("ZipCompleto", zip));
        byte[] inteiro = File.ReadAllBytes(zip);
        File.WriteAllBytes(zip, inteiro.Take(inteiro.Length / 2).ToArray());
        Assert.False((bool)Instalador.Chama("ZipCompleto", zip));

        string falso = Path.Combine(b, @"tools\falso.zip");
        File.WriteAllText(falso, "<html>nao e zip</html>");
        // The marker beside the fake zip must be deleted together with the zip.
        File.WriteAllText(falso + ".done", "22");
        Instalador.Chama("InstalarNodeZip", Path.Combine(b, "python.exe"), Path.Combine(b, @"tools\7zr.exe"), falso, "Falso", true);
        Assert.False(File.Exists(falso));
        Assert.False(File.Exists(falso + ".done"));
    }

    [Fact]
    public void YamlModelos_comAPastaDa038DaDuasSecoes()
    {
        string b = Instalador.NovaBase();
        // Both sections point at models folders with forward slashes: first the base's models
        // folder, then the folder passed in.
        string yaml = (string)Instalador.Chama("YamlModelos", Path.Combine(b, @"ComfyUI_windows_portable\ComfyUI\models\"));
        // Lines are split on CRLF, so the YAML must use Windows line endings.
        string[] linhas = yaml.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "comfyui:", "comfyui_038:" }, linhas.Where(l => !l.StartsWith(" ")).ToArray());
        // 15 is the length of the four-space indent plus "base_path: ".
        var bases = linhas.Where(l => l.StartsWith("    base_path: ")).Select(l => l.Substring(15)).ToArray();
        Assert.Equal(new[] { b + "/models/", b + "/ComfyUI_windows_portable/ComfyUI/models/" }, bases);
    }

    [Fact]
    public void AliasLocal_copiaMantemOuSubstitui()
    {
        string b = Instalador.NovaBase(), origem = @"models\loras\a.safetensors", alias = @"models\loras\b.safetensors";
        File.WriteAllText(Path.Combine(b, origem), "0123456789");
        // Paths are relative to Base. With no alias present yet, the source is copied to the
        // alias.
        Instalador.Chama("AliasLocal", origem, alias);
        Assert.Equal("0123456789", File.ReadAllText(Path.Combine(b, alias)));

        File.WriteAllText(Path.Combine(b, alias), "abc");
        // An existing alias is kept by default. The true argument in the next call forces it to be
        // replaced.
        Instalador.Chama("AliasLocal", origem, alias);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(b, alias)));
        Instalador.Chama("AliasLocal", origem, alias, true);
        Assert.Equal("0123456789", File.ReadAllText(Path.Combine(b, alias)));
    }

    [Fact]
    public void BaixarTokenGfn_mantemOTokenGravadoENaoGravaNadaSeFalhar()
    {
        string b = Instalador.NovaBase(), tok = Path.Combine(b, @"cloudflared\token");
        // A saved token must be left exactly as written, trailing newline included.
        File.WriteAllText(tok, "eyJtoken-gravado\n");
        Instalador.Chama("BaixarTokenGfn", tok);
        Assert.Equal("eyJtoken-gravado\n", File.ReadAllText(tok));

        File.Delete(tok);
        // When no token can be obtained, no file may be created.
        Instalador.Chama("BaixarTokenGfn", tok);
        Assert.False(File.Exists(tok));
    }

    [Fact]
    public void autoCorrigirCopiasAntigas_atualizaSoCopiaDeVersaoMenor()
    {
        Instalador.NovaBase();
        string me = Instalador.Tipo.Assembly.Location, dir = Path.GetDirectoryName(me);
        // Both copies sit beside the installer assembly. The version compare must be numeric per
        // part: 3.99 is older than 3.200, even though "99" sorts after "200" as text.
        string velha = Path.Combine(dir, "NortaBex-ComfyUI-Instalar-v3.99.exe"), nova = Path.Combine(dir, "NortaBex-ComfyUI-Instalar-v3.200.exe");
        File.WriteAllText(velha, "v3.99"); File.WriteAllText(nova, "v3.200");
        try
        {
            Instalador.Chama("autoCorrigirCopiasAntigas");
            // Only the older copy is overwritten, with the running assembly's bytes.
            Assert.Equal(File.ReadAllBytes(me), File.ReadAllBytes(velha));
            Assert.Equal("v3.200", File.ReadAllText(nova));
        }
        finally { File.Delete(velha); File.Delete(nova); }
    }

    [Fact]
    public void PainelEmbutido_trazOsArquivosQueOInstaladorConfere()
    {
        // GetManifestResourceStream returns null for an unknown resource name, and the ZipArchive
        // constructor then throws, failing the test.
        using (var s = Instalador.Tipo.Assembly.GetManifestResourceStream("maverick_ns.zip"))
        using (var za = new ZipArchive(s, ZipArchiveMode.Read))
        {
            var nomes = za.Entries.Select(e => e.FullName).ToList();
            foreach (string n in new[] { "ComfyUI-Maverick/__init__.py", "ComfyUI-Maverick/maverick.py", "ComfyUI-Maverick/web/maverick.js" })
                Assert.Contains(n, nomes);
        }
    }
}
