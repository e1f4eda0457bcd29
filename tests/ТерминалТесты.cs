/*
 * Drives the terminal's Form1 without showing it. Reflection reads its private controls and field
 * and calls its private key-press handler with Enter, the way a scanner finishes a barcode. One
 * test answers through a real connector on the default port; the other has the connection reset.
 */
extern alias Терминал;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using TCPConnectTo1C;
using Xunit;
using Form1 = Терминал::ТСДкакСканер.Form1;

public class ТерминалТесты
{
    static object Поле(Form1 форма, string имя)
    {
        // GetField returns null for an unknown name, which makes GetValue throw, so a renamed
        // field fails the test immediately.
        return typeof(Form1).GetField(имя, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(форма);
    }

    static void Сканировать(Form1 форма, string штрихКод)
    {
        var поле = (TextBox)Поле(форма, "tbBarCode");
        поле.Text = штрихКод;
        // The handler is invoked directly and synchronously, so the assertions that follow see the
        // whole exchange already done.
        typeof(Form1).GetMethod("tbBarCode_KeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(форма, new object[] { поле, new KeyPressEventArgs('\r') });
    }

    [Fact]
    public void ШтрихКодУходитНаСерверИОтветПоказываетсяНаЭкране()
    {
        var сервер = new TCPConnector();
        СтруктураСообщения принято = null;
        сервер.ПришлоСообщениеПоTCP += объект =>
        {
            принято = (СтруктураСообщения)объект;
            сервер.Ответить("Принят " + принято.Данные);
        };
        // Порт библиотеки по умолчанию, он же ServerPort в ТСДкакСканер.exe.config
        сервер.ОткрытьАйПиПорт();
        try
        {
            using (var форма = new Form1())
            {
                Сканировать(форма, "4601234567890");

                Assert.Equal("СканированШК", принято.Команда);
                Assert.Equal("4601234567890", принято.Данные);
                // The reply appears in lResult and the input field is cleared for the next scan.
                Assert.Equal("Принят 4601234567890", ((Label)Поле(форма, "lResult")).Text);
                Assert.Equal("", ((TextBox)Поле(форма, "tbBarCode")).Text);
            }
        }
        finally
        {
            сервер.Закрыть();
        }
    }

    [Fact]
    public void ОбрывСоединенияПоказываетОшибку_ШтрихКодОстаётся()
    {
        var слушатель = new TcpListener(IPAddress.Loopback, 6891);
        слушатель.Start();
        // Accepts a single connection and resets it after its first byte.
        Task.Run(() => Обрыв.ПринятьИСбросить(слушатель));
        try
        {
            using (var форма = new Form1())
            using (Диалоги.Закрывать())
            {
                Сканировать(форма, "4601234567890");

                // After the error the barcode stays in the field and the private клиент field is
                // null.
                Assert.Equal("Ошибка Соединения", ((Label)Поле(форма, "lResult")).Text);
                Assert.Equal("4601234567890", ((TextBox)Поле(форма, "tbBarCode")).Text);
                Assert.Null(Поле(форма, "клиент"));
            }
        }
        finally
        {
            слушатель.Stop();
        }
    }
}
