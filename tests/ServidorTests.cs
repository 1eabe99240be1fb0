/*
 * Integration tests run the installer's download paths against a stub server that serves the
 * scratch folder. One host answers Range requests and the other does not. A 60 MB file of seeded
 * random bytes is written once, reused, and compared by SHA-256 after each download. Instala runs
 * the whole installer with an empty python placeholder and with data and config folders redirected
 * to temp. Dispose then deletes the temp parent around each test's Base.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

// Trabalhos que passam pelo servidor de downloads: rode stubs/serve antes (ver README).
public class ServidorTests : IDisposable
{
    /// <summary>
    /// Goes four levels up from the test output folder to stubs/scratch, the folder the server
    /// serves.
    /// </summary>
    static readonly string Rascunho = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/scratch"));
    /// <summary>
    /// The second host ignores Range, which forces the single-connection fallback.
    /// </summary>
    const string ComRange = "https://downloads.example/teste/", SemRange = "https://files.example/teste-sem-range/";
    /// <summary>
    /// 60 * 1024 * 1024 = 62,914,560 bytes.
    /// </summary>
    const int Grande = 60 * 1024 * 1024;

    // arquivo de 60 MB na pasta servida (escrito uma vez)
    static string ArquivoGrande()
    {
        string arq = Path.Combine(Rascunho, "grande.bin");
        // The file is rewritten only when it is missing or the wrong size. The fixed seed keeps
        // its content identical across runs.
        if (!File.Exists(arq) || new FileInfo(arq).Length != Grande)
        {
            byte[] dados = new byte[Grande];
            new Random(42).NextBytes(dados);
            File.WriteAllBytes(arq, dados);
        }
        return arq;
    }

    // os downloads grandes nao ficam no /tmp
    public void Dispose() { Directory.Delete(Path.GetDirectoryName((string)Instalador.Le("Base")), true); }

    static string Hash(string arq) { using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(File.ReadAllBytes(arq))); }
    static string Log(string b) { return File.ReadAllText(Path.Combine(b, "instalacao.log")); }

    static string Instala(bool tudo)
    {
        string b = Instalador.NovaBase();
        // ModoTudo decides whether model files are downloaded, as the two tests below check.
        Instalador.Define("ModoTudo", tudo);
        // ffmpeg vai para a LocalApplicationData: longe da pasta do usuario
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "nbx-dados-" + Guid.NewGuid().ToString("N")));
        // com um python.exe no portable a instalacao passa pelo pip; a config do pip do usuario fica num temporario
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "nbx-config-" + Guid.NewGuid().ToString("N")));
        // An empty python.exe in the portable tree is enough for the log to report that Python was
        // found.
        string py = Path.Combine(b, "ComfyUI_windows_portable", @"python_embeded\python.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(py));
        File.WriteAllText(py, "");
        Instalador.Chama("Run");
        Assert.Contains("Python encontrado", Log(b));
        Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "pip")));
        // Nothing may be created beside Base in its parent folder.
        Assert.Equal(new[] { b }, Directory.GetFileSystemEntries(Path.GetDirectoryName(b)));
        foreach (string f in new[] { "workflow.json", "viggle-workflow.json" })
            Assert.True(File.Exists(Path.Combine(b, f + ".done")), f);
        // The last log line must report exactly one failure.
        Assert.Contains("==== FIM - INSTALACAO INCOMPLETA (1 falha(s))", File.ReadAllLines(Path.Combine(b, "instalacao.log")).Last());
        return b;
    }

    [Fact]
    public void InstalacaoPadrao_baixaTudoMenosOsModelos()
    {
        string b = Instala(false);
        // In default mode one model is counted as skipped and its file stays absent.
        Assert.Contains("modelos: 1 NAO serao baixados", Log(b));
        Assert.False(File.Exists(Path.Combine(b, @"models\loras\exemplo-lora.safetensors")));
    }

    [Fact]
    public void InstalacaoCompleta_baixaTambemOsModelos()
    {
        string b = Instala(true);
        Assert.True(File.Exists(Path.Combine(b, @"models\loras\exemplo-lora.safetensors.done")));
    }

    [Fact]
    public void Baixar_arquivoGrandeEmSeisConexoes()
    {
        string b = Instalador.NovaBase(), origem = ArquivoGrande(), dest = Path.Combine(b, "grande.bin");
        // On the Range host the 60 MB file goes over six connections, and no grande.bin.pos* files
        // may remain afterwards.
        Assert.True((bool)Instalador.Chama("Baixar", ComRange + "grande.bin", dest, 1L));
        Assert.Contains("6 conexoes paralelas", Log(b));
        Assert.Equal(Hash(origem), Hash(dest));
        Assert.True(File.Exists(dest + ".done"));
        Assert.Empty(Directory.GetFiles(b, "grande.bin.pos*"));
    }

    [Fact]
    public void Baixar_retomaSegmentadoInterrompidoAntesDoPrimeiroMarcador()
    {
        // a primeira tentativa pre-aloca o arquivo inteiro e nenhuma parte chega a baixar nada
        string b = Instalador.NovaBase(), origem = ArquivoGrande(), dest = Path.Combine(b, "grande.bin");
        // Every part fails on the missing URL after the destination has already been grown to the
        // full 60 MB.
        Assert.False((bool)Instalador.Chama("BaixarSegmentado", ComRange + "nao-existe.bin", dest, 1L, (long)Grande, 6));
        Assert.Equal(Grande, new FileInfo(dest).Length);
        // sem o tamanho do servidor o arquivo pre-alocado nao passa por pronto
        Assert.False((bool)Instalador.Chama("Baixar", ComRange + "nao-existe.bin", dest, 1L));

        // A full-size file is not taken as finished: it must be downloaded again and match the
        // source.
        Assert.True((bool)Instalador.Chama("Baixar", ComRange + "grande.bin", dest, 1L));
        Assert.Equal(Hash(origem), Hash(dest));
    }

    [Fact]
    public void Baixar_retomaOParcialDeConexaoUnica()
    {
        string b = Instalador.NovaBase(), origem = ArquivoGrande(), dest = Path.Combine(b, "grande.bin");
        // The first 25 MB of the source are already at the destination, and the full 60 MB is
        // passed as the expected size.
        File.WriteAllBytes(dest, File.ReadAllBytes(origem).Take(25 * 1024 * 1024).ToArray());
        Assert.True((bool)Instalador.Chama("Baixar", ComRange + "grande.bin", dest, (long)Grande));
        Assert.Contains("retomando: aproveitando", Log(b));
        Assert.Equal(Hash(origem), Hash(dest));
    }

    [Fact]
    public void Baixar_servidorSemRangeCaiParaConexaoUnica()
    {
        string b = Instalador.NovaBase(), origem = ArquivoGrande(), dest = Path.Combine(b, "grande.bin");
        Assert.True((bool)Instalador.Chama("Baixar", SemRange + "grande.bin", dest, 1L));
        Assert.Contains("servidor sem suporte a Range", Log(b));
        Assert.Equal(Hash(origem), Hash(dest));
    }

    [Fact]
    public void Baixar_retomaArquivoPequenoNumaConexao()
    {
        string b = Instalador.NovaBase(), origem = Path.Combine(Rascunho, "pequeno.txt"), dest = Path.Combine(b, "pequeno.txt");
        // Writes 0; through 299;, which comes to 1090 bytes (20 + 270 + 800). The first 500 of
        // those bytes are then placed at the destination.
        File.WriteAllText(origem, string.Concat(Enumerable.Range(0, 300).Select(i => i + ";")));
        File.WriteAllBytes(dest, File.ReadAllBytes(origem).Take(500).ToArray());
        Assert.True((bool)Instalador.Chama("Baixar", ComRange + "pequeno.txt", dest, new FileInfo(origem).Length));
        Assert.Contains("continuando download", Log(b));
        Assert.Equal(Hash(origem), Hash(dest));
    }

    [Fact]
    public void Baixar_zipFalsoE404DevolvemFalse()
    {
        string b = Instalador.NovaBase(), dest = Path.Combine(b, "falso.zip");
        File.WriteAllText(Path.Combine(Rascunho, "falso.zip"), "<html>nao e zip</html>");
        // The HTML body fails the zip check twice, the second time after a fresh download. Both
        // the file and its marker must then be gone.
        Assert.False((bool)Instalador.Chama("Baixar", ComRange + "falso.zip", dest, 1L));
        Assert.Contains("ZIP INCOMPLETO (", Log(b));
        Assert.Contains("ZIP INCOMPLETO mesmo depois de baixar de novo", Log(b));
        Assert.False(File.Exists(dest));
        Assert.False(File.Exists(dest + ".done"));

        // A 404 must also return false.
        Assert.False((bool)Instalador.Chama("Baixar", ComRange + "nao-existe.bin", Path.Combine(b, "nao-existe.bin"), 1L));
    }
}
