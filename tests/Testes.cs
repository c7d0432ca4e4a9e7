using System.IO;
using Fennetix.Instalador;
using Xunit;

public class Testes
{
    [Fact]
    public void Opcoes_LeAsDuasFormasERepassar()
    {
        Opcoes a = Opcoes.Ler(new[] { "--desinstalar", "--auto", "--pasta", "/x/FENNETIX", "--site", "http://127.0.0.1:1/" });
        Opcoes b = Opcoes.Ler(new[] { "-Desinstalar", "-Auto", "-Pasta", "/x/FENNETIX", "-SemAtalho" });
        Assert.True(a.Desinstalar && a.Auto && b.Desinstalar && b.Auto && b.SemAtalho && !a.SemAtalho);
        Assert.Equal("/x/FENNETIX", b.Pasta);
        Assert.Equal("http://127.0.0.1:1", a.Site);
        Assert.Equal(Opcoes.SitePadrao, b.Site);
        a.ApagarDados = true;
        Assert.Equal("--desinstalar --pasta \"/x/FENNETIX\" --apagar-se --auto --apagar-dados", a.Repassar("/x/FENNETIX"));
    }

    [Fact]
    public void Manifesto_LeOBomERecusaOResto()
    {
        Manifesto m = Manifesto.Ler("{\"versao\":\"1.2\",\"zip\":\"F.zip\",\"tamanho\":10,\"sha256\":\"ab\"}");
        Assert.Equal("1.2", m.versao);
        Assert.Equal(10, m.tamanho);
        Assert.Null(Manifesto.Ler("<html>"));
        Assert.Null(Manifesto.Ler("{\"versao\":\"1.2\",\"zip\":\"F.zip\",\"tamanho\":10}"));
        Assert.Null(Manifesto.Ler("{\"versao\":\"\",\"zip\":\"F.zip\",\"tamanho\":10,\"sha256\":\"ab\"}"));
    }

    [Fact]
    public void Atalho_CriarEAlvo()
    {
        string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(d);
        string lnk = Path.Combine(d, "FENNETIX.lnk"), alvo = Path.Combine(d, "João", "FENNETIX.exe");
        Atalho.Criar(lnk, alvo, d, "FENNETIX", alvo);
        Assert.Equal(alvo, Atalho.Alvo(lnk));
        File.WriteAllText(lnk, "não é atalho");
        Assert.Null(Atalho.Alvo(lnk));
        Directory.Delete(d, true);
    }
}
