/*
 * Builds the working folder the plug-in reads and loads sample requests. Prepara makes a temp
 * folder with a unique name and copies the two data files from the test output folder. It writes
 * integrador_nfse.xml with one prestador (cnpj, chave senha-ipm, then the given options) and makes
 * that folder the process's current folder, which is why parallel tests are turned off. Carrega
 * deserializes a sample request from the output folder.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in reads integrador_nfse.xml and its data files from the current folder: each test gets a new one.
static class Pasta
{
    public const string Cnpj = "11222333000181";

    public static void Prepara(string opcoes = "")
    {
        string dir = Path.Combine(Path.GetTempPath(), "ipm_teste_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string arquivo in new[] { "municipios_ipm_atendenet.txt", "CodBacenPaises.txt" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, arquivo), Path.Combine(dir, arquivo));
        File.WriteAllText(Path.Combine(dir, "integrador_nfse.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><integrador><prestador><cnpj>" + Cnpj +
            "</cnpj><chave>senha-ipm</chave>" + opcoes + "</prestador></integrador>");
        Directory.SetCurrentDirectory(dir);
    }

    public static T Carrega<T>(string arquivo)
    {
        using StreamReader sr = new StreamReader(Path.Combine(AppContext.BaseDirectory, arquivo));
        return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
    }
}
