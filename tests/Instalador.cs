/*
 * Gives tests reflective access to the installer's static members. NovaBase points Base and the
 * log at a fresh temp folder and clears both mode flags, so each test calls it first.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Alcanca os membros privados e estaticos do instalador por reflexao.
static class Instalador
{
    public static readonly Type Tipo = Assembly.Load("NortaBexComfyInstaller").GetType("NortaBexComfyInstaller", true);
    const BindingFlags Estatico = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    public static object Chama(string nome, params object[] args)
    {
        // Overloads are told apart only by argument count, and Single throws when no method, or
        // more than one, matches.
        MethodInfo m = Tipo.GetMethods(Estatico).Single(x => x.Name == nome && x.GetParameters().Length == args.Length);
        // This unwraps the reflection wrapper so tests see the installer's own exception, which
        // exact-type assertions depend on.
        try { return m.Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static void Define(string campo, object valor) { Tipo.GetField(campo, Estatico).SetValue(null, valor); }
    public static object Le(string campo) { return Tipo.GetField(campo, Estatico).GetValue(null); }

    // Base numa pasta temporaria nova; devolve a Base.
    public static string NovaBase()
    {
        string b = Path.Combine(Path.GetTempPath(), "nbx-" + Guid.NewGuid().ToString("N"), "inst");
        Directory.CreateDirectory(b);
        Define("Base", b);
        Define("LogFile", Path.Combine(b, "instalacao.log"));
        Define("ModoTudo", false);
        Define("ModoVl", false);
        return b;
    }
}
