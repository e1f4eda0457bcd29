extern alias Терминал;
using System.Reflection;
using System.Windows.Forms;
using TCPConnectTo1C;
using Xunit;
using Form1 = Терминал::ТСДкакСканер.Form1;

public class ТерминалТесты
{
    static object Поле(Form1 форма, string имя)
    {
        return typeof(Form1).GetField(имя, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(форма);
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
                var поле = (TextBox)Поле(форма, "tbBarCode");
                поле.Text = "4601234567890";
                typeof(Form1).GetMethod("tbBarCode_KeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(форма, new object[] { поле, new KeyPressEventArgs('\r') });

                Assert.Equal("СканированШК", принято.Команда);
                Assert.Equal("4601234567890", принято.Данные);
                Assert.Equal("Принят 4601234567890", ((Label)Поле(форма, "lResult")).Text);
                Assert.Equal("", поле.Text);
            }
        }
        finally
        {
            сервер.Закрыть();
        }
    }
}
