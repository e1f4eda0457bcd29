/*
 * Tests the expression evaluator. It runs C# script code, resolves #load and #r through the shared
 * Опции, loads an assembly into the current domain, throws on compile errors and accepts an extra
 * assembly-file argument. The first test evaluates inside a fresh AppDomain and passes the result
 * back through that domain's data slots.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.CodeAnalysis.Scripting;
using ScriptApiDlls;
using Xunit;

public class ScriptApiDllsТесты
{
    static readonly string Папка = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Static so that DoCallBack can run it inside the other domain. 6 * 7 gives 42, which is
    /// stored with SetData and read back with GetData.
    /// </summary>
    static void ВычислитьВДомене()
    {
        AppDomain.CurrentDomain.SetData("Результат", КлассДляВычесленияВыражений.Вычислить("var a = 6; a * 7", КлассДляВычесленияВыражений.Опции));
    }

    [Fact]
    public void ВычислитьВозвращаетЗначениеКода()
    {
        // В новом домене, как в процессе хоста: без обработчиков AssemblyResolve, что ставит xunit
        var домен = AppDomain.CreateDomain("Хост", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            домен.DoCallBack(ВычислитьВДомене);
            Assert.Equal(42, домен.GetData("Результат"));
        }
        finally
        {
            // Sits in finally so the domain is unloaded even when the assertion fails.
            AppDomain.Unload(домен);
        }
    }

    [Fact]
    public void ЗагрузкаСкриптаИСсылкаНаСборкуНаходятсяЧерезОпции()
    {
        // The script is written into the base directory so that #load can find it by its bare name
        // through Опции.
        File.WriteAllText(Path.Combine(Папка, "Удвоение.csx"), "int Удвоить(int x) => x * 2;");
        var код = "#load \"Удвоение.csx\"\n#r \"TCPConnectTo1C.dll\"\n"
            + "Удвоить(21) + TCPConnectTo1C.ДляОбменаПоТСП.CurrentEncoder.CodePage";
        // Удвоить(21) gives 42, and 42 plus CodePage 1251 gives 1293.
        Assert.Equal(1293, КлассДляВычесленияВыражений.Вычислить(код, КлассДляВычесленияВыражений.Опции));
    }

    [Fact]
    public void ЗагрузитьСборкуДобавляетЕёВДомен()
    {
        Func<bool> загружена = () => AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Host1C");
        // Passes only if nothing has loaded Host1C into this domain before. The second load of the
        // same file must not throw.
        Assert.False(загружена());
        КлассДляВычесленияВыражений.ЗагрузитьСборку(Path.Combine(Папка, "Host1C.exe"));
        Assert.True(загружена());
        КлассДляВычесленияВыражений.ЗагрузитьСборку(Path.Combine(Папка, "Host1C.exe"));
    }

    [Fact]
    public void ОшибкаКомпиляцииВыбрасывается()
    {
        Assert.ThrowsAny<CompilationErrorException>(() => КлассДляВычесленияВыражений.Вычислить("1 +", КлассДляВычесленияВыражений.Опции));
    }

    [Fact]
    public void ВычислитьСоСсылкойНаФайлСборки()
    {
        Assert.Equal(1251, КлассДляВычесленияВыражений.Вычислить("TCPConnectTo1C.ДляОбменаПоТСП.CurrentEncoder.CodePage",
            КлассДляВычесленияВыражений.Опции, "TCPConnectTo1C.dll"));
    }
}
